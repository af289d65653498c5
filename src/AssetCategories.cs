/*
 * Kind of an asset catalog entry, stored as its number under "c" (PREFAB, the default, is left out).
 */
public enum AssetCategories
{
    PREFAB,
    AUDIO_CLIP
}
