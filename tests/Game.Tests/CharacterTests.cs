using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Characters: buying, renting, rewards, the reveal queue, passives, rating, sharing and the test panel,
// through the real screens in scene Main. Each test puts back what it changed.
public class CharacterTests
{
    public CharacterTests() => Play.BootToMainMenu();

    static int Frames(float seconds) => (int)(seconds / Host.FrameTime) + 2;
    static bool Shows(string screen) => Play.Stack.Any(s => s.StartsWith(screen));
    static void Close(string screen) { var t = CanvasController.self.screenStack.LastOrDefault(s => s.name.StartsWith(screen)); if (t) CanvasController.self.CloseScreen(t); Play.Frames(2); }

    [Fact] // J49
    public void DeclinedPurchaseGoesThroughLoadingToErrorAndStaysLocked()
    {
        var timmy = CharacterManager.FindCharacter("002");
        int before = timmy.Obtained;
        bool failed = false;
        CharacterManager.PurchaseCharacter(timmy, null, () => failed = true);
        Assert.True(Play.Until(() => Shows("Pop14_Error"), 20), string.Join(",", Play.Stack));
        Assert.True(failed);
        Assert.Equal(before, timmy.Obtained);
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
            CharacterManager.PurchaseCharacter(crackle);
            Assert.Equal(c + 1, crackle.Obtained);
            Assert.False(Shows("Pop13_Loading"));
        }
        finally { crackle.Obtained = c; }
    }

    [Fact] // J48, J50
    public void CharacterSelectShowsLockedStatesAndRentingGivesFiveRuns()
    {
        int borrowed = CharacterManager.borrowed, left = CharacterManager.borrowsRemaining;
        try
        {
            CanvasController.self.OpenScreen("CharacterSelect");
            Play.Frames(3);
            var menu = CanvasController.GetComponent<CharacterMenu>("CharacterSelect");
            var chris = menu.characters.First(b => CharacterManager.allCharacters[b.characterIndex].devName.StartsWith("009"));
            menu.CharacterClick(chris);
            Play.Frames(1);
            Assert.Equal("???", menu.characterLabel.text);
            Assert.True(menu.LockedLabel.gameObject.activeSelf);
            var timmy = menu.characters.First(b => CharacterManager.allCharacters[b.characterIndex].devName.StartsWith("002"));
            menu.CharacterClick(timmy);
            Play.Frames(1);
            Assert.Equal("Timmy", menu.characterLabel.text);
            Assert.Equal("$0.99", menu.PlayPurchaseButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
            Assert.True(menu.RentButton.gameObject.activeSelf);
            menu.RentSelected();
            Assert.True(Play.Until(() => CharacterManager.borrowsRemaining == 5, 20));
            Assert.Equal(timmy.characterIndex, CharacterManager.borrowed);
            Assert.Equal(timmy.characterIndex, CharacterManager.Selected);
            menu.ReturnToMain();
            Play.Frames(2);
            Assert.Equal("MainMenu(Clone)", Play.Top);
        }
        finally { CharacterManager.borrowed = borrowed; CharacterManager.borrowsRemaining = left; }
    }

    [Fact] // J51
    public void CoinGiftIsBankedAndTheAdDoublesIt()
    {
        int coins = SaveData.Coins;
        try
        {
            CanvasController.self.OverlayScreen("RewardOpen", new EasyDictionary().Add("RewardIndex", -1).Add("Amount", 30));
            Play.Frames(2);
            Assert.Equal(coins + 30, SaveData.Coins);
            CanvasController.GetComponent<RewardMenu>("RewardOpen").AdDoubleCoins();
            Assert.True(Play.Until(() => SaveData.Coins == coins + 60, 20));
        }
        finally { SaveData.Coins = coins; Close("RewardOpen"); }
    }

    [Fact] // J52
    public void QueuedCharacterIsRevealedAndObtained()
    {
        var kathy = CharacterManager.FindCharacter("003");
        int before = kathy.Obtained;
        try
        {
            NewCharacterMenu.MarkCharacterToReward(kathy);
            Assert.Equal("003;", NewCharacterMenu.ToReward);
            CanvasController.self.OpenPopup("Pop04_NewCharacter");
            Play.Frames(2);
            Assert.True(Shows("Pop04_NewCharacter"));
            Assert.Equal(before + 1, kathy.Obtained);
            Assert.Equal("", NewCharacterMenu.ToReward);
        }
        finally { kathy.Obtained = before; NewCharacterMenu.ToReward = ""; Close("Pop04_NewCharacter"); }
    }

    [Fact] // J56
    public void CoinboxDoublesCoinsAndFatLadyWidensTheBlast()
    {
        var current = CharacterManager.Current;
        try
        {
            CharacterManager.Current = CharacterManager.FindCharacter("022");
            Assert.Equal(2, PassiveManager.CoinMultiplier);
            CharacterManager.Current = CharacterManager.FindCharacter("037");
            Assert.Equal(37f, PassiveManager.OverrideBoomBlastRange);
            Assert.Equal(1, PassiveManager.CoinMultiplier);
        }
        finally { CharacterManager.Current = current; }
    }

    [Fact] // J66
    public void ThirdNewCharacterOpensTheRatingPopup()
    {
        var rule = RatingController.CharacterRule;
        try
        {
            rule.CheckValue = 2;
            Assert.False(Shows("Pop16_Rate"));
            rule.CheckValue = 3;
            Play.Frames(1);
            Assert.True(Shows("Pop16_Rate"));
        }
        finally { foreach (var k in new[] { "RateCR_CV", "RateCR_HS", "Rate_TS", "Rate_PR" }) PlayerPrefs.DeleteKey(k); Close("Pop16_Rate"); }
    }

    [Fact] // J68
    public void SharePopupWritesScreenshotAndSharesIt()
    {
        string file = Path.Combine(Application.persistentDataPath, "Screenshot.png");
        File.Delete(file);
        CanvasController.self.OpenPopup("Pop10_Post", new EasyDictionary().Add("Tex2D", new Texture2D(4, 4)).Add("MessageCopy", "look"));
        Assert.True(Play.Until(() => NativeShare.LastShared != null && NativeShare.LastShared.text == "look", Frames(2)));
        Assert.True(File.Exists(file));
        Assert.Equal(file, NativeShare.LastShared.files.Single());
        Close("Pop10_Post");
    }

    [Fact] // J69
    public void TestPanelOpensTheRevealOfTheSelectedCharacter()
    {
        var first = CharacterManager.allCharacters[0];
        int before = first.Obtained;
        var settings = new GameObject("TestSettings").AddComponent<SettingsMenu>();
        try
        {
            settings.ToggleConsole();
            GUI.PressedLabel = "Open New Character with selected";
            Play.Frames(2);
            Assert.Null(GUI.PressedLabel);
            Assert.Equal(0, settings.selectedGUI);
            Assert.True(Shows("Pop04_NewCharacter"));
            Assert.Equal(before + 1, first.Obtained);
        }
        finally { first.Obtained = before; NewCharacterMenu.ToReward = ""; UnityEngine.Object.Destroy(settings.gameObject); Close("Pop04_NewCharacter"); }
    }
}
