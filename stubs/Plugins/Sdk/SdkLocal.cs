// Stand-in support shared by the SDK stand-ins: the local profile (setting GAME_PROFILE_NAME) and next-frame callbacks.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

internal static class SdkLocal
{
    public static string ProfileName
    {
        get { var s = Environment.GetEnvironmentVariable("GAME_PROFILE_NAME"); return string.IsNullOrEmpty(s) ? "Player" : s; }
    }

    // Stable decimal digits derived from the profile name.
    public static string ProfileDigits(int count)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(ProfileName));
        var sb = new StringBuilder();
        for (int i = 0; sb.Length < count; i++) sb.Append(h[i % h.Length] % 10);
        return sb.ToString();
    }

    static readonly List<Action> queue = new List<Action>();
    static SdkCallbackRunner runner;

    public static void NextFrame(Action a)
    {
        queue.Add(a);
        if (!runner)
        {
            var go = new GameObject("SdkCallbacks");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<SdkCallbackRunner>();
        }
    }

    internal static void Run()
    {
        if (queue.Count == 0) return;
        var now = queue.ToArray();
        queue.Clear();
        foreach (var a in now) a();
    }
}

internal sealed class SdkCallbackRunner : MonoBehaviour
{
    void Update() { SdkLocal.Run(); }
}
