/*
 * Schedules local Android notifications through the Prime31 EtceteraAndroid plugin, using a fixed
 * table of templates. Init chooses which templates enter the active list and stamps post times for
 * the one-time multiplayer prompt and the weekly tournament start and end. It then marks the app
 * as registered, hooks the plugin's received event and calls Refresh. Refresh cancels each active
 * entry's earlier schedule and schedules it again, moving any time outside the allowed hours into
 * the next allowed hour. Each template keeps its platform id, use count and stamped post time in
 * PlayerPrefs under its lookup string, so this state survives restarts.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

using Prime31;
using Localization;

public class NotificationManager : MonoBehaviour
{
	// works 10am - 6pm	
	static float EarlyLimit = 10;
	/// <summary>
	/// Both limits are compared with the integer DateTime.Hour, so an hour of 17 still passes and
	/// posts can land anywhere from 10:00 to 17:59.
	/// </summary>
	static float LateLimit = 17;
	
	 // Currently we want to force a push notification every:
    // 48 hours if they've completed initial co-op matches
    public static float MP_HoursTilInitial = 0.5f;
    public static float MP_HoursTilRemind = 48;

    /// <summary>
    /// Init aims at the next occurrence of this weekday at UTC midnight; on the reset day itself it
    /// aims a full week ahead.
    /// </summary>
    public static int TournyResetDay = 1;  // 0 is sunday
    /// <summary>
    /// TM_End is scheduled this many hours before the reset, and only when more than this many
    /// hours remain.
    /// </summary>
    public static float TournyWarningB4Hours = 12;

	public static float CharChallWarningB4Hours = 12;

    /// <summary>
    /// Init picks entries by position (0, 1, 3 and 4), so the order matters. A fourth argument
    /// other than -1 is a delay counted from every Refresh, and -1 means the stamped post time is
    /// used instead. The fifth argument caps how many times the notification may be received.
    /// Refresh builds its text from localized keys or the override fields, and it logs an error
    /// when the text still contains {0}.
    /// </summary>
    public static NotificationData[] NotificationTemplates = new NotificationData[]
    {
        new NotificationData("BasicRemind", "Boom Time!", "Make things Go Boom in Boom Town!", 24),
        new NotificationData("MP_Initial", "Boom Battle!", "Other players are looking to Boom Battle with you!", -1, 1),
        new NotificationData("MP_Remind", "Boom Battle!", "Boom Battle to Be the Best!"),
        new NotificationData("TM_Begin", "New Tournament!", "New Leagues set! Play for your chance to win this Tournament’s exclusive prizes."),
        new NotificationData("TM_End", "Hurry Up!", "This week’s Tournament is almost over! Boom Battle your way to the top!"),
        new NotificationData("CC_Begin", "{0}", "New Character Event has started! Play now to unlock {0}!"),
        new NotificationData("CC_End", "{0}", "Time’s running out! Only 12 hours left to earn {0}.")
    };

    public delegate void EmptyEvent();
    /// <summary>
    /// Invoked by Refresh before any entry is rescheduled, so subscribers can change active entries
    /// first.
    /// </summary>
    public static EmptyEvent PreNotificationRefresh;

    public static bool hasInit { get; private set; }
    
    // To stall out building the notification templates til after the
    // save data is loaded (cached already since it's an easy PlayerPrefs check)
    static int cachedTutLevel = -1;
    /// <summary>
    /// Returns at once after the first run, so the active list and the plugin listener are never
    /// added twice. Tutorial progress is cached before RegisterForNotifications runs, because the
    /// ShouldRegisterState setter depends on it.
    /// </summary>
    public static void Init()
    {
        if (NotificationManager.hasInit)
            return;
        
        if (cachedTutLevel == -1)
            cachedTutLevel = SaveData.TutorialLevel;

        // Always refresh initial notification
        ActiveNotifications.Add(NotificationTemplates[0]);
        
        // Add in initial notifiaction if necessary
        DC.Log("Try scheduling MP_Initial; Uses: " + NotificationTemplates[1].Uses + "; Max Uses: " + NotificationTemplates[1].maxUses);
        
        // Only add if not done with it
        if (NotificationTemplates[1].Uses < NotificationTemplates[1].maxUses)
        {
            // Only need this setting once ever
            if (NotificationTemplates[1].StaticPostStamp == DateTime.MinValue)
            {
                // The stamp is kept in PlayerPrefs, so later launches keep the original target
                // instead of restarting the half-hour countdown.
                NotificationTemplates[1].SetPostTime(MP_HoursTilInitial);
            }

            ActiveNotifications.Add(NotificationTemplates[1]);
            DC.Log("MP_Initial added to active list");
        }
        
        // Calculate Tourny start/end times
        // Calculate when a weekend hits
        DateTime date = new DateTime();
        // Trace with Monday as the reset day: on Wednesday (3), 3 >= 1, so it adds 1 + 7 - 3 = 5
        // days and reaches Monday. On Sunday (0) it adds 1 day. On Monday it adds 7 days, to the
        // following Monday.
        date = DateTime.UtcNow;
        if ((int)date.DayOfWeek >= TournyResetDay)
            date = date.AddDays(TournyResetDay + 7 - (int)date.DayOfWeek);
        else
            date = date.AddDays(TournyResetDay - (int)date.DayOfWeek);
        // Clear out Time
        date = date.AddHours(-date.Hour).AddMinutes(-date.Minute).AddSeconds(-date.Second).AddMilliseconds(-date.Millisecond);
        // date came from UtcNow, so it is converted to local time before it is compared with
        // DateTime.Now below.
        date = date.ToLocalTime();

        TimeSpan span = date.Subtract(DateTime.Now);
        // SetPostTime moves this into the allowed hours. For example, a reset at local midnight
        // posts at about 10:00.
        NotificationTemplates[3].SetPostTime((float)span.TotalHours);
        
        // Only activate ones we're within warning limits
        // Adding the Ending never hurts though
        ActiveNotifications.Add(NotificationTemplates[3]);
        // Example: with 30 hours left, TM_End is set for 18 hours from now. maxDate makes Refresh
        // drop it if the hour clamp would push it past the reset.
        if (span.TotalHours > TournyWarningB4Hours)
        {
            NotificationTemplates[4].SetPostTime((float)span.TotalHours - TournyWarningB4Hours);
            NotificationTemplates[4].maxDate = date;
            ActiveNotifications.Add(NotificationTemplates[4]);
        }

		// Refresh does nothing until this flag is set, so registering here lets the Refresh at the
		// end of Init schedule something.
		if (!RegisteredForNotifications)
		{
			RegisterForNotifications();
		}
		
        // Setup listener
        EtceteraAndroidManager.notificationReceivedEvent += (string s) =>
        {
            // Refresh stores the lookup as the notification's extra data, so that string comes
            // back here and selects the entry. Empty strings are ignored.
            if (s != string.Empty)
            {
                DC.Log("Recieved Notification? " + s, DC.Person.Ixrolia, "Notification");
                NotificationManager.RecieveNotification(s);
            }
        };

		// The flag is set before Refresh, which does not check it.
		NotificationManager.hasInit = true;
		NotificationManager.Refresh();
    }
    
    /// <summary>
    /// Stored in PlayerPrefs and only ever raised. Writes are dropped while the cached tutorial
    /// level is -1 (before Init) or 0.
    /// </summary>
    public static int ShouldRegisterState
    {
        get { return PlayerPrefs.GetInt("Notif_SRS",0); }
        set
        {
            if (cachedTutLevel > 0 && value > ShouldRegisterState)
                PlayerPrefs.SetInt("Notif_SRS", value);
        }
    }

    public static bool RegisteredForNotifications
    {
        get { return PlayerPrefs.GetInt("Notif_Reg", 0) == 1; }
        set { PlayerPrefs.SetInt("Notif_Reg",value ? 1 : 0); }
    }

    /// <summary>
    /// Only logs and sets the two stored flags; it makes no plugin call.
    /// </summary>
    public static void RegisterForNotifications()
    {
        DC.Log("Registering for Notifications", DC.Person.Ixrolia, "Notifications");

		NotificationManager.ShouldRegisterState = 2;
		NotificationManager.RegisteredForNotifications = true;

    }

    public static List<NotificationData> ActiveNotifications = new List<NotificationData>();

    /// <summary>
    /// Returns the first active entry with this lookup. If none is active and addIfInactive is set,
    /// it appends the shared template object itself, without checking its use count, and may
    /// reschedule every entry. Returns null when nothing matches.
    /// </summary>
    public static NotificationData FindActive(string lookup, bool addIfInactive = false, bool refreshIfInactive = false)
    {
        for (int i = 0; i < ActiveNotifications.Count; ++i)
        {
            if (ActiveNotifications[i] != null && ActiveNotifications[i].lookup == lookup)
                return ActiveNotifications[i];
        }

        if (addIfInactive)
        {
            for (int i = 0; i < NotificationTemplates.Length; ++i)
            {
                if (NotificationTemplates[i].lookup == lookup)
                {
                    ActiveNotifications.Add(NotificationTemplates[i]);
                    if (refreshIfInactive)
                        Refresh();
                    return NotificationTemplates[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Linear scan of the template table; returns null for an unknown lookup.
    /// </summary>
    public static NotificationData FindTemplate(string lookup)
    {
        for (int i = 0; i < NotificationTemplates.Length; ++i)
        {
            if (NotificationTemplates[i].lookup == lookup)
                return NotificationTemplates[i];
        }

        return null;
    }

    /// <summary>
    /// Removing the entry from the active list keeps later Refresh calls from scheduling it again.
    /// The template object stays in the table, so it can be re-added.
    /// </summary>
    public static void CancelNotification(NotificationData nd)
    {
        if (ActiveNotifications.Contains(nd))
            ActiveNotifications.Remove(nd);
        nd.Cancel();
    }

    /// <summary>
    /// Each entry cancels its previous platform id before it schedules again, so repeated calls do
    /// not stack duplicate notifications.
    /// </summary>
    public static void Refresh()
    {
        if (!RegisteredForNotifications)
            return;
        
        // Normal flow it just checks, but might as well keep us current before refreshing non the less
        EtceteraAndroid.checkForNotifications();
        if (PreNotificationRefresh != null)
            PreNotificationRefresh();
        
        // Cancel any/all notifications prior to refreshing
        for (int i = 0; i < ActiveNotifications.Count; ++i)
        {
            if (ActiveNotifications[i] != null)
                ActiveNotifications[i].Refresh();
        }
    }

    /// <summary>
    /// Searches only the active list, so a lookup that is no longer active is logged as an error
    /// and ignored. Clearing regID stops the next Refresh from cancelling an id that has already
    /// fired.
    /// </summary>
    public static void RecieveNotification(string lookup)
    {
        NotificationData nd = null;

        foreach (var n in ActiveNotifications)
        {
            if (n != null && n.lookup == lookup)
            {
                nd = n;
                break;
            }
        }

        if (nd == null)
        {
            DC.Error("Tried to recieve notification but couldn't find it: " + lookup, DC.Person.Ixrolia, "Notification");
            return;
        }

        // Increase shows
        nd.Uses++;

        // Get rid of the ID because it's already fired
        nd.regID = -1;

        // More switch options for doing things like
        // wiping save data no longer relevant cause you got the notification now
        switch (nd.lookup)
        {   
            case "MP_Initial":
                ActiveNotifications.Remove(nd);
                // Prevents wasting extra checks when active notifications is cleared out
                break; 
        }
    }

    /// <summary>
    /// Moves a time outside the allowed hours to exactly the next 10:00. Example: 07:45 gains 3
    /// hours and loses 45 minutes, giving 10:00. 19:20 gains 24 - 19 + 10 = 15 hours and loses 20
    /// minutes, giving 10:00 the next day. Milliseconds are kept.
    /// </summary>
    public static DateTime ClampTime(DateTime time)
    {
        if (time.Hour < EarlyLimit)
            time = time.AddHours(EarlyLimit - time.Hour).AddMinutes(-time.Minute).AddSeconds( - time.Second);
        else if (time.Hour > LateLimit)
            time = time.AddHours(24 - time.Hour + EarlyLimit).AddMinutes(-time.Minute).AddSeconds(-time.Second);

        return time;
    }

    /// <summary>
    /// The same instance sits in the template table and in the active list, so any change to one is
    /// seen through both. Persisted values are keyed only by lookup, so two entries with the same
    /// lookup would share stored state.
    /// </summary>
    public class NotificationData
    {
        public string lookup;
        /// <summary>
        /// In-memory cache of the stamped time. MinValue means it has not been loaded or set.
        /// </summary>
        DateTime staticPostStamp;

        public string tickerText;
        public string descriptionText;
        /// <summary>
        /// When not empty, the two override fields replace the localized ticker and description in
        /// Refresh.
        /// </summary>
        public string overrideTicker;
        public string overrideDescription;

        // Max date is to avoid pushing for things like tournaments after their resets, etc
        public DateTime maxDate = DateTime.MaxValue;

        // Only one type or the other
        public float hoursTilPost = -1;
        /// <summary>
        /// Refresh stops scheduling once Uses reaches this. The default is effectively unlimited.
        /// </summary>
        public int maxUses = int.MaxValue;

        public NotificationData(string devTitle, string popupText, string description, float hoursTil = -1, int maxShows = int.MaxValue)
        {
            lookup = devTitle;
            tickerText = popupText;
            descriptionText = description;
            hoursTilPost = hoursTil;
            maxUses = maxShows;
        }

        /// <summary>
        /// Stored under lookup + "_NotID". -1 means nothing is scheduled.
        /// </summary>
        public int regID
        {
            get { return PlayerPrefs.GetInt(lookup + "_NotID", -1); }
            set{ PlayerPrefs.SetInt(lookup + "_NotID", value); }
        }
        
        public int Uses
        {
            get { return PlayerPrefs.GetInt(lookup + "_U",0);}
            set { PlayerPrefs.SetInt(lookup + "_U",value); }
        }

        /// <summary>
        /// Loads the value lazily from PlayerPrefs. It is stored with DateTime.ToString and read
        /// back with TryParse, both in the current culture. A failed parse leaves MinValue, which
        /// reads as not set, and the cache is then read again on each call.
        /// </summary>
        public DateTime StaticPostStamp
        {
            get
            {
                if (staticPostStamp == DateTime.MinValue)
                {
                    if (!PlayerPrefs.HasKey(lookup + "_STS"))
                        return staticPostStamp;

                    DateTime.TryParse(PlayerPrefs.GetString(lookup + "_STS",DateTime.MinValue.ToString()), out staticPostStamp);
                }

                return staticPostStamp;
            }
            // Writes the cache and PlayerPrefs, then calls SaveData.Save.
            set
            {
                staticPostStamp = value;
                PlayerPrefs.SetString(lookup + "_STS", staticPostStamp.ToString());
                SaveData.Save();

                DC.Log("Setting " + lookup + "_STS; Now: " + PlayerPrefs.GetString(lookup + "_STS"), DC.Person.Ixrolia, "Notification");
            }
        }

        /// <summary>
        /// Reads the same _Ticker key as localizedTicker.
        /// </summary>
        public string localizedTitle
        {
            get
            {
                return Manager.Get("Notification_" + this.lookup + "_Ticker");
            }
        }

        public string localizedTicker
        {
            get
            {
                return Manager.Get("Notification_" + this.lookup + "_Ticker");
            }
        }

        public string localizedDescription
        {
            get
            {
                return Manager.Get("Notification_" + this.lookup + "_Description");
            }
        }

        /// <summary>
        /// Trace: at 17:40 with 0.5 hours, d is 18:10, and hour 18 &gt; 17 adds 24 - 18 + 10 = 16,
        /// so the stamp is 10:10 the next day. The stamp is stored even when the method returns
        /// false for passing maxDate.
        /// </summary>
        public bool SetPostTime(float hoursTil)
        {
            DateTime d = DateTime.Now.AddHours(hoursTil);
            DC.Log("Try Setting " + lookup + " STS; Now: " + d.ToString(),DC.Person.Ixrolia,"Notification");

            if (d.Hour < EarlyLimit)
                hoursTil += EarlyLimit - d.Hour;
            else if (d.Hour > LateLimit)
                hoursTil += 24 - d.Hour + EarlyLimit;

            StaticPostStamp = DateTime.Now.AddHours(hoursTil);

            // Past the max date, we don't schedule anything
            if (StaticPostStamp.Subtract(maxDate).TotalSeconds > 0d)
                return false;

            return true;
        }

        /// <summary>
        /// Steps, in order: cancel the old id, stop if used up, pick the delay (fixed hours or time
        /// until the stamp), skip it if already past, clamp it to allowed hours, drop it if it
        /// falls after maxDate, then schedule. A fixed delay such as BasicRemind's 24 counts from
        /// every Refresh, so each refresh pushes it forward.
        /// </summary>
        public void Refresh()
        {
            if (regID != -1)
                EtceteraAndroid.cancelNotification(regID);

            // If we don't even have uses left, let's not even bother
            if (Uses >= maxUses)
                return;

            
            // Figure out when notification should be starting
            float startTime = -1;
            if (hoursTilPost != -1)
            {
                startTime = hoursTilPost;
            }
            else if (StaticPostStamp != DateTime.MinValue)
            {
                startTime = (float)StaticPostStamp.Subtract(DateTime.Now).TotalHours;
            }
            else
            {
                DC.Error("No active timer for Notification: " + lookup, DC.Person.Ixrolia, "Notification");
                return; // Guess we don't post this one!
            }

            // No point if the time has already elapsed
            if (startTime <= 0)
                return;

            // If after scheduling the time falls outside of hours, adjust it
            DateTime d = DateTime.Now.AddHours(startTime);
            
            // Example: at 20:00 with a 24 hour delay, d falls at 20:00 the next day, so 24 - 20 +
            // 10 = 14 hours are added. The total of 38 hours lands at 10:00 two days later.
            if (d.Hour < EarlyLimit)
                startTime += EarlyLimit - d.Hour;
            else if (d.Hour > LateLimit)
                startTime += 24 - d.Hour + EarlyLimit;

            // Final recalculation
            // No point setting up notifications we'll never use
            d = DateTime.Now.AddHours(startTime);
            // This check runs after the clamp, so a time pushed past maxDate is not scheduled.
            if (d.Subtract(maxDate).TotalSeconds > 0d)
                return;

            // Create the notification
            AndroidNotificationConfiguration c = new AndroidNotificationConfiguration((long)(startTime * 60 * 60), // Post time
                string.IsNullOrEmpty(overrideTicker) ? localizedTicker : overrideTicker, // Text next to icon when it shows up
                string.IsNullOrEmpty(overrideDescription) ? localizedDescription : overrideDescription, // Description area
                string.IsNullOrEmpty(overrideTicker) ? localizedTicker : overrideTicker); // Reappear text in notifications
            
            // Stick the lookup on to identify when it comes back
            c.extraData = lookup;

            // The returned id is persisted so that a later Refresh or Cancel can withdraw this
            // notification.
            regID = EtceteraAndroid.scheduleNotification(c);
            // The notification is already scheduled; this only logs text whose placeholder was not
            // filled in.
            if ((string.IsNullOrEmpty(overrideDescription) ? localizedDescription : overrideDescription).Contains("{0}"))
            {
                DC.Error("Notification: " + lookup + " Has an incomplete description: " + (string.IsNullOrEmpty(overrideDescription) ? localizedDescription : overrideDescription));
            }

            if ((string.IsNullOrEmpty(overrideTicker) ? localizedTicker : overrideTicker).Contains("{0}"))
            {
                DC.Error("Notification: " + lookup + " Has an imcomplete ticker/title: " + (string.IsNullOrEmpty(overrideTicker) ? localizedTicker : overrideTicker));
            }

            DC.Log("Scheduled notification: " + lookup + " to fire in " + (long)(startTime * 60 * 60) + " seconds; Desc: " + (string.IsNullOrEmpty(overrideDescription) ? localizedDescription : overrideDescription) + "; Ticker: " + (string.IsNullOrEmpty(overrideTicker) ? localizedTicker : overrideTicker), DC.Person.Ixrolia, "Notification");
        }

        /// <summary>
        /// Clears the stored id even when nothing was scheduled.
        /// </summary>
        public void Cancel()
        {
            if (regID != -1)
                EtceteraAndroid.cancelNotification(regID);

            regID = -1;
        }
    }
}
