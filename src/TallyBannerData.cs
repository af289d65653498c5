/*
 * Describes one tally banner, covering when it can show, its priority, its resource path and its
 * callbacks.
 */
using UnityEngine;
using UnityEngine.Events;

public class TallyBannerData {
    public static string basePath = "UI/Widgets/TallyBanners/";

    public delegate bool showDelegate(TallyBannerData thisBanner, TallyBannerData otherBanner);

    public showDelegate CanShow;
    public int priority;
    public string resource;
    /// <summary>
    /// This can hold extra data, such as the challenge index ChallengeBanner reads.
    /// </summary>
    public object cachedData;

    /// <summary>
    /// The default no-op handlers let the code invoke them without a null check.
    /// </summary>
    public UnityAction<TallyBannerData> Init = (TallyBannerData tb) => { };
    public UnityAction<TallyBanner> OnShow = (TallyBanner tb) => { };
    public UnityAction<TallyBanner> OnClick = (TallyBanner tb) => { };

    public int type = 1;
    public string format = string.Empty;
}
