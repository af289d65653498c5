/*
 * Runs ironSource rewarded videos. InitalizePlugin creates the SDK's event object, starts the SDK
 * for rewarded video only and hooks its callbacks. RunAd stores the caller's args and shows a
 * video. The rewarded callback marks those args Completed, and the closed callback clears and
 * invokes them.
 */
using static Tools_Shared;
using UnityEngine;

public class IronSource_Rampage : IServiceAds, IPluginPause, IPluginInitalize
{

    public IronSource_Rampage(string id)
    {
        APPID = id;
    }

    public string Name
    {
        get { return "IronSource"; }
    }
    public InitalizeState InitalizeState { get; private set; }
    public void InitalizePlugin()
    {
        InitalizeState = InitalizeState.Started;
        // The prefab's instance supplies the IronSourceEvents callbacks subscribed below; without
        // it they would not arrive.
        GameObject g = Resources.Load<GameObject>("Prefabs/IronSourceEventsPrefab");
        Object.Instantiate(g);
        IronSource.Agent.init(APPID, IronSourceAdUnits.REWARDED_VIDEO);
        IronSourceEvents.onRewardedVideoAdRewardedEvent += RewardedVideoAdRewardedEvent;
        IronSourceEvents.onRewardedVideoAdShowFailedEvent += RewardedVideoAdShowFailedEvent;
        IronSourceEvents.onRewardedVideoAdClosedEvent += RewardedVideoAdClosedEvent;
        InitalizeState = InitalizeState.Initalized;
    }

    private void RewardedVideoAdRewardedEvent(IronSourcePlacement placement)
    {
        // Besides marking the ad complete, each reward adds one to the TV set unlock while that
        // unlock is enabled.
        CurrentArgs.Completed = true;
        if (CharacterUnlockManager.TVsetUnlock.enabled)
        {
            CharacterUnlockManager.TVsetUnlock.currentValue++;
		}
    }

    private void RewardedVideoAdShowFailedEvent(IronSourceError error)
    {
        Debug.LogError(error.getDescription());
    }

    private void RewardedVideoAdClosedEvent()
    {
        // CurrentArgs is cleared before Invoke, so the callback can start another ad.
        ServiceAdsArgs a = CurrentArgs;
        CurrentArgs = null;
        a.Invoke();
    }

    private string APPID = string.Empty;

    public bool AdReady
    {
        get { return IronSource.Agent.isRewardedVideoAvailable(); }
    }

    private ServiceAdsArgs CurrentArgs = null;
    public void RunAd(ServiceAdsArgs args)
    {
        // A second request while one is pending is answered at once without showing anything, so
        // its Completed is left untouched.
        if (CurrentArgs != null)
        {
            DC.Error("Cannot start a new Ad, one already running?", DC.Person.All, string.Empty, null, false);
            args.Invoke();
            return;
        }

        CurrentArgs = args;
        IronSource.Agent.showRewardedVideo();
    }

    public void OnApplicationPause(bool isPaused)
    {
        // Passes pause and resume on to the SDK.
        IronSource.Agent.onApplicationPause(isPaused);
    }
}
