/*
 * Decides when to show the store rating popup. Each RatingRule keeps a counter and a shown flag in
 * PlayerPrefs under its tag. Writing CheckValue opens the popup once the value reaches
 * TilRateValue, enough earlier ratings exist, and HourCooldown hours have passed since the last
 * one. ShowRating then records the time and the count and saves.
 */
using UnityEngine;
using System;

public class RatingController : MonoBehaviour
{
    /// <summary>
    /// Minimum number of hours between popups, compared with the time since LastRating.
    /// </summary>
    public static float HourCooldown;

    public static int PreviousRatings
    {
        get { return PlayerPrefs.GetInt("Rate_PR", 0); }
        set { PlayerPrefs.SetInt("Rate_PR", value); }
    }

    public static RatingRule CharacterRule = new RatingRule()
    {
        tag = "RateCR",
        TilRateValue = 3
    };

    public static RatingRule PurchaseRule = new RatingRule()
    {
        tag = "RatePR",
        TilRateValue = 1,
        PrevRatingsRequired = 1
    };

    public static RatingRule VictoryRule = new RatingRule()
    {
        tag = "RateVR",
        TilRateValue = 3,
        PrevRatingsRequired = 1
    };

    public static DateTime LastRating
    {
        get
        {
            string key = "Rate_TS";
            DateTime def = DateTime.MinValue;
            // Written with DateTime.ToString and read back with DateTime.TryParse, both in the
            // current culture. With no stored entry it parses DateTime.MinValue, so the first
            // cooldown check passes. Text that no longer parses also gives DateTime.MinValue.
            DateTime parsed;
            return DateTime.TryParse(PlayerPrefs.GetString(key, def.ToString()), out parsed) ? parsed : def;
        }
        set { PlayerPrefs.SetString("Rate_TS", value.ToString()); }
    }

    public static void ShowRating()
    {
        CanvasController.self.OpenPopup("Pop16_Rate");
        LastRating = DateTime.UtcNow;
        PreviousRatings++;
        SaveData.Save();
    }

    [Serializable]
    public class RatingRule
    {
        public string tag;

        public int CheckValue
        {
            get { return PlayerPrefs.GetInt(tag + "_CV", 0); }
            set
            {
                // PurchaseRule and VictoryRule need one earlier rating, which ShowRating adds. For
                // example, writing 3 to VictoryRule after one rating, with the cooldown elapsed,
                // shows the popup and sets HasShown, so later writes only store the value.
                if (!HasShown && value >= TilRateValue && PreviousRatings >= PrevRatingsRequired)
                {
                    if (DateTime.UtcNow.Subtract(LastRating).TotalHours >= HourCooldown)
                    {
                        ShowRating();
                        HasShown = true;
                    }
                }
                PlayerPrefs.SetInt(tag + "_CV", value);
            }
        }

        public int PrevRatingsRequired;
        public int TilRateValue = 3;

        public bool HasShown
        {
            get { return PlayerPrefs.GetInt(tag + "_HS", 0) == 1; }
            set { PlayerPrefs.SetInt(tag + "_HS", value ? 1 : 0); }
        }
    }
}
