/*
 * Makes models of one kind ("Player", "Pedestrian", "Kami") share their materials: the first
 * material met under a key and name is kept and every later renderer of that kind uses it.
 */
using System.Collections.Generic;
using UnityEngine;

public static class SharedMaterials
{
    static readonly Dictionary<string, Material> shared = new Dictionary<string, Material>();

    public static void setMaterialOnObject(string key, GameObject go)
    {
        if (!go) return;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (!mats[i]) continue;
                string id = key + "/" + mats[i].name;
                Material m;
                if (!shared.TryGetValue(id, out m) || !m) shared[id] = m = mats[i];
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }
    }
}
