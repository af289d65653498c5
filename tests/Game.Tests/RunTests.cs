/*
 * Drives single-player runs through the game's own input, messages and screens, and checks the
 * results on the monster's properties, the HUD, the tally and the saved values. The constructor
 * boots to the main menu and snapshots the saved values a run can change. Dispose releases input,
 * restores time and those values, and reloads the main scene whenever a run was started. StartRun
 * must come before any helper that reads Player.Local or the HUD, because it opens the run and
 * parks the monster on a fixed crossing. Spawn, Send and Die then feed the run prefabs and events
 * in the same way the game's props and hazards do.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// A single-player run (J8-J21, J28, J29) from the main menu's Play button. A test that starts a run
// leaves the game on a freshly loaded main menu, with the saved values it changed put back.
public class RunTests : IDisposable
{
    /// <summary>
    /// Read in the constructor before the test changes anything; Dispose writes them back, and
    /// Rerun uses the tutorial level.
    /// </summary>
    readonly int tutorial, coins, highScore, rampages, deaths;
    readonly bool shake;
    /// <summary>
    /// Set once a run has started. Dispose then waits out the end-of-run step and reloads the
    /// scene, because a finished run leaves the HUD, the city and the player in place.
    /// </summary>
    bool dirty;

    /// <summary>
    /// The snapshot is taken after booting, so it holds the values the main menu starts with. A top
    /// screen other than the main menu, or a canvas that cannot find the HUD, means the game was
    /// left elsewhere, and the scene is reloaded first.
    /// </summary>
    public RunTests()
    {
        Play.BootToMainMenu();
        (tutorial, coins, highScore, rampages, deaths, shake) = (SaveData.TutorialLevel, SaveData.Coins, SaveData.HighScore, SaveData.RampagesUsed, SaveData.Statistics.Deaths, SaveData.AllowCameraShake);
        // starts from a main menu whose canvas knows its screens
        if (Play.Top != "MainMenu(Clone)" || CanvasController.Get("GameMenuSP") == null) Reload();
    }

    public void Dispose()
    {
        // Released first so that no touch stays held into the next test.
        Commands.Release();
        // The pause test sets the time scale to 0, and left that way, later frames would not
        // advance game time.
        Time.timeScale = 1;
        if (dirty) Play.Frames(2); // a death's end-of-run step opens the tally (and may move the tutorial on) a frame later
        SaveData.TutorialLevel = tutorial; SaveData.Coins = coins; SaveData.RampagesUsed = rampages; SaveData.Statistics.Deaths = deaths;
        SaveData.AllowCameraShake = shake;
        // Written only when the value differs, so a test that never beat the best score never
        // calls the setter.
        if (SaveData.HighScore != highScore) SaveData.HighScore = highScore;
        PlayerPrefs.DeleteKey("LastFreeGiftTS");
        // The reload comes after the saved values are restored, so the new main menu and city are
        // built from them.
        if (dirty || Play.Top != "MainMenu(Clone)") Reload();
    }

    /// <summary>
    /// Loads the Main scene again and waits until a new CanvasController has taken over and shows
    /// the main menu. The old controller is kept only to tell the two apart, because until the load
    /// finishes, CanvasController.self and the top screen still belong to the finished run. If it
    /// fails, the message carries the top screen and the last logged exception.
    /// </summary>
    static void Reload()
    {
        Settle();
        var old = CanvasController.self;
        SceneManager.LoadScene("Main");
        AsyncLoader.Clear();
        Assert.True(Play.Until(() => CanvasController.self != old && Play.Top == "MainMenu(Clone)"), "no main menu after reload: " + Play.Top + " " + Play.Logs.LastOrDefault(l => l.StartsWith("Exception")));
        Settle(); // a block loaded later, at a tutorial level of 750, would move it on to 1000
    }

    /// <summary>
    /// Both casts throw instead of returning null when the current input or active menu is of
    /// another type.
    /// </summary>
    static GamePad Pad => (GamePad)GameInput.current;
    static GameMenu Hud => (GameMenu)GameMenuInstance.active;
    static IPlayerProperties Props => Player.Local.props;
    static Vector3 Pos => Player.Local.transform.position;
    /// <summary>
    /// Open screens carry Unity's "(Clone)" suffix, so the lookup adds it; Transform.Find returns
    /// null when that screen is not open.
    /// </summary>
    static Transform Screen(string name) => CanvasController.self.transform.Find(name + "(Clone)");
    /// <summary>
    /// Throws when the path or its text component is missing, so a wrong path fails the test at the
    /// lookup.
    /// </summary>
    static string Text(Transform t, string path) => t.Find(path).GetComponent<TextMeshProUGUI>().text;
    /// <summary>
    /// Converts seconds to a frame budget. With a frame time of 0.25 s, Frames(1) is 4 + 2 = 6 and
    /// Frames(0.5f) is 2 + 2 = 4. The cast truncates, and the added 2 keeps even Frames(0) at two
    /// frames.
    /// </summary>
    static int Frames(float seconds) => (int)(seconds / Host.FrameTime) + 2;

    // Presses Play (J8) and stands the monster still on the crossing at (100, 0, 100), clear of the
    // block's props and hazards within 50 units.
    void StartRun()
    {
        // Set before the click, so Dispose reloads even if an assertion below fails partway
        // through starting.
        dirty = true;
        Commands.Click("Play");
        Assert.True(Play.Until(() => Play.Top == "GameMenuSP(Clone)", Frames(1)), "the run did not start");
        Settle(); // the monster takes a start position once the city has loaded, so it is placed after
        Play.Frames(1);
        // The same crossing that Die returns to, so every spawn offset in the tests is measured
        // from it.
        Place(new Vector3(100, 0, 100));
    }

    // A second run in one test, on the tutorial city again.
    void Rerun(int tutorialLevel)
    {
        // The reload runs at the level the test began with, which decides the city it loads; only
        // the run that follows uses tutorialLevel.
        SaveData.TutorialLevel = tutorial;
        Reload();
        SaveData.TutorialLevel = tutorialLevel;
        StartRun();
    }

    static void Place(Vector3 p)
    {
        // Zeroed first so the stick cannot carry the monster off the new spot during the frames
        // below.
        Pad.Velocity = Vector2.zero;
        Player.Local.transform.position = p;
        // The transform and the properties each keep a position, and both are set so they agree.
        Props.position = p;
        Play.Frames(1);
        // Moving the monster can start block loads around the new spot, and Settle waits for them
        // to finish.
        Settle();
    }

    // Reloading while the city still loads blocks can stall the new city (see the report).
    static void Settle() => Assert.True(Play.Until(() => Generator.active == null || Generator.active.Loaders == 0, Frames(3)));

    // The stick's direction on the screen; screen x is world x.
    static void Walk(Vector2 direction) => Pad.Velocity = direction;

    static GameObject Spawn(string prefab, Vector3 at)
    {
        // Prefab paths are relative to GameAssets/Prefabs, for example "Hazards/Lake", and the
        // object appears unrotated at the given point.
        var go = Object.Instantiate(Resources.Load<GameObject>("GameAssets/Prefabs/" + prefab), at, Quaternion.identity);
        Play.Frames(Frames(0.5f)); // pick-ups ignore touches for their first half second
        return go;
    }

    // Messages to the monster as the game's props, pick-ups and hazards send them.
    static void Send(string evt, EasyDictionary data) => Player.Local.Component.messenger.RecieveEvent(Player.Local.Component, evt, data);
    /// <summary>
    /// Each helper builds its event data through the game's own builders, and Send delivers it with
    /// the monster as both sender and receiver.
    /// </summary>
    static void Score(float points) => Send("RecieveScore", Messenger.Events.RecieveScore.Build(points));
    static void Coins(int coins) => Send("RecieveCoins", Messenger.Events.RecieveCoins.Build(coins));
    static void Ability(string name) => Send("RecieveAbility", Messenger.Events.RecieveAbility.Build(name));
    /// <summary>
    /// Every hit deals 1 damage. The instantKill flag and the damage type decide whether shields
    /// and invulnerability let the hit through, as the shield test checks.
    /// </summary>
    static void Hit(bool instantKill, string type) => Send("RecieveDamage", Messenger.Events.RecieveDamage.Build(1, instantKill, type));
    static bool Shown(Transform hud, string animator) => hud.Find(animator).GetComponent<Animator>().GetBool(Animator.StringToHash("Show"));

    // Walks into a hazard spawned just ahead until it kills the monster.
    static void Die(string hazard)
    {
        // Placed again so the hazard, 15 units along +x, lies on the walking line wherever the
        // test left the monster.
        Place(new Vector3(100, 0, 100));
        Spawn("Hazards/" + hazard, Pos + new Vector3(15, 0, 0));
        Walk(Vector2.right);
        Assert.True(Play.Until(() => Props.isDead, Frames(2)), hazard + " did not kill");
    }

    /// <summary>
    /// True once the tally is on top, allowing about two seconds for the end-of-run step.
    /// </summary>
    static bool TallyUp() => Play.Until(() => Play.Top == "TallySP(Clone)", Frames(2));
    /// <summary>
    /// Null when the tally holds no banner of that name; banners are matched by their instantiated
    /// name.
    /// </summary>
    static Transform Banner(string name) => Screen("TallySP").GetComponentsInChildren<TallyBanner>().FirstOrDefault(b => b.name == name + "(Clone)")?.transform;

    [Fact] // J8
    public void PlayButtonStartsARunOnTheHud()
    {
        Commands.Click("Play");
        // One frame after the click the main menu is still on top, so the run opens a little later
        // rather than inside the click.
        Play.Frames(1);
        Assert.Equal("MainMenu(Clone)", Play.Top);
        Assert.True(Play.Until(() => Play.Top == "GameMenuSP(Clone)", Frames(1)));
        // Set only once the run exists. If a failure comes before this line, Dispose reloads only
        // when the top screen is not the main menu.
        dirty = true;
        // The HUD replaces the main menu instead of stacking on it.
        Assert.Equal(new[] { "GameMenuSP(Clone)" }, Play.Stack);
        Assert.Same(Screen("GameMenuSP").GetComponent<GameMenu>(), Hud);
        Assert.False(Props.isDead);
        Assert.Equal(1, Props.Health);
        Assert.Equal(Localization.Manager.Get("Tut01a"), Text(Screen("GameMenuSP"), "NotificationBanner/Text"));
    }

    [Fact] // rule of J8
    public void UsedUpRentalOpensRentOverInsteadOfStartingARun()
    {
        // The first character not owned; First throws if every character is owned.
        var rented = CharacterManager.allCharacters.First(c => c.Obtained == 0);
        try
        {
            CharacterManager.borrowed = rented.myIndex;
            // With no runs left on the rental, Play must open the rent-over popup, and the HUD
            // must stay inactive.
            CharacterManager.borrowsRemaining = 0;
            Commands.Click("Play");
            Play.Frames(Frames(1));
            Assert.Equal("Pop09_RentOver", Play.Top);
            Assert.False(CanvasController.Get("GameMenuSP").activeSelf);
            Assert.True(Props.isDead);
            Assert.Equal(rented.LocalizedName, Text(CanvasController.self.transform.Find("Pop09_RentOver"), "CharacterName"));
            Commands.Click("Close");
            Assert.Equal("MainMenu(Clone)", Play.Top);
            // With one run left, the same rental starts a run normally.
            CharacterManager.borrowsRemaining = 1; // a rental with a run left plays
            StartRun();
        }
        finally { CharacterManager.borrowed = -1; CharacterManager.borrowsRemaining = -1; }
    }

    [Fact] // J9
    public void DraggingTheGamePadWalksTheMonsterOnTheGround()
    {
        StartRun();
        var start = Pos;
        // Touch answers with a string starting "touched" when it landed on the pad.
        Assert.StartsWith("touched", Commands.Touch(new Vector2(0, 0)));
        // A drag of 100 to the right should move the monster along +x only, so z must hold to one
        // decimal.
        Commands.Drag(new Vector2(100, 0));
        Play.Frames(30);
        Assert.True(Pos.x - start.x > 10, "moved " + (Pos - start));
        Assert.Equal(start.z, Pos.z, 1);
        Commands.Release();
        Pad.Velocity = Vector2.zero;
        Play.Frames(1);
        // The world position becomes a block cell and ratio, and then that block's local grid
        // coordinates, so the height write lands right under the monster.
        Generator.active.GetCoordAndRatio(Pos, out var cell, out var ratio);
        Assert.True(Generator.active.GetBlock(cell, out var holder));
        holder.CreatedBlock.WorldtoLocal(ratio, out int x, out int z);
        holder.CreatedBlock.setHeight(x, z, 6); // a rise under its feet
        try
        {
            Play.Frames(1);
            // The monster's height follows the raised ground within one frame, to two decimals.
            Assert.Equal(6f, Pos.y, 2);
        }
        finally { holder.CreatedBlock.setHeight(x, z, 0); }
    }

    [Fact] // J10
    public void CameraFollowsTheMonsterAndShakesOnlyWhenAllowed()
    {
        StartRun();
        var cam = CameraRampage.Instance;
        var p = new Vector3(-150, 0, 250);
        Place(p);
        // Two seconds lets the camera catch up after the teleport. It must then lie within the
        // lead cap, plus half a unit, of the monster plus the ideal offset.
        Play.Frames(Frames(2));
        Assert.True(Vector3.Distance(cam.transform.position, p + cam.IdealDistanceFromFollow) <= cam.LeadFollowCap + 0.5f);
        var view = Camera.main.WorldToViewportPoint(p);
        // The monster must sit in the middle 60% of the view on both axes.
        Assert.InRange(view.x, 0.2f, 0.8f);
        Assert.InRange(view.y, 0.2f, 0.8f);
        // ForceSnap drops any lead, putting the camera exactly at the ideal offset.
        cam.ForceSnap();
        Assert.Equal(p + cam.IdealDistanceFromFollow, cam.transform.position);

        SaveData.AllowCameraShake = false;
        cam.CameraShake(1);
        Assert.Equal(0f, cam.ShakeIntensity);
        SaveData.AllowCameraShake = true;
        cam.CameraShake(1);
        Assert.Equal(1f, cam.ShakeIntensity);
        // A shake of 1 must die down to 0 within about 0.4 s.
        Assert.True(Play.Until(() => cam.ShakeIntensity <= 0, Frames(0.4f)));
    }

    [Fact] // J11
    public void SmashingABuildingScoresAndSlowsTheMonster()
    {
        StartRun();
        Play.Frames(Frames(1));
        // After a second of standing still, the drag factor is back at its maximum, so a lower
        // value later can only come from the smash.
        Assert.Equal(Player.Local.MaxNewtonInfluence, Player.Local.NewtonInfluence);
        var building = Spawn("WorldBuilding/Building01", Pos + new Vector3(30, 0, 0));
        Walk(Vector2.right);
        // The walk stops as soon as any score arrives, and the score must then be exactly the
        // building's 10.
        Assert.True(Play.Until(() => Props.Score > 0, Frames(1)));
        Walk(Vector2.zero);
        Assert.Equal(10f, Props.Score);
        Assert.True(Player.Local.NewtonInfluence < Player.Local.MaxNewtonInfluence, "no smash drag");
        Play.Frames(1);
        // Unity's overloaded == reports a destroyed object as null, which is how the building's
        // removal is detected.
        Assert.True(building == null);
        Assert.True(Play.Until(() => Text(Screen("GameMenuSP"), "Score") == "10", Frames(1)));
    }

    [Fact] // J12
    public void TapBoomBlastsAndAFullMeterRampages()
    {
        SaveData.TutorialLevel = 750;
        StartRun();
        var building = Spawn("WorldBuilding/Building01", Pos + new Vector3(0, 0, 35));
        Commands.Touch(Vector2.zero);
        Commands.Drag(new Vector2(0, -100));
        Commands.Release();
        Pad.Velocity = Vector2.zero;
        Commands.Touch(Vector2.zero); // a tap while running discharges
        Commands.Release();
        // The discharge adds 500 to speed at once and gives the monster's hits their own damage
        // type.
        Assert.Equal(500f, Props.SpeedAdd);
        Assert.Equal("Collide_PlayerMiniRampage", Props.DamageType);
        Play.Frames(2);
        Assert.True(building == null, "the blast did not reach the building");
        Assert.InRange(Props.Score, 10f, 12f); // its 10, and a point or two more if a prop the city streams in stands in reach
        Assert.True(Play.Until(() => Props.SpeedAdd == 0, Frames(1)));

        // Added to the building's 10 or more, 40 points bring the score to at least 50, the total
        // at which the HUD test sees the rampage icon turn on. The tap below therefore starts a
        // rampage instead of a blast.
        Score(40f);
        Play.Frames(Frames(1.3f));
        Commands.Touch(Vector2.zero);
        Commands.Release();
        Assert.True(Props.IsRampaging);
        // While rampaging, the monster takes the character's rampage scale, and the saved count of
        // rampages rises by one.
        Assert.Equal(CharacterManager.Current.rampageScale, Player.Local.transform.localScale.x);
        Assert.Equal(rampages + 1, SaveData.RampagesUsed);
        // The rampage must end within about eight seconds, leaving the scale back at 1 and the
        // meter total at 100.
        Assert.True(Play.Until(() => !Props.IsRampaging, Frames(8)));
        Assert.Equal(1f, Player.Local.transform.localScale.x);
        Assert.Equal(100f, Props.RampageMeterTotal);
    }

    [Fact] // J13
    public void PowerUpsGiveTheirAbilityOnTheHudTimerUntilTheNextOne()
    {
        StartRun();
        // Twelve units ahead, so walking right reaches the pick-up within a second.
        var boost = Spawn("Collectables/SpeedBoost", Pos + new Vector3(12, 0, 0));
        Walk(Vector2.right);
        Assert.True(Play.Until(() => Props.SpeedAdd > 0, Frames(1)));
        Walk(Vector2.zero);
        Assert.Equal(55f, Props.SpeedAdd);
        // The timer is read about a second after pickup. One second of ten leaves roughly 0.9 of
        // the fill, which is why the range is 0.85 to 0.92.
        Play.Frames(Frames(1));
        Assert.True(boost == null);
        Assert.True(Shown(Screen("GameMenuSP"), "AbilityTimer"));
        Assert.InRange(Screen("GameMenuSP").Find("AbilityTimer/Fill").GetComponent<Image>().fillAmount, 0.85f, 0.92f); // a ten-second timer
        // Back to the crossing so the shield spawns on clear ground.
        Place(new Vector3(100, 0, 100));
        var shield = Spawn("Collectables/Shield", Pos + new Vector3(12, 0, 0));
        Walk(Vector2.right);
        Assert.True(Play.Until(() => Props.IsShielding, Frames(1)));
        Assert.Equal(0f, Props.SpeedAdd); // the new power-up ends the old one
        Play.Frames(1);
        Assert.True(shield == null);
    }

    [Fact] // J14
    public void AFallKillsTheMonsterWithAScreenshotAndEndsTheRun()
    {
        StartRun();
        object killer = null;
        // Records the sender of the monster's death event, which is the hazard that killed it.
        Messenger.MessengerTriggeredEvent seen = (s, who) => killer = s;
        Player.OnDeath += seen;
        // Cleared so the check below can only see a screenshot taken for this death.
        ShareImageSetup.cachedScreenshot = null;
        // The handler is removed in the finally block even when Die fails, so the static event
        // keeps no handler into later tests.
        try { Die("Manhole"); }
        finally { Player.OnDeath -= seen; }
        Assert.Equal("Manhole(Clone)", ((IMessenger)killer).gameObject.name);
        Assert.Equal(0, Props.Health);
        Assert.Equal("Hazard_Fall", TallyMenu.cachedDeathData.Get<string>("DamageType"));
        Assert.True(TallyUp());
        // By the time the tally is up, the monster has dropped below the ground.
        Assert.True(Pos.y < 0, "the monster did not fall");
        Assert.True(Play.Until(() => ShareImageSetup.cachedScreenshot != null, Frames(1)));
        Assert.Equal(839, ShareImageSetup.cachedScreenshot.width);
        Assert.Equal(517, ShareImageSetup.cachedScreenshot.height);
    }

    [Fact] // rule of J14
    public void ShieldAndInvulnerabilityFilterDamageButNotInstantKills()
    {
        StartRun();
        Hit(false, "Collide_PlayerRampage"); // a monster's own kind of hit
        Assert.False(Props.isDead);
        Ability("Invulnerability");
        // Invulnerability sets the shield flag, which must then filter both the AI hit and the
        // drowning.
        Assert.True(Props.IsShielding);
        Hit(false, "Collide_AI");
        Hit(false, "Hazard_Drown");
        Assert.False(Props.isDead);
        // A shielded drowning still plays its water effect, even though the monster lives.
        Assert.Contains(Engine.SceneObjects(), g => g.name == "WaterDeath");
        Ability("SpeedBoost"); // ends the shield
        Assert.False(Props.IsShielding);
        // Set directly on the properties so the invulnerability filter is tested without a shield.
        Props.InVulnerable = 1;
        Hit(false, "Collide_AI");
        Assert.False(Props.isDead);
        // An instant kill passes invulnerability and sets health to 0.
        Hit(true, "Collide_AI");
        Assert.True(Props.isDead);
        Assert.Equal(0, Props.Health);
    }

    [Fact] // J15
    public void ContinueWithAnAdRespawnsTheMonsterAtAStartPosition()
    {
        SaveData.TutorialLevel = 5000;
        StartRun();
        // 150 is over the 100 points a continue offer needs.
        Score(150f);
        Die("Lake");
        var hud = Screen("GameMenuSP");
        // The offer appears within two frames of the death, and the pause button is hidden while
        // it shows.
        Assert.True(Play.Until(() => hud.Find("ContinueMenu").gameObject.activeSelf, 2));
        Assert.False(hud.Find("Pause").gameObject.activeSelf);
        Assert.StartsWith("25", Text(hud, "ContinueMenu/Continue/Cost"));
        Commands.Click("ContinueWithAd");
        Assert.True(Play.Until(() => !Props.isDead, Frames(6)), "no respawn");
        Assert.Equal("GameMenuSP(Clone)", Play.Top);
        Assert.False(hud.Find("ContinueMenu").gameObject.activeSelf);
        Assert.Equal(100f, Mathf.Abs(Pos.x) + Mathf.Abs(Pos.z), 1); // the tutorial block's start positions
        // The score carries over through the respawn.
        Assert.Equal(150f, Props.Score);
    }

    [Fact] // rule of J15
    public void NoContinueOfferUnder100PointsNorAfterOneRespawn()
    {
        SaveData.TutorialLevel = 5000;
        StartRun();
        // 90 is under the 100-point floor, so the run goes straight to the tally.
        Score(90f);
        Die("Lake");
        Assert.True(TallyUp());
        Assert.False(Screen("GameMenuSP").Find("ContinueMenu").gameObject.activeSelf);

        Rerun(5000);
        Score(150f);
        // With 30 coins, a continue at its cost of 25 leaves 5 in the saved total.
        Props.Coins = 30;
        Die("Lake");
        var menu = Screen("GameMenuSP").Find("ContinueMenu").gameObject;
        Assert.True(Play.Until(() => menu.activeSelf, 2));
        Commands.Click("Continue");
        Assert.Equal(5, SaveData.Coins);
        Assert.True(Play.Until(() => !Props.isDead, Frames(6)), "no respawn");
        // A second death after one respawn goes straight to the tally without an offer.
        Die("Lake");
        Assert.True(TallyUp());
        Assert.False(menu.activeSelf);
    }

    [Fact] // J16
    public void StandingStillShowsTheDragHandThenCallsANuke()
    {
        StartRun();
        SaveData.TutorialLevel = 1000;
        // The registered nuke bombers are read live, and their count before idling is the
        // baseline.
        var nukes = AIManager.RegisteredAI[AIManager.AIType.NukeBomber];
        int before = nukes.Count;
        // After 1.6 s of standing still, the drag hint is open and no nuke has come; within 1.5 s
        // more, one must be registered.
        Play.Frames(Frames(1.6f));
        Assert.True(Hud.dragHand.isOpen);
        Assert.Equal(before, nukes.Count);
        Assert.True(Play.Until(() => nukes.Count > before, Frames(1.5f)), "no nuke");
        Walk(Vector2.right);
        Play.Frames(2);
        Assert.False(Hud.dragHand.isOpen);
    }

    [Fact] // J17
    public void HudTweensScoreAndCoinsAndFillsTheRampageMeter()
    {
        SaveData.TutorialLevel = 500; // the meter shows; no enemy comes while the monster waits for the hint
        StartRun();
        var hud = Screen("GameMenuSP");
        Assert.True(Shown(hud, "RampageMeter"));
        Score(25f);
        Play.Frames(1);
        // One frame after 25 points, the tween is still running, so the text shows a value between
        // 1 and 24.
        Assert.InRange(int.Parse(Text(hud, "Score")), 1, 24);
        Assert.True(Play.Until(() => Text(hud, "Score") == "25", Frames(2)));
        // 25 points fill half the meter, so a second 25 fills it and turns on the rampage icon.
        Assert.Equal(0.5f, hud.Find("RampageMeter/Fill").GetComponent<Image>().fillAmount);
        Assert.False(hud.Find("RampageMeter/Icon").gameObject.activeSelf);
        Score(25f);
        Play.Frames(1);
        Assert.True(hud.Find("RampageMeter/Icon").gameObject.activeSelf);
        Assert.True(Play.Until(() => Hud.tutHand.isOpen, Frames(3.2f)), "no rampage hint");
        int coins = SaveData.Coins;
        Coins(4);
        // Coins reach the saved total at once; only the HUD text tweens toward it.
        Assert.Equal(coins + 4, SaveData.Coins);
        Assert.True(Play.Until(() => Text(hud, "Coins") == coins + 4 + "<sprite name=RampageFontSprites_0>", Frames(2)));
    }

    [Fact] // J18
    public void PauseStopsTimeUntilResumedAndResetReloadsTheCity()
    {
        StartRun();
        Walk(Vector2.right);
        Commands.Click("Pause");
        // Pause stacks over the HUD and freezes game time, so 10 frames leave the position
        // unchanged even though the stick is still held right.
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(new[] { "GameMenuSP(Clone)", "Pause(Clone)" }, Play.Stack);
        var at = Pos;
        Play.Frames(10);
        Assert.Equal(at, Pos);
        Commands.Click("Resume");
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal("GameMenuSP(Clone)", Play.Top);
        Play.Frames(2);
        // Once resumed, the still-held stick moves the monster on along +x.
        Assert.True(Pos.x > at.x);
        Commands.Click("Pause");
        var old = CanvasController.self;
        Commands.Click("Reset");
        // Reset restores the time scale to 1 before the main scene loads again.
        Assert.Equal(1f, Time.timeScale);
        Assert.True(Play.Until(() => CanvasController.self != old && Play.Top == "MainMenu(Clone)"));
    }

    [Fact] // J19
    public void TutorialBannersLeadFromMovingToTheBoomBlast()
    {
        StartRun();
        var text = Screen("GameMenuSP").Find("NotificationBanner/Text").GetComponent<TextMeshProUGUI>();
        Assert.Equal(Localization.Manager.Get("Tut01a"), text.text);
        Commands.Touch(Vector2.zero);
        // An upward drag is the first move the opening banner waits for.
        Commands.Drag(new Vector2(0, 100));
        Commands.Release();
        Walk(Vector2.zero); // stays still: the stick counts as moving until the next drag
        Assert.True(Play.Until(() => text.text == Localization.Manager.Get("Tut02a"), Frames(12)), "no charge banner: " + text.text);
        Assert.True(Play.Until(() => text.text == Localization.Manager.Get("Tut02b"), Frames(6)), "no boom banner: " + text.text);
        // The level stays at 0 while the boom banner shows and moves to 500 once a tap closes it.
        Assert.Equal(0, SaveData.TutorialLevel);
        Play.Frames(Frames(3));
        Commands.Touch(Vector2.zero);
        Commands.Release();
        Assert.True(Play.Until(() => SaveData.TutorialLevel == 500, 3), "the boom banner did not close");
        Assert.True(Shown(Screen("GameMenuSP"), "RampageMeter"));
    }

    [Fact] // J20
    public void TallyShowsTheRunTheDeathAndATutorialTipThenResets()
    {
        StartRun();
        Score(30f);
        // A TNT crate kill gives the death banner DB_06 and its title.
        Die("TNT_Crates");
        Assert.True(TallyUp());
        var tally = Screen("TallySP");
        Assert.Equal("30", Text(tally, "Score"));
        Assert.Equal("BEST " + SaveData.HighScore, Text(tally, "Best"));
        // The best score becomes the larger of the snapshot and 30, and the Best label shows it.
        Assert.Equal(Math.Max(highScore, 30), SaveData.HighScore);
        Assert.Equal(SaveData.Coins + "<sprite name=RampageFontSprites_0>", Text(tally, "Coins"));
        Assert.Equal("DB_06(Clone)", tally.Find("DeathBanner").GetChild(0).name);
        Assert.Equal("Taken out by a Boom Box", Text(tally, "DeathBanner/DB_06(Clone)/Title"));
        Assert.Equal(Localization.Manager.Get("Tut01"), Text(Banner("1F_Tut"), "Text"));
        // The first death moves the tutorial on to 1000, and the tally shows the first tutorial
        // tip.
        Assert.Equal(1000, SaveData.TutorialLevel);
        SaveData.TutorialLevel = tutorial; // the reset loads the tutorial city again
        var old = CanvasController.self;
        Commands.Click("Reset");
        Assert.True(Play.Until(() => CanvasController.self != old && Play.Top == "MainMenu(Clone)"));
    }

    [Fact] // J21
    public void WatchingTheFreeCoinsAdPaysAndSaysHowMany()
    {
        SaveData.TutorialLevel = 2000;
        PlayerPrefs.SetString("LastFreeGiftTS", DateTime.Now.ToString()); // no free gift yet
        StartRun();
        Die("Lake");
        Assert.True(TallyUp());
        int coins = SaveData.Coins;
        Assert.NotNull(Banner("1L_VidFree"));
        Commands.Click("1L_VidFree(Clone)");
        // Clicking the video banner plays an ad and, within three frames, replaces the banner with
        // a reward banner.
        Assert.True(Play.Until(() => Banner("1L_VidRewards") != null, 3), "no reward banner");
        int paid = SaveData.Coins - coins;
        // The reward must be between 5 and 13 coins, and both the reward banner and the tally's
        // coin total must report it.
        Assert.InRange(paid, 5, 13);
        Assert.Equal(paid + " coins found", Text(Banner("1L_VidRewards"), "Text"));
        Assert.Equal(SaveData.Coins + "<sprite name=RampageFontSprites_0>", Text(Screen("TallySP"), "Coins"));
    }

    [Fact] // rule of J21
    public void FreeGiftComesBackAnHourAfterItIsCollected()
    {
        SaveData.TutorialLevel = 2000;
        StartRun();
        Die("Lake");
        Assert.True(TallyUp());
        Commands.Click("1L_FreeCollect(Clone)");
        // The stamp is written with DateTime.ToString and read back here with DateTime.Parse in
        // the same culture; it must be under two seconds old.
        Assert.True((DateTime.Now - DateTime.Parse(PlayerPrefs.GetString("LastFreeGiftTS", ""))).TotalSeconds < 2);

        Rerun(2000);
        Coins(30); // past the ad offers
        Die("Lake");
        Assert.True(TallyUp());
        // Less than an hour has passed, so the collect banner is gone and the wait banner shows
        // 1h.
        Assert.Null(Banner("1L_FreeCollect"));
        Play.Frames(1);
        Assert.Equal("More free coins in 1h", Text(Banner("1L_FreeTime"), "Text"));
    }

    [Fact] // rule of J21
    public void LimitedTallyBannersWaitTheirRoundsAfterShowing()
    {
        // Failures are gathered instead of asserted one by one, so a single run reports every
        // banner that comes back early.
        var early = new System.Collections.Generic.List<string>();
        foreach (var data in TallyMenu.tallyBanners.OfType<ShowLimitBannerData>())
        {
            // Type 1 loads from the long-banner folder; any other type loads from the full-banner
            // folder.
            var path = TallyBannerData.basePath + (data.type == 1 ? "LongBanners/1L_" : "FullBanners/1F_") + data.resource;
            var banner = Object.Instantiate(Resources.Load<GameObject>(path)).GetComponent<TallyBanner>();
            // Reset starts a fresh cycle, and each pass of the loop below stands for one tally:
            // shown, then Init as the next tally would call it.
            data.Reset();
            for (int shown = 0; shown < data.roundsTilCycle; shown++)
            {
                Assert.True(data.ReadyToShow, data.resource);
                banner.LoadInData(data); // shown on one tally
                data.Init(data); // the next tally
            }
            // Each round's check comes before that round's Init. With roundsToCycle 3, rounds 1
            // and 2 must not be ready; the Init after round 2 ends the loop, and the banner must
            // then be ready again.
            for (int round = 1; round < data.roundsToCycle; round++, data.Init(data))
                if (data.ReadyToShow) early.Add(data.resource + " after " + round + " round(s)");
            Assert.True(data.ReadyToShow, data.resource);
            // Reset again so no cycle state is left for the game's tally.
            data.Reset();
            Object.Destroy(banner.gameObject);
        }
        Assert.Empty(early);
    }

    [Fact] // J28
    public void TntCratesBlastAroundThemAndLakesDrownTheMonster()
    {
        StartRun();
        var crate = Spawn("Hazards/TNT_Crates", Pos + new Vector3(15, 0, 0));
        IMessenger blasted = null;
        Messenger.MessengerTriggeredEvent seen = (sender, hazard) => blasted = hazard;
        HazardBase.OnDeath += seen;
        // Discharge blasts around the monster, and the crate 15 units away must be the hazard
        // whose death is reported.
        try { Player.Local.Discharge(); }
        finally { HazardBase.OnDeath -= seen; }
        Assert.Same(crate.GetComponent<TNT_Crates>(), blasted);
        Assert.Contains(Engine.SceneObjects(), g => g.name == "Bomber_Explosion");
        Play.Frames(1);
        Assert.True(crate == null);
        Assert.False(Props.isDead); // out of the crate's blast
        Die("Lake");
        Assert.Equal("Hazard_Drown", TallyMenu.cachedDeathData.Get<string>("DamageType"));
        // Half a second after drowning, the monster must be below ground level.
        Play.Frames(Frames(0.5f));
        Assert.True(Pos.y < 0, "the monster did not sink");
    }

    [Fact] // J29
    public void TouchingACoinPaysItAndTheMagnetPullsCoinsIn()
    {
        StartRun();
        int coins = SaveData.Coins;
        // Ten units ahead; picking up one coin adds one to both the saved total and the run's
        // count.
        var coin = Spawn("Collectables/Coin", Pos + new Vector3(10, 0, 0));
        Walk(Vector2.right);
        Assert.True(Play.Until(() => coin == null, Frames(1)), "coin not picked up");
        Walk(Vector2.zero);
        Assert.Equal(coins + 1, SaveData.Coins);
        Assert.Equal(1, Player.Local.collectedCoins);
        Assert.Contains(Engine.SceneObjects(), g => g.name == "CoinPickUp");

        Place(new Vector3(100, 0, 100));
        // With the magnet on, a coin 25 units to the side must be drawn to within one unit in
        // about two seconds.
        Ability("CoinMagnet");
        var far = Spawn("Collectables/Coin", Pos + new Vector3(0, 0, 25));
        Assert.True(Play.Until(() => Vector3.Distance(far.transform.position, Pos) < 1, Frames(2)), "not pulled in: " + far.transform.position);
    }

    [Fact] // rule of J11, J29
    public void LadyLuckDoublesTheCoinsFound()
    {
        StartRun();
        // Selected is kept so the player's own character is restored; only Current is swapped for
        // the run.
        int own = CharacterManager.Selected, coins = SaveData.Coins;
        try
        {
            Coins(3);
            Assert.Equal(coins + 3, SaveData.Coins);
            // The first 3 coins pay 3; after the swap, 3 coins pay 6, so the saved total rises by
            // 9 and the run's count is 3 + 6 = 9.
            CharacterManager.Current = CharacterManager.FindCharacter("022");
            Coins(3);
            Assert.Equal(coins + 9, SaveData.Coins);
            Assert.Equal(9, Player.Local.collectedCoins);
        }
        finally { CharacterManager.Selected = own; }
    }
}
