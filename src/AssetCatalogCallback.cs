/*
 * Registers callbacks by name keyword and component type. It then walks a GameObject hierarchy
 * depth first, parent before children. On each object it runs every callback whose keyword appears
 * among the underscore-separated parts of the object's name and whose component type the object
 * carries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class AssetCatalogCallback
{
    private static Dictionary<string, Dictionary<Type, ICallback>> callbacks = new Dictionary<string, Dictionary<Type, ICallback>>();

    /// <summary>
    /// A second Add for the same key and type chains onto the existing callback.
    /// </summary>
    public static void Add<T>(string key, Action<T> action) where T : Component
    {
        Type type = typeof(T);
        if (!callbacks.ContainsKey(key))
        {
            callbacks.Add(key, new Dictionary<Type, ICallback>());
        }
        if (!callbacks[key].ContainsKey(type))
        {
            callbacks[key].Add(type, new ActionTypeCallback<T>(action));
        }
        else
        {
            ((ActionTypeCallback<T>)callbacks[key][type]).Sub(action);
        }
    }

    public static void ExecuteOn(GameObject gameObject)
    {
        ExecuteOnObject(gameObject);
        foreach (Transform item in gameObject.transform)
        {
            ExecuteOn(item.gameObject);
        }
    }

    private static void ExecuteOnObject(GameObject go)
    {
        // A name like "Enemy_Boss" yields the keywords "Enemy" and "Boss". A repeated part, as in
        // "Door_Door", runs that key's callbacks twice.
        string[] array = go.name.Split('_');
        for (int i = 0; i < array.Length; i++)
        {
            if (callbacks.ContainsKey(array[i]))
            {
                LookForComponents(callbacks[array[i]], go);
            }
        }
    }

    private static void LookForComponents(Dictionary<Type, ICallback> lookup, GameObject go)
    {
        foreach (Type key in lookup.Keys)
        {
            object component = go.GetComponent(key);
            if (component != null)
            {
                lookup[key].Invoke(component);
            }
        }
    }
}
