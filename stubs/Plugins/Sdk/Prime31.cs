// Stand-in for Prime31 Etcetera (notifications: recorded and printed, nothing posted) and Play Game Services (signs in the local profile).
using System;
using System.Collections.Generic;

namespace Prime31
{
    public class AndroidNotificationConfiguration
    {
        public long secondsFromNow;
        public string title, subtitle, tickerText, extraData;
        public AndroidNotificationConfiguration(long secondsFromNow, string title, string subtitle, string tickerText)
        {
            this.secondsFromNow = secondsFromNow; this.title = title; this.subtitle = subtitle; this.tickerText = tickerText;
        }
    }

    public class EtceteraAndroidManager
    {
        // Raised only when the app is opened from a notification, which never happens here.
        public static event Action<string> notificationReceivedEvent;
    }

    public static class EtceteraAndroid
    {
        public static readonly Dictionary<int, AndroidNotificationConfiguration> Scheduled = new Dictionary<int, AndroidNotificationConfiguration>();
        static int nextId = 1;

        public static void checkForNotifications() { }

        public static int scheduleNotification(AndroidNotificationConfiguration c)
        {
            int id = nextId++;
            Scheduled[id] = c;
            Console.WriteLine("[Notify] scheduled #" + id + " in " + c.secondsFromNow + "s: " + c.title + " | " + c.subtitle + " | " + c.extraData);
            return id;
        }

        public static void cancelNotification(int id)
        {
            if (Scheduled.Remove(id)) Console.WriteLine("[Notify] cancelled #" + id);
        }
    }

    public class GPGPlayerInfo
    {
        public string name, playerId;
    }

    public class GPGManager
    {
        public static event Action<string> authenticationSucceededEvent;
        public static event Action<string> authenticationFailedEvent;
        internal static void Succeeded(string id) { authenticationSucceededEvent?.Invoke(id); }
    }

    public static class PlayGameServices
    {
        static GPGPlayerInfo player;

        /// <summary>
        /// Succeeds at once, with an id derived from the profile name, and never raises
        /// authenticationFailedEvent; the Play Games plugin signs in asynchronously and can fail.
        /// </summary>
        public static void attemptSilentAuthentication()
        {
            player = new GPGPlayerInfo { name = SdkLocal.ProfileName, playerId = "g" + SdkLocal.ProfileDigits(20) };
            GPGManager.Succeeded(player.playerId);
        }

        // The interactive sign-in: the local profile, as the silent one.
        public static void authenticate() { attemptSilentAuthentication(); }

        public static bool isSignedIn() { return player != null; }

        public static void signOut() { player = null; }

        public static GPGPlayerInfo getLocalPlayerInfo() { return player; }
    }
}
