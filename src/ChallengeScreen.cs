/*
 * Shows the challenge list in either a portrait or a landscape layout, picked from the screen's
 * aspect when the screen opens and again whenever its size changes. Each layout fills its entries
 * from ChallengeManager, runs a countdown to ChallengeManager.ResetTime and shows the coin total.
 * Entries 0 to 4 show the tiered challenges with collect buttons, and entry 5 grants a character
 * once every tier is reached.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Localization;
using MiniJSON_LBF;
using RapidGUI;
using Security;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChallengeScreen : MonoBehaviour
{
	public ChallengeScreenLayout PortraitLayout;
	public ChallengeScreenLayout LandscapeLayout;

	void Open(EasyDictionary dict = null)
    {
        // Refreshes challenge data before a layout activates, so its entries read current state.
        ChallengeManager.Refresh(false);

        // Portrait only when width is strictly less than height; a square screen uses landscape.
        bool portraitScreen = Screen.width < Screen.height;

        if (portraitScreen)
        {
            PortraitLayout.Activate();
            LandscapeLayout.Deactivate();
        }
        else
        {
            PortraitLayout.Deactivate();
            LandscapeLayout.Activate();
        }
    }

    public void Close()
    {
        CanvasController.self.OpenScreen("MainMenu");
    }

    void OnRectTransformDimensionsChange()//this is called every time the RectTransform dimensions are changed, e.g. when the user changes device orientation:
    {
        if (!gameObject.activeInHierarchy) return;//ignore this when the Canvas is disabled

        bool portraitScreen = Screen.width < Screen.height;

        // Switches only when the portrait layout's activated flag disagrees with the new
        // orientation, so plain resizes within one orientation do nothing.
        if (PortraitLayout.activated != portraitScreen)
        {
            if (portraitScreen)
            {
                PortraitLayout.Activate();
                LandscapeLayout.Deactivate();
            }
            else
            {
                PortraitLayout.Deactivate();
                LandscapeLayout.Activate();
            }
        }
    }
}

public class ChallengeScreenLayout : MonoBehaviour
{
    /// <summary>
    /// Copied from ChallengeManager.ResetTime in Activate and used by the countdown.
    /// </summary>
    protected System.DateTime resetTime;

	public TextMeshProUGUI timerText;
	public TextMeshProUGUI coinText;

	public RectTransform baseObj;

	public ChallengeEntry[] challengeEntries = new ChallengeEntry[0];

    public Sprite ButtonGreen;

    [HideInInspector]
    public bool activated = false;

    void Start ()
    {
	}
	
	// Update is called once per frame
	void Update ()
    {
        // The timer text goes blank once the reset time has passed.
        double timeLeft = resetTime.Subtract(System.DateTime.UtcNow).TotalSeconds;

        timerText.text = timeLeft > 0 ? Rampage_Tools.TimeToString((float)timeLeft, 0) : string.Empty;
	}

	public void Activate()
	{
        // Shows baseObj when it is assigned and otherwise this object, so the layout's content can
        // sit apart from this component.
        if (baseObj != null) 
            baseObj.gameObject.SetActive(true);
        else 
            gameObject.SetActive(true);
        
		// Each entry gets its position as its index, so the array order decides which challenge
		// slot a row shows.
		for (int i = 0; i < challengeEntries.Length; i++)
			challengeEntries[i].Activate(i, this);
        double timeLeft = resetTime.Subtract(System.DateTime.UtcNow).TotalSeconds;

        timerText.text = timeLeft > 0 ? Rampage_Tools.TimeToString((float)timeLeft, 0) : string.Empty;
		coinText.text = SaveData.Coins + "<sprite name=RampageFontSprites_5>";
        resetTime = ChallengeManager.ResetTime;
        activated = true;
    }

	public void Deactivate()
	{
        if (baseObj != null) 
            baseObj.gameObject.SetActive(false);
        else 
            gameObject.SetActive(false);
        activated = false;
    }

    /// <summary>
    /// One row of the list; indices 0 to 4 map to ChallengeManager.Challenges and index 5 is the
    /// complete-all reward.
    /// </summary>
    [System.Serializable]
	public class ChallengeEntry
	{
		public RectTransform collectButton;
		public TextMeshProUGUI text;

		protected int myIndex;
		protected ChallengeScreenLayout parentRef;

		public void Activate(int index, ChallengeScreenLayout parent)
		{
			myIndex = index;
			parentRef = parent;
            Button button = collectButton.GetComponentInChildren<Button>();
            
            if (button)
            {
                // Old listeners are removed first, so activating again does not stack click
                // handlers.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => CollectReward());
            }

            if (index == 5)
            {
                text.text = Localization.Manager.Get("Challenge_CompleteAll");
                    
                // The complete-all button stays visible until collected and is clickable only when
                // ActiveTier is at least 5. Child 0 is shown when it is enabled and child 1
                // otherwise.
                collectButton.gameObject.SetActive(!ChallengeManager.ChallCompleteCollected);
                if (button)
                {
                    button.enabled = !ChallengeManager.ChallCompleteCollected && !(ChallengeManager.ActiveTier < 5);
                }
                button.transform.GetChild(0).gameObject.SetActive(button.enabled);
                button.transform.GetChild(1).gameObject.SetActive(!button.enabled);
                if (button.enabled)
                {
                    Image rewardButtonImage = collectButton.GetComponentInChildren<Image>();
                    if (rewardButtonImage)
                    {
                        rewardButtonImage.sprite = parent.ButtonGreen;
                    }
                }
            }
			else
			{
				// Unlocked rows show the challenge description and locked rows show locked text.
				// With ActiveTier 2, rows 0 to 2 show descriptions and rows 3 and 4 are locked.
				text.text = ChallengeManager.ActiveTier >= index ?
					ChallengeManager.allChallengeData[ChallengeManager.Challenges[index].refIndex].GenerateString(true) : Localization.Manager.Get("Challenge_CompLocked");

				if (ChallengeManager.Challenges[index].rewardCollected)
				{
					collectButton.gameObject.SetActive(false);
				}
				else
				{
					if (button)
						button.enabled = ChallengeManager.Challenges[index].amountGained >= ChallengeManager.Challenges[index].amountNeeded;
                    button.transform.GetChild(0).gameObject.SetActive(button.enabled);
                    button.transform.GetChild(1).gameObject.SetActive(!button.enabled);
                    if (button.enabled)
                    {
                        Image rewardButtonImage = collectButton.GetComponentInChildren<Image>();
                        if (rewardButtonImage)
                        {
                            rewardButtonImage.sprite = parent.ButtonGreen;
                        }
                    }

                    TextMeshProUGUI[] rewardButtonText = collectButton.GetComponentsInChildren<TextMeshProUGUI>();

                    if (rewardButtonText != null && rewardButtonText.Length > 0)
					{
						for (int i = 0; i < rewardButtonText.Length; i++)
						{
                            // Locked rows show "?" in place of the reward amount.
                            rewardButtonText[i].text = (ChallengeManager.ActiveTier >= index ? ChallengeManager.Challenges[index].rewardAmount.ToString() : "?") + "<sprite name=RampageFontSprites_3>";
						}
					}
				}
			}
		}

		void CollectReward()
		{
            // Slot 5 marks the complete-all reward collected, obtains a new character, overlays
            // the reward screen with that character's index and saves.
            if (myIndex == 5)
            {
                ChallengeManager.ChallCompleteCollected = true;
                var character = CharacterManager.ObtainNewCharacter(0.2f);
                CanvasController.self.OverlayScreen("RewardOpen", new EasyDictionary().Add("RewardIndex", character.myIndex));
                ChallengeManager.Save();
            }
            else
            {
                // Other slots collect their coins, spawn a coin effect at the button and update
                // the coin text. The button is hidden in both cases.
                ChallengeManager.Challenges[myIndex].Collect();
                AssetCatalog.Instantiate("UI_CoinReward", collectButton.transform.position, collectButton.transform.rotation);
                parentRef.coinText.text = SaveData.Coins + "<sprite name=RampageFontSprites_5>";
            }

			collectButton.gameObject.SetActive(false);
		}
	}
}
