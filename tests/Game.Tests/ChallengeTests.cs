/*
 * Checks daily challenges: each test captures the tutorial level, coins and every character's
 * Obtained count, sets TutorialLevel to 5000 and runs ChallengeManager.Init; Dispose then undoes
 * all of it. Undoing means disabling the challenges, clearing ChallengeManager's static fields,
 * including the private hasInit flag through reflection, deleting the prefs keys listed there,
 * restoring characters and save values and closing screens back to the main menu. Tests that need
 * a known set replace the random one with UseSet, then feed coin and character events and read
 * ActiveTier, amountGained and the tally banner.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// Daily challenges (J57, J58) from TutorialLevel 5000, as TallyMenu.Init starts them. Each test
// stops the challenges again, so the other tests' runs and tallies see none.
public class ChallengeTests : IDisposable
{
    /// <summary>
    /// Captured before TutorialLevel is changed, so Dispose restores the player's own values.
    /// </summary>
    readonly int tutorial, coins;
    /// <summary>
    /// One Obtained count per character, in allCharacters order; Dispose and the J58 test compare
    /// by index.
    /// </summary>
    readonly int[] obtained;

    public ChallengeTests()
    {
        Play.BootToMainMenu();
        (tutorial, coins) = (SaveData.TutorialLevel, SaveData.Coins);
        obtained = CharacterManager.allCharacters.Select(c => c.Obtained).ToArray();
        SaveData.TutorialLevel = 5000;
        ChallengeManager.Init();
    }

    public void Dispose()
    {
        foreach (var c in ChallengeManager.Challenges) c.Disable();
        ChallengeManager.Challenges = null;
        ChallengeManager.PointChallenge = ChallengeManager.CoinChallenge = ChallengeManager.CharacterChallenge = null;
        // Sets the private static hasInit back to false so ChallengeManager is back in its
        // pre-Init state for the next test.
        typeof(ChallengeManager).GetField("hasInit", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        foreach (var k in new[] { "CM_CRD", "CMR_TS", "CM_CCC", "CharactersToReward", "RateCR_CV", "RateCR_HS", "Rate_TS", "Rate_PR" }) PlayerPrefs.DeleteKey(k);
        TallyMenu.GetBannerData("ChallComp").cachedData = null;
        CanvasController.GetComponent<TallyMenu>("TallySP").forcePriorityG = -1;
        // Writes Obtained back only where it changed, leaving untouched characters alone.
        for (int i = 0; i < obtained.Length; i++) if (CharacterManager.allCharacters[i].Obtained != obtained[i]) CharacterManager.allCharacters[i].Obtained = obtained[i];
        (SaveData.TutorialLevel, SaveData.Coins) = (tutorial, coins);
        // Closes every screen except the main menu, opens the main menu if it is not then on top,
        // and runs two frames.
        foreach (var t in CanvasController.self.screenStack.ToArray().Reverse()) if (t.name != "MainMenu(Clone)") CanvasController.self.CloseScreen(t);
        if (Play.Top != "MainMenu(Clone)") CanvasController.self.OpenScreen("MainMenu");
        Play.Frames(2);
    }

    /// <summary>
    /// Tomorrow's date at 04:00 UTC, the reset time Init and a Refresh after reset are expected to
    /// set.
    /// </summary>
    static DateTime NextFourUtc => DateTime.UtcNow.Date.AddDays(1).AddHours(4);

    // A known set: the coin challenge (100 coins), then a new character, then three others.
    static void UseSet(params int[] refs)
    {
        foreach (var c in ChallengeManager.Challenges) c.Disable();
        ChallengeManager.Challenges = refs.Select((r, i) => new ChallengeRefData(r, i)).ToArray();
        ChallengeManager.Refresh();
    }

    static void Coins(int n) => CharacterTests.Send("RecieveCoins", Messenger.Events.RecieveCoins.Build(n));

    [Fact] // J57
    public void InitPicksFiveAndOnlyTheFirstOpenSlotListens()
    {
        var set = ChallengeManager.Challenges;
        // The five slots must hold five different indices, each in 0 to 22.
        Assert.Equal(5, set.Select(c => c.refIndex).Distinct().Count(r => r >= 0 && r < 23));
        Assert.Equal(0, ChallengeManager.ActiveTier);
        // After Init only slot 0's challenge is enabled, so only the first open slot hears events.
        Assert.Equal(new[] { true, false, false, false, false }, set.Select(c => ChallengeManager.allChallengeData[c.refIndex].enabled));

        UseSet(20, 21, 0, 1, 2);
        var crackle = CharacterManager.FindCharacter("004");
        // Slot 0 is still open, so this new character must not count toward slot 1.
        crackle.Obtained++; // a new character: slot 1's kind, but slot 0 is still open
        Assert.Equal(0, ChallengeManager.Challenges[1].amountGained);
        // 60 then 40 coins make the 100 the coin challenge needs, completing slot 0 and moving
        // ActiveTier to 1.
        Coins(60);
        Coins(40);
        Assert.Equal(1, ChallengeManager.ActiveTier);
        Assert.Equal(0, TallyMenu.GetBannerData("ChallComp").cachedData);
        // With slot 0 done, slot 1 now listens, so a second new character completes it and
        // ActiveTier becomes 2.
        crackle.Obtained++;
        Assert.Equal(2, ChallengeManager.ActiveTier);
    }

    [Fact] // rule of J57: a Detachable challenge hears its own prop's drop
    public void DroppingADumbbellCompletesTheDropDumbbellChallenge()
    {
        // Puts the challenge whose checkTag is "Dumbbell" in slot 0, the only listening slot.
        UseSet(Array.FindIndex(ChallengeManager.allChallengeData, d => d.checkTag == "Dumbbell"), 20, 21, 0, 1);
        // Spawned far away at (5000, 0, 5000), and two frames run before the detach.
        var bell = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("GameAssets/Prefabs/Detachable/Gym_Dumbbell"), new Vector3(5000, 0, 5000), Quaternion.identity);
        Play.Frames(2);
        try
        {
            ((IDetachable)bell.GetComponent<Dumbbell>()).OnDetach(new DetachEventArgs { _LastSenderData = Messenger.Events.RecieveDamage.Build(1, "MiniRampage"), type = DetachEventArgs.Type.EventSender });
            Assert.Equal(1, ChallengeManager.ActiveTier);
        }
        finally { UnityEngine.Object.Destroy(bell); Play.Frames(1); }
    }

    [Fact] // rule of J57
    public void TheSetLastsUntilFourUtcAndIsThenReplaced()
    {
        // Compared as strings, so fractions of a second do not matter.
        Assert.Equal(NextFourUtc.ToString(), ChallengeManager.ResetTime.ToString());
        UseSet(20, 21, 0, 1, 2);
        ChallengeManager.Challenges[0].amountGained = 30;
        ChallengeManager.ChallCompleteCollected = true;
        // A Refresh before the reset time keeps the set's progress, here 30 gained.
        ChallengeManager.Refresh();
        Assert.Equal(30, ChallengeManager.Challenges[0].amountGained);

        // A reset time one second in the past makes the next Refresh replace the set: progress
        // cleared, ChallCompleteCollected reset and the reset time moved to tomorrow 04:00 UTC.
        ChallengeManager.ResetTime = DateTime.UtcNow.AddSeconds(-1);
        ChallengeManager.Refresh();
        Assert.All(ChallengeManager.Challenges, c => Assert.Equal(0, c.amountGained));
        Assert.False(ChallengeManager.ChallCompleteCollected);
        Assert.Equal(NextFourUtc.ToString(), ChallengeManager.ResetTime.ToString());
    }

    [Fact] // J58
    public void ScreenListsTheSetCollectPaysFiftyAndAllDoneGivesACharacter()
    {
        // Completes every challenge so each slot's Collect button can be pressed.
        foreach (var c in ChallengeManager.Challenges) c.amountGained = c.amountNeeded;
        CanvasController.self.OpenScreen("Pop11_Challenges"); // MainMenu's Challenges button, shown from TutorialLevel 5000
        var screen = CanvasController.self.transform.Find("Pop11_Challenges(Clone)/Landscape");
        string Text(string path) => screen.Find(path).GetComponent<TMPro.TextMeshProUGUI>().text;
        Assert.True(Play.Until(() => Text("Timer") != "", 60));
        Assert.Matches(@"^\d", Text("Timer"));
        Assert.Equal(ChallengeManager.allChallengeData[ChallengeManager.Challenges[0].refIndex].GenerateString(true), Text("C0/Text"));

        // Collecting slot 0 pays 50 coins on top of the captured total, marks it collected and
        // hides its button.
        Assert.Equal("clicked Canvas/Pop11_Challenges(Clone)/Landscape/C0/Collect", Commands.Click("C0/Collect"));
        Assert.Equal(coins + 50, SaveData.Coins);
        Assert.True(ChallengeManager.Challenges[0].rewardCollected);
        Assert.False(screen.Find("C0/Collect").gameObject.activeSelf);

        // C5 is the all-done collect; after two frames RewardOpen must be on top, and exactly one
        // character must have gained an Obtained count.
        Commands.Click("C5/Collect");
        Assert.True(ChallengeManager.ChallCompleteCollected);
        Play.Frames(2);
        Assert.Equal("RewardOpen(Clone)", Play.Top);
        Assert.Single(CharacterManager.allCharacters.Where((c, i) => c.Obtained > obtained[i]));
    }
}
