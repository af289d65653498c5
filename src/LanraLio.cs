/*
 * Forwards receipt checks and tutorial progress to the Lanralio SDK. The SDK is built when the
 * object is constructed. InitalizePlugin then gives it a game user id that is generated once and
 * kept in PlayerPrefs.
 */
using Lanralio;
using System;
using static Tools_Shared;
using UnityEngine;

public class LanraLio : IPluginInitalize, IAnalytics
{
    protected IFlareSdk flareSDKInstance;
    protected Lanralio.Adapters.FacebookAdapter facebook;

    private const string FLARESDK_PLATFORM_USER_ID = "FLARESDK_PLATFORM_USER_ID";
    private const string FLARESDK_PLATFORM_PASSWORD = "FLARESDK_PLATFORM_USER_PASSWORD";
    private const string FLARESDK_GAME_USER_ID = "FLARESDK_GAME_USER_ID";

    public LanraLio()
    {
        // The SDK and its Facebook adapter are created here, at construction, before
        // InitalizePlugin runs.
        this.flareSDKInstance = new FlareSdkBuilder().Build();
        facebook = flareSDKInstance.InitializeAdapter<Lanralio.Adapters.FacebookAdapter>();
    }

    public string Name
    {
        get { return "Flare Games"; }
    }
    public InitalizeState InitalizeState
    {
        get; private set;
    }

    public void InitalizePlugin()
    {
        this.InitalizeState = InitalizeState.Started;

        string gameUserId;

        // The first run stores a new GUID; every later run reuses it, so the SDK sees the same
        // user across sessions.
        if (PlayerPrefs.HasKey(FLARESDK_GAME_USER_ID))
        {
            gameUserId = PlayerPrefs.GetString(FLARESDK_GAME_USER_ID);
        }
        else
        {
            gameUserId = Guid.NewGuid().ToString();
            PlayerPrefs.SetString(FLARESDK_GAME_USER_ID, gameUserId);
        }

        this.flareSDKInstance.SetGameUserId(gameUserId);

        this.InitalizeState = InitalizeState.Initalized;
    }

    /// <summary>
    /// The price argument is not passed on; the call is skipped when the SDK instance is null.
    /// </summary>
    public void ValidateReceipt(string productId, decimal price, string isoCurrencyCode, string receipt, string signature)
    {
        if (this.flareSDKInstance != null)
            flareSDKInstance.ValidateReceipt(productId, isoCurrencyCode, receipt, signature);
    }

    public void TrackEvent(string Event, string SubEvent, int Agg1, int Agg2)
    {
        // Only Tutorial events are forwarded. SubEvent "Completed" marks the tutorial done, any
        // other SubEvent is sent as a step name, and Agg1 and Agg2 are ignored.
        if (Event.FastEquals("Tutorial"))
        {
            if (SubEvent.FastEquals("Completed"))
            {
                flareSDKInstance.TrackTutorialCompleted();
            }
            else
            {
                flareSDKInstance.TrackTutorialStep(SubEvent);
            }
        }
    }
}
