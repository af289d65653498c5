/*
 * Keeps inactive GameObjects for reuse, grouped by key in lists of slots. Pool parks an object in
 * the first empty slot under a hidden persistent parent. GetObject takes the first live object
 * out, returns it to the active scene and resets its iCanReset components.
 */
using System.Collections.Generic;
using UnityEngine;

public static class AssetCatalogPool
{
    private static Dictionary<string, List<GameObject>> PooledObjects;

    private static GameObject PoolParent;

    static AssetCatalogPool()
    {
        PooledObjects = new Dictionary<string, List<GameObject>>();
        PoolParent = new GameObject("Pool Parent");
        Object.DontDestroyOnLoad(PoolParent);
        // An inactive parent keeps every pooled child inactive in the hierarchy.
        PoolParent.SetActive(false);
    }

    public static void Pool(string key, GameObject go)
    {
        if (!PooledObjects.ContainsKey(key))
        {
            PooledObjects.Add(key, new List<GameObject>());
        }
        for (int i = 0; i < PooledObjects[key].Count; i++)
        {
            // Unity's bool conversion treats destroyed objects as empty, so slots whose objects
            // were destroyed are reused.
            if (!PooledObjects[key][i])
            {
                Pool(key, i, go);
                return;
            }
        }
        PooledObjects[key].Add(null);
        Pool(key, PooledObjects[key].Count - 1, go);
    }

    public static GameObject GetObject(string key)
    {
        if (!PooledObjects.ContainsKey(key))
        {
            // Returns null for an unknown key, and also when every slot under the key is empty.
            return null;
        }
        for (int i = 0; i < PooledObjects[key].Count; i++)
        {
            if (!PooledObjects[key][i])
                continue;
            GameObject gameObject = PooledObjects[key][i];
            Reset(gameObject);
            PooledObjects[key][i] = null;
            return gameObject;
        }
        return null;
    }

    private static void Pool(string key, int index, GameObject go)
    {
        PooledObjects[key][index] = go;
        go.transform.parent = PoolParent.transform;
        go.SetActive(false);
    }

    private static void Reset(GameObject go)
    {
        go.transform.parent = null;
        // Unparenting leaves the object in the DontDestroyOnLoad scene it shared with the pool
        // parent, so it is moved back to the active scene.
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, UnityEngine.SceneManagement.SceneManager.GetActiveScene());
        go.SetActive(true);
        List<MonoBehaviour> interfaces = Rampage_Tools.GetInterfaces<iCanReset>(go);
        for (int i = 0; i < interfaces.Count; i++)
        {
            (interfaces[i] as iCanReset).Reset();
        }
    }
}
