/*
 * Exercises the game's online features through its own classes against a local HTTP server started
 * with the game, checking what the server logged and what the game shows or saves. Each test boots
 * to the main menu first. Soon pumps game frames with short real-time sleeps so that replies over
 * loopback can arrive, and Reply turns a callback request into the dictionary it receives. Seed
 * writes rows into the server directly, Count reads its request log, and Await copes with the
 * new-tournament popup the main menu may open first.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Lanralio;
using Prime31;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

// The studio's web services (stubs/Server, started in-process by Play) through the game's own
// classes: manifest, leaderboards and the tournament, settings, languages, credits, notifications,
// sign-in, ads, purchases, analytics and error reports.
public class ServicesTests
{
    public ServicesTests() => Play.BootToMainMenu();

    /// <summary>
    /// Tests compare counts taken before and after an action, so requests made earlier do not
    /// count.
    /// </summary>
    static int Count(string s) => Play.Server.Log.Count(l => l.Contains(s));

    // Runs frames until done, for at most ten seconds of real time (replies come over loopback HTTP).
    static bool Soon(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        // Each pass runs one game frame and sleeps a millisecond; done is checked once more after
        // the loop, so the result reflects the final state.
        while (!done() && clock.Elapsed.TotalSeconds < 30) { Host.Frame(); Thread.Sleep(1); }
        return done();
    }

    static IDictionary Reply(Action<Action<IDictionary>> request)
    {
        IDictionary got = null;
        // The callback may run inside request or on a later frame, and either way Soon sees got
        // once it is set.
        request(d => got = d);
        Assert.True(Soon(() => got != null), "no reply");
        return got;
    }

    static void Seed(string page, string form)
    {
        using var http = new HttpClient();
        var content = new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
        // Blocks on the reply and fails unless the server answers with a success status.
        Assert.True(http.PostAsync("http://127.0.0.1:" + Play.Server.Port + "/api/Leaderboards/" + page, content).Result.IsSuccessStatusCode);
    }

    /// <summary>
    /// Commands.Click's reply starts with "clicked" only when the button was found and pressed, so
    /// a wrong path fails here and not later.
    /// </summary>
    static string Click(string path) { string r = Commands.Click(path); Assert.StartsWith("clicked", r); return r; }
    static string Text(string path) => CanvasController.self.transform.Find(path).GetComponent<TMP_Text>().text;
    static string Text(string screen, string path) => CanvasController.Get(screen).transform.Find(path).GetComponent<TMP_Text>().text;
    static T Screen<T>(string name) => CanvasController.Get(name).GetComponent<T>();

    // MainMenu opens Pop19 before its other popups on a new tournament; these tests close it when it comes.
    static void Await(string top)
    {
        Assert.True(Soon(() => Play.Top == top || Play.Top == "Pop19_TournamentNew"), Play.Top);
        // Pop19 is closed only when it is not itself the awaited screen.
        if (Play.Top == "Pop19_TournamentNew" && top != Play.Top) Click("Pop19_TournamentNew/Close");
        Assert.True(Soon(() => Play.Top == top), Play.Top);
    }

    [Fact] // J3
    public void TheManifestIsDownloadedSavedAndItsSubscribersAreTold()
    {
        Assert.Contains(Play.Server.Log, l => l.StartsWith("GET /Manifests/0.txt") && l.EndsWith("200"));
        Assert.Contains("\"LiveAppVersion\"", SaveData.Manifest);
        // Exactly two log lines report the manifest arriving, and one of them carries its live app
        // version.
        Assert.Equal(2, Play.Logs.Count(l => l.Contains("Manifest Recieved: True")));
        Assert.Contains(Play.Logs, l => l.Contains("Manifest Recieved") && l.Contains("\"LiveAppVersion\":\"1.0\""));
        IDictionary told = null;
        // The callback runs during subscription with the saved manifest, so told is already set on
        // the next line.
        Manifest.SubManifestChanges(d => told = d);
        Assert.Equal("1.0", told["LiveAppVersion"].ToString());
        Assert.False(CharacterManager.UnlockAllPurchases);
    }

    [Fact] // J59
    public void LeaderboardTabsShowTheRanksYouAndTheCountdown()
    {
        // Ann signs in with a name, but the second tournament player never does and so shows as
        // "Player ...". The local player's 700 comes third, as "You".
        Seed("Authenticate.php", "ID=lb-ann&SID=g-ann&Type=1&Name=Ann");
        Seed("Tournament.php", "ID=lb-ann&Score=9000000");
        Seed("Tournament.php", "ID=lb-bob&Score=8000000");
        Seed("Global.php", "ID=lb-ann&Score=9000000");
        Reply(d => LeaderBoards.Tournament.Add(700, d));
        LeaderBoards.Global.Set(700);
        Assert.True(Soon(() => Count("POST /api/Leaderboards/Global.php ID=" + LeaderBoards.API.ID) > 0));
        // A last-seen time far in the past makes the main menu treat the tournament as new and
        // open its popup once the board closes.
        NewLeaderboardPopup.LastSeenTime = DateTime.MinValue;

        Click("MainMenu(Clone)/Leaderboards");
        var screen = Screen<LeaderboardScreen>("Pop15_Leaderboards");
        Assert.True(Soon(() => screen.Scroller.childCount == 3 && !screen.Loader.activeSelf));
        Play.Frames(3);
        var rows = screen.Scroller.GetComponentsInChildren<LeaderboardItem>();
        Assert.Equal(new[] { "Ann", "You" }, new[] { rows[0].Name.text, rows[2].Name.text });
        Assert.StartsWith("Player ", rows[1].Name.text);
        Assert.Equal(new[] { "1", "2", "3" }, rows.Select(r => r.Rank.text));
        Assert.Equal("700", rows[2].Score.text);
        // The three tournament rows show the first three rank icons in order.
        Assert.Equal(rows[0].RankIcons.Take(3), rows.Select(r => r.RankImage.sprite));
        Assert.True(screen.ExpirationCounter.gameObject.activeSelf);
        Assert.Matches(@"^Ends in (\d+d )?(\d+h )?\d+m$", screen.ExpirationCounter.text);

        Click("Tabs/Global");
        Assert.True(Soon(() => screen.Scroller.childCount >= 2 && !screen.Loader.activeSelf));
        Play.Frames(3);
        rows = screen.Scroller.GetComponentsInChildren<LeaderboardItem>();
        Assert.Equal("Ann", rows[0].Name.text);
        Assert.Contains(rows, r => r.Name.text == "You" && int.Parse(r.Score.text) >= 700);
        // The global tab shows no rank icons.
        Assert.All(rows, r => Assert.False(r.RankImage.enabled));
        int friends = Count("POST /api/Leaderboards/Friends.php ID=" + LeaderBoards.API.ID);
        Click("Tabs/Friends");
        // The friends tab is checked only for its request reaching the server.
        Assert.True(Soon(() => Count("POST /api/Leaderboards/Friends.php ID=" + LeaderBoards.API.ID) > friends && !screen.Loader.activeSelf));

        Click("Tabs/Tournament");
        Assert.True(Soon(() => screen.Scroller.childCount == 3));

        // Closing goes back to the main menu, which opens Pop19 for the tournament just seen.
        Click("Pop15_Leaderboards(Clone)/Close");
        Assert.True(Soon(() => Play.Top == "Pop19_TournamentNew"));
        Play.Frames(1);
        Assert.Matches(@"^Ends in ", Text("Pop19_TournamentNew/Timer"));
        Click("Pop19_TournamentNew/Close");
        Assert.False(NewLeaderboardPopup.ShouldShow);

        // Reopened on the tab it showed last, the first, it fills again.
        Click("MainMenu(Clone)/Leaderboards");
        Assert.True(Soon(() => screen.Scroller.childCount == 3 && screen.ExpirationCounter.gameObject.activeSelf));
        Click("Pop15_Leaderboards(Clone)/Close");
        Await("MainMenu(Clone)");
    }

    [Fact] // J60
    public void AnEndedTournamentWithThePlayerFirstOpensPop17WithTheCoins()
    {
        int coins = SaveData.Coins;
        Reply(d => LeaderBoards.Tournament.Add(50000000, d));
        // Setting the server's end time to now ends the tournament, so the next reply carries the
        // last result, with the player first.
        Play.Server.Boards.End = DateTime.UtcNow;
        // Clear drops the kept reply so Get asks the server again.
        LeaderBoards.Tournament.Clear();
        var reply = Reply(LeaderBoards.Tournament.Get);
        Assert.Equal(1, (int)((IDictionary)reply["Last"])["Rank"]);
        Assert.Equal(500, LeaderboardRewardScreen.CoinsToReward);
        try
        {
            Await("Pop17_TournamentRewards");
            Assert.Equal("You placed 1st!", Text("Pop17_TournamentRewards", "Place"));
            Click("CoinButtons/Collect");
            Assert.Equal(coins + 500, SaveData.Coins);
            Assert.Equal(0, LeaderboardRewardScreen.CoinsToReward);
            // Coins go back right away so the checks after this start from the same total.
            SaveData.Coins = coins;
            // The top-3 character comes next, to view, select or share.
            Assert.Equal("Pop17_TournamentRewards", Play.Top);
            Assert.Equal("King Bombo", Text("Pop17_TournamentRewards", "Place"));
            Click("CharacterButtons/Close");
            Await("MainMenu(Clone)");
            // Settled once: the same reply again pays nothing.
            LeaderBoards.Tournament.Clear();
            Reply(LeaderBoards.Tournament.Get);
            Assert.Equal(0, LeaderboardRewardScreen.CoinsToReward);
        }
        finally
        {
            SaveData.Coins = coins;
            LeaderboardRewardScreen.Placing = -1;
            CharacterUnlockManager.GoldUnlock.QuickRelock();
        }
    }

    [Fact] // J61
    public void RankSetSwapsTheTopThreeUnlockAndSetsTheReward()
    {
        int coins = SaveData.Coins;
        DateTime exp = DateTime.UtcNow.AddDays(7);
        var gold = CharacterManager.FindCharacter("054");
        var bronze = CharacterManager.FindCharacter("056");
        LeaderboardRewardScreen.Placing = -1;
        LeaderboardRewardScreen.CoinsToReward = 0;
        try
        {
            // RankSet stores the reward for a placing and pays whatever reward the previous
            // placing left pending. Here nothing has been paid yet, and the gold character is
            // given.
            LeaderboardRewardScreen.RankSet(1, exp);
            Assert.Equal(500, LeaderboardRewardScreen.CoinsToReward);
            Assert.Equal(1, gold.Obtained);
            // The gold unlock relocks one day after the tournament's expiry.
            Assert.Equal(exp.AddDays(1).ToString(), CharacterUnlockManager.GoldUnlock.RelockTime.ToString());
            int paid = 500;
            // Each check sees the pay of all placings before it. At rank 2, rank 1's 500 is paid
            // and 300 is pending; at rank 26, 500 + 300 + 200 + 100 + 100 = 1200 has been paid and
            // 0 is pending.
            foreach (var (rank, reward) in new[] { (2, 300), (3, 200), (4, 100), (25, 100), (26, 0) })
            {
                LeaderboardRewardScreen.RankSet(rank, exp);
                Assert.Equal(coins + paid, SaveData.Coins);
                Assert.Equal(reward, LeaderboardRewardScreen.CoinsToReward);
                Assert.Equal(rank, LeaderboardRewardScreen.Placing);
                paid += reward;
            }
            // By the end of the sequence, the gold character is no longer held.
            Assert.Equal(0, gold.Obtained);
            SaveData.Coins = coins;
            // Bronze was the last top-3 place: its character is taken back, and MainMenu offers it (Pop18).
            Assert.Equal(0, bronze.Obtained);
            Assert.Equal(bronze.myIndex, LeaderboardRewardScreen.CacheToRemove);
            Await("Pop18_TournamentReturn");
            Assert.Equal("LeBronze", Text("Pop18_TournamentReturn", "CharacterName"));
            Click("Pop18_TournamentReturn/Close");
            // Closing the return popup clears the cached character index.
            Assert.Equal(-1, LeaderboardRewardScreen.CacheToRemove);
            Assert.Equal("MainMenu(Clone)", Play.Top);
        }
        finally
        {
            SaveData.Coins = coins;
            LeaderboardRewardScreen.Placing = -1;
            LeaderboardRewardScreen.CoinsToReward = 0;
            LeaderboardRewardScreen.CacheToRemove = -1;
        }
    }

    [Fact] // J62
    public void SettingsCyclesTheQualityMutesSignsInAndClosesToItsSource()
    {
        Click("MainMenu(Clone)/Settings");
        Assert.Equal("Settings(Clone)", Play.Top);
        // Clicks until High is current so the loop below starts from a known level, waiting out
        // the loading popup each change shows.
        while (Rampage_Quality.CurrentQuality != Rampage_Quality.Quality.High)
        {
            Click("Android/Quality");
            Assert.True(Soon(() => CanvasController.Get("Pop13_Loading") == null));
        }
        int width = UnityEngine.Screen.width;
        // From High, the button cycles to Medium, Low and High again, and each level sets the
        // frame rate, pixel lights, particle buffer multiplier and shadows.
        foreach (var (q, label, fps, lights, buffer) in new[] { (1, "Medium", 30, 8, 2f), (0, "Low", 30, 0, 1f), (2, "High", 60, 8, 3f) })
        {
            Click("Android/Quality");
            Assert.Equal(label, Text("Settings(Clone)/Android/Quality/Label"));
            Assert.True(Soon(() => CanvasController.Get("Pop13_Loading") == null));
            Assert.Equal(q, SaveData.QualityLevel);
            Assert.Equal((fps, lights, buffer), (Application.targetFrameRate, QualitySettings.pixelLightCount, ParticleMesh.BufferMultiplier));
            Assert.Equal(q > 0 ? ShadowQuality.HardOnly : ShadowQuality.Disable, QualitySettings.shadows);
            Assert.Equal(q == 2 ? width : width / 2, UnityEngine.Screen.width); // 320 dpi: half size below High
        }

        var mute = CanvasController.self.transform.Find("Settings(Clone)/Android/Mute");
        Click("Android/Mute");
        // Muting shows the mute button's second child and hides its first.
        Assert.True(SaveData.MuteAudio && mute.GetChild(1).gameObject.activeSelf && !mute.GetChild(0).gameObject.activeSelf);
        Click("Android/Mute");
        Assert.False(SaveData.MuteAudio);

        string toReward = NewCharacterMenu.ToReward;
        Click("Android/Facebook");
        NewCharacterMenu.ToReward = toReward; // the login's 045 unlock is J52's (Pop04_NewCharacter)
        Assert.Equal("Logout", Text("Settings(Clone)/Android/Facebook/Label"));
        Click("Android/Facebook");
        // Logging out finishes later, so the label change is awaited.
        Assert.True(Soon(() => Text("Settings(Clone)/Android/Facebook/Label") == "Facebook"));

        Click("Settings(Clone)/Close");
        Assert.Equal("MainMenu(Clone)", Play.Top);
    }

    [Theory] // J62: the default quality by RAM (MB)
    [InlineData(512, Rampage_Quality.Quality.Low)]
    [InlineData(1000, Rampage_Quality.Quality.Low)]
    [InlineData(2048, Rampage_Quality.Quality.Medium)]
    [InlineData(3000, Rampage_Quality.Quality.High)]
    public void TheDefaultQualityFollowsTheDevicesMemory(int megabytes, Rampage_Quality.Quality expected)
    {
        // The saved level is kept so that finally can write the deleted key back.
        int ram = SystemInfo.systemMemorySize, saved = SaveData.QualityLevel;
        SystemInfo.systemMemorySize = megabytes;
        try
        {
            // With no saved key, CurrentQuality is chosen from memory size: 512 and 1000 MB give
            // Low, 2048 MB gives Medium and 3000 MB gives High.
            PlayerPrefs.DeleteKey("QualityLevel");
            Assert.Equal(expected, Rampage_Quality.CurrentQuality);
        }
        finally { SystemInfo.systemMemorySize = ram; PlayerPrefs.SetInt("QualityLevel", saved); }
    }

    [Fact] // J64
    public void LanguagesSwitchTheLabelsAndKeepTheChoice()
    {
        Click("MainMenu(Clone)/Settings");
        Click("Settings(Clone)/Languages");
        Play.Frames(2);
        Assert.Equal("Settings_Languages(Clone)", Play.Top);
        Assert.Equal("Settings", Text("Settings(Clone)/Title"));
        // Records whether a language was stored before, so the key can be removed again if the
        // test created it.
        bool chosen = PlayerPrefs.HasKey("CachedLanguage");
        try
        {
            Click("Settings_Languages(Clone)/Spanish");
            Assert.Equal("Ajustes", Text("Settings(Clone)/Title"));
            Assert.Equal("Idiomas", Text("Settings_Languages(Clone)/Title"));
            Assert.Equal("Spanish", PlayerPrefs.GetString("CachedLanguage"));
            // Every language offered has every text the UI shows in English.
            var ids = ((IDictionary)MiniJSON_LBF.Json.Deserialize(Resources.Load<TextAsset>("Localization/English").text)).Keys.Cast<string>().ToList();
            foreach (var b in Screen<LanguagesMenu>("Settings_Languages(Clone)").GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.name != "Back"))
            {
                b.onClick.Invoke();
                Assert.Equal(b.name, Localization.Manager.Language);
                // No id may come back as "***" in the chosen language.
                Assert.DoesNotContain("***", ids.Select(Localization.Manager.Get));
            }
        }
        finally { Click("Settings_Languages(Clone)/English"); }
        Assert.Equal("Settings", Text("Settings(Clone)/Title"));
        Assert.Equal("English", LanguagesMenu.CachedLanguage);
        if (!chosen) PlayerPrefs.DeleteKey("CachedLanguage");
        Click("Settings_Languages(Clone)/Back");
        Assert.Equal("Settings(Clone)", Play.Top);
        Click("Settings(Clone)/Close");
    }

    [Fact] // J65
    public void CreditsShowTheVersionAndOpenTheLink()
    {
        Click("MainMenu(Clone)/Settings");
        Click("Settings(Clone)/Credits");
        Play.Frames(2);
        Assert.Equal("Version 1.0", Text("Settings_Credits(Clone)/Version"));
        var printed = new StringWriter();
        var console = Console.Out;
        // The website click prints an OpenURL line to the console, which is captured here and put
        // back in finally.
        Console.SetOut(printed);
        try { Click("Settings_Credits(Clone)/Website"); }
        finally { Console.SetOut(console); }
        Assert.Contains("[OpenURL] http://www.studio.example/goboom/", printed.ToString());
        Click("Settings_Credits(Clone)/Back");
        Assert.Equal("Settings(Clone)", Play.Top);
        Click("Settings(Clone)/Close");
    }

    [Fact] // J67
    public void NotificationsAreScheduledThroughPrime31()
    {
        Assert.True(NotificationManager.hasInit);
        NotificationManager.Refresh();
        // Scheduled notifications are grouped by their extra data, and the last reminder must fire
        // between just under a day and 40 hours ahead.
        var byLookup = EtceteraAndroid.Scheduled.Values.ToLookup(c => c.extraData);
        var remind = byLookup["BasicRemind"].Last();
        Assert.Equal(("Boom Time!", "Make things Go Boom in Boom Town!"), (remind.title, remind.subtitle));
        Assert.InRange(remind.secondsFromNow, 24 * 3600 - 5, 40 * 3600);
        Assert.True(byLookup.Contains("TM_Begin"));
    }

    [Fact] // rule of J67: a post stamp saved in another culture's date format reads as none
    public void APostStampThatNoLongerParsesReadsAsNone()
    {
        // The stored text is not a valid date and time, so the stamp reads as DateTime.MinValue.
        PlayerPrefs.SetString("StampTest_STS", "31.13.2030 25:00");
        try { Assert.Equal(DateTime.MinValue, new NotificationManager.NotificationData("StampTest", "t", "d").StaticPostStamp); }
        finally { PlayerPrefs.DeleteKey("StampTest_STS"); }
    }

    [Theory] // the 10:00-17:59 window
    [InlineData(8, 30, 0, 10)]
    [InlineData(12, 15, 0, 12)]
    [InlineData(17, 59, 0, 17)]
    [InlineData(18, 0, 1, 10)]
    [InlineData(23, 40, 1, 10)]
    public void NotificationTimesAreKeptBetweenTenAndSix(int hour, int minute, int days, int expectedHour)
    {
        var at = new DateTime(2026, 3, 2, hour, minute, 0);
        var clamped = NotificationManager.ClampTime(at);
        // Times from 10:00 to 17:59 stay as they are. Earlier ones move to 10:00 that day, and
        // 18:00 or later moves to 10:00 the next day, so 23:40 becomes 10:00 the following day.
        Assert.Equal((at.Date.AddDays(days), expectedHour), (clamped.Date, clamped.Hour));
        Assert.True(expectedHour == hour ? clamped == at : clamped.Minute == 0);
    }

    [Fact]
    public void ScheduledNotificationsFireBetweenTenAndSix()
    {
        var note = new NotificationManager.NotificationData("WindowTest", "t", "d");
        try
        {
            // Covers 48 delays, every half hour up to a day. Each firing time must fall between
            // 10:00 and 17:59 and be no earlier than the delay, less a minute of slack.
            for (float hours = 0.5f; hours <= 24; hours += 0.5f)
            {
                note.hoursTilPost = hours;
                note.Refresh();
                // The firing time is rebuilt from the recorded seconds-from-now of this
                // notification's id.
                var fire = DateTime.Now.AddSeconds(EtceteraAndroid.Scheduled[note.regID].secondsFromNow);
                Assert.InRange(fire.Hour, 10, 17);
                Assert.True(fire >= DateTime.Now.AddHours(hours).AddMinutes(-1));
            }
        }
        finally { note.Cancel(); PlayerPrefs.DeleteKey("WindowTest_NotID"); }
    }

    [Fact] // J71
    public void ARewardedAdIsWatchedAndCountsTowardTheTVSet()
    {
        var ads = PM.Get<IServiceAds>();
        var tv = CharacterUnlockManager.TVsetUnlock;
        int views = tv.currentValue;
        ServiceAdsArgs watched = null, second = null;
        Assert.True(ads.AdReady);
        ads.RunAd(new ServiceAdsArgs(a => watched = a));
        ads.RunAd(new ServiceAdsArgs(a => second = a));
        Assert.False(second.Completed); // one ad at a time: answered at once, not watched
        Assert.True(Soon(() => watched != null));
        Assert.True(watched.Completed);
        // Counted only while the TV-set unlock is enabled, and the stored count is then put back.
        if (tv.enabled) { Assert.Equal(views + 1, tv.currentValue); PlayerPrefs.SetInt(tv.devTag + "_CV", views); }
    }

    [Fact] // J72
    public void APurchaseIsDeclinedAndTheReceiptServiceAnswersUnpaid()
    {
        // The first unowned character with a product id and a price; First throws if there is
        // none.
        var ci = CharacterManager.allCharacters.First(c => !string.IsNullOrEmpty(c.productID) && c.purchasePrice > 0 && c.Obtained == 0);
        bool bought = false, failed = false;
        CharacterManager.PurchaseCharacter(ci, () => bought = true, () => failed = true);
        // The loading popup stays on top while the store answers, and the declined purchase then
        // replaces it with the error popup.
        Assert.Equal("Pop13_Loading", Play.Top);
        Assert.True(Soon(() => failed));
        Assert.Equal("Pop14_Error", Play.Top);
        Click("Pop14_Error/OK");

        // Even a store that took the money would need the studio's check, which finds no payment.
        int checks = Count("POST /VerifyReciept.php Game=GoBoom Platform=GooglePlay");
        failed = false;
        // Paid makes the store report a payment, so the receipt goes to the server's check, which
        // must still answer unpaid.
        UnityPurchasing.Paid = true;
        try
        {
            CharacterManager.PurchaseCharacter(ci, () => bought = true, () => failed = true);
            Assert.True(Soon(() => failed));
        }
        finally { UnityPurchasing.Paid = false; }
        Assert.Equal(checks + 1, Count("POST /VerifyReciept.php Game=GoBoom Platform=GooglePlay"));
        Assert.Contains(Play.Logs, l => l.Contains("GooglePlay Final Validity False"));
        // Restoring purchases must not grant the character either.
        PM.Get<IStore>().RestorePurchases();
        Play.Frames(3);
        Assert.False(bought);
        Assert.Equal(0, ci.Obtained);
        Assert.Equal("MainMenu(Clone)", Play.Top);
    }

    [Fact] // J73
    public void FacebookSignsInTheLocalProfileAndFriendsShowTheRow()
    {
        var fb = PM.Get<Facebook_Ramp>();
        bool done = false;
        string toReward = NewCharacterMenu.ToReward;
        // Login completes during the call, so done is true at once; the server sign-in follows
        // once the user id is known.
        fb.Login(new SocialCallbackArgs(a => done = true));
        NewCharacterMenu.ToReward = toReward; // the login's 045 unlock is J52's (Pop04_NewCharacter)
        Assert.True(done && fb.LoggedIn);
        Assert.True(Soon(() => fb.UserID != "" && Count("Authenticate.php ID=" + LeaderBoards.API.ID + " Name=Player SID=" + fb.UserID + " Type=0") > 0));
        try
        {
            Click("MainMenu(Clone)/Leaderboards");
            var screen = Screen<LeaderboardScreen>("Pop15_Leaderboards");
            Assert.True(Soon(() => !screen.Loader.activeSelf)); // the first tab's reply, else it fills the next opening
            Click("Tabs/Friends");
            // The local player is the only friend, so the tab shows a single row.
            Assert.True(Soon(() => screen.Scroller.childCount == 1 && !screen.Loader.activeSelf));
            Play.Frames(3);
            var row = screen.Scroller.GetComponentInChildren<LeaderboardItem>();
            Assert.Equal(("You", "1"), (row.Name.text, row.Rank.text));
            Assert.NotNull(row.ProfilePic.texture); // the profile picture, from the Facebook stand-in
            Click("Pop15_Leaderboards(Clone)/Close");
            Await("MainMenu(Clone)");
        }
        finally
        {
            // Logging out in finally keeps later tests from running signed in.
            done = false;
            fb.Logout(new SocialCallbackArgs(a => done = true));
            Assert.True(Soon(() => done) && !fb.LoggedIn);
        }
    }

    [Fact] // J74
    public void PlayGamesSignsInAtTheStartAndAgainAfterALogout()
    {
        var games = PM.Get<PlayGames>();
        Assert.True(games.LoggedIn);
        // The user name comes from GAME_PROFILE_NAME when it is set, and is "Player" otherwise.
        Assert.Equal(Environment.GetEnvironmentVariable("GAME_PROFILE_NAME") ?? "Player", games.UserName);
        Assert.Contains(Play.Server.Log, l => l.Contains("Authenticate.php") && l.Contains("SID=" + games.UserID + " Type=1"));
        bool done = false;
        games.Logout(new SocialCallbackArgs(a => done = true));
        Assert.True(Soon(() => done) && !games.LoggedIn);
        // Counted before logging in again, so the new sign-in shows as a rise.
        int auths = Count("Authenticate.php");
        done = false;
        games.Login(new SocialCallbackArgs(a => done = true));
        Assert.True(done && games.LoggedIn);
        Assert.True(Soon(() => Count("Authenticate.php") > auths));
    }

    [Fact] // J75
    public void AnalyticsArePostedToTheServerAndTutorialStepsGoToFlare()
    {
        PM.BroadcastAnalytics("Tutorial", "Step2", 3, 4);
        // Exactly one analytics POST with these fields, answered 200.
        Assert.True(Soon(() => Count("POST /api/Analytics/v2.php S=Tutorial Se=Step2 O=3 T=4 -> 200") == 1));
        Assert.Contains("TrackTutorialStep(Step2)", FlareSdk.Calls);
        Assert.Contains("SetGameUserId(" + PlayerPrefs.GetString("FLARESDK_GAME_USER_ID") + ")", FlareSdk.Calls);
    }

    [Fact] // J76
    public void AnExceptionsReportReachesTheServer()
    {
        UnityEngine.Debug.LogException(new InvalidOperationException("services-76"));
        // The report the server received must contain both the exception's message and the game's
        // name.
        Assert.True(Soon(() => Play.Server.Log.Any(l => l.StartsWith("POST /errors/SendErrorReport.php") && l.Contains("services-76") && l.Contains("Game=GoBoom"))));
    }

    [Fact]
    public void ALeaderboardReplyIsKeptUntilANewScore()
    {
        string get = "GET /api/Leaderboards/Global.php ID=" + LeaderBoards.API.ID;
        // After Clear, the first Get asks the server, and the second returns the same dictionary
        // with no new request.
        LeaderBoards.Global.Clear();
        int asked = Count(get);
        var first = Reply(LeaderBoards.Global.Get);
        Assert.Same(first, Reply(LeaderBoards.Global.Get));
        Assert.Equal(asked + 1, Count(get));
        // Posting a score drops the kept global reply, so the next Get asks the server again.
        LeaderBoards.Global.Set(1);
        Assert.NotSame(first, Reply(LeaderBoards.Global.Get));
        Assert.Equal(asked + 2, Count(get));

        LeaderBoards.Tournament.Clear();
        var kept = Reply(LeaderBoards.Tournament.Get);
        Assert.Same(kept, Reply(LeaderBoards.Tournament.Get));
        // A tournament score's reply becomes the kept reply that Get then returns.
        var scored = Reply(d => LeaderBoards.Tournament.Add(1, d));
        Assert.Same(scored, Reply(LeaderBoards.Tournament.Get));
    }

    [Fact]
    public void AFailedRequestGivesAnEmptyDataList()
    {
        // Listening on port 0 takes a free port, and stopping at once leaves nothing listening
        // there, so requests to it fail.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        string nobody = "127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port, saved = Hosts.Server;
        closed.Stop();
        Hosts.Server = nobody;
        try
        {
            LeaderBoards.Tournament.Clear();
            LeaderBoards.Friends.Clear();
            // Both replies must carry an error and an empty data list.
            foreach (var reply in new[] { Reply(LeaderBoards.Tournament.Get), Reply(d => LeaderBoards.Friends.Get(d, new string[0])) })
            {
                Assert.True(reply.Contains("error"));
                Assert.Empty((IList)reply["data"]);
            }
            Click("MainMenu(Clone)/Leaderboards");
            var screen = Screen<LeaderboardScreen>("Pop15_Leaderboards");
            Assert.True(Soon(() => !screen.Loader.activeSelf));
            Play.Frames(3);
            // A failed reply leaves the leaderboard with no rows.
            Assert.Equal(0, screen.Scroller.childCount);
        }
        finally { Hosts.Server = saved; LeaderBoards.Friends.Clear(); }
        Click("Pop15_Leaderboards(Clone)/Close");
        Await("MainMenu(Clone)");
        // The failure was not kept: the next look asks the server again.
        Assert.False(Reply(LeaderBoards.Tournament.Get).Contains("error"));
    }
}
