/*
 * Drives the in-game HUD. Player status callbacks store goal values and set dirty flags, and
 * Update eases the shown score and coins toward those goals, refreshes the rampage meter, fades
 * the loading background and runs the continue, challenge-banner and notifier timers. Open sets
 * focus and runs Setup once per game; Setup resets the displays and starts the local player.
 * Finish records the high score and, after endDelay, either offers a continue paid with coins or
 * an ad, which respawns the player behind the loading cover, or opens the tally screen. The score
 * values and the three dirty flags are static, so every instance shares them.
 */
using Stores;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GameMenu : MonoBehaviour, IRecievePlayerStatus
{
    private static int cScheme = -1;  //INPUT
    private static int hScheme = -1;  //INPUT

    /// <summary>
    /// cScore is the score on screen, eased toward gScore by Update; Setup resets both to zero.
    /// </summary>
    private static float cScore = 0;
    private static float gScore = 0; //Actual score
    private static bool scoreDirty = false; //False if the current score is done tweening towards the goal

    private static bool rMeterDirty = false;    //True if the current rampage meter does not equal the goal ratio
    public static float rRatio = 0;             //The ratio of chips in the Rampage Meter
    public static bool rReady = false;          //True if rampageMeter > 0 percent; used to determine if the RampageNotifier should show

    public static int RampageHash = Animator.StringToHash("Activate");
    public static int ShowRampageMeter = Animator.StringToHash("Show");
    public static int ShockHash = Animator.StringToHash("Shock");

    /// <summary>
    /// Reused lookup key, rewritten in place by Tools_Shared.ToKey before each palette lookup.
    /// </summary>
    private static ObjectKey LeaderColorKey = default(ObjectKey);

    /// <summary>
    /// Seconds the full meter has waited; the rampage notifier opens once this reaches the chosen
    /// entry's timeTilActive.
    /// </summary>
    private float rTimer = 0;

    /// <summary>
    /// Seconds before another shock may trigger; set to shockCooldown after each shock and counted
    /// down in Update.
    /// </summary>
    private float shockCD = 0;
    public float shockCooldown = 0.5f;
    public float maxDistToShock = 80; //The range to trigger a camera shake effect
    public Animator vignetteAnim;

    /// <summary>
    /// Coins follow the score's pattern: gCoins is the goal, cCoins the value shown, and CoinsDirty
    /// keeps the easing running.
    /// </summary>
    private static bool CoinsDirty = false;
    private float cCoins = 0;
    private int gCoins;

    // Ability Timer Animator
    public Animator abilityTimerAnimator;
    /// <summary>
    /// Tracks whether the ability meter is shown, so the animator bool is set only on a change.
    /// </summary>
    private bool abilityTimerOpen = false;

    // Cached Hash for animators
    private static int OpenHash = Animator.StringToHash("Open");
    private int Timerhash = Animator.StringToHash("Timer");

    TutHand tHand = null;
    TutHand dHand = null;

    /// <summary>
    /// Compared with availableRespawns when deciding whether to offer a continue; reset in Setup.
    /// </summary>
    int respawnsUsed = 0;

    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI coinText;
    public TextMeshProUGUI timerText;
    public TextMeshProUGUI abilityTimer;
    public TextMeshProUGUI NewtonText;
    public Image rampageIcon;
    public Image NewtonMeter;
    public Image LoadingBG;
    public Image[] rampageFills;
    public Animator RampageMeter;
    public Animator ContinueTimer;
    public Animator ChallengeTimer;
    public RectTransform HeartsHolder;
    public RectTransform NotifierAnchor;

    private Animator ScoreAnim;
    private Animator CoinAnim;
    private float BigtimerScore;
    private float BigTimerCoins;

    #region Properties

    public static int ControlScheme
    {
        get
        {
            return 1;
        }
        set
        {
            cScheme = value;
            SaveData.ControlScheme = value;
        }
    }

    public static int HealthScheme
    {
        get
        {
            // -1 marks the value as not loaded; the first read copies it from SaveData and later
            // reads use the cached copy.
            if (hScheme == -1)
            {
                hScheme = SaveData.HealthSceme;
            }
            return hScheme;
        }
        set
        {
            hScheme = value;
            SaveData.HealthSceme = value;
        }
    }

    #endregion

    #region IRecievePlayerStatus

    public void SetCurrentScore(IHavePlayer player, float value)
    {
        // Only the whole-number gain advances the point challenge, e.g. going from 10.7 to 12.2
        // adds 12 - 10 = 2; a lower value adds nothing.
        if ((int)value > (int)gScore && ChallengeManager.PointChallenge != null)
        {
            ChallengeManager.PointChallenge.AdvanceCount((int)value - (int)gScore);
        }

        gScore = value;
        scoreDirty = true;
    }

    public void EnableRampageMeter(IHavePlayer player)
    {
        if(RampageMeter)
        {
            // The meter is shown only once TutorialLevel is at least 500.
            RampageMeter.SetBool(ShowRampageMeter, SaveData.TutorialLevel >= 500);
        }
    }

    public void SetRampageMeter(IHavePlayer player, float ratio)
    {
        rRatio = ratio;

        //Rampage Notifier is only ready is Rampage Meter is full OR the player is already ramapging
        rReady = (ratio == 1 || player.props.IsRampaging);
        // No UI is touched here; Update applies rRatio and rReady on its next focused frame.
        rMeterDirty = true;
    }

    /// <summary>
    /// One notifier step: the rampage count needed to use it and the seconds the full meter waits
    /// before the notifier opens. Update stops at the first entry whose countRequired is above the
    /// player's count, so the list is read in ascending order.
    /// </summary>
    [Serializable]
    public class RampageNotifierLookup
    {
        public int countRequired;
        public float timeTilActive;
    }
    public List<RampageNotifierLookup> NotifierLookup = new List<RampageNotifierLookup>();
    /// <summary>
    /// Index into NotifierLookup; -1 while no entry is chosen.
    /// </summary>
    int rnIndex = -1;

    public void TryShock(Vector3 pos, float magnitude)
    {
        //Don't shock while we're still cooling down
        //  Cooldown is used to prevent multiple shocks from going off at once and reduces optimization
        if(shockCD > 0 || vignetteAnim == null || Player.Local == null || Player.Local.props.isDead)
        {
            return;
        }

        //If the distance between the camera is close enough to trigger a shock
        if (Vector3.Distance(pos, Player.Local.transform.position) < magnitude + maxDistToShock)
        {
            // A shock fires when the impact is within its magnitude plus maxDistToShock of the
            // local player, e.g. magnitude 20 with the default 80 reaches 100 units.
            vignetteAnim.SetTrigger(ShockHash);
            shockCD = shockCooldown;
        }
    }

    public void SetCoins(IHavePlayer player, int value)
    {
        gCoins = value;
        CoinsDirty = true;

        // SaveData.Coins is written at once, while the display eases toward the new value.
        SaveData.Coins = value;
    }

    private float lastATValue = -1;
    private int lastATColor = -1;
    public Image[] abilityFills;
    public Image[] AbilityMeterTintables;
    public Animator AbilityMeter;
    public void SetAbilityTimer(IHavePlayer player, float time, int colorMod)
    {
        //Only change on value change
        if (lastATValue == time)
        {
            return;
        }

        lastATValue = time;

        for (int i = 0; i < abilityFills.Length; i++)
        {
            abilityFills[i].fillAmount = time;
        }

        // The tint is rebuilt only when colorMod changes: the palette item keyed
        // Multiplayer_Player_ plus colorMod supplies the color, and red is used if the lookup
        // fails.
        if (lastATColor != colorMod)
        {
            Color col = Color.red;

            Tools_Shared.ToKey(ref LeaderColorKey, "Multiplayer_Player_" + colorMod);
            Rampage_PalletItem palletItem;
            if (ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref LeaderColorKey, out palletItem))
            {
                col = palletItem.Color;
            }
            else
            {
                DC.Error("Unable to find " + colorMod, DC.Person.All, "UI");
            }
            

            for (int i = 0; i < AbilityMeterTintables.Length; i++)
            {
                AbilityMeterTintables[i].color = col;
            }

            lastATColor = colorMod;
        }

        // Show
        if (abilityTimerOpen != !(time == -1))
        {
            // A time of -1 hides the meter and any other value shows it; the animator bool is set
            // only when that state flips.
            abilityTimerOpen = !(time == -1);
            AbilityMeter.SetBool(ShowRampageMeter, abilityTimerOpen);
        }
    }


    #endregion

    public TutHand tutHand
    {
        get
        {
            // Created on first use and placed at NotifierAnchor; Update reads this property on
            // each focused frame, so the hand exists from the first one.
            if(tHand == null)
            {
                tHand = TutHand.Create(GetComponent<RectTransform>());
                tHand.rectTransform.position = NotifierAnchor.transform.position;
            }
            return tHand;
        }
    }

    public TutHand dragHand
    {
        get
        {
            if (dHand == null)
            {
                // Created on first use like tutHand, at the same anchor.
                dHand = TutHand.Create(GetComponent<RectTransform>(), 1, false);
                dHand.rectTransform.position = NotifierAnchor.transform.position;
            }
            return dHand;
        }
    }

    public int coinsToReset = 25;
    public int availableRespawns = 1;
    public float fadeTime = 1;
    public float continueTimeout = 5f;
    /// <summary>
    /// Seconds left on the continue offer; at or below zero no countdown runs.
    /// </summary>
    private float TallyTimeout = -1;

    public float challengeAnimTimeout = 3;
    /// <summary>
    /// Seconds left before the daily challenge banner closes; at or below zero it is not running.
    /// </summary>
    private float ChallengeAnimTimeout = -1;
    public RectTransform charChallenge;
    public TextMeshProUGUI challengeText;

    #region Open and Focus

    void Open(EasyDictionary dict = null)
    {
        // Focus is set before Setup so that the Update call at the end of Setup passes its focus
        // check.
        hasFocus = true;

        if (!hasBeenSetup)
        {
            Setup();
        }

        //Show Current Daily Challenge Tier (If one is still available)
        if(ChallengeManager.ActiveTier >= 0 && ChallengeManager.Challenges != null && ChallengeManager.ActiveTier < ChallengeManager.Challenges.Length )
        {
            // Runs only when ActiveTier indexes an existing challenge; the banner shows that
            // challenge's text and Update closes it after challengeAnimTimeout seconds.
            ChallengeRefData cData = ChallengeManager.Challenges[ChallengeManager.ActiveTier];

            //Open/Close Daily Challenge UI
            TextMeshProUGUI tMesh = ChallengeTimer.GetComponentInChildren<TextMeshProUGUI>();
            if (tMesh)
            {
                tMesh.text = "<sprite name=RampageFontSprites_6>" + ChallengeManager.allChallengeData[cData.refIndex].GenerateString(true);
            }

            ChallengeTimer.SetBool(OpenHash, true);

            ChallengeAnimTimeout = challengeAnimTimeout;
        }
    }

    public void OnGainFocus()
    {
        //Be sure time is still active
        Time.timeScale = 1;
        // Undoes the frozen state left by Pause, which sets timeScale to 0, and by ContinueWithAd,
        // which stops this animator.
        ContinueTimer.speed = 1;
        hasFocus = true;
    }

    bool hasFocus = false;
    void OnLoseFocus()
    {
        //We no longer have focus
        hasFocus = false;
    }
    #endregion

    public bool hasBeenSetup = false;
    public void Setup()
    {
        GameMenuInstance.active = this;

        //Pause button can be hidden while in other screens; re-enable it for gameplay
        pauseButton.gameObject.SetActive(true);

        //Reset UI status
        cScore = gScore = 0;
        // The coins on screen start at the saved balance, so no coin easing plays at game start.
        cCoins = gCoins = SaveData.Coins;
        SetRampageMeter(Player.Local.Component, 0);

        if (!ScoreAnim && scoreText)
            ScoreAnim = scoreText.GetComponent<Animator>();

        if (!CoinAnim && coinText)
            CoinAnim = coinText.GetComponent<Animator>();

        // Marking all three displays dirty makes the forced Update below write the fresh values.
        scoreDirty = true;
        rMeterDirty = true;
        CoinsDirty = true;

        respawnsUsed = 0;

        //Give local character all loadout items
        if (Player.Local != null)
        {
            Player.Local.Begin(1);
            Player.Local.BeginGame();
        }

        //Should we show rampage meter?
        EnableRampageMeter(Player.Local.Component);
        hasBeenSetup = true;

        //Force UI to update once
        Update();
    }

    #region Gameplay
    void Update()
    {
        // Nothing updates while unfocused or during an ad, including the continue countdown, so
        // the tally timeout cannot expire while an ad plays.
        if (!hasFocus || inAd)
        {
            return;
        }

        #region Score
        if (scoreDirty)
        {
            // Moves twice the remaining gap per second, then snaps once a step would be under one
            // point, e.g. at 60 fps a gap of 100 adds about 3.3 and a gap below about 30 closes at
            // once; a lower goal gives a negative step and snaps immediately.
            float changevalue = (gScore - cScore) * Time.deltaTime * 2;

            if (changevalue < 1)
            {
                changevalue = (gScore - cScore);
                scoreDirty = false;
            }
            cScore += changevalue;

            //Update Score UI
            scoreText.text = ((int)cScore).ToString();

            // BigtimerScore stays at 0.5 while the score changes, then counts down; the score
            // animator reads it as its Timer float.
            BigtimerScore = 0.5f;
        }
        else
        {
            BigtimerScore -= Time.deltaTime;
        }

        if (ScoreAnim)
            ScoreAnim.SetFloat(Timerhash, BigtimerScore);
        #endregion

        #region Rampage Meter

        if (rMeterDirty)
        {
            rMeterDirty = false;

            //Update UI
            for (int i = 0; i < rampageFills.Length; i++)
            {
                rampageFills[i].fillAmount = rRatio;
                // A full meter or an active rampage switches the fill origin to 1 and skips the
                // empty check for that fill; the origin returns to 0 only once the fill reaches
                // zero.
                if (rampageFills[i].fillAmount == 1 || Player.Local.props.IsRampaging)
                {
                    if (rampageFills[i].fillOrigin == 0)
                    {
                        rampageFills[i].fillOrigin = 1;
                        continue;
                    }
                }

                if (rampageFills[i].fillAmount == 0 && rampageFills[i].fillOrigin == 1)
                {
                    rampageFills[i].fillOrigin = 0;
                }
            }

            //Show/Hide Icon UI
            if (rampageIcon != null)
            {
                // The icon appears when the meter is full, or while rampaging with charge left,
                // and hides only at zero; between those it keeps its current state.
                if (rRatio == 1 || (Player.Local.props.IsRampaging && rRatio > 0))
                {
                    if (!rampageIcon.gameObject.activeSelf)
                    {
                        rampageIcon.gameObject.SetActive(true);
                    }
                }
                else if (rRatio == 0 && rampageIcon.gameObject.activeSelf)
                {
                    rampageIcon.gameObject.SetActive(false);
                }
            }

        }
        #endregion

        #region Coins
        if (CoinsDirty)
        {
            // Same easing as the score, applied to coins, with BigTimerCoins driving the coin
            // animator.
            float changevalue = (gCoins - cCoins) * Time.deltaTime * 2;

            if (changevalue < 1)
            {
                changevalue = (gCoins - cCoins);
                CoinsDirty = false;
            }
            cCoins += changevalue;

            //Update Coins UI
            coinText.text = ((int)cCoins).ToString() + "<sprite name=RampageFontSprites_0>";

            BigTimerCoins = 0.5f;
        }
        else
        {
            BigTimerCoins -= Time.deltaTime;
        }

        if (CoinAnim)
            CoinAnim.SetFloat(Timerhash, BigTimerCoins);

        #endregion

        #region Loading Background
        // Fades alpha toward loadingBGAlpha at 1/fadeTime per second, e.g. a fadeTime of 1 makes a
        // full fade take one second; the clamp lands exactly on 0 or 1 so this check then stops,
        // and a fadeTime of 0 jumps straight to the target.
        if (loadingBGAlpha != LoadingBG.color.a)
        {
            if (fadeTime == 0)
            {
                LoadingBG.color = new Color(LoadingBG.color.r, LoadingBG.color.g, LoadingBG.color.b, loadingBGAlpha);
            }
            else
            {
                LoadingBG.color = new Color(LoadingBG.color.r, LoadingBG.color.g, LoadingBG.color.b, Mathf.Clamp(LoadingBG.color.a + (loadingBGAlpha == 1 ? 1 : -1) * Time.deltaTime / fadeTime, 0, 1));
            }
        }
        #endregion

        //Continue/Lose Timer
        if (TallyTimeout > 0)
        {
            TallyTimeout -= Time.deltaTime;

            //Take player to Tally screen if they have run out of time
            if (TallyTimeout <= 0)
            {
                CloseToTally();
            }
        }

        //Daily Challenge UI Timer (AKA Animation Mod; open for X time, then close)
        if (ChallengeAnimTimeout > 0)
        {
            ChallengeAnimTimeout -= Time.deltaTime;
            if (ChallengeAnimTimeout <= 0)
            {
                ChallengeTimer.SetBool(OpenHash, false);
            }
        }

        //Displaying the Rampage Notifier
        if (rReady && rRatio == 1)
        {
            // An entry is chosen once per full meter: the last entry in order whose countRequired
            // is at most SaveData.RampagesUsed, e.g. requirements 0, 3 and 10 with 5 rampages give
            // index 1; null entries are skipped and 0 is the fallback.
            if (rnIndex == -1)
            {
                //Determine which RampageNotifier should display based off of the number of rampages user has performed before
                rnIndex = 0;
                for (int i = 0; i < NotifierLookup.Count; i++)
                {
                    if (NotifierLookup[i] != null)
                    {
                        if (NotifierLookup[i].countRequired <= SaveData.RampagesUsed)
                        {
                            rnIndex = i;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            //After X seconds open the Rampage Notifier UI
            rTimer += Time.deltaTime;
            if (!tutHand.isOpen && rTimer >= NotifierLookup[rnIndex].timeTilActive)
            {
                tutHand.Open();
            }
        }
        else if (tutHand.isOpen)
        {
            //Cancel rampage notifier
            tutHand.Close();

            //Reset Timers
            rTimer = 0;
            // rTimer and rnIndex are reset only here, when an open notifier is closed.
            rnIndex = -1;
        }

        //Close the Drag Hand if player is no longer vulnerable to colliders
        if (dragHand.isOpen)
        {
            if (Player.Local == null || !Player.Local.isVulnerable)
            {
                dragHand.Close();
            }
        }

        //Update shocks
        if (shockCD > 0)
        {
            shockCD -= Time.deltaTime;
        }
    }

    public void Pause()
    {
        DC.Log("Pause pressed", DC.Person.All, "UI");
        // OnGainFocus sets the time scale back to 1.
        Time.timeScale = 0;
        CanvasController.self.OverlayScreen("Pause");
    }
    #endregion

    public void SetTimer(float secondRemaining)
    {
        // Shows whole seconds as minutes and zero-padded seconds, e.g. 125.7 shows 2:05.
        timerText.text = (int)secondRemaining / 60 + ":" + ((int)secondRemaining % 60).ToString("00");
    }

    int heartsLeft = 1;
    public void OnHealthUpdated(IHavePlayer player, int newVal)
    {
        DC.Log("Hearts now: " + newVal, DC.Person.All, "UI");
        heartsLeft = newVal;
    }

    public void Finish()
    {
        // Compares the float goal score, then stores it truncated.
        if (gScore > SaveData.HighScore)
        {
            SaveData.HighScore = (int)gScore;
        }

        //Close rampage notifier
        if(this.tutHand != null && this.tutHand.isOpen)
        {
            rReady = false;
            this.tutHand.Close();
        }

        //Close drag hand if still open; for handoff when fading to game over screen
        if (this.dragHand != null && this.dragHand.isOpen)
        {
            dragHand.Close();
        }

        // The delayed end runs as a coroutine on CanvasController rather than on this component.
        CanvasController.self.StartCoroutine(DelayedEnd());

        // Cleared so that the next Open runs Setup again.
        hasBeenSetup = false;
    }

    public float endDelay = 0;
    IEnumerator DelayedEnd()
    {
        yield return new WaitForSeconds(endDelay);

        //Player has died too soon and has some respawns available
        if (SaveData.TutorialLevel >= 5000 && Player.Local != null && Player.Local.props.Score >= 100 && respawnsUsed < availableRespawns)
        {
            // A continue is offered only when TutorialLevel is at least 5000, the local player
            // scored at least 100 and respawnsUsed is below availableRespawns; otherwise the tally
            // screen opens.
            SetupContinue();
        }
        else
        {
            CanvasController.self.OpenScreen("TallySP");
        }

    }

    #region Continuing or Resetting Game
    public RectTransform ContinueMenu;
    public RectTransform LoadingIcon;
    public Button pauseButton;
    public Button ContinueCoinsButton;

    void SetupContinue()
    {
        ContinueMenu.gameObject.SetActive(true);
        pauseButton.gameObject.SetActive(false);

        Image img = ContinueCoinsButton.GetComponentInChildren<Image>();
        if (img)
        {
            // The coin button is dimmed to alpha 0.3 when the balance is below coinsToReset, the
            // same case in which Continue refuses to spend coins.
            img.color = SaveData.Coins >= coinsToReset ? new Color(img.color.r, img.color.g, img.color.b, 1) : new Color(img.color.r, img.color.g, img.color.b, 0.3f);
        }

        TextMeshProUGUI tMesh = ContinueCoinsButton.GetComponentInChildren<TextMeshProUGUI>();
        if (tMesh)
        {
            tMesh.text = coinsToReset + "<sprite name=RampageFontSprites_2>";
        }

        // ActiveTier -1 shows no challenge, 5 or more shows the daily-complete text, and any other
        // value shows that tier's challenge.
        if (ChallengeManager.ActiveTier == -1)
        {
            challengeText.text = string.Empty;
        }
        else if (ChallengeManager.ActiveTier >= 5)
        {
            challengeText.text = "<sprite name=RampageFontSprites_6>" + Localization.Manager.Get("Challenge_DailyComplete");
        }
        else
        {
            
            challengeText.text = "<sprite name=RampageFontSprites_6>" + ChallengeManager.allChallengeData[ChallengeManager.Challenges[ChallengeManager.ActiveTier].refIndex].GenerateString(true);
        }

        // Setup collect atribute
        if (CharacterEventManager.ActiveEvent == null)
        {
            charChallenge.gameObject.SetActive(false);
        }
        else
        {
            charChallenge.gameObject.SetActive(true);
            // SendMessage calls a method named Open on every component of charChallenge's object,
            // including non-public ones.
            charChallenge.SendMessage("Open");
        }

        //Start count down to Tally Screen Load
        TallyTimeout = continueTimeout;
    }

    public void Continue(bool usedCoins)
    {
        // A coin continue with too few coins does nothing, so the continue menu and countdown keep
        // running.
        if (usedCoins && SaveData.Coins < coinsToReset)
        {
            return;
        }

        if (usedCoins)
        {
            Player.Local.props.Coins -= coinsToReset;
        }

        pauseButton.gameObject.SetActive(true);
        ContinueMenu.gameObject.SetActive(false);
        // Counts toward availableRespawns, so DelayedEnd offers no further continue once the limit
        // is reached.
        respawnsUsed++;

        //Stop count down to Tally Screen Load
        TallyTimeout = -1;

        Player.Local.Respawn(1, fadeTime);
        // Fades in the loading cover while the player respawns; ToggleLoad with false sets the
        // target back to transparent.
        ToggleLoad(true);
    }

    /// <summary>
    /// Target alpha for LoadingBG, 0 or 1; Update fades the image toward it.
    /// </summary>
    int loadingBGAlpha = 0;
    public void ToggleLoad(bool open)
    {
        //Set timer to target fade value (0 to transpaent, 1 to opaque)
        loadingBGAlpha = open ? 1 : 0;  //Fade in or fade out

        //Show waiting/loading icon
        LoadingIcon.gameObject.SetActive(open);
    }

    private bool inAd;

    public TextMeshProUGUI Health;
    public TextMeshProUGUI Invulnerable;

    //The following code allows users to continue for free IF they watch an ad on their device
    public void ContinueWithAd()
    {
        // Freezes the continue timer animation during the ad; OnGainFocus restores its speed to 1.
        ContinueTimer.speed = 0.0f;

        IServiceAds ads = PM.Get<IServiceAds>();
        if (ads != null && ads.AdReady)
        {
            // inAd stops Update, which pauses the tally countdown until the ad result arrives.
            inAd = true;
            ads.RunAd(new ServiceAdsArgs(WatchedAd));
        }
        else
        {
            CanvasController.self.OpenPopup("Pop03_WatchAdError", null, "UI/Screens/");
        }
    }

    private void WatchedAd(ServiceAdsArgs e)
    {
        if (e.Completed)
        {
            inAd = false;
            TallyTimeout = -1;
            // A completed ad continues without spending coins.
            Continue(false);
        }
        else
        {
            // An unfinished ad opens the error popup and lets Update resume, so the remaining
            // countdown carries on.
            CanvasController.self.OpenPopup("Pop03_WatchAdError", null, "UI/Screens/");
            inAd = false;
        }

    }

    public void CloseToTally()
    {
        CanvasController.self.OpenScreen("TallySP");
    }

    #endregion
}
