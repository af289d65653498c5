/*
 * The service plugin layer: each plugin reports its name and start-up state; social, analytics,
 * ads and store plugins are reached through PM by interface. The Args classes carry a caller's
 * callback through an asynchronous service call and hand themselves back to it.
 */
using System;

public enum InitalizeState
{
    Started,
    Failed,
    Initalized
}

public interface IPluginInitalize
{
    string Name { get; }
    InitalizeState InitalizeState { get; }
    void InitalizePlugin();
}

public interface IPluginPause
{
    void OnApplicationPause(bool isPaused);
}

public interface ISocial : IPluginInitalize
{
    bool LoggedIn { get; }
    string UserID { get; }
    string UserName { get; }
    void Login(SocialCallbackArgs args);
    void Logout(SocialCallbackArgs args);
}

public interface IAnalytics : IPluginInitalize
{
    void TrackEvent(string Event, string SubEvent, int Agg1, int Agg2);
    void ValidateReceipt(string productId, decimal price, string isoCurrencyCode, string receipt, string signature);
}

public interface IServiceAds : IPluginInitalize
{
    bool AdReady { get; }
    void RunAd(ServiceAdsArgs args);
}

public interface IStore : IPluginInitalize
{
    void BeginPurchase(IStorePurchaseArgs args);
    void RestorePurchases();
}

public class SocialCallbackArgs
{
    readonly Action<SocialCallbackArgs> callback;

    public SocialCallbackArgs(Action<SocialCallbackArgs> callback) { this.callback = callback; }

    public void Invoke()
    {
        if (callback != null) callback(this);
    }
}

public class ServiceAdsArgs
{
    readonly Action<ServiceAdsArgs> callback;

    public ServiceAdsArgs(Action<ServiceAdsArgs> callback) { this.callback = callback; }

    public bool Completed { get; set; }

    public void Invoke()
    {
        if (callback != null) callback(this);
    }
}

public class IStorePurchaseArgs
{
    public string ID;
    public Action onSuccess;
    public Action onFailure;

    public IStorePurchaseArgs(string id, Action onSuccess, Action onFailure)
    {
        ID = id;
        this.onSuccess = onSuccess;
        this.onFailure = onFailure;
    }
}
