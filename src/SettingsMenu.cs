/*
 * Drives the settings screen. Init picks the Android button set, applies any cached language and
 * spawns the languages and credits subscreens inactive under the canvas. It then wires each
 * present button to its handler and sets the button's label or icon from the current saved value.
 * Open records which screen the settings were reached from, and CloseScreen closes the settings
 * and brings that screen back. The button handlers toggle or cycle values in SaveData and
 * Rampage_Quality and refresh the same children or labels Init set up; ToggleConsole together with
 * OnGUI shows a test GUI until its callback resets the index.
 */
using Localization;
using auic;
using TMPro;
using UnityEngine.UI;
using Pathfinding;
using TorlaNexGames;
using UnityEngine.Events;
using UnityEngine;

public class SettingsMenu : MonoBehaviour
{
    [SerializeField, Header("iOS")]
    public Button qualityButtoniOS;
    [SerializeField]
    public Button facebookButtoniOS;
    [SerializeField]
    public Button muteButtoniOS;
    [SerializeField, Header("Android")]
    public Button qualityButtonDroid;
    [SerializeField]
    public Button facebookButtonDroid;
    [SerializeField]
    public Button muteButtonDroid;

    /// <summary>
    /// Buttons Init chose from the per-platform fields; the handlers below refresh these, not the
    /// platform fields directly.
    /// </summary>
    Button qualityButton;
    Button facebookButton;
    Button muteButton;
    Button reminderButton;
    [SerializeField]
    public RectTransform iOSContent;
    [SerializeField]
    public RectTransform AndroidContent;
    public int selectedGUI = 0;

    Transform languagesSubScreen, creditsSubScreen;
    bool markToReset = false;
    int healthSchemeMulti = 1;

    /// <summary>
    /// Name of the screen to restore on close, taken from the "Source" entry passed to Open; empty
    /// means none.
    /// </summary>
    string turnOnOnClose = string.Empty;

    static int ActiveHash = Animator.StringToHash("Active");

    void Start ()
    {
    }

