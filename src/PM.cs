/*
 * Creates every service plugin once, on first use of PM, and holds them on a persistent object.
 * Callers fetch plugins by interface through Get and GetAll, and BroadcastAnalytics sends an event
 * to every analytics plugin.
 */
using System;
using System.Collections.Generic;
using static Tools_Shared;
using UnityEngine;

public static class PM
{
    static PM()
    {
        GameObject g = new GameObject("Plugin Manager");
        UnityEngine.Object.DontDestroyOnLoad(g);
        // Plugins are added in this order, and InializeAll then starts them all from this
        // constructor.
        _manager = g.AddComponent<PluginManager>();
        _manager.Add(new SelrolinAnalytics());
        _manager.Add(new LanraLio());
        _manager.Add(new Facebook_Ramp());
        _manager.Add(new Unity_IAP());
        _manager.Add(new PlayGames());
        _manager.Add(new IronSource_Rampage("YOUR_IRONSOURCE_APP_KEY"));
        _manager.InializeAll();
    }

    private static PluginManager _manager;

    /// <summary>
    /// Returns default, which is null for reference types, when the manager does not exist.
    /// </summary>
    public static T Get<T>() where T : IPluginInitalize
    {
        if (_manager != null)
        {
            return _manager.Get<T>();
        }
        return default(T);
    }

    //If you have multiple plugins of the same type, this may be useful.
    public static List<T> GetAll<T>() where T : IPluginInitalize
    {
        if (_manager != null)
        {
            return _manager.GetAll<T>();
        }
        return new List<T>();
    }

    /// <summary>
    /// This is just a method call to have this script load, thus invoking the static constructor.
    /// </summary>
    public static void Load()
    {

    }

    public static void BroadcastAnalytics(string subject, string SubEvent, int Agg1, int Agg2)
    {
        // Each IAnalytics plugin gets the event, Selrolin Analytics and Flare Games alike; Flare
        // Games acts only on Tutorial events.
        var a = GetAll<IAnalytics>();
        for (int i = 0; i < a.Count; i++)
        {
            a[i].TrackEvent(subject, SubEvent, Agg1, Agg2);
        }
    }
}
