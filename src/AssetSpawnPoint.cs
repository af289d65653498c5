/*
 * Spawns the catalog asset named by assetLabel at this object's position in Start and passes
 * overrideTime through. An empty label, or spawnOnStart turned off, spawns nothing.
 */
using UnityEngine;

public class AssetSpawnPoint : MonoBehaviour
{
    public string assetLabel = string.Empty;

    public bool spawnOnStart = true;

    public float overrideTime = -1f;

    private void Start()
    {
        if (spawnOnStart)
        {
            SpawnObject();
        }
    }

    private void SpawnObject()
    {
        if (!(assetLabel == string.Empty))
        {
            AssetCatalog.Instantiate(assetLabel, base.transform.position, overrideTime);
        }
    }
}