    void Init ()
    {
        // The Android content and buttons are chosen regardless of platform; the iOS fields are
        // not read here.
        iOSContent.gameObject.SetActive(false);
        AndroidContent.gameObject.SetActive(true);

        qualityButton = qualityButtonDroid;
        facebookButton = facebookButtonDroid;
        muteButton = muteButtonDroid;
        
        //Apply cached language
        if (!string.IsNullOrEmpty(LanguagesMenu.CachedLanguage))
        {
            Manager.SetLanguage(LanguagesMenu.CachedLanguage, null, false);
        }

        //Spawn language selector & credits subscreens in memory
        languagesSubScreen = Instantiate(Resources.Load<GameObject>("UI/Screens/Settings_Languages"), CanvasController.self.transform).GetComponent<Transform>();
        creditsSubScreen = Instantiate(Resources.Load<GameObject>("UI/Screens/Settings_Credits"), CanvasController.self.transform).GetComponent<Transform>();
        //Make sure they are both deactive so they don't accept input or receive OnEnable calls early
        languagesSubScreen.gameObject.SetActive(false);
        creditsSubScreen.gameObject.SetActive(false);

        if (qualityButton)
        {
            qualityButton.onClick.AddListener(() => { CycleQuality(); });
            TextMeshProUGUI tmp = qualityButton.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp)
            {
                // The label reflects the current quality; a value other than the three listed
                // leaves the text as it is in the prefab.
                switch (Rampage_Quality.CurrentQuality)
                {
                    case Rampage_Quality.Quality.Low:
                        tmp.text = Manager.Get("Quality_Low");
                        break;
                    case Rampage_Quality.Quality.Medium:
                        tmp.text = Manager.Get("Quality_Medium");
                        break;
                    case Rampage_Quality.Quality.High:
                        tmp.text = Manager.Get("Quality_High");
                        break;
                }
            }
        }
        if (facebookButton)
        {
            facebookButton.onClick.AddListener(() => { FBButton(); });
            SetFBLoginText(null);
        }
        if (muteButton)
        {
            muteButton.onClick.AddListener(() => { MuteButton(); });
            // Child 0 shows while audio plays and child 1 while muted; MuteButton keeps the same
            // mapping.
            muteButton.transform.GetChild(0).gameObject.SetActive(!SaveData.MuteAudio);
            muteButton.transform.GetChild(1).gameObject.SetActive(SaveData.MuteAudio);
        }
        if (reminderButton)
        {
            reminderButton.onClick.AddListener(() => { ReminderButton(); });
            // The reminder children work the other way round from mute: child 0 shows while
            // reminders are on.
            reminderButton.transform.GetChild(0).gameObject.SetActive(SaveData.DoReminders);
            reminderButton.transform.GetChild(1).gameObject.SetActive(!SaveData.DoReminders);
        }
    }

    /// <summary>
    /// Falls back to no source when dict is null or lacks "Source", so a value left from an earlier
    /// opening is cleared.
    /// </summary>
    void Open (EasyDictionary dict = null)
    {
        if (dict != null && dict.Has<string>("Source"))
        {
            turnOnOnClose = dict.Get<string>("Source");
        }
        else
        {
            turnOnOnClose = string.Empty;
        }
    }

    void Update ()
    {

    }

    /// <summary>
    /// Closes the current screen, then restores the source. MainMenu is reopened through
    /// OpenScreen. TallyMulti is reactivated, sent OnSafeFocus and has its banner animator set to
    /// 4. Any other name is looked up, reactivated and sent OnSafeFocus. With no source, nothing
    /// else is opened.
    /// </summary>
    public void CloseScreen ()
    {
        CanvasController.self.CloseCurrent(false);

        if (!string.IsNullOrEmpty(turnOnOnClose))
        {
            switch (turnOnOnClose)
            {
                case "MainMenu":
                    CanvasController.self.OpenScreen(turnOnOnClose, null, true);
                    break;
                case "TallyMulti":
                    GameObject tallyPage = CanvasController.Get(turnOnOnClose);
                    tallyPage.SetActive(true);
                    tallyPage.BroadcastMessage("OnSafeFocus");
                    Animator banners = tallyPage.GetComponentInChildren<Animator>(true);
                    if (banners) { banners.SetInteger(TallyMenu.BannerSelectHash, 4); }
                    break;
                default:
                    GameObject otherScreen = CanvasController.Get(turnOnOnClose);
                    otherScreen.SetActive(true);
                    otherScreen.BroadcastMessage("OnSafeFocus");
                    break;
            }
        }
    }

    public void OpenLanguagesSubScreen ()
    {
        CanvasController.self.OverlayScreen(languagesSubScreen, null);
    }

    public void OpenCreditsSubScreen ()
    {
        CanvasController.self.OverlayScreen(creditsSubScreen, null);
    }

    /// <summary>
    /// Quality cycles downward with wraparound: Low goes to High, High to Medium, Medium to Low.
    /// Each step also relabels the button, so qualityButton and its text child must exist.
    /// </summary>
    public void CycleQuality ()
    {
        TextMeshProUGUI tmp = qualityButton.GetComponentInChildren<TextMeshProUGUI>();
        switch (Rampage_Quality.CurrentQuality)
        {
            case Rampage_Quality.Quality.Low:
                Rampage_Quality.SetQuality(Rampage_Quality.Quality.High);
                tmp.text = Manager.Get("Quality_High");
                break;
            case Rampage_Quality.Quality.Medium:
                Rampage_Quality.SetQuality(Rampage_Quality.Quality.Low);
                tmp.text = Manager.Get("Quality_Low");
                break;
            case Rampage_Quality.Quality.High:
                Rampage_Quality.SetQuality(Rampage_Quality.Quality.Medium);
                tmp.text = Manager.Get("Quality_Medium");
                break;

        }
    }

    /// <summary>
    /// Does nothing when PM.Get returns no Facebook_Ramp. Otherwise it logs in or out and passes
    /// SetFBLoginText as the callback, so the label follows the new state.
    /// </summary>
    public void FBButton ()
    {
        Facebook_Ramp social = PM.Get<Facebook_Ramp>();
        if (social != null)
        {
            if (!social.LoggedIn)
            {
                social.Login(new SocialCallbackArgs(SetFBLoginText));
            }
            else
            {
                social.Logout(new SocialCallbackArgs(SetFBLoginText));
            }
        }
    }

    /// <summary>
    /// Also called with null from Init. Hides the button when PM.Get returns no Facebook_Ramp;
    /// otherwise labels it "Logout" when logged in and "Facebook" when not.
    /// </summary>
    void SetFBLoginText (SocialCallbackArgs args)
    {
        Facebook_Ramp social = PM.Get<Facebook_Ramp>();

        DC.Log($"Facebook callback {social}: {(social == null ? "Null" : social.LoggedIn.ToString())}");

        facebookButton.gameObject.SetActive(social != null);
        if (social != null)
        {
            TextMeshProUGUI tmp = facebookButton.GetComponentInChildren<TextMeshProUGUI>();
            if (social.LoggedIn)
            {
                tmp.text = "Logout";
            }
            else
            {
                tmp.text = "Facebook";
            }
        }
    }

    public void MuteButton ()
    {
        SaveData.MuteAudio = !SaveData.MuteAudio;
        if (muteButton)
        {
            muteButton.transform.GetChild(0).gameObject.SetActive(!SaveData.MuteAudio);
            muteButton.transform.GetChild(1).gameObject.SetActive(SaveData.MuteAudio);
        }
    }

    /// <summary>
    /// Turning reminders on goes through ReminderCallback(true), while turning them off writes
    /// SaveData directly; both end with the same icon refresh.
    /// </summary>
    void ReminderButton ()
    {
        if (SaveData.DoReminders == false)
        {
            ReminderCallback(true);
        }
        else
        {
            SaveData.DoReminders = false;
            if (reminderButton)
            {
                reminderButton.transform.GetChild(0).gameObject.SetActive(SaveData.DoReminders);
                reminderButton.transform.GetChild(1).gameObject.SetActive(!SaveData.DoReminders);
            }
        }
    }

    void ReminderCallback (bool active)
    {
        SaveData.DoReminders = active;
        if (reminderButton)
        {
            reminderButton.transform.GetChild(0).gameObject.SetActive(SaveData.DoReminders);
            reminderButton.transform.GetChild(1).gameObject.SetActive(!SaveData.DoReminders);
        }
    }

    public void ToggleConsole ()
    {
        // Flips between 0 and 1; any other value becomes 1.
        selectedGUI = (selectedGUI == 1) ? 0 : 1;
    }

    /// <summary>
    /// When PM.Get returns an IStore, asks it to restore purchases; otherwise nothing happens.
    /// </summary>
    public void RestorePurchases ()
    {
        IStore store = PM.Get<IStore>();
        if (store != null)
        {
            store.RestorePurchases();
        }
    }

    /// <summary>
    /// Runs on each GUI pass. Index 1 draws RewardMenu.TestGUI with ResetGUIIndex as the callback
    /// that returns to 0; other values draw nothing.
    /// </summary>
    void OnGUI ()
    {
        switch (selectedGUI)
        {
            case 1:
            RewardMenu.TestGUI(ResetGUIIndex);
            break;
        }
    }

    public void ResetGUIIndex ()
    {
        selectedGUI = 0;
    }
}
