/*
 * Announces a new tournament until it has been seen. Two times are kept in PlayerPrefs: the
 * expiry, which the leaderboard passes in through UpdateExpDate, and the last-seen expiry, which
 * Open sets. ShouldShow is true while the two differ, so a new expiry makes the popup due until it
 * is opened. Update shows the time left until the cached expiry.
 */
using UnityEngine;

using TMPro;

using System;

public class NewLeaderboardPopup : MonoBehaviour
{
    public static DateTime CachedExpTime { get {
            // MinValue plus one second marks a value not yet loaded, so the first read pulls it
            // from PlayerPrefs. Both values default to MinValue, so ShouldShow stays false until
            // an expiry is stored.
            if(cachedExpTime == DateTime.MinValue.Add(TimeSpan.FromSeconds(1)))
            {
                string key = "NLP_CXT";

                // Stored as the default string form, which keeps no fractions of a second.
                cachedExpTime = DateTime.Parse(PlayerPrefs.GetString(key, DateTime.MinValue.ToString()));
            }
            return cachedExpTime;
        } set { cachedExpTime = value; PlayerPrefs.SetString("NLP_CXT", cachedExpTime.ToString()); SaveData.Save(); } }
    static DateTime cachedExpTime = DateTime.MinValue.Add(TimeSpan.FromSeconds(1));
    public static DateTime LastSeenTime
    {
        get
        {
            if (lastSeenTime == DateTime.MinValue.Add(TimeSpan.FromSeconds(1)))
            {
                string key = "NLP_LST";

                lastSeenTime = DateTime.Parse(PlayerPrefs.GetString(key, DateTime.MinValue.ToString()));
            }
            return lastSeenTime;
        }
        // Setting writes to PlayerPrefs and saves immediately.
        set { lastSeenTime = value; PlayerPrefs.SetString("NLP_LST", lastSeenTime.ToString()); SaveData.Save(); }
    }
    static DateTime lastSeenTime = DateTime.MinValue.Add(TimeSpan.FromSeconds(1));

    public static bool ShouldShow
    {
        get
        {
            return LastSeenTime != CachedExpTime;
        }
    }

    public TextMeshProUGUI timer;

    void Open(EasyDictionary ed)
    {
        // Marks the current tournament as seen, which makes ShouldShow false.
        LastSeenTime = CachedExpTime;
    }

    private void Update()
    {
        // Remaining seconds are measured against UTC now.
        timer.text = string.Format(Localization.Manager.Get("Leaderboard_Subhead"), Rampage_Tools.TimeToString((float)CachedExpTime.Subtract(DateTime.UtcNow).TotalSeconds, 0, 1));
    }

    public void Close()
    {
        CanvasController.self.CloseScreen(transform, true);
    }

    public static void UpdateExpDate(DateTime newDate)
    {
        CachedExpTime = newDate;
    }
}
