// Stand-in for the Flare SDK (Lanralio): FlareSdkBuilder().Build() gives an SDK that records and prints
// every call (Calls) and sends nothing; adapters are created and handed a container holding the SDK.
using System;
using System.Collections.Generic;
using Lanralio.Adapters;

namespace Lanralio
{
    public class FlareSdkBuilder
    {
        public IFlareSdk Build() { return new FlareSdk(); }
    }

    public class FlareSDKDebug
    {
        public string GameId, AnalyticsSessionUrl, AnalyticsUserId;
        public override string ToString() { return "game " + GameId + ", session " + AnalyticsSessionUrl + ", user " + AnalyticsUserId; }
    }

    public class FlareSdk : IFlareSdk, ISocialSystem
    {
        public static readonly List<string> Calls = new List<string>();
        string gameUserId = string.Empty;

        void Record(string call, params object[] args)
        {
            string line = call + "(" + string.Join(", ", args) + ")";
            lock (Calls) Calls.Add(line);
            Console.WriteLine("[FlareSDK] " + line);
        }

        public ISocialSystem SocialSystem { get { return this; } }
        public void SetDebugLogging(bool enabled) { Record("SetDebugLogging", enabled); }
        public void SetPlatformUser(string id, string password) { Record("SetPlatformUser", id, "***"); }
        public void SetGameUserId(string id) { gameUserId = id; Record("SetGameUserId", id); }
        public void TrackEvent(string eventName, Dictionary<string, object> payload) { Record("TrackEvent", eventName, payload == null ? 0 : payload.Count); }
        public void TrackPlayerLevel(int level) { Record("TrackPlayerLevel", level); }
        public void TrackTutorialStep(string step) { Record("TrackTutorialStep", step); }
        public void TrackTutorialCompleted() { Record("TrackTutorialCompleted"); }
        public void TrackPurchase(double price, string currency, string itemId, int quantity) { Record("TrackPurchase", price, currency, itemId, quantity); }
        public void ValidateReceipt(string productId, string isoCurrencyCode, string receipt, string signature) { Record("ValidateReceipt", productId, isoCurrencyCode); }
        public Dictionary<string, object> GetTrackingUserAttributes() { return new Dictionary<string, object>(); }
        public bool HasNewTrackingUserAttributes() { return false; }
        public string SdkVersion() { return "stand-in"; }
        public FlareSDKDebug GetDebugInformation() { return new FlareSDKDebug { GameId = UnityEngine.Application.identifier, AnalyticsSessionUrl = string.Empty, AnalyticsUserId = gameUserId }; }

        public T InitializeAdapter<T>() where T : FlareSDKAdapter<T>
        {
            T adapter = Activator.CreateInstance<T>();
            adapter.Initialize(new FlareSDKAdapterContainer(this));
            Record("InitializeAdapter", typeof(T).Name);
            return adapter;
        }

        bool Open(string site, string id) { Record(site, id); return true; }
        public bool FacebookOpenPage(string pageId) { return Open("FacebookOpenPage", pageId); }
        public bool TwitterOpenPage(string pageId) { return Open("TwitterOpenPage", pageId); }
        public bool InstagramOpenPage(string pageId) { return Open("InstagramOpenPage", pageId); }
        public bool RedditOpenPage(string pageId) { return Open("RedditOpenPage", pageId); }
        public bool SnapchatOpenPage(string pageId) { return Open("SnapchatOpenPage", pageId); }
        public bool ImgurOpenPage(string pageId) { return Open("ImgurOpenPage", pageId); }
        public bool TumblrOpenPage(string pageId) { return Open("TumblrOpenPage", pageId); }
        public bool GiphyOpenPage(string pageId) { return Open("GiphyOpenPage", pageId); }
        public bool PinterestOpenPage(string pageId) { return Open("PinterestOpenPage", pageId); }
        public bool TwitchOpenChannel(string channelId) { return Open("TwitchOpenChannel", channelId); }
        public bool YouTubeOpenChannel(string channelId) { return Open("YouTubeOpenChannel", channelId); }
        public bool MobcrushOpenChannel(string channelId) { return Open("MobcrushOpenChannel", channelId); }
    }
}

namespace Lanralio.Adapters
{
    public class FlareSDKAdapterContainer
    {
        public readonly IFlareSdk Sdk;
        public FlareSDKAdapterContainer(IFlareSdk sdk) { Sdk = sdk; }
    }

    public abstract class FlareSDKAdapter<T> : IFlareSDKAdapter where T : FlareSDKAdapter<T>
    {
        public FlareSDKAdapterContainer Container { get; private set; }
        public virtual void Initialize(FlareSDKAdapterContainer container) { Container = container; }
    }

    public class FacebookAdapter : FlareSDKAdapter<FacebookAdapter> { }
}
