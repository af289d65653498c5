/*
 * Holds the data for a death banner and sets its localized title.
 */
using UnityEngine;

public class DeathBannerData {
    public static string basePath = "UI/Widgets/TallyBanners/DeathBanners/";

    public delegate bool showDelegate(EasyDictionary deathData);

    public string resource = string.Empty;
    public string devTag = string.Empty;
    public string title = string.Empty;
    public string overrideLocalizationTag = string.Empty;
    public string fullOverride = string.Empty;
    /// <summary>
    /// By default this returns false for any death data, so a banner needs a replacement delegate
    /// before it can show.
    /// </summary>
    public showDelegate CanShow = (EasyDictionary dd) => { return false; };
}

public class DeathBanner : MonoBehaviour {
    private DeathBannerData myData;

    public TMPro.TextMeshProUGUI title;

    public void SetData(DeathBannerData dbd) {
        myData = dbd;

        // fullOverride wins when it is set. Otherwise the "Tally_DB_Format" string is filled with
        // a localized name taken from overrideLocalizationTag, or from "Tally_DB_" plus devTag,
        // for example the key "Tally_DB_Fall".
        title.text = (!string.IsNullOrEmpty(dbd.fullOverride)) ? dbd.fullOverride : 
            string.Format(Localization.Manager.Get("Tally_DB_Format"), 
                (string.IsNullOrEmpty(dbd.overrideLocalizationTag) ? Localization.Manager.Get("Tally_DB_" + dbd.devTag) : Localization.Manager.Get(dbd.overrideLocalizationTag)));
    }
}
