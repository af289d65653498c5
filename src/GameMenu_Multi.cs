/*
 * Drives the in-match multiplayer HUD. It eases the local player's score and coin counters toward
 * their targets, fills and tints the rampage and ability meters, runs a pre-game countdown and a
 * two-minute match clock, and tints the top three leader slots. Network callbacks such as
 * SetCurrentScore, SetCoins and SetRampageMeter only write target values into static fields and
 * raise dirty flags. Update runs every frame on clients, consumes those flags and animates the
 * widgets. Open must run before play because it arms the countdown, disables input and calls Setup
 * once per round; Finish ranks players, pays place-based rewards into SaveData and opens the tally
 * screen after endDelay.
 */
using Facebook.Unity;
using TorlaNex.Networking.Messages.GoBoom;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GameMenu_Multi : MonoBehaviour, IRecievePlayerStatus
{
    public Animator RampageMeter;
    public Animator AbilityMeter;
    public Animator GameTimer;
    public Image rampageIcon;
    public Image[] RampageMeterTintable;
    public Image[] AbilityMeterTintables;
    public Image[] rampageFills;
    public Image[] abilityFills;
    public TextMeshProUGUI TimerText;
    public TextMeshProUGUI _Latency;
    public Leaderboard first;
    public Leaderboard second;
    public Leaderboard third;
    public float shockCooldown = 0.5f;
    public float maxDistToShock = 80f;
    private float rTimer = 0f;
    private float shockCD = 0;
    private static int GameTimeHash = Animator.StringToHash("GameTime");
    public Animator vignetteAnim;
    private float lastATValue = -1;
    private int lastATColor = -1;
    public int CurrentCDGO = -1;
    /// <summary>
    /// CountDownObj is indexed by the whole seconds left in the countdown, 0 through 3, so it needs
    /// at least four entries.
    /// </summary>
    public GameObject[] CountDownObj = new GameObject[0];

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
    private static int cScheme = -1;

    /// <summary>
    /// The value is loaded from SaveData the first time it is read, with -1 meaning "not loaded
    /// yet"; the setter writes through to SaveData.
    /// </summary>
    public static int HealthScheme
    {
        get
        {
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
    private static int hScheme = -1;
    private static float cScore = 0;
    private static float gScore = 0;
    private static bool scoreDirty = false;

    /// <summary>
    /// Only the local player's value becomes the counter target, but the leaders are re-ranked
    /// whenever any player's score changes.
    /// </summary>
    public void SetCurrentScore(IHavePlayer player, float value)
    {
        if (player.Player == Player.Local)
        {
            gScore = value;
            scoreDirty = true;
        }
        EvaluateLeaders();
    }

    /// <summary>
    /// The value is written only when the latency text component is assigned.
    /// </summary>
    public int Latency
    {
        set
        {
            if (_Latency)
            {
                _Latency.text = value.ToString();
            }
        }
    }

    /// <summary>
    /// This is a scratch key shared by every colour lookup in this class, including the nested
    /// Leaderboard, and each lookup overwrites it just before use.
    /// </summary>
    private static ObjectKey LeaderColorKey = default(ObjectKey);
    private static bool rMeterDirty = false;
    public static float rRatio = 0;
    public static bool rReady = false;
    public static int RampageHash = Animator.StringToHash("Activate");
    public static int ShockHash = Animator.StringToHash("Shock");
    private static bool CoinsDirty = false;
    private static int OpenHash = Animator.StringToHash("Open");
    /// <summary>
    /// Connected players are ranked by Health descending, with ties broken by Score descending.
    /// Disconnected players not already present are then appended in their stored order. Example: A
    /// (3 HP, 50 pts), B (3 HP, 80 pts) and C (1 HP, 200 pts) rank as B, A, C. Only the first three
    /// entries reach the leader slots; a slot with no player keeps its state, which after Open
    /// means hidden. Finish uses the full returned list.
    /// </summary>
    private List<DualClient.NetPlayerProps> EvaluateLeaders(bool debug = false)
    {
        List<DualClient.NetPlayerProps> fListScores = new List<DualClient.NetPlayerProps>();
        foreach (var p in DualClient.connectedPlayers)
        {
            fListScores.Add(p.Value);
        }

        fListScores.Sort((i, v) => { if (i.Health != v.Health) return v.Health.CompareTo(i.Health); return v.Score.CompareTo(i.Score); });

        for (int i = 0; i < DualClient.disconnectedPlayers.Count; i++)
        {
            if (!fListScores.Contains(DualClient.disconnectedPlayers[i]))
                fListScores.Add(DualClient.disconnectedPlayers[i]);
        }

        if (fListScores.Count > 2)
        {
            third.SetData(fListScores[2]);
        }
        if (fListScores.Count > 1)
        {
            second.SetData(fListScores[1]);
        }
        if (fListScores.Count > 0)
        {
            first.SetData(fListScores[0]);
        }

        if (debug)
        {
            string str = "Placing:";
            for (int i = 0; i < fListScores.Count; i++)
            {
                str += "\n" + (i + 1).ToString() + ": " + fListScores[i].Name + "; HP: " + fListScores[i].Health + "; Pts: " + fListScores[i].Score;
            }

            DC.Log(str); ;
        }
        return fListScores;
    }

    /// <summary>
    /// This acts only for the local player's component. It looks up "Multiplayer_Player_" plus
    /// ColorMod_Int in the "RPI" palette catalog and falls back to red, logging an error, when
    /// there is no entry.
    /// </summary>
    public void EnableRampageMeter(IHavePlayer player)
    {
        if (player == Player.Local.Component)
        {
            if (RampageMeter)
            {
                RampageMeter.SetBool(GameMenu.ShowRampageMeter, true);

                Color c = Color.red;
                Tools_Shared.ToKey(ref LeaderColorKey, "Multiplayer_Player_" + player.Player.ColorMod_Int);
                Rampage_PalletItem r;
                if (ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref LeaderColorKey, out r))
                {
                    c = r.Color;
                }
                else
                    DC.Error("Unable to find " + player.Player.ColorMod_Str, DC.Person.All, "UI");

                for (int i = 0; i < RampageMeterTintable.Length; i++)
                {
                    RampageMeterTintable[i].color = c;
                }
            }
        }
    }

    /// <summary>
    /// rReady is true when the meter is full or the player is already rampaging; the widgets change
    /// later, in Update, through rMeterDirty.
    /// </summary>
    public void SetRampageMeter(IHavePlayer player, float ratio)
    {
        if (player.Player == Player.Local)
        {
            rRatio = ratio;

            if (ratio == 1 || player.props.IsRampaging)
            {
                rReady = true;
            }
            else
            {
                rReady = false;
            }
            rMeterDirty = true;
        }
    }

    /// <summary>
    /// Example: a shock of magnitude 20 with maxDistToShock 80 triggers the vignette when the local
    /// player is under 100 units away. Further shocks are then ignored for shockCooldown seconds,
    /// which Update counts down.
    /// </summary>
    public void TryShock(Vector3 pos, float magnitude)
    {
        if (shockCD > 0 || vignetteAnim == null || Player.Local == null || Player.Local.props.isDead)
            return;

        if (Vector3.Distance(pos, Player.Local.transform.position) < magnitude + maxDistToShock)
        {
            vignetteAnim.SetTrigger(ShockHash);
            shockCD = shockCooldown;
        }
    }

    private float cCoins = 0;
    private int gCoins = 0;
    public Animator abilityTimerAnimator;
    private bool abilityTimerOpen = false;
    /// <summary>
    /// The coin total goes straight to SaveData as well as becoming the animated target.
    /// </summary>
    public void SetCoins(IHavePlayer player, int value)
    {
        if (player.Player == Player.Local)
        {
            gCoins = value;
            SaveData.Coins = value;
            CoinsDirty = true;
        }
    }
    /// <summary>
    /// A time of -1 closes the ability meter and any other value opens it, and the Animator bool is
    /// set only when that state changes. A repeat of the last time returns early, and the colour
    /// lookup runs only when colorMod differs from the last one applied.
    /// </summary>
    public void SetAbilityTimer(IHavePlayer player, float time, int colorMod)
    {
        if (lastATValue == time)
            return;
        lastATValue = time;

        for (int i = 0; i < abilityFills.Length; i++)
        {
            abilityFills[i].fillAmount = time;
        }

        if (lastATColor != colorMod)
        {
            Color c = Color.red;
            Tools_Shared.ToKey(ref LeaderColorKey, "Multiplayer_Player_" + colorMod);
            Rampage_PalletItem r;
            if (ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref LeaderColorKey, out r))
            {
                c = r.Color;
            }
            else
                DC.Error("Unable to find " + colorMod, DC.Person.All, "UI");

            for (int i = 0; i < AbilityMeterTintables.Length; i++)
            {
                AbilityMeterTintables[i].color = c;
            }

            lastATColor = colorMod;
        }

        if (abilityTimerOpen != !(time == -1))
        {
            abilityTimerOpen = !(time == -1);
            AbilityMeter.SetBool(GameMenu.ShowRampageMeter, abilityTimerOpen);
        }
    }

    public DateTime Cdtimer;
    /// <summary>
    /// The cached death data is cleared so that Finish does not read an earlier cause of death. The
    /// leader slots stay hidden until EvaluateLeaders fills them. A four-second countdown starts
    /// with input disabled, and Update re-enables input when it runs out.
    /// </summary>
    private void Open(EasyDictionary dict = null)
    {
        TallyMenu.cachedDeathData = null;
        third.Parent.SetActive(false);
        second.Parent.SetActive(false);
        first.Parent.SetActive(false);
        Cdtimer = System.DateTime.Now.AddSeconds(4);
        GameInput.current.enabled = false;

        if (!hasBeenSetup)
        {
            Setup();
        }
    }

    private void Init()
    {
        AlertIcon.holder = AlertHolder;
    }

    /// <summary>
    /// GameMenuInstance.active points at this menu only while it is enabled.
    /// </summary>
    private void OnEnable()
    {
        GameMenuInstance.active = this;
    }

    private void OnDisable()
    {
        GameMenuInstance.active = null;
    }
    public void OnGainFocus()
    {
        Time.timeScale = 1;
    }

    public TextMeshProUGUI scoreText,
        coinText,
        timerText,
        abilityTimer,
        NewtonText
        ;
    public Image NewtonMeter;
    public RectTransform HeartsHolder;
    public RectTransform NotifierAnchor;
    public RectTransform AlertHolder;
    public Button pauseButton;
    public DateTime Timer = DateTime.Now;
    public bool hasBeenSetup = false;

    /// <summary>
    /// The displayed score resets to zero, and the coin counter starts at the saved total so it
    /// does not count up from zero. The Animators on the score and coin texts are cached, every
    /// widget is marked dirty, and Update is called once so they are drawn at once.
    /// </summary>
    public void Setup()
    {
        GameMenuInstance.active = this;
        TimerText.gameObject.SetActive(false);

        cScore = gScore = 0;
        cCoins = gCoins = SaveData.Coins;

        if (Player.Local != null)
        {
            SetRampageMeter(Player.Local.Component, 0);
        }

        if (!ScoreAnim && scoreText)
        {
            ScoreAnim = scoreText.GetComponent<Animator>();
        }
        if (!CoinAnim && coinText)
        {
            CoinAnim = coinText.GetComponent<Animator>();
        }

        scoreDirty = true;
        rMeterDirty = true;
        CoinsDirty = true;
        EnableRampageMeter(Player.Local.Component);

        hasBeenSetup = true;
        Update();
    }

    Animator ScoreAnim, CoinAnim;
    private float BigtimerScore, BigTimerCoins;
    private bool BeganGame = false;
    private int Timerhash = Animator.StringToHash("Timer");
    private int heartsLeft = 1;
    private int rnIndex = -1;
    public float endDelay = 0;
    public List<RampageNotifierLookup> NotifierLookup = new List<RampageNotifierLookup>();

    [Serializable]
    public class Leaderboard
    {
        public Image face;
        public GameObject Parent;

        /// <summary>
        /// Null entries are ignored. Otherwise the slot is shown and its face is tinted from
        /// PlayerColorID, with an error logged when the palette has no such entry.
        /// </summary>
        public void SetData(DualClient.NetPlayerProps p)
        {
            if (p == null)
                return;

            Parent.SetActive(true);
            Tools_Shared.ToKey(ref LeaderColorKey, p.PlayerColorID);
            Rampage_PalletItem r;
            if (ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref LeaderColorKey, out r))
            {
                face.color = r.Color;
            }
            else
                DC.Error("Unable to find " + p.PlayerColorID, DC.Person.All, "UI");
        }
    }

    [Serializable]
    public class RampageNotifierLookup
    {
        /// <summary>
        /// countRequired is compared against SaveData.RampagesUsed when Update picks a notifier
        /// entry.
        /// </summary>
        public int countRequired;
        public float timeTilActive;
    }

    private void Update()
    {
        // Servers skip all HUD work.
        if (Splash.IsServer)
            return;
        // Score/Time Update
        if (scoreDirty)
        {
            // The shown score moves toward the target by twice the remaining gap per second. Once
            // a frame's step is under one point, or negative because the target dropped, it snaps
            // to the target and clears the flag. Example at 60 fps: a gap of 100 gives a step of
            // about 3.3, and the snap happens once the gap falls below 30.
            float change = (gScore - cScore) * Time.deltaTime * 2;
            if (change < 1)
            {
                change = gScore - cScore;
                scoreDirty = false;
            }

            cScore += change;
            scoreText.text = ((int)cScore).ToString();
            // BigtimerScore is held at 0.5 while the counter moves and then counts down, and it
            // feeds the Animator's Timer float.
            BigtimerScore = .5f;
        }
        else
        {
            BigtimerScore -= Time.deltaTime;
        }

        if (ScoreAnim)
            ScoreAnim.SetFloat(Timerhash, BigtimerScore);

        // Each fill switches fillOrigin to 1 once it is full or the player is rampaging, and back
        // to 0 once it is empty, so the meter fills from one side and drains from the other. The
        // continue skips the empty check on the frame it flips.
        if (rMeterDirty)
        {
            for (int i = 0; i < rampageFills.Length; i++)
            {
                rampageFills[i].fillAmount = rRatio;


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

            // The icon appears when the meter is full, or during a rampage while some meter
            // remains, and it hides only when the ratio reaches exactly zero.
            if (rampageIcon != null)
            {
                if ((rRatio == 1 || (Player.Local.props.IsRampaging && rRatio > 0)) && rampageIcon.gameObject.activeSelf == false)
                {
                    rampageIcon.gameObject.SetActive(true);
                }
                else
                {
                    if (rRatio == 0)
                    {
                        if (rampageIcon.gameObject.activeSelf == true)
                        {
                            rampageIcon.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }

        if (CoinsDirty)
        {
            // Coins use the same easing and snapping as the score, with the coin sprite appended
            // to the text.
            float change = (gCoins - cCoins) * Time.deltaTime * 2;
            if (change < 1)
            {
                change = gCoins - cCoins;
                CoinsDirty = false;
            }
            cCoins += change;

            coinText.text = ((int)cCoins).ToString() + "<sprite name=RampageFontSprites_0>";
            BigTimerCoins = .5f;
        }
        else
        {
            BigTimerCoins -= Time.deltaTime;
        }

        if (CoinAnim)
            CoinAnim.SetFloat(Timerhash, BigTimerCoins);


        // The first time the meter is full and ready, this picks the last NotifierLookup entry
        // whose countRequired does not exceed RampagesUsed. The scan stops at the first entry that
        // does exceed it, so entries must be ordered by countRequired ascending. rTimer adds up
        // the time spent full.
        if (rReady && rRatio == 1)
        {
            if (rnIndex == -1)
            {
                rnIndex = 0;
                for (int i = 0; i < NotifierLookup.Count; i++)
                {
                    if (NotifierLookup[i] == null)
                        continue;
                    if (NotifierLookup[i].countRequired <= SaveData.RampagesUsed)
                        rnIndex = i;
                    else
                        break;
                }
            }

            rTimer += Time.deltaTime;
        }

        if (shockCD > 0)
        {
            shockCD -= Time.deltaTime;
        }

        // The seconds left are clamped to 0–3 and truncated to choose the visible CountDownObj.
        // During the first of the four seconds the index is 3, then 2, 1 and 0; for example, 2.7 s
        // left shows index 2. At zero the last object is hidden, input is enabled, the local
        // player begins and the two-minute clock starts.
        if (!GameInput.current.enabled && !BeganGame)
        {
            float r = Mathf.Clamp((float)(Cdtimer - DateTime.Now).TotalSeconds, 0, 3);
            if (r > 0)
            {
                int i = (int)r;
                if (i != CurrentCDGO)
                {
                    if (CurrentCDGO != -1)
                        CountDownObj[CurrentCDGO].SetActive(false);

                    CurrentCDGO = i;
                    CountDownObj[CurrentCDGO].SetActive(true);
                }
            }
            else
            {
                if (CurrentCDGO != -1)
                {
                    CountDownObj[CurrentCDGO].SetActive(false);
                    CurrentCDGO = -1;
                }
                GameInput.current.enabled = true;
                BeganGame = true;
                Player.Local.BeginGame();
                if (TimerText)
                {
                    Timer = System.DateTime.Now.AddMinutes(2);
                    TimerText.gameObject.SetActive(true);
                }
            }
        }

        if (TimerText && TimerText.gameObject.activeSelf)
        {
            // The GameTimer Animator receives the raw remaining seconds, which go negative after
            // time runs out, while the text stays at 0:00. For example, 95 s left shows "1:35".
            TimeSpan ts = Timer - System.DateTime.Now;
            if (GameTimer)
            {
                GameTimer.SetFloat(GameTimeHash, (float)ts.TotalSeconds);
            }
            if (ts.TotalSeconds > 0)
                TimerText.text = string.Format("{0}:{1}", ts.Minutes, ts.Seconds.ToString("D2"));
            else
                TimerText.text = "0:00";
        }
    }

    /// <summary>
    /// The value is truncated to whole seconds first, so 125.7 becomes 125 and is shown as "2:05".
    /// </summary>
    public void SetTimer(float secondRemaining)
    {
        timerText.text = ((int)secondRemaining / 60) + ":" + ((int)secondRemaining % 60).ToString("00");
    }

    /// <summary>
    /// Only the local player's health is stored.
    /// </summary>
    public void OnHealthUpdated(IHavePlayer player, int newVal)
    {
        if (player.Player != Player.Local)
            return;
        heartsLeft = newVal;
    }

    public void ToggleLoad(bool open)
    {
    }

    /// <summary>
    /// Place is 1 for a "Multiplayer_Win" cause of death. Otherwise it is the local player's
    /// 1-based index in the ranked list, and it stays 1 if the local player is not in that list.
    /// EvaluateLeaders(true) also logs the placing.
    /// </summary>
    public void Finish()
    {
        int Place = 1;
        var list = EvaluateLeaders(true).ToArray();
        string DeathType = TallyMenu.cachedDeathData != null && TallyMenu.cachedDeathData.Has<string>("DamageType") ? TallyMenu.cachedDeathData.Get<string>("DamageType") : string.Empty;
        DC.Log("Finshing, CoD: " + DeathType);
        if (DeathType == "Multiplayer_Win")
        {
            Place = 1;
        }
        else
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].isLocal)
                {
                    Place = i + 1;
                    break;
                }
            }
        }

        // Places beyond 9 match no case, so they keep no coin bonus and a boost of 1. Example:
        // second place with a score of 400 gives s = 600, A_Score 200 and 25 coins.
        float boost = 1;
        int cb = 0;

        switch (Place)
        {
            case 1:
                cb = 100;
                boost = 2;
                break;
            case 2:
                cb = 25;
                boost = 1.5f;
                break;
            case 3:
                cb = 20;
                boost = 1.2f;
                break;
            case 4:
                cb = 10;
                boost = 1.1f;
                break;
            case 5:
                cb = 10;
                boost = 1.1f;
                break;
            case 6:
                cb = 10;
                boost = 1.1f;
                break;
            case 7:
                cb = 5;
                boost = 1f;
                break;
            case 8:
                cb = 5;
                boost = 1f;
                break;
            case 9:
                cb = 5;
                boost = 1f;
                break;
        }
        float s = gScore * boost;
        // The boosted score replaces the high score only when it is larger.
        if (s > SaveData.HighScore)
            SaveData.HighScore = (int)s;

        SaveData.Coins += cb;

        EasyDictionary d = new EasyDictionary();
        // A_Score holds only the bonus, which is the truncated boosted score minus the truncated
        // raw score.
        d.Add("A_Score", (int)s - (int)gScore);
        d.Add("A_Coins", cb);
        d.Add("Score", (int)s);
        d.Add("Leaders", list);

        TallyMenu_Multi.localRank = Place;
        // The coroutine runs on CanvasController.self rather than on this menu. Clearing
        // hasBeenSetup makes the next Open run Setup again.
        CanvasController.self.StartCoroutine(DelayedEnd(d));
        hasBeenSetup = false;
    }

    /// <summary>
    /// This waits endDelay seconds and then opens the "TallyMulti" screen with the reward data.
    /// </summary>
    IEnumerator DelayedEnd(EasyDictionary data)
    {
        yield return new WaitForSeconds(endDelay);
        CanvasController.self.OpenScreen("TallyMulti", data, true);
    }
}
