/*
 * Defines the single entry point the game uses for the publisher services: a social page opener, a
 * debug log switch, user identity setters, analytics calls for custom events, levels, tutorial
 * steps and purchases, receipt validation, tracking attribute reads, and version and debug
 * queries. Game code depends only on IFlareSdk, so the type that does the work can vary behind it.
 * The Lanralio.Adapters using brings in the adapter types that InitializeAdapter refers to. The
 * interface itself enforces no order between the identity setters and the tracking calls.
 */
using Lanralio.Adapters;
using System.Collections.Generic;


namespace Lanralio
{
    /// <summary>
    /// InitializeAdapter uses a self-referencing constraint: TFlareSdkAdapter must derive from
    /// FlareSDKAdapter closed over itself. So InitializeAdapter&lt;MyAdapter&gt;() compiles only
    /// when MyAdapter extends FlareSDKAdapter&lt;MyAdapter&gt;, and the result comes back typed as
    /// MyAdapter with no cast. The two tracking attribute members work as a pair: a caller can poll
    /// HasNewTrackingUserAttributes and call GetTrackingUserAttributes only when it returns true.
    /// TrackPurchase takes the price as a double, alongside a currency string, an item id and an
    /// integer quantity.
    /// </summary>
    public interface IFlareSdk
    {
        /// <summary>
        ///     <para>The ISocialSystem is used to allow players to be redirected to social media platforms.</para>
        /// </summary>
        ISocialSystem SocialSystem { get; }

        /// <summary>
        ///     <para>
        ///         Set this to display debug log messages. Should be disabled by default. There may be a slight performance hit
        ///         while debugging is enabled
        ///     </para>
        /// </summary>
        void SetDebugLogging(bool debugLoggingEnabled);

        /// <summary>
        ///     <para>Sets the platform user id and password provided by the game</para>
        /// </summary>
        void SetPlatformUser(string platformUserId, string password);

        /// <summary>
        ///     <para>Sets the game user id provided by the game</para>
        /// </summary>
        void SetGameUserId(string gameUserId);

        /// <summary>
        ///     <para>Tracks a custom analytics event with an attached payload</para>
        /// </summary>
        void TrackEvent(string eventName, Dictionary<string, object> payload);

        /// <summary>
        ///     <para>Tracks a player level up</para>
        /// </summary>
        void TrackPlayerLevel(int playerLevel);

        /// <summary>
        ///     <para>Tracks the current tutorial step</para>
        /// </summary>
        void TrackTutorialStep(string stepName);

        /// <summary>
        ///     <para>Tracks that player completed the tutorial</para>
        /// </summary>
        void TrackTutorialCompleted();

        /// <summary>
        ///     <para>Tracks a purchase transaction</para>
        /// </summary>
        void TrackPurchase(double price, string currency, string itemId, int quantity);

        /// <summary>
        ///     <para>Validates in app purchase receipts with Lanralio validation server</para>
        /// </summary>
        void ValidateReceipt(string productId, string isoCurrencyCode, string receipt, string signature);

        /// <summary>
        ///     <para>Gets the current tracking user attributes</para>
        /// </summary>
        Dictionary<string, object> GetTrackingUserAttributes();

        /// <summary>
        ///     <para>Check if the tracking user attributes have changed since the last time they were retrieved</para>
        /// </summary>
        bool HasNewTrackingUserAttributes();

        /// <summary>
        ///     <para>Gets the current SDK Version</para>
        /// </summary>
        /// <returns>
        ///     a string containing the current SDK version
        /// </returns>
        string SdkVersion();

        /// <summary>
        ///     <para>Gets debug information about the game id, current analytics session url, and analytics user id</para>
        /// </summary>
        /// <returns>
        ///     a <see cref="FlareSDKDebug" /> object containing the debug information
        /// </returns>
        FlareSDKDebug GetDebugInformation();

        /// <summary>
        ///     <para>Bootstraps the FlareSDK using a given <see cref="IFlareSDKAdapter" /></para>
        /// </summary>
        /// <typeparam name="TFlareSdkAdapter">
        ///     A class that implements <see cref="IFlareSDKAdapter" /> which is used to initialize
        ///     the FlareSDK.
        /// </typeparam>
        /// <returns>
        ///     The FlareSDKAdapter that was used to initialize the FlareSDK by the call.
        /// </returns>
        TFlareSdkAdapter InitializeAdapter<TFlareSdkAdapter>() where TFlareSdkAdapter : FlareSDKAdapter<TFlareSdkAdapter>;
    }
}
