// Stand-in for the ironSource ads SDK: a rewarded video is always available and, when shown, reports itself watched next frame.
using System;
using UnityEngine;

public static class IronSourceAdUnits
{
    public const string REWARDED_VIDEO = "rewardedvideo";
}

public class IronSourceError
{
    readonly string description;
    public IronSourceError(int code, string description) { this.description = description; }
    public string getDescription() { return description; }
}

public class IronSourcePlacement
{
    public IronSourcePlacement(string placementName, string rewardName, int rewardAmount) { }
}

public class IronSourceEvents : MonoBehaviour
{
    public static event Action<IronSourcePlacement> onRewardedVideoAdRewardedEvent;
    public static event Action<IronSourceError> onRewardedVideoAdShowFailedEvent;
    public static event Action onRewardedVideoAdClosedEvent;

    internal static void Rewarded(IronSourcePlacement p) { onRewardedVideoAdRewardedEvent?.Invoke(p); }
    internal static void ShowFailed(IronSourceError e) { onRewardedVideoAdShowFailedEvent?.Invoke(e); }
    internal static void Closed() { onRewardedVideoAdClosedEvent?.Invoke(); }
}

public class IronSource
{
    public static IronSource Agent { get; } = new IronSource();
    bool initialized;

    public void init(string appKey, params string[] adUnits) { initialized = true; }

    /// <summary>
    /// Availability here only records whether init was called; the ironSource SDK reports true only
    /// once a rewarded ad has actually loaded.
    /// </summary>
    public bool isRewardedVideoAvailable() { return initialized; }

    public void showRewardedVideo()
    {
        if (!initialized)
        {
            SdkLocal.NextFrame(() => IronSourceEvents.ShowFailed(new IronSourceError(509, "Show Fail - No ads to show")));
            return;
        }
        Console.WriteLine("[Ads] rewarded video shown");
        SdkLocal.NextFrame(() =>
        {
            IronSourceEvents.Rewarded(new IronSourcePlacement("DefaultRewardedVideo", "Virtual Item", 1));
            IronSourceEvents.Closed();
        });
    }

    public void onApplicationPause(bool isPaused) { }
}
