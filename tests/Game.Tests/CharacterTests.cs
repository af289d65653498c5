/*
 * Exercises the character systems against the running game: tests call CharacterManager, the
 * unlock counters, the event manager, passives and the rating rule directly or click through real
 * screens. They then wait with Play.Frames or Play.Until for the screen stack or saved values to
 * change. Small helpers turn seconds into frame counts, test the screen stack by name prefix,
 * close a screen and feed run events into the local player's messenger. Values a test overwrites
 * are read first and written back in finally blocks, so an assertion failure does not leave state
 * behind.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Characters: buying, renting, rewards, the reveal queue, passives, rating, sharing and the test panel,
// through the real screens in scene Main. Each test puts back what it changed.
public class CharacterTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the boot to the main menu runs before each
    /// one.
    /// </summary>
    public CharacterTests() => Play.BootToMainMenu();

    /// <summary>
    /// Divides seconds by the host's frame time, truncates, and adds two frames of margin; if
    /// FrameTime were 1/60, then 3 seconds gives 180 + 2 = 182 frames.
    /// </summary>
    static int Frames(float seconds) => (int)(seconds / Host.FrameTime) + 2;
    /// <summary>
    /// Matches by prefix, so a screen is found whether or not its name carries a "(Clone)" suffix.
    /// </summary>
    static bool Shows(string screen) => Play.Stack.Any(s => s.StartsWith(screen));
    /// <summary>
    /// Closes the last matching screen on the stack and does nothing when none matches, so finally
    /// blocks can call it whether or not the screen opened; the two frames let the close take
    /// effect.
    /// </summary>
    static void Close(string screen) { var t = CanvasController.self.screenStack.LastOrDefault(s => s.name.StartsWith(screen)); if (t) CanvasController.self.CloseScreen(t); Play.Frames(2); }
    // A message to the monster as a run's pick-ups send it (score, coins, event tokens).
    internal static void Send(string evt, EasyDictionary data) => Player.Local.Component.messenger.RecieveEvent(Player.Local.Component, evt, data);

    [Fact] // J49
    public void DeclinedPurchaseGoesThroughLoadingToErrorAndStaysLocked()
    {
        // A character with a price, so the purchase goes out to the store instead of being granted
        // at once.
        var timmy = CharacterManager.FindCharacter("002");
        int before = timmy.Obtained;
        bool failed = false;
        // A null success callback and a failure callback that only raises a flag, which the test
        // checks once the error popup shows.
        CharacterManager.PurchaseCharacter(timmy, null, () => failed = true);
        // The open screens are joined into the failure message, so a timeout shows what was on the
        // stack instead of the error popup.
        Assert.True(Play.Until(() => Shows("Pop14_Error"), 20), string.Join(",", Play.Stack));
        Assert.True(failed);
        Assert.Equal(before, timmy.Obtained);
        // After a declined purchase both the error popup and the loading popup underneath it stay
        // open, and each has to be closed to get back to the main menu.
        Close("Pop14_Error");
        Close("Pop13_Loading");
    }

    [Fact]
    public void PriceZeroObtainsDirectly()
    {
        var crackle = CharacterManager.FindCharacter("004");
        int c = crackle.Obtained;
        try
        {
            // With no callbacks and a zero price the character is granted synchronously: Obtained
            // rises on this same line and no loading popup is pushed.
            CharacterManager.PurchaseCharacter(crackle);
            Assert.Equal(c + 1, crackle.Obtained);
            Assert.False(Shows("Pop13_Loading"));
        }
        finally { crackle.Obtained = c; }
    }

    [Fact] // J48, J50
    public void CharacterSelectShowsLockedStatesAndRentingGivesFiveRuns()
    {
        // Renting overwrites both the borrowed index and the remaining runs, so both are saved for
        // the finally block.
        int borrowed = CharacterManager.borrowed, left = CharacterManager.borrowsRemaining;
        try
        {
            CanvasController.self.OpenScreen("CharacterSelect");
            Play.Frames(3);
            var menu = CanvasController.GetComponent<CharacterMenu>("CharacterSelect");
            // Finds the carousel button by the devName prefix of the character it stands for, not
            // by its position.
            var chris = menu.characters.First(b => CharacterManager.allCharacters[b.characterIndex].devName.StartsWith("009"));
            menu.CharacterClick(chris);
            Play.Frames(1);
            // A character that is not yet obtained shows "???" as its name and the locked label.
            Assert.Equal("???", menu.characterLabel.text);
            Assert.True(menu.LockedLabel.gameObject.activeSelf);
            var timmy = menu.characters.First(b => CharacterManager.allCharacters[b.characterIndex].devName.StartsWith("002"));
            menu.CharacterClick(timmy);
            Play.Frames(1);
            Assert.Equal("Timmy", menu.characterLabel.text);
            // Passing true also searches inactive children, so the price text is found even when
            // its object is hidden.
            Assert.Equal("$0.99", menu.PlayPurchaseButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
            Assert.True(menu.RentButton.gameObject.activeSelf);
            menu.RentSelected();
            // Renting completes over several frames, so the test waits for the run count to reach
            // five instead of reading it at once.
            Assert.True(Play.Until(() => CharacterManager.borrowsRemaining == 5, 20));
            Assert.Equal(timmy.characterIndex, CharacterManager.borrowed);
            // Renting also selects the rented character.
            Assert.Equal(timmy.characterIndex, CharacterManager.Selected);
            menu.ReturnToMain();
            Play.Frames(2);
            Assert.Equal("MainMenu(Clone)", Play.Top);
        }
        finally { CharacterManager.borrowed = borrowed; CharacterManager.borrowsRemaining = left; }
    }

    [Fact] // rule of J48
    public void ACharacterPickedWhileTheTabsStillGlideStaysPicked()
    {
        Commands.Click("MainMenu(Clone)/Characters");
        Play.Frames(3);
        var menu = CanvasController.GetComponent<CharacterMenu>("CharacterSelect");
        try
        {
            // The carousel is still gliding to the new category when the next click lands.
            Commands.Click("Category02_Baddies(Clone)");
            Play.Frames(5);
            // Click returns a description of what it hit, so comparing the full path shows the
            // click reached a character button and not a tab. The "#3" is the button that
            // menu.characters[3] names below.
            Assert.Equal("clicked Canvas/CharacterSelect(Clone)/CharacterSlider/Content/CharacterButton(Clone)", Commands.Click("CharacterButton(Clone)#3"));
            Play.Frames(Frames(3)); // the tabs and the carousel come to rest
            var pick = menu.characters[3];
            // A picked button is centred by moving the carousel content to the negative of the
            // button's local x; the values are compared to two decimal places.
            Assert.Equal(-pick.rectTransform.localPosition.x, menu.characterSlider.content.localPosition.x, 2);
            Assert.Equal(CharacterManager.allCharacters[pick.characterIndex].LocalizedName, menu.characterLabel.text);
        }
        finally { menu.ReturnToMain(); Play.Frames(2); }
    }

    [Fact] // rules of J50
    public void TallyBorrowGivesThreeRunsEachLoadOfTheCityUsesOneAndAnotherPickEndsIt()
    {
        // The banner is instantiated on its own, outside any screen, and destroyed in finally.
        var banner = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("UI/Widgets/TallyBanners/FullBanners/1F_Borrow")).GetComponent<BorrowBanner>();
        // Reloading the city replaces CanvasController.self, so the old instance is kept to tell
        // when the reload has finished.
        var old = CanvasController.self;
        try
        {
            banner.LoadInData(TallyMenu.GetBannerData("Borrow"));
            banner.transform.Find("A").GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); // borrows, then reloads the city (TallyMenu.Reset)
            var borrowed = CharacterManager.allCharacters[CharacterManager.borrowed];
            // The borrowed character stays unowned (Obtained 0), gets three runs and becomes the
            // selected one, all before any frame passes.
            Assert.Equal((0, 3, borrowed.myIndex), (borrowed.Obtained, CharacterManager.borrowsRemaining, CharacterManager.Selected));
            Assert.True(Play.Until(() => CanvasController.self != old && Play.Top == "MainMenu(Clone)"));
            // The reload counts as one run: 3 becomes 2.
            Assert.Equal(2, CharacterManager.borrowsRemaining);
            // Choosing any other character as Current ends the borrow and resets both fields to
            // -1.
            CharacterManager.Current = CharacterManager.FindCharacter("001");
            Assert.Equal((-1, -1), (CharacterManager.borrowed, CharacterManager.borrowsRemaining));
        }
        finally { CharacterManager.borrowed = CharacterManager.borrowsRemaining = -1; PlayerPrefs.DeleteKey("LastBorrowTS"); if (banner) UnityEngine.Object.Destroy(banner.gameObject); }
    }

    [Fact] // J51
    public void CoinGiftIsBankedAndTheAdDoublesIt()
    {
        int coins = SaveData.Coins;
        try
        {
            // A RewardIndex of -1 with an Amount asks for coins instead of a character; opening
            // the overlay banks the 30 coins at once.
            CanvasController.self.OverlayScreen("RewardOpen", new EasyDictionary().Add("RewardIndex", -1).Add("Amount", 30));
            Play.Frames(2);
            Assert.Equal(coins + 30, SaveData.Coins);
            CanvasController.GetComponent<RewardMenu>("RewardOpen").AdDoubleCoins();
            // The ad doubles the gift by adding the same 30 again (30 + 30 = 60 above the start),
            // which finishes a few frames later.
            Assert.True(Play.Until(() => SaveData.Coins == coins + 60, 20));
        }
        finally { SaveData.Coins = coins; Close("RewardOpen"); }
    }

    [Fact] // rule of J51
    public void AnAdRerollWeighsOwnedCharactersFourTimes()
    {
        // The odds of every character are copied so the finally block can write them back after
        // they are zeroed.
        var odds = CharacterManager.allCharacters.Select(c => c.unlockOdds).ToArray();
        var sparky = CharacterManager.FindCharacter("001");
        // Any unowned character whose unlockState is at least 10 serves as the unowned rival of
        // the owned character 001.
        var other = CharacterManager.allCharacters.First(c => c.Obtained == 0 && c.unlockState >= 10);
        try
        {
            // Zeroing every character's odds and giving only two of them odds of 1 leaves those
            // two as the only possible results.
            foreach (var c in CharacterManager.allCharacters) c.unlockOdds = 0;
            sparky.unlockOdds = other.unlockOdds = 1;
            // Counts how many of 300 draws return the owned character for a given duplicate
            // multiplier.
            int Owned(float dupeMods) => Enumerable.Range(0, 300).Count(_ => CharacterManager.ObtainNewCharacter(dupeMods) == sparky);
            // With the ad multiplier the owned character weighs 4 against 1, so 4/5 of 300 = 240
            // are expected; 200 to 280 allows for chance.
            Assert.InRange(Owned(CanvasController.GetComponent<RewardMenu>("RewardOpen").adDupeMultiplier), 200, 280); // 4 in 5
            // With a multiplier of 1 the two weigh equally, so 150 of 300 are expected, within 110
            // to 190.
            Assert.InRange(Owned(1), 110, 190); // 1 in 2
        }
        finally { for (int i = 0; i < odds.Length; i++) CharacterManager.allCharacters[i].unlockOdds = odds[i]; }
    }

    [Fact] // J52
    public void QueuedCharacterIsRevealedAndObtained()
    {
        var kathy = CharacterManager.FindCharacter("003");
        int before = kathy.Obtained;
        try
        {
            // Marking appends the character's ID and a semicolon to the ToReward queue string.
            NewCharacterMenu.MarkCharacterToReward(kathy);
            Assert.Equal("003;", NewCharacterMenu.ToReward);
            // Opening the reveal popup consumes the queue: the character is obtained and ToReward
            // is emptied.
            CanvasController.self.OpenPopup("Pop04_NewCharacter");
            Play.Frames(2);
            Assert.True(Shows("Pop04_NewCharacter"));
            Assert.Equal(before + 1, kathy.Obtained);
            Assert.Equal("", NewCharacterMenu.ToReward);
        }
        finally { kathy.Obtained = before; NewCharacterMenu.ToReward = ""; Close("Pop04_NewCharacter"); }
    }

    [Fact] // J53
    public void ScoringAThousandInARunQueuesEric()
    {
        var eric = CharacterUnlockManager.EricUnlock;
        Assert.True(eric.enabled);
        try
        {
            // The score threshold is counted within one run, so the score is reset first.
            Player.Local.props.Score = 0; // as a run starts
            // 999 points leave the unlock one point short, so nothing is queued.
            Send("RecieveScore", Messenger.Events.RecieveScore.Build(999));
            Assert.DoesNotContain("011", NewCharacterMenu.ToReward);
            // The last point reaches 1000, which queues "011;" and disables the unlock so later
            // points cannot queue it again.
            Send("RecieveScore", Messenger.Events.RecieveScore.Build(1));
            Assert.Contains("011;", NewCharacterMenu.ToReward);
            Assert.False(eric.enabled);
        }
        finally { NewCharacterMenu.ToReward = ""; Player.Local.props.Score = 0; if (!eric.enabled) eric.Enable(); }
    }

    [Fact] // rule of J53
    public void ACounterKeepsItsCountUntilTheThresholdThenQueuesItsCharacterAndStops()
    {
        var tv = CharacterUnlockManager.TVsetUnlock; // 10 ad views
        try
        {
            // Setting currentValue below the threshold saves it at once to PlayerPrefs under
            // "013_Unlock_CV".
            tv.currentValue = 9;
            Assert.Equal(9, PlayerPrefs.GetInt("013_Unlock_CV"));
            Assert.DoesNotContain("013", NewCharacterMenu.ToReward);
            // Reaching the threshold of 10 queues the character, deletes the saved count and
            // disables the counter.
            tv.currentValue = 10;
            Assert.Equal("013;", NewCharacterMenu.ToReward);
            Assert.False(PlayerPrefs.HasKey("013_Unlock_CV") || tv.enabled);
            // Once disabled, the counter no longer saves new values.
            tv.currentValue = 1;
            Assert.False(PlayerPrefs.HasKey("013_Unlock_CV"));
        }
        finally { NewCharacterMenu.ToReward = ""; PlayerPrefs.DeleteKey("013_Unlock_CV"); if (!tv.enabled) tv.Enable(); }
    }

    [Fact] // J54
    public void ATrophyCharacterIsOwnedWhileTemporarilyUnlockedAndRelocks()
    {
        var silver = CharacterManager.FindCharacter("055");
        try
        {
            // A temporary unlock with a relock time one hour ahead makes the character owned and
            // sets its state to Unlocked.
            CharacterUnlockManager.SilverUnlock.TempUnlock(DateTime.UtcNow.AddHours(1));
            Assert.Equal((1, (int)CharacterInfo.UnlockState.Unlocked), (silver.Obtained, silver.unlockState));
        }
        finally { CharacterUnlockManager.SilverUnlock.QuickRelock(); }
        // This check runs only after the try succeeded and the finally has relocked the character.
        Assert.Equal((0, (int)CharacterInfo.UnlockState.Unobtained), (silver.Obtained, silver.unlockState)); // the trophy lock
    }

    [Fact] // rule of J54
    public void ASavedRelockTimeIsKeptAfterARestartUntilItPasses()
    {
        var bronze = CharacterManager.FindCharacter("056");
        try
        {
            // Each case is a saved relock time and the expected Obtained: one minute ahead keeps
            // the character owned, one second past leaves it unowned.
            foreach (var (relock, owned) in new[] { (DateTime.UtcNow.AddMinutes(1), 1), (DateTime.UtcNow.AddSeconds(-1), 0) })
            {
                // The time is stored as a DateTime string under the devTag used below with "_TS"
                // appended.
                PlayerPrefs.SetString("Brz_Unlock_TS", relock.ToString());
                // A new unlock object is built and enabled, so the saved time is read back as it
                // would be at start-up.
                new CharacterUnlockManager.UnlockTempToPurchase { devTag = "Brz_Unlock", characterID = "056" }.Enable(); // as CharacterManager.Init after a restart
                Assert.Equal(owned, bronze.Obtained);
            }
        }
        finally { CharacterUnlockManager.BronzeUnlock.QuickRelock(); }
    }

    [Fact] // J55
    public void FiveHundredEventTokensFromARunUnlockTheEventCharacter()
    {
        var chicken = CharacterEventManager.eventData[1]; // 036, from 2018-04-07 for 72 hours
        try
        {
            // Starting the event one hour into its window makes it the active event.
            chicken.RunInit(chicken.startTime.AddHours(1));
            Assert.Same(chicken, CharacterEventManager.ActiveEvent);
            // Clears the token count so the 500 are counted from zero.
            CharacterEventManager.Collected = 0;
            CanvasController.self.OpenPopup("Pop06_CharacterChallenge");
            Play.Frames(2);
            // The challenge popup states the goal of 500 tokens in bold.
            Assert.Contains("<b>500</b>", CanvasController.GetComponent<CharacterEventScreen>("Pop06_CharacterChallenge").info.text);
            // 499 tokens leave the event one short; nothing is queued yet.
            Send("RecieveCoins", Messenger.Events.RecieveCoins.Build(499, 1));
            Assert.Equal(499, CharacterEventManager.Collected);
            Assert.DoesNotContain("036", NewCharacterMenu.ToReward);
            // The 500th token queues character 036, ends the event and resets the count to zero.
            Send("RecieveCoins", Messenger.Events.RecieveCoins.Build(1, 1));
            Assert.Contains("036;", NewCharacterMenu.ToReward);
            Assert.Null(CharacterEventManager.ActiveEvent);
            Assert.Equal(0, CharacterEventManager.Collected);
        }
        finally { NewCharacterMenu.ToReward = ""; PlayerPrefs.DeleteKey("CE_CV"); CharacterEventManager.Init(); Close("Pop06_CharacterChallenge"); }
    }

    [Fact] // rule of J55
    public void AnEventCharacterFollowsItsDateWindows()
    {
        var pudding = CharacterEventManager.eventData[0]; // 035: tokens for 6 days, buyable until day 7, back on day 12
        var ci = CharacterManager.FindCharacter("035");
        try
        {
            // Each case is a day offset from the event's start, the expected unlockState and
            // whether the event is active; for example day 6.5 keeps state 11 but the event is no
            // longer active, and day 13 gives state 10.
            foreach (var (day, state, active) in new[] { (-1.0, 0, false), (1, 11, true), (6.5, 11, false), (8, 0, false), (13, 10, false) })
            {
                // Init resets the manager before every case so the previous day's state does not
                // carry over.
                CharacterEventManager.Init();
                pudding.RunInit(pudding.startTime.AddDays(day));
                Assert.Equal((state, active), (ci.unlockState, CharacterEventManager.ActiveEvent == pudding));
            }
        }
        finally { CharacterEventManager.Init(); }
    }

    [Fact] // J56
    public void CoinboxDoublesCoinsAndFatLadyWidensTheBlast()
    {
        var current = CharacterManager.Current;
        try
        {
            // Changing Current recomputes the passives: 022 doubles coins.
            CharacterManager.Current = CharacterManager.FindCharacter("022");
            Assert.Equal(2, PassiveManager.CoinMultiplier);
            // Switching to 037 sets the blast range override to 37 and returns the coin multiplier
            // to 1, so the previous character's passive does not stay applied.
            CharacterManager.Current = CharacterManager.FindCharacter("037");
            Assert.Equal(37f, PassiveManager.OverrideBoomBlastRange);
            Assert.Equal(1, PassiveManager.CoinMultiplier);
        }
        finally { CharacterManager.Current = current; }
    }

    [Fact] // J66
    public void ThirdNewCharacterOpensTheRatingPopup()
    {
        // The rule keeps its state in PlayerPrefs; the finally block deletes those keys so a later
        // run starts with the popup not yet shown.
        var rule = RatingController.CharacterRule;
        try
        {
            // Two new characters stay below the threshold; the third opens the popup after one
            // frame.
            rule.CheckValue = 2;
            Assert.False(Shows("Pop16_Rate"));
            rule.CheckValue = 3;
            Play.Frames(1);
            Assert.True(Shows("Pop16_Rate"));
            Close("Pop16_Rate");
            rule.CheckValue = 4; // shown once per rule
            Play.Frames(1);
            Assert.False(Shows("Pop16_Rate"));
        }
        finally { foreach (var k in new[] { "RateCR_CV", "RateCR_HS", "Rate_TS", "Rate_PR" }) PlayerPrefs.DeleteKey(k); Close("Pop16_Rate"); }
    }

    [Fact] // J68
    public void ShareRendersTheCharacterWritesScreenshotAndSharesIt()
    {
        string file = Path.Combine(Application.persistentDataPath, "Screenshot.png");
        // Deleting the screenshot first means File.Exists below can only pass if this run wrote
        // it.
        File.Delete(file);
        Commands.Click("MainMenu(Clone)/Characters");
        Play.Frames(3);
        try
        {
            Commands.Click("CharacterSelect(Clone)/Share"); // the owned Sparky: ShareImageSetup renders him, then Pop10_Post
            // Rendering and sharing take a few frames, so the test waits up to three seconds for a
            // shared message that names the character.
            Assert.True(Play.Until(() => NativeShare.LastShared != null && NativeShare.LastShared.text.Contains("Sparky"), Frames(3)));
            Assert.True(File.Exists(file));
            // The message carries exactly one file, the screenshot just written.
            Assert.Equal(file, NativeShare.LastShared.files.Single());
        }
        finally { Close("Pop10_Post"); CanvasController.GetComponent<CharacterMenu>("CharacterSelect").ReturnToMain(); Play.Frames(2); }
    }

    [Fact] // J69
    public void TestPanelOpensTheRevealOfTheSelectedCharacter()
    {
        var first = CharacterManager.allCharacters[0];
        int before = first.Obtained;
        Commands.Click("MainMenu(Clone)/Settings");
        var settings = CanvasController.GetComponent<SettingsMenu>("Settings");
        try
        {
            // Clicking Console opens the settings screen's test panel.
            Assert.StartsWith("clicked", Commands.Click("Settings(Clone)/Console"));
            // Setting PressedLabel acts as a press of the button with that label; the panel sets
            // it back to null once it has handled the press.
            GUI.PressedLabel = "Open New Character with selected";
            Play.Frames(2);
            Assert.Null(GUI.PressedLabel);
            // No other character was chosen in the panel, so the selection is index 0 and the
            // first character in allCharacters is the one revealed and obtained.
            Assert.Equal(0, settings.selectedGUI);
            Assert.True(Shows("Pop04_NewCharacter"));
            Assert.Equal(before + 1, first.Obtained);
        }
        finally { first.Obtained = before; NewCharacterMenu.ToReward = ""; Close("Pop04_NewCharacter"); Commands.Click("Settings(Clone)/Close"); Play.Frames(2); }
    }
}
