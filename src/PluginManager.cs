/*
 * Holds the service plugins on a persistent object: starts them all, finds them by interface, and
 * passes application pause and resume on to those that want it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PluginManager : MonoBehaviour
{
    readonly List<IPluginInitalize> plugins = new List<IPluginInitalize>();

    public void Add(IPluginInitalize plugin)
    {
        if (plugin != null && !plugins.Contains(plugin)) plugins.Add(plugin);
    }

    // One plugin failing to start does not keep the others from starting.
    public void InializeAll()
    {
        for (int i = 0; i < plugins.Count; i++)
        {
            try { plugins[i].InitalizePlugin(); }
            catch (Exception e) { DC.Error("Plugin " + plugins[i].Name + " failed to start: " + e, DC.Person.All, "Plugins"); }
        }
    }

    public T Get<T>() where T : IPluginInitalize
    {
        for (int i = 0; i < plugins.Count; i++)
            if (plugins[i] is T) return (T)plugins[i];
        return default(T);
    }

    public List<T> GetAll<T>() where T : IPluginInitalize
    {
        List<T> found = new List<T>();
        for (int i = 0; i < plugins.Count; i++)
            if (plugins[i] is T) found.Add((T)plugins[i]);
        return found;
    }

    void OnApplicationPause(bool isPaused)
    {
        for (int i = 0; i < plugins.Count; i++)
            if (plugins[i] is IPluginPause) ((IPluginPause)plugins[i]).OnApplicationPause(isPaused);
    }
}
