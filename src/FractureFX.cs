/*
 * Plays a one-shot effect once enough of a fractured object has broken away. Fragments report in
 * through RegisterFrag, which raises both the live count and the recorded peak. Each RemoveFrag
 * lowers the live count and compares the destroyed share against destructionRequired. Whether the
 * effect may play at all is rolled once in Start, and the flag is cleared after it plays.
 */
using System;
using UnityEngine;

public class FractureFX : MonoBehaviour, iFractureListener
{
    /// <summary>
    /// Peak count, raised only through the Fragments setter; RemoveFrag writes the backing field
    /// directly, so the peak stays put.
    /// </summary>
    private int maxFrags = 0;
    private int fragments = 0;
    public int Fragments
    {
        get
        {
            return fragments;
        }
        set
        {
            fragments = value;
            if (maxFrags < fragments)
            {
                maxFrags = fragments;
            }
        }

    }
    public string particleToSpawn;
    public string sfxCatalogLookup;
    public string sfxLibraryLookup;
    public float spawnOdds = 1;
    public float destructionRequired = 0.01f;
    public Vector3 spawnOffset = Vector3.zero;
    private bool doSpawn = false;

    private void Start()
    {
        doSpawn = Generator.Range(0f, 1f) <= spawnOdds;
    }

    public void RegisterFrag(FractureBB frag)
    {
        Fragments += 1;
    }

    public void RemoveFrag(FractureBB frag, Vector3 source, EasyDictionary FromEvent)
    {
        fragments -= 1;
        DC.Log("Fragment removed, now: " + fragments + "/" + maxFrags + ":" + ((float)fragments / (float)maxFrags).ToString(".00") + " frags left",
            DC.Person.All, "Particles");
        // Destroyed share is 1 - live/peak, so 99 of 100 left gives 0.01, which meets the default
        // threshold on the first removal.
        if (doSpawn && 1 - ((float)fragments / (float)maxFrags) >= destructionRequired)
        {
            Vector3 pos = transform.position + transform.rotation * spawnOffset;
            if (!string.IsNullOrEmpty(particleToSpawn))
            {
                AssetCatalog.Instantiate(particleToSpawn, pos, Quaternion.identity);
            }
            if (!string.IsNullOrEmpty(sfxCatalogLookup))
            {
                AudioManager.PlaySoundEffect(sfxCatalogLookup, pos, false, 1f, true);
            }
            if (!string.IsNullOrEmpty(sfxLibraryLookup))
            {
                AudioManager.PlaySoundEffect(sfxLibraryLookup, pos, true, 1f, true);
            }
            DC.Log("Spawning FX;\nParticle:" + particleToSpawn + ";\nSFX_AC:" + sfxCatalogLookup + ";\nSFX_AL:" + sfxLibraryLookup + ";",
                DC.Person.All, "Particles");
            doSpawn = false;
        }
    }
}
