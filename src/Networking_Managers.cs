/*
 * Runs the front-end menus: the main menu, a queued new-character reveal, the multiplayer loading
 * screen, the pause menu and a priority-based notification banner. The screen methods Open,
 * OnGainFocus and OnLoseFocus are private and are reached by name through Unity messages, as the
 * BroadcastMessage and SendMessage calls here show, with EasyDictionary carrying their arguments.
 * MainMenu turns flags and queues held by other managers into popups, opening them one frame at a
 * time from Update while it has focus. NewCharacterMenu consumes two semicolon-separated queues of
 * three-character character IDs, one persisted in PlayerPrefs and one kept only in memory.
 * NotificationBanner shows one BannerData at a time, and each banner's onExit callback can start
 * the next, which is how the tutorial started by MainMenu.StartGame chains its steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

using Object = UnityEngine.Object;

/// <summary>
/// Main menu screen: refreshes score, coin and rental labels on focus, decides which popups to
/// show, and starts single-player or arena play.
/// </summary>
public class MainMenu : MonoBehaviour
{
    /// <summary>
    /// Set in OnGainFocus and cleared by Update once the matching popup has been opened.
    /// </summary>
    private bool openNewCharMenu;
    private bool openCharacterEventMenu;
    /// <summary>
    /// Static, so it outlives each menu instance: the character-event popup opens by itself at most
    /// once while this field keeps its value.
    /// </summary>
    static bool openedChallengeEvent = false;

    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI coinText;
    public TextMeshProUGUI rentalsText;
    public RectTransform bannerHolder;
    public RectTransform challengeButton;
    /// <summary>
    /// Shown on focus gain and hidden on focus loss; null entries are skipped in both loops.
    /// </summary>
    public RectTransform[] ShutOffOnFocusLoss = new RectTransform[0];
    public Animator Anim;

    private bool hasFocus;
    public float closeDelay = 0.5f;
    /// <summary>
    /// True from the moment DelayedStart begins until it opens the game screen; every button
    /// handler returns early while it is set.
    /// </summary>
    private bool isCouroutining;
    public void Open(EasyDictionary dict = null)
    {
        // The challenge banner is only created when the holder is empty, so opening the menu again
        // does not stack a second copy.
        if(bannerHolder.childCount == 0 && CharacterEventManager.ActiveEvent != null)
        {
            GameObject g = Instantiate(Resources.Load<GameObject>("UI/Widgets/MainMenu/CharChallenge"), bannerHolder);
            g.BroadcastMessage("Open");
        }

        if(!NotificationManager.hasInit)
        {
            NotificationManager.Init();
        }
		
		// The challenges button is hidden until the tutorial level reaches 5000.
		challengeButton.gameObject.SetActive(SaveData.TutorialLevel >= 5000);

		OnGainFocus();
    }

#region Open Specific

    /// <summary>
    /// Called when this screen becomes the focused one; it does the label refresh and queues popups
    /// instead of opening them, leaving Update to show them.
    /// </summary>
    private void OnGainFocus()
    {
        for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
        {
            if (ShutOffOnFocusLoss[i] != null)
            {
                ShutOffOnFocusLoss[i].gameObject.SetActive(true);
            }
        }
        hasFocus = true;

        scoreText.text = SaveData.HighScore.ToString();
        coinText.text = SaveData.Coins.ToString() + "<sprite name=RampageFontSprites_0>";
        // A value of -1 means no rented character is in play, so the rentals label is hidden; 0 or
        // more shows it, e.g. 2 formats as the localized "runs left" text with 2.
        if(CharacterManager.borrowsRemaining > -1)
        {
            rentalsText.gameObject.SetActive(true);
            rentalsText.text = string.Format(Localization.Manager.Get("Rental_RunsLeft"),CharacterManager.borrowsRemaining);
        }
        else
        {
            rentalsText.gameObject.SetActive(false);
        }

        // Either queue holding an entry means at least one character reveal is pending.
        if(NewCharacterMenu.ToReward.Length > 0 || NewCharacterMenu.VisualReward.Length > 0)
        {
            openNewCharMenu = true;
        }

        // A pending character reveal suppresses the event popup on this pass; it can still be
        // queued on a later focus gain while openedChallengeEvent is false.
        if(CharacterEventManager.ActiveEvent != null && !openNewCharMenu && !openedChallengeEvent)
        {
            openCharacterEventMenu = true;
        }

		// The blink animation is only set when a daily challenge tier is active and the button is
		// visible.
		if(ChallengeManager.ActiveTier != -1 && challengeButton.gameObject.activeSelf)
		{
			Animator a = challengeButton.GetChild(0).GetComponentInChildren<Animator>();
            // Green blink when something can be collected: tier 5 or higher with the completion
            // reward uncollected, or any challenge with amountGained at least amountNeeded but
            // rewardCollected false; for example 3 of 3 gained and not collected plays
            // "ButtonBlink", otherwise the red idle.
            bool playGood = ChallengeManager.ActiveTier >= 5 && !ChallengeManager.ChallCompleteCollected;
            if(!playGood)
            {
                for (int i = 0; i < ChallengeManager.Challenges.Length; i++)
                {
                    ChallengeRefData crd = ChallengeManager.Challenges[i];

                    if(crd.amountGained >= crd.amountNeeded && !crd.rewardCollected)
                    {
                        playGood = true;
                        break;
                    }
                }
            }

            if(a)
            {
                a.Play(playGood ? "ButtonBlink" : "ButtonBlinkRed_Idle");
            }
		}

        // Only state 1 triggers a notification registration request here.
        if (NotificationManager.ShouldRegisterState == 1)
        {
            NotificationManager.RegisterForNotifications();
        }
    }

    private void OnLoseFocus()
    {
        hasFocus = false;

        for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
        {
            if (ShutOffOnFocusLoss[i] != null)
            {
                ShutOffOnFocusLoss[i].gameObject.SetActive(false);
            }
        }
    }
#endregion

    /// <summary>
    /// Opens at most the event popup in a frame, and returns straight after it, so any other popup
    /// waits for a later focused frame.
    /// </summary>
    void Update()
    {
        if(!hasFocus) { return; }

        if(openCharacterEventMenu)
        {
            CanvasController.self.OpenPopup("Pop06_CharacterChallenge", null, "UI/Screens/");
            openCharacterEventMenu = false;
            openedChallengeEvent = true;
            return;
        }
        
        if(openNewCharMenu)
        {
            CanvasController.self.OpenPopup("Pop04_NewCharacter", new EasyDictionary().Add("Unlocked", true), "UI/Screens/");
            openNewCharMenu = false;
        }
        
        // The three leaderboard popups are checked in this order each focused frame, so only the
        // first whose condition holds is opened.
        if(NewLeaderboardPopup.ShouldShow)
        {
            CanvasController.self.OpenPopup("Pop19_TournamentNew", new EasyDictionary(), "UI/Screens/");
        }
        else if(LeaderboardRewardScreen.CacheToRemove != -1)
        {
            CanvasController.self.OpenPopup("Pop18_TournamentReturn", new EasyDictionary().Add("CharIndex",LeaderboardRewardScreen.CacheToRemove), "UI/Screens/");
        }
        else if(LeaderboardRewardScreen.ShouldShow)
        {
            CanvasController.self.OpenPopup("Pop17_TournamentRewards", new EasyDictionary().Add("SVar",0), "UI/Screens/");
        }
    }

#region Open Screens

    public void OpenCharacterScreen()
    {
        // Ignored while the delayed game start is running, so a second screen cannot open over the
        // transition.
        if(isCouroutining) { return; }
        CanvasController.self.OpenScreen("CharacterSelect");
    }

    public void OpenChallengeScreen()
    {
        DC.Log("Open challenge screen?", DC.Person.All, "UI");
        if(isCouroutining) { return; }
        CanvasController.self.OpenScreen("Pop11_Challenges");
    }

    public void OpenLeaderboards()
    {
        DC.Log("Open leaderboards screen?", DC.Person.All, "UI");
        if(isCouroutining) { return; }
        CanvasController.self.OpenScreen("Pop15_Leaderboards", new EasyDictionary().Add("Source", "MainMenu"));
    }

    public void OpenSettings()
    {
        DC.Log("Open settings screen?", DC.Person.All, "UI");
        if(isCouroutining) { return; }
        CanvasController.self.OpenScreen("Settings", new EasyDictionary().Add("Source", "MainMenu"));
    }
#endregion

    /// <summary>
    /// Starts a single-player run after a press animation and a delay of closeDelay seconds, unless
    /// the rental rules block it.
    /// </summary>
    public void StartGame()
    {
        if(isCouroutining) { return; }

        if(Player.Local == null) { return; }

        // No runs left on a rental shows the rent-over popup without a character; a negative count
        // with a current character whose Obtained is 0 shows it for that character, e.g.
        // borrowsRemaining -1 and Obtained 0 opens Pop09 with its myIndex.
        if(CharacterManager.borrowsRemaining == 0)
        {
            CanvasController.self.OpenPopup("Pop09_RentOver", null, "UI/Screens/");
            return;
        }
        else if(CharacterManager.borrowsRemaining <= 0
        && CharacterManager.Current != null
        && CharacterManager.Current.Obtained == 0)
        {
            CanvasController.self.OpenPopup("Pop09_RentOver", new EasyDictionary().Add("CharIndex",CharacterManager.Current.myIndex), "UI/Screens/");
            return;
        }

        if(Anim)
        {
            Anim.SetTrigger("Pressed");
        }
        if(!isCouroutining)
        {
            // The coroutine is hosted on CanvasController.self, so its lifetime is tied to that
            // object rather than to this menu's GameObject.
            CanvasController.self.StartCoroutine(DelayedStart(closeDelay));
        }
        
        // Tutorial chain: the "Move" event banner, then after 8 seconds a plain banner that closes
        // once its minimum life passes, then after 2 more seconds the "Discharge" event banner,
        // and finally ShowRampage.
        if(SaveData.TutorialLevel == 0)
        {
            NotificationBanner.Set(new NotificationBanner.EventBanner("Move")
            {
                textID = "Tut01a",
                minimumLife = 3,
                Priority = 10,
                onExit = WaitForChargeBanner
            });
        }
    }

    void WaitForChargeBanner()
    {
        // Hosted on the shared coroutine pump so the wait keeps running independently of this
        // menu's GameObject.
        Tools_Shared.CoroutinePump.StartCoroutine(DoWait());
    }

    IEnumerator DoWait()
    {
        yield return new WaitForSeconds(8);
        NotificationBanner.Set(new NotificationBanner.BannerData()
        {
            textID = "Tut02a",
            minimumLife = 3,
            Priority = 10,
            onExit = DischargeBanner
        });
    }

    void DischargeBanner()
    {
        Tools_Shared.CoroutinePump.StartCoroutine(DischargeBannerWait());
    }

    IEnumerator DischargeBannerWait()
    {
        yield return new WaitForSeconds(2);
        NotificationBanner.Set(new NotificationBanner.EventBanner("Discharge")
        {
            textID = "Tut02b",
            minimumLife = 3,
            Priority = 10,
            onExit = ShowRampage
        });
    }

    void ShowRampage()
    {
        // Ends the tutorial banner chain by setting the tutorial level to 500 and enabling the
        // rampage meter for the local player.
        SaveData.TutorialLevel = 500;
        GameMenuInstance.active.EnableRampageMeter(Player.Local.Component);
    }

    public void JoinArena()
    {
        CanvasController.self.OpenScreen("Loading_Multiplayer", new EasyDictionary().Add("Animate", true).Add("Scene", "Arena"));
    }
    /// <summary>
    /// Sets the busy flag before waiting so every menu action is blocked until the game screen
    /// opens.
    /// </summary>
    IEnumerator DelayedStart(float d)
    {
        isCouroutining = true;
        yield return new WaitForSeconds(d);
        isCouroutining = false;
        CanvasController.self.OpenScreen("GameMenuSP");
    }
}

/// <summary>
/// Shows newly gained characters one at a time, taking them from the reward queues or from an
/// explicit index, and returns to the screen that opened it when closed.
/// </summary>
public class NewCharacterMenu : MonoBehaviour
{
    /// <summary>
    /// Name of the screen to bring back on close; empty means plain close.
    /// </summary>
    private string turnOnOnClose = string.Empty;

    public RectTransform characterHolder;
    public RectTransform playButton;
    public RectTransform nextButton;
    GameObject confetti;
    public RectTransform[] ShutOffOnFocusLoss = new RectTransform[0];

    public TextMeshProUGUI characterLabel;

    /// <summary>
    /// When true, closing reloads the main scene instead of returning to a screen.
    /// </summary>
    bool resetOnClose = false;
    /// <summary>
    /// Counts down in Update; when it runs out, the character rating check value is raised once.
    /// </summary>
    float increaseCharRewardTimer;

    CharacterInfo charInfo;
    bool doAnim;
    bool rotAnim;
    /// <summary>
    /// In-memory queue of IDs that are shown without changing Obtained; it is lost when the app
    /// restarts.
    /// </summary>
    public static string VisualReward = string.Empty;

    /// <summary>
    /// Persisted queue stored in PlayerPrefs; entries are three-character IDs each followed by ';',
    /// e.g. "ABC;DEF;".
    /// </summary>
    public static string ToReward { get { return PlayerPrefs.GetString("CharactersToReward", string.Empty); } set { PlayerPrefs.SetString("CharactersToReward", value); } }

    /// <summary>
    /// Reads Source, Reset, Index and Unlocked from the data; with no data, the next queued reward
    /// is shown with no return screen.
    /// </summary>
    void Open(EasyDictionary data = null)
    {
        if(data != null && data.Has<string>("Source"))
        {
            turnOnOnClose = data.Get<string>("Source");
        }
        else
        {
            turnOnOnClose = string.Empty;
        }

        increaseCharRewardTimer = 0;

        resetOnClose = (data != null && data.Get<bool>("Reset"));
        ReloadCharacter((data != null ? data.Get<int>("Index", -1) : -1), data != null && data.Has<bool>("Unlocked") && data.Get<bool>("Unlocked"));

        // The previous confetti effect is destroyed so opening again shows only one.
        if(confetti != null) { Destroy(confetti); }
        confetti = AssetCatalog.Instantiate("UI_NewCharacter", transform.position, -1f);
        AudioManager.PlaySoundEffect("SFX_UI_CharUnlock", transform.position);
        if(confetti)
        {
            confetti.transform.parent = transform;
            confetti.transform.rotation = transform.rotation;
        }
    }

    /// <summary>
    /// rotAnim makes LateUpdate turn the character holder back on, since OnLoseFocus hides it.
    /// </summary>
    void OnGainFocus()
    {
        for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
        {
            if (ShutOffOnFocusLoss[i] != null)
            {
                ShutOffOnFocusLoss[i].gameObject.SetActive(true);
            }
        }

        rotAnim = true;
        if (confetti) { confetti.gameObject.SetActive(true); }
    }

    void OnLoseFocus()
    {
        if (characterHolder.gameObject.activeSelf) { characterHolder.gameObject.SetActive(false); }

        if(confetti) { confetti.gameObject.SetActive(false); }

        for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
        {
            if (ShutOffOnFocusLoss[i] != null)
            {
                ShutOffOnFocusLoss[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Replaces the displayed model: with overrideIndex -1 it pops the next entry from ToReward, or
    /// else from VisualReward, matching the first three characters of each devName, and otherwise
    /// shows allCharacters[overrideIndex] without touching the queues.
    /// </summary>
    public void ReloadCharacter(int overrideIndex = -1, bool isUnlock = false)
    {
        if(characterHolder.childCount > 0)
        {
            // Only the first child is destroyed; the holder is expected to hold a single model.
            Destroy(characterHolder.GetChild(0).gameObject);
        }

        charInfo = null;

        if(overrideIndex == -1)
        {
            if(!string.IsNullOrEmpty(ToReward))
            {
                string s = ToReward.Substring(0, 3);
                for (int i = 0; i < CharacterManager.allCharacters.Length; i++)
                {
                    if (s == CharacterManager.allCharacters[i].devName.Substring(0, 3))
                    {
                        charInfo = CharacterManager.allCharacters[i];
                        break;
                    }
                }
                // Taking a character from ToReward increments its Obtained count, while
                // VisualReward entries do not.
                charInfo.Obtained++;
                AudioManager.PlaySoundEffect("UI_CharacterPurchase", transform.position);
                // Drops the three-character ID and its ';' separator, e.g. "ABC;DEF;" becomes
                // "DEF;".
                ToReward = ToReward.Substring(4);
            }
            else if(!string.IsNullOrEmpty(VisualReward))
            {
                string s = VisualReward.Substring(0, 3);
                for (int i = 0; i < CharacterManager.allCharacters.Length; i++)
                {
                    if (s == CharacterManager.allCharacters[i].devName.Substring(0, 3))
                    {
                        charInfo = CharacterManager.allCharacters[i];
                        break;
                    }
                }
                VisualReward = VisualReward.Substring(4);
            }
        }
        else
        {
            charInfo = CharacterManager.allCharacters[overrideIndex];
        }

        GameObject _mp = Instantiate(charInfo.GetResource(), characterHolder.position, characterHolder.rotation, characterHolder);
        if(_mp)
        {
            // The select trigger is fired from LateUpdate, once the new model is in place.
            doAnim = true;
            CharacterUIMod.CreateAndLink(_mp, charInfo.uiScaler);
        }

        // A first-time unlock (Obtained now 1) starts the 0.5-second rating timer.
        if(isUnlock && charInfo.Obtained == 1)
        {
            increaseCharRewardTimer = 0.5f;
        }

        characterLabel.text = charInfo.LocalizedName;
        // Play is offered once both queues are empty or for an explicitly chosen character; Next
        // is shown while reward entries remain.
        playButton.gameObject.SetActive(overrideIndex != -1 || (ToReward.Length == 0 && VisualReward.Length == 0));
        nextButton.gameObject.SetActive(overrideIndex == -1 && (ToReward.Length > 0 || VisualReward.Length > 0));
        AudioManager.PlaySoundEffect("UI_CharUnlock", transform.position);
    }

    /// <summary>
    /// A background tap either closes or advances to the next queued character, counted as an
    /// unlock.
    /// </summary>
    public void OnBGClick()
    {
        if(resetOnClose || (ToReward.Length == 0 && VisualReward.Length == 0))
        {
            Close();
        }
        else
        {
            ReloadCharacter(-1,true);
        }
    }

    /// <summary>
    /// useNew selects the displayed character before leaving.
    /// </summary>
    public void Close(bool useNew = false)
    {
        if(useNew && charInfo != null)
        {
            CharacterManager.Selected = charInfo.myIndex;
        }
        
        if(resetOnClose)
        {
            CanvasController.self.OpenScreen("Loading", new EasyDictionary().Add("Animate", true).Add("Scene", "Main"));
        }
        else
        {
            // With a source screen, this one closes and the source is reopened or reactivated and
            // sent OnSafeFocus; the tally screen also gets banner index 4 on its animator.
            if(!string.IsNullOrEmpty(turnOnOnClose))
            {
                CanvasController.self.CloseScreen(transform, false);

                switch(turnOnOnClose)
                {
                    case "MainMenu":
                        CanvasController.self.OpenScreen(turnOnOnClose);
                        break;
                    case "TallyMulti":
                        GameObject g = CanvasController.Get(turnOnOnClose);
                        g.SetActive(true);
                        g.BroadcastMessage("OnSafeFocus");
                        Animator a = g.GetComponentInChildren<Animator>(true);
                        if(a)
                        {
                            a.SetInteger(TallyMenu.BannerSelectHash,4);
                        }
                        break;
                    default:
                        GameObject gs = CanvasController.Get(turnOnOnClose);
                        gs.SetActive(true);
                        gs.BroadcastMessage("OnSafeFocus");
                        break;
                }
                
            }
            else
            {
                CanvasController.self.CloseScreen(transform);
            } 
            // Destroyed after closing in both source branches; the reset branch leaves the object
            // to the scene load.
            Destroy(gameObject);
        }
    }

    public void DoAShare()
    {
        ShareImageSetup.CreateShareImage(0, charInfo.myIndex, ShareSuccessful);
    }

    /// <summary>
    /// Opens the post popup with the share image and a message built from the localized character
    /// line formatted with the character's name, then hides the model so it does not overlap the
    /// popup.
    /// </summary>
    void ShareSuccessful(Texture2D tex)
    {
        CanvasController.self.OpenPopup("Pop10_Post", new EasyDictionary().
            Add("Tex2D", tex).
            Add("MessageCopy",string.Format(Localization.Manager.Get(ShareImageSetup.characterLineLocID) + "http://www.game.example/goboom/",charInfo.LocalizedName)).
            Add("BCClose",true), "UI/Screens/");
        
        characterHolder.gameObject.SetActive(false);
    }

    /// <summary>
    /// Queues a character by the first three characters of its devName; an ID already present is
    /// not added twice.
    /// </summary>
    public static void MarkCharacterToReward(CharacterInfo ci)
    {
        if (!ToReward.Contains(ci.devName.Substring(0, 3)))
        {
            ToReward += ci.devName.Substring(0, 3) + ';';
        }
    }

    /// <summary>
    /// Appends the given ID as it is, so it must follow the three-character format ReloadCharacter
    /// reads.
    /// </summary>
    public static void MarkCharacterIDToReward(string id)
    {
        if(!ToReward.Contains(id))
        {
            ToReward += id + ';';
        }
    }

    public static void MarkCharacterVisualReward(CharacterInfo ci)
    {
        if (!VisualReward.Contains(ci.devName.Substring(0, 3)))
        {
            VisualReward += ci.devName.Substring(0, 3) + ';';
        }
    }

    public static void MarkCharacterIDVisualReward(string id)
    {
        if (!VisualReward.Contains(id))
        {
            VisualReward += id + ';';
        }
    }

    void Update()
    {
        if(increaseCharRewardTimer > 0)
        {
            increaseCharRewardTimer -= Time.deltaTime;
            if(increaseCharRewardTimer <= 0)
            {
                RatingController.CharacterRule.CheckValue++;
            }
        }
    }

    /// <summary>
    /// Runs after Update so the animator and rotator of a model created this frame are already
    /// present.
    /// </summary>
    void LateUpdate()
    {
        if(doAnim)
        {
            Animator a = characterHolder.GetComponentInChildren<Animator>(true);
            if(a)
            {
                a.SetTrigger(Player.SelectHash);
            }
            doAnim = false;
        }

        // Turns the holder back on only if it is inactive, so the rotator's forced play runs once
        // per focus gain.
        if(rotAnim)
        {
            DC.Log("RotAnim?", DC.Person.All, string.Empty);
            if (!characterHolder.gameObject.activeSelf)
            {
                DC.Log("really RotAnim?", DC.Person.All, string.Empty);
                characterHolder.gameObject.SetActive(true);
                CharacterRotator cr = GetComponentInChildren<CharacterRotator>(true);
                if (cr)
                {
                    DC.Log("for really RotAnim?", DC.Person.All, string.Empty);
                    cr.ForcePlay(true);
                }
            }

            rotAnim = false;
        }
    }
}

/// <summary>
/// Loading screen for scene changes and multiplayer matchmaking; it fades into the target scene,
/// shows search status, reports load timing, and hands off to the multiplayer game menu.
/// </summary>
public class NetworkLoading : MonoBehaviour
{
    /// <summary>
    /// Latest instance, set in Awake, for other code to drive SetState and the player count.
    /// </summary>
    public static NetworkLoading active;
    private string Scene = string.Empty;
    public float TryNewRoom = 0.0000001f;
    public CanvasGroup alpha;
    public float fadeTime = 1;
    public Animator anim;
    /// <summary>
    /// Open time used for the load duration; CloseDate is when the player search ends.
    /// </summary>
    System.DateTime StartOnScreen;
    System.DateTime CloseDate;

    public TextMeshProUGUI NumberOfPlayers;
    public TextMeshProUGUI Status;

    float TextAnim = 0;

    /// <summary>
    /// -1 shows nothing; 0 to 2 refresh the status text every frame in Update, while 5 to 7 set a
    /// fixed message once in SetState.
    /// </summary>
    int state = -1;

    bool sentstats = false;

    /// <summary>
    /// Static, so the intro animation always plays the first time the screen opens while this field
    /// keeps its value.
    /// </summary>
    static bool firstOpen = true;

    void Awake()
    {
        NetworkLoading.active = this;
    }
    
    public void AddPlayerModel()
    {
    }

    /// <summary>
    /// Disables game input, chooses whether to animate, starts the scene load when a Scene is
    /// given, and updates multiplayer notifications.
    /// </summary>
    void Open(EasyDictionary dict = null)
    {
        StartOnScreen = System.DateTime.UtcNow;

        if(GameInput.current) { GameInput.current.enabled = false; }
        
        DC.Log("Open " + dict, DC.Person.All, "UI");

        // After the first open, the animator runs only when Animate is true; Rebind resets it so
        // the intro plays from the start.
        if(!firstOpen)
        {
            if(dict == null || !dict.Get<bool>("Animate", false))
            {
                anim.enabled = false;
            }
            else
            {
                anim.enabled = true;
                anim.Rebind();
            }
        }
        else
        {
            anim.enabled = true;
            anim.Rebind();
        }
        
        // A non-empty Scene starts FadeIn and hides the player count and status labels.
        Scene = dict != null ? dict.Get<string>("Scene", string.Empty) : string.Empty;
        if(Scene != string.Empty)
        {
            CanvasController.self.StartCoroutine(FadeIn());
            NumberOfPlayers.gameObject.SetActive(false);
            Status.gameObject.SetActive(false);
        }

        if(!CharacterManager.hasInit) { CharacterManager.Init(); }
        
        // Entering multiplayer cancels the initial multiplayer notification with Uses set to 1,
        // and moves any pending reminder to MP_HoursTilRemind hours ahead.
        if(NotificationManager.hasInit)
        {
            NotificationManager.NotificationData ND = NotificationManager.FindTemplate("MP_Initial");
            if(ND != null)
            {
                ND.Uses = 1;
                NotificationManager.CancelNotification(ND);
            }

            NotificationManager.NotificationData r = NotificationManager.FindActive("MP_Remind", true);
            if(r != null)
            {
                r.SetPostTime(NotificationManager.MP_HoursTilRemind);
            }

            NotificationManager.Refresh();
        }

        firstOpen = false;
        DC.Log("Looking For " + Splash.ServerVersion, DC.Person.All, "UI");
    }

    /// <summary>
    /// The player count is visible only in states 1 and 2.
    /// </summary>
    public void SetState(int i)
    {
        state = i;
        NumberOfPlayers.gameObject.SetActive(i == 1 || i == 2);
        switch(i)
        {
            case 0: break;
            case 1: break;
            case 2: break;
            case 7:
                Status.text = Localization.Manager.Get("Multiplayer_NoPlayers_Found");
                break;
            case 6:
                Status.text = Localization.Manager.Get("Multiplayer_NoPlayers_Load");
                break;
            case 5:
                Status.text = Localization.Manager.Get("Multiplayer_SlowLoad");
                break;
        }
    }

    public void SetNumPlayers(int i)
    {
        // Pluralizes only above one: 1 gives "1 Player", 3 gives "3 Players", and 0 also gives "0
        // Player".
        if(NumberOfPlayers) { NumberOfPlayers.text = i + " Player" + (i <= 1 ? string.Empty : "s"); }
    }

    /// <summary>
    /// Setting the search deadline always moves the screen to the searching state.
    /// </summary>
    public void SetCloseDate(System.DateTime c)
    {
        CloseDate = c;
        SetState(1);
    }
    
    void Update()
    {
        switch(state)
        {
            case 0: // Connecting
                Status.text = Localization.Manager.Get("Multiplayer_Connecting");
                break;
            case 1: // Finding Players
                // Whole seconds left before CloseDate, less one second and never below zero; 10.6
                // seconds left gives 9.6, shown as 9.
                int tt = (int)Mathf.Max(0, (float)(CloseDate - System.DateTime.UtcNow).TotalSeconds - 1f);
                Status.text = string.Format(Localization.Manager.Get("Multiplayer_Searching"),tt);
                break;
            case 2: // Loading
                Status.text = Localization.Manager.Get("Multiplayer_Loading");
                break;
        }
    }

    /// <summary>
    /// Reports success or failure and the milliseconds since Open only once per instance, so later
    /// calls are ignored.
    /// </summary>
    public void SendStats(bool success)
    {
        if(sentstats) { return; }
        sentstats = true;
        PM.BroadcastAnalytics("NetworkLoadStats",success ? "Success" : "Fail",(int)(System.DateTime.UtcNow - StartOnScreen).TotalMilliseconds,success ? 1 : 0);
    }

    public void OnGameLoaded()
    {
        SendStats(true);
        CanvasController.self.StartCoroutine(FadeOut());
    }

    public void BackToMainMenu()
    {
        SendStats(false);
        CanvasController.self.OpenScreen("Loading", new EasyDictionary().Add("Animate", true).Add("Scene", "Main"));
    }

    /// <summary>
    /// Waits half a second so the screen can show before the blocking scene load, then clears the
    /// async loader.
    /// </summary>
    IEnumerator FadeIn()
    {
        DC.Log("Fading in", DC.Person.All, "UI");

        yield return new WaitForSeconds(0.5f);

        if (Scene != string.Empty)
        {
            SceneManager.LoadScene(Scene);
            AsyncLoader.Clear();
        }
    }
    IEnumerator FadeOut()
    {
        DC.Log("Fading out", DC.Person.All, "UI");
        
        // The same half-second delay precedes the multiplayer game menu once the game has loaded.
        yield return new WaitForSeconds(0.5f);

        CanvasController.self.OpenScreen("GameMenuMulti");
    }
}

/// <summary>
/// Pause screen that shows the current daily challenge and character event and offers resume or a
/// return to the main scene.
/// </summary>
public class PauseMenu : MonoBehaviour
{
    public RectTransform charChallenge;
    public TextMeshProUGUI challengeText;
    public Graphic[] raycastTragets = new Graphic[0];

    void Open(EasyDictionary dict = null)
    {
        bool ray = true;
        // Every listed graphic is made clickable on open.
        for(int i = 0; i < raycastTragets.Length; i++)
        {
            raycastTragets[i].raycastTarget = ray;
        }

        challengeText.text = string.Empty;
        // No tier (-1) shows nothing, tier 5 or higher shows the completion text, and lower tiers
        // show the text of that tier's challenge, looked up through its refIndex.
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
            challengeText.text = "<sprite name=RampageFontSprites_6>" + ChallengeManager.allChallengeData[ChallengeManager.Challenges[ChallengeManager.ActiveTier].refIndex]
                .GenerateString(true);
        }

        if (CharacterEventManager.ActiveEvent == null)
        {
            charChallenge.gameObject.SetActive(false);
        }
        else
        {
            charChallenge.gameObject.SetActive(true);
            charChallenge.SendMessage("Open");
        }
    }

    /// <summary>
    /// Restores normal time scale before loading the main scene.
    /// </summary>
    public void Reset()
    {
        Time.timeScale = 1;
        CanvasController.self.OpenScreen("Loading", new EasyDictionary().Add("Animate", true).Add("Scene", "Main"));
    }
    public void Resume()
    {
        CanvasController.self.CloseScreen(transform);
    }
}

/// <summary>
/// Single on-screen banner that shows localized text for one BannerData at a time and closes it
/// when the data reports it is done.
/// </summary>
public class NotificationBanner : MonoBehaviour
{
    static NotificationBanner active;

    public static int OpenHash = Animator.StringToHash("Open");

    [Serializable]
    public class BannerInstance
    {
        public TextMeshProUGUI Text;
    }

    /// <summary>
    /// Base banner: with CheckForClose always true it closes as soon as LifeTime exceeds
    /// minimumLife.
    /// </summary>
    public class BannerData
    {
        public float minimumLife = 1;
        public float LifeTime = 0;
        public string textID;

        public int Priority;

        public System.Action onExit;

        /// <summary>
        /// Advances the banner's age by the frame time and reports true once it may close, e.g.
        /// with minimumLife 3, LifeTime 3.01 and a true CheckForClose.
        /// </summary>
        public bool Update()
        {
            LifeTime += Time.deltaTime;
            return CheckForClose() && LifeTime > minimumLife;
        }

        public virtual void SetData(BannerInstance bi)
        {
            bi.Text.text = Localization.Manager.Get(textID);
        }

        public virtual bool CheckForClose()
        {
            return true;
        }

        public virtual void ForwardEvent(string EventType, float Data)
        {
        }
    }

    /// <summary>
    /// Closes after r seconds, as the base close check is always true.
    /// </summary>
    public class TimedBanner : BannerData
    {
        public TimedBanner(float r)
        {
            this.minimumLife = r;
        }
    }

    /// <summary>
    /// Stays open until an event with the same name is forwarded, then closes once minimumLife has
    /// passed as well.
    /// </summary>
    public class EventBanner : BannerData
    {
        string Event;
        bool Triggered;
        public EventBanner(string Event)
        {
            this.Event = Event;
        }
        public override bool CheckForClose()
        {
            return Triggered;
        }

        public override void ForwardEvent(string EventType, float Data)
        {
            if(Tools_Shared.FastEquals(Event, EventType))
            {
                Triggered = true;
            }
        }
    }

    /// <summary>
    /// Like EventBanner, but the event's value must also exceed r; with r 0.5, a value of 0.5 does
    /// not trigger it and 0.6 does.
    /// </summary>
    public class EventBannerThreshold : BannerData
    {
        string Event;
        float r;
        bool Triggered;

        public EventBannerThreshold(string Event, float r)
        {
            this.Event = Event;
            this.r = r;
        }
        public override bool CheckForClose()
        {
            return Triggered;
        }

        public override void ForwardEvent(string EventType, float Data)
        {
            if (Tools_Shared.FastEquals(Event, EventType) && Data > r)
            {
                Triggered = true;
            }
        }
    }



    /// <summary>
    /// Hands an event to the shown banner; with no banner or no current data it is dropped.
    /// </summary>
    public static void CheckEvent(string Name, float Data)
    {
        if (active && active.currentData != null)
        {
            active.currentData.ForwardEvent(Name, Data);
        }
    }

    /// <summary>
    /// Does nothing until a NotificationBanner has run Awake.
    /// </summary>
    public static void Set(BannerData data)
    {
        if(active)
        {
            active.currentData = data;
        }
    }

    BannerData _currentData;

    /// <summary>
    /// Setter rule: with nothing shown, the new data opens right away; a strictly higher Priority
    /// closes the current banner, running its onExit, and keeps the new data to open later, while
    /// an equal or lower Priority is dropped.
    /// </summary>
    public BannerData currentData
    {
        get
        {
            return _currentData;
        }
        set
        {
            if(_currentData != null)
            {
                if(_currentData.Priority < value.Priority)
                {
                    BeginClose();
                    _currentData = value;

                }
                else
                {
                    // If the new currentData is less of a priority don't use it.
                    return;
                }
            }
            else
            {
                BeginOpen(value);
            }
        }
    }

    public Animator anim;
    public BannerInstance bannerInfo;

    int State = 0;

    void Awake()
    {
        active = this;
    }

    /// <summary>
    /// Banner age only advances in State 1, so it counts while that state is set.
    /// </summary>
    void Update()
    {
        if(currentData != null && State == 1)
        {
            if(currentData.Update())
            {
                BeginClose();
            }
        }
    }

    /// <summary>
    /// Stores the data, but fills the text and starts the open animation only in State 0; otherwise
    /// it waits for SetState(0).
    /// </summary>
    void BeginOpen(BannerData data)
    {
        if (data == null) { return; }
        _currentData = data;
        if (State == 0)
        {
            _currentData.SetData(bannerInfo);
            anim.SetBool(OpenHash, true);
        }
    }

    void BeginClose()
    {
        DC.Log("Close", DC.Person.All, "UI");
        if (_currentData == null) { return; }
        
        // The current data is cleared before onExit runs, so an onExit that calls Set finds no
        // banner and opens its new one directly.
        BannerData BD = _currentData;
        _currentData = null;

        if(BD.onExit != null)
        {
            BD.onExit();
        }
        
        anim.SetBool(OpenHash, false);
    }

    /// <summary>
    /// State is set from outside; reaching 0 opens any data still stored, such as a higher-priority
    /// banner kept while the old one closed.
    /// </summary>
    public void SetState(int state)
    {
        State = state;
        switch(State)
        {
            case 0: // Final State towards closing.
                if(_currentData != null)
                {
                    BeginOpen(_currentData);
                }
                break;
        }
    }
}
