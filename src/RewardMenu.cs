/*
 * Drives the reward screen in three modes picked by the arguments passed to Open. A RewardIndex of
 * -1 shows a coin gift box, a RewardIndex of zero or more shows a free given character, and no
 * RewardIndex means a random character is bought with coins or an ad. Open records the reward and
 * sets up the footers. The player's tap then goes through DefaultClick to PurchaseReward, which
 * starts a timed reveal coroutine. characterToReward, coinsToReward, adPurchased and
 * defaultClickBehavior carry state from Open through the reveal to the closing buttons. Ad results
 * come back through WatchedAd, which either doubles the coins in place or reopens the screen for a
 * free purchase.
 */
using System;
using System.Collections;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Random = UnityEngine.Random;

using Localization;

public class RewardMenu : MonoBehaviour
{
    public float openDelay;
    public int coinsToPurchase = 100;
    /// <summary>
    /// Chance from 0 to 1 that a player who can't afford another purchase is offered an ad reroll;
    /// .10 gives about one in ten.
    /// </summary>
    public float adRerollOdds = .10f;
    /// <summary>
    /// Passed to CharacterManager.ObtainNewCharacter in place of 1 when the purchase was paid for
    /// with an ad.
    /// </summary>
    public float adDupeMultiplier = 4;

    /// <summary>
    /// The waits in CharRevealEnum are the gaps between these settings, so they act as times from
    /// the start of the reveal rather than separate pauses.
    /// </summary>
    public float blitzDropDelay = 1;
    public float charKillDelay = 2;
    public float revealDelay = 1;
    public float charRevealDelay = 1;
    public float canClickDelay = 1;
    /// <summary>
    /// Rate, in coins per second, at which the gain label counts up during the doubling animation.
    /// </summary>
    public float adAnimCoinGainPerSecond = 2;

    /// <summary>
    /// Shape of the arc the old character follows off screen. Each variance is a full width, so an
    /// angle of 65 with a variance of 10 picks a value from 60 to 70 degrees.
    /// </summary>
    public float flyAwayTime = 5;
    public float flyAwaySpeed = 60;
    public float flyAwayOffNormalAngle = 70;
    public float flyAwayOffNormalVariance = 10;
    public float flyAwayAngle = 65;
    public float flyAwayAngleVariance = 10;

    public TextMeshProUGUI coinCount;
    public TextMeshProUGUI coinGainLabel;
    public TextMeshProUGUI charNameLabel;

    public RectTransform coinsGroup;
    public RectTransform charactersGroup;

    public RectTransform giftBox;
    public RectTransform coinsBeforeFooter;
    public RectTransform coinsAfterFooter;
    public RectTransform charactersBeforeFooter;
    public RectTransform charactersAfterFooter;

    public RectTransform characterHolder;
    public Transform blitzinDropGroup;

    public CharacterRotator newCharRotator;

    private RectTransform rewardCube;
    private GameObject confettiCreated;

	/// <summary>
	/// Character index chosen in the test menu; it is static because TestGUI is static.
	/// </summary>
	private static int testIndex = 0;
	public static int UIHash = Animator.StringToHash("UIState");
	private static int OpenHash = Animator.StringToHash("Open");
    private static int DeathHash = Animator.StringToHash("IsDead");
	/// <summary>
	/// -1 means no character has been chosen yet; once set, it indexes
	/// CharacterManager.allCharacters.
	/// </summary>
	private int characterToReward = -1;
    private int coinsToReward;
    private bool adDouble;
    private CharacterUIMod characterLink;

    /// <summary>
    /// -1 ignores taps while a reveal is running, 0 opens or buys the reward, and 1 closes the
    /// screen.
    /// </summary>
    private int defaultClickBehavior;
    private bool adPurchased;
    private TextMeshProUGUI coinTimer;

    /// <summary>
    /// Set by Open so that Update resets the animators on the next frame instead of inside Open.
    /// </summary>
    private bool rebindAnim;

    /// <summary>
    /// Sets the render queue of every mesh material under the gift box and the drop group, inactive
    /// children included, to 3001. That is one past Unity's Transparent queue of 3000, so these
    /// meshes draw after ordinary transparent geometry. Reading .material gives each renderer its
    /// own material instance, so shared materials stay unchanged.
    /// </summary>
    private void Init()
    {
        var ms = giftBox.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < ms.Length; i++)
        {
            ms[i].material.renderQueue = 3001;
        }
        ms = blitzinDropGroup.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < ms.Length; i++)
        {
            ms[i].material.renderQueue = 3001;
        }
    }

    private void Open(EasyDictionary dict)
    {
        // Every field a previous showing may have set is reset here, because the same component is
        // reused each time the screen opens.
        coinsToReward = 0;
        characterToReward = -1;
        defaultClickBehavior = 0;
        adPurchased = false;

        // The balance is shown before any coin reward below is added, so the label keeps the old
        // count until CoinRevealEnum refreshes it.
        coinCount.text = SaveData.Coins + "<sprite name=RampageFontSprites_5>";
        charNameLabel.gameObject.SetActive(false);
        blitzinDropGroup.gameObject.SetActive(false);

        // Confetti left from an earlier new-character reveal is removed.
        if (confettiCreated != null)
        {
            Destroy(confettiCreated);
        }
		if (newCharRotator)
		{
			newCharRotator.Rebind();
			Rampage_Tools.Reset(newCharRotator.transform);
		}

        adDouble = dict.Get("AdDouble", false);
        // A RewardIndex of -1 selects the coin gift and zero or more selects a given character;
        // without the key, the code falls through to purchase mode.
        if (dict.Has<int>("RewardIndex"))
        {
            var rewardIndex = dict.Get<int>("RewardIndex");
            coinsGroup.gameObject.SetActive(rewardIndex == -1);
            charactersGroup.gameObject.SetActive(rewardIndex >= 0);

            if (rewardIndex == -1)
            {
                // Coins
                coinGainLabel.gameObject.SetActive(false);
                coinsBeforeFooter.gameObject.SetActive(true);
                coinsAfterFooter.gameObject.SetActive(false);

                if (dict.Has<int>("Amount"))
                {
                    // The coins are banked here, before any animation runs, so they are kept even
                    // if the screen closes early.
                    coinsToReward = dict.Get<int>("Amount");
                    // Making a judgement call here, adding straight to player's bank
                    SaveData.Coins += coinsToReward;
                }

                // The coin view shows no character, so one left over from a character showing is
                // destroyed.
                if (characterHolder != null && characterHolder.childCount > 0)
                {
                    Destroy(characterHolder.GetChild(0).gameObject);
                }

                giftBox.gameObject.SetActive(true);
            }
            else if (rewardIndex >= 0)
            {
                // Character selected
                charactersBeforeFooter.gameObject.SetActive(true);
                var label = charactersBeforeFooter.GetComponentInChildren<TextMeshProUGUI>();
                if (label)
                {
                    label.text = Manager.Get("Vocabulary_Free");
                }
                charactersAfterFooter.gameObject.SetActive(false);

				this.characterToReward = rewardIndex;
				charNameLabel.text = CharacterManager.allCharacters[rewardIndex].LocalizedName;
                // Obtained is raised here, before the reveal, so CharRevealEnum reads a value of
                // exactly 1 as a first unlock.
                CharacterManager.allCharacters[rewardIndex].Obtained++;

                // The holder shows the current character until the reveal flies it away and puts
                // the reward in its place. It is only filled when empty, so models never stack.
                if (characterHolder && characterHolder.childCount == 0)
                {
                    var go = Instantiate(CharacterManager.Current.GetResource(), characterHolder);
                    characterLink = CharacterUIMod.CreateAndLink(go);
                }
                giftBox.gameObject.SetActive(false);
			}
            rebindAnim = true;
            return;
        }

        // NOTE: Primary function is to buy rewards
        coinsGroup.gameObject.SetActive(false);
        charactersGroup.gameObject.SetActive(true);
        charactersBeforeFooter.gameObject.SetActive(true);
        charactersAfterFooter.gameObject.SetActive(false);

        // True when the screen was reopened after a completed reroll ad, which makes the next
        // purchase free.
        if (dict.Has<bool>("AdPurchased"))
        {
            adPurchased = dict.Get<bool>("AdPurchased");
        }

        var coinCost = charactersBeforeFooter.GetComponentInChildren<TextMeshProUGUI>(true);
        if (coinCost)
        {
            coinCost.text = adPurchased ? Manager.Get("Vocabulary_Free") : coinsToPurchase + "<sprite name=RampageFontSprites_2>";
        }
        if (characterHolder && characterHolder.childCount == 0)
        {
            var go = Instantiate(CharacterManager.Current.GetResource(), characterHolder);
            characterLink = CharacterUIMod.CreateAndLink(go);
        }
        giftBox.gameObject.SetActive(false);
        rebindAnim = true;
    }

    /// <summary>
    /// Shows and hides the 3D character and any confetti together with the screen's focus.
    /// </summary>
    private void OnGainFocus()
    {
        characterHolder.gameObject.SetActive(true);
        if (confettiCreated != null)
        {
            confettiCreated.gameObject.SetActive(true);
        }
    }
    private void OnLoseFocus()
    {
        characterHolder.gameObject.SetActive(false);
        if (confettiCreated != null)
        {
            confettiCreated.gameObject.SetActive(false);
        }
    }

    public void DefaultClick()
    {
        switch(defaultClickBehavior)
        {
            case -1:
                // Nothing, block
                break;
            case 0:
                PurchaseReward();
                break;
            case 1:
                CanvasController.self.CloseScreen(this.transform);
                break;
        }
    }

    public void PurchaseReward()
    {
        // Taps are blocked at once, so a second tap can't start another reveal or charge coins
        // twice; the reveal coroutines set 1 when they finish.
        defaultClickBehavior = -1;
        // The branch follows what Open recorded: coins first, then a given character, otherwise a
        // new purchase.
        if (coinsToReward > 0)
        {
            // Update UI and reveal coins to player
            var coinTimers = coinsAfterFooter.GetComponentInChildren<TextMeshProUGUI>(true);
            if (coinTimers)
            {
                var tallyMenu = CanvasController.GetComponent<TallyMenu>("TallySP");
                if (tallyMenu)
                {
                    // Seconds left until the next free gift. For example, 3600 to wait with 600
                    // seconds passed since the last gift gives 3000.
                    var timer = tallyMenu.secondsTilFreeGift - (float)DateTime.Now.Subtract(tallyMenu.LastGiftTimeStamp).TotalSeconds;
                    coinTimers.text = string.Format(Manager.Get("NextGift_Timer"), Rampage_Tools.TimeToString(timer, 0, 1));
                }
            }
            this.coinGainLabel.text = coinsToReward + "<sprite name=RampageFontSprites_3>";
            coinsBeforeFooter.gameObject.SetActive(false);
            StartCoroutine(CoinRevealEnum(coinsToReward));
			AudioManager.PlaySoundEffect("UI_ButtonClick_GiftOpen", transform.position);
		}
        else if (characterToReward >= 0)
        {
            charactersBeforeFooter.gameObject.SetActive(false);
            StartCoroutine(CharRevealEnum());
			AudioManager.PlaySoundEffect("UI_ButtonClick_CharacterOpen", transform.position);
        }
        else
        {
            // Buy a random character
            charactersBeforeFooter.gameObject.SetActive(false);

			// Rolls the random character; ad-bought rolls pass adDupeMultiplier instead of 1.
			var info = CharacterManager.ObtainNewCharacter(adPurchased ? adDupeMultiplier : 1);
			if (info != null)
			{
				// Obtained is raised before the reveal, as in Open, so a count of 1 marks a new
				// unlock.
				info.Obtained++;
				characterToReward = info.myIndex;
				charNameLabel.text = info.LocalizedName;
			}
			else
			{
				Debug.LogError("No character purchased?! that isnt quite right");
				return;
			}

            // Coins are only taken when no ad paid for the roll. The negative delta tells
            // CharRevealEnum to refresh the balance label at once.
            if (!adPurchased)
            {
                SaveData.Coins -= coinsToPurchase;
            }
            StartCoroutine(CharRevealEnum(adPurchased ? 0 : -coinsToPurchase));
			AudioManager.PlaySoundEffect("UI_ButtonClick_CharacterOpen", transform.position);
		}
    }

    private void Update()
    {
        // While the coin view is shown, the free gift timer is redrawn every frame and cleared
        // once it reaches zero.
        if (coinsGroup.gameObject.activeSelf)
        {
            // The label lookup is cached after the first frame.
            if(coinTimer == null)
            {
                coinTimer = coinsAfterFooter.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            var tallyMenu = CanvasController.GetComponent<TallyMenu>("TallySP");
            var timer = tallyMenu.secondsTilFreeGift - (float)DateTime.Now.Subtract(tallyMenu.LastGiftTimeStamp).TotalSeconds;
            if (timer > 0)
            {
                coinTimer.text = string.Format(Manager.Get("NextGift_Timer"), Rampage_Tools.TimeToString(timer, 0, 1));
            } else
            {
                coinTimer.text = string.Empty;
            }
        }
        // One-time reset requested by Open. The drop animator and the rotator return to their
        // start, the rotator's animator is left disabled until the reveal, and the held character
        // goes into its select idle state.
        if (rebindAnim)
        {
            var giftBoxAnimator = giftBox.GetComponentInChildren<Animator>(true);
            if (giftBoxAnimator)
            {
                Debug.Log("Giftbox rebound");
            }
            var blitzinAnimator = blitzinDropGroup.GetComponentInChildren<Animator>(true);
            if (blitzinAnimator)
            {
                blitzinAnimator.Rebind();
            }
            if (characterLink)
            {
                characterLink.anim.Play("SelectIdle");
                characterLink.anim.SetInteger(UIHash, 2);
            }
            if (newCharRotator)
            {
                newCharRotator.Rebind();
                Rampage_Tools.Reset(newCharRotator.transform);
                newCharRotator.animator.enabled = false;
            }
            rebindAnim = false;
        }
    }

    public void CloseScreen()
    {
        CanvasController.self.CloseScreen(this.transform);
    }
    /// <summary>
    /// With an ad, the screen is reopened for free from WatchedAd once the ad completes; without
    /// one, it reopens at once in paid purchase mode.
    /// </summary>
    public void Reroll(bool adPurchase)
    {
        if (adPurchase)
        {
            var service = PM.Get<IServiceAds>();
            if (service != null && service.AdReady)
            {
                service.RunAd(new ServiceAdsArgs(WatchedAd));
            }
            else
            {
                CanvasController.self.OpenPopup("Pop03_WatchAdError");
            }
        }
        else
        {
            var dict = new EasyDictionary().Add("AdPurchased", false);
            CanvasController.self.OpenScreen("RewardOpen", dict);
        }
    }

    public void AdDoubleCoins()
    {
        var service = PM.Get<IServiceAds>();
        if (service != null && service.AdReady)
        {
            // The current coin reward travels inside DoubleCoinsArgs, so WatchedAd knows how much
            // to add.
            service.RunAd(new DoubleCoinsArgs(coinsToReward, WatchedAd));
        }
        else
        {
            CanvasController.self.OpenPopup("Pop03_WatchAdError");
        }
    }

    /// <summary>
    /// Shared completion callback for both kinds of ad, told apart by the runtime type of the args.
    /// An ad that didn't finish grants nothing.
    /// </summary>
    private void WatchedAd(ServiceAdsArgs arg)
    {
        if (!arg.Completed)
        {
            CanvasController.self.OpenPopup("Pop03_WatchAdError");
            return;
        }
        if (arg is DoubleCoinsArgs)
        {
            var dArg = (DoubleCoinsArgs)arg;
            // Open already banked the gift once, so adding it again makes the total twice the
            // gift. Footer child 1 then replaces the ad offer in child 2.
            SaveData.Coins += dArg.coinsToReward;
            coinsAfterFooter.GetChild(1).gameObject.SetActive(true);
            coinsAfterFooter.GetChild(2).gameObject.SetActive(false);
            coinCount.text = SaveData.Coins + "<sprite name=RampageFontSprites_5>";
            StartCoroutine(CoinDoubleEnum(dArg.coinsToReward));
        }
        else
        {
            var dict = new EasyDictionary().Add("AdPurchased", true);
            CanvasController.self.OpenScreen("RewardOpen", dict);
        }
    }

    public void CloseToMain(bool useNew)
    {
        if (useNew)
        {
            // characterToReward must hold a valid index here, which is only the case once a
            // character was given or bought.
            CharacterManager.Current = CharacterManager.allCharacters[characterToReward];
        }
        CanvasController.self.OpenScreen("Loading", new EasyDictionary().Add("Animate", true).Add("Scene", "Main"));
    }

    /// <summary>
    /// Triggers the gift box opening and hides the box after openDelay. After revealDelay more, it
    /// shows the gain and the new balance. After canClickDelay, it shows the after footer and lets
    /// a tap close the screen. The AdDouble argument from Open picks footer child 2 over child 1.
    /// </summary>
    private IEnumerator CoinRevealEnum(int coinDelta = 0)
    {
        var GiftBoxAnimator = giftBox.GetComponentInChildren<Animator>();
        if (GiftBoxAnimator)
        {
            GiftBoxAnimator.SetTrigger(OpenHash);
        }
        yield return new WaitForSeconds(openDelay);
		this.giftBox.gameObject.SetActive(false);
		yield return new WaitForSeconds(revealDelay);
        coinGainLabel.gameObject.SetActive(true);
        coinCount.text = SaveData.Coins + "<sprite name=RampageFontSprites_5>";
		AudioManager.PlaySoundEffect("SFX_Player_CollectCoin", this.transform.position);
		yield return new WaitForSeconds(canClickDelay);
		coinsAfterFooter.gameObject.SetActive(true);
        coinsAfterFooter.GetChild(1).gameObject.SetActive(!adDouble);
        coinsAfterFooter.GetChild(2).gameObject.SetActive(adDouble);
        defaultClickBehavior = 1;
    }

    /// <summary>
    /// Counts the gain label up from coinDelta to twice coinDelta at adAnimCoinGainPerSecond; 50
    /// coins at 2 per second takes 25 seconds. Mathf.Min stops exactly on the target, so the loop
    /// ends.
    /// </summary>
    private IEnumerator CoinDoubleEnum(int coinDelta = 0)
    {
        var current = (float)coinDelta;
        var toCoins = coinDelta * 2;
        while (current < toCoins)
        {
            current = Mathf.Min(current + (Time.deltaTime * adAnimCoinGainPerSecond), toCoins);
            coinGainLabel.text = ((int)current).ToString() + "<sprite name=RampageFontSprites_3>";
            yield return null;
        }
    }

    /// <summary>
    /// Switches the held character to UI state 3, shows the drop group, then flies the old
    /// character off. It then instantiates the reward character, plays confetti on a first unlock
    /// and fills the after footer with the next choices.
    /// </summary>
    private IEnumerator CharRevealEnum(int coinDelta = 0)
    {
		if (characterLink)
		{
			characterLink.anim.SetInteger(UIHash, 3);
		}
		if (coinDelta < 0)
		{
			coinCount.text = SaveData.Coins + "<sprite name=RampageFontSprites_5>";
		}
		// For example, a blitzDropDelay of 1 and a charKillDelay of 2 show the drop group at 1
		// second and hide it at 2.
		yield return new WaitForSeconds(blitzDropDelay);
		blitzinDropGroup.gameObject.SetActive(true);
		yield return new WaitForSeconds(charKillDelay - blitzDropDelay);
        blitzinDropGroup.gameObject.SetActive(false);
        if (characterHolder.childCount > 0)
        {
            // The old character flies off in its own coroutine, so the reveal keeps its timing.
            StartCoroutine(FlyAwayEnum(characterHolder.GetChild(0)));
        }
        yield return new WaitForSeconds(charRevealDelay - charKillDelay);
		charNameLabel.gameObject.SetActive(true);
        characterHolder.gameObject.SetActive(true);

        var newGuy = Instantiate(CharacterManager.allCharacters[characterToReward].GetResource(), characterHolder);
        if (newGuy != null)
        {
            this.characterLink = CharacterUIMod.CreateAndLink(newGuy);
        }

        // Obtained was raised before the reveal began, so exactly 1 means this is the first copy.
        if (CharacterManager.allCharacters[characterToReward].Obtained == 1)
        {
            var newconfetti = AssetCatalog.Instantiate("UI_NewCharacter", this.transform.position);
            AudioManager.PlaySoundEffect("SFX_UI_CharaUnlock", this.transform.position);
            if (newconfetti)
            {
                newconfetti.transform.parent = this.transform;
                newconfetti.transform.rotation = this.transform.rotation;
                confettiCreated = newconfetti;
            }
            AudioManager.PlaySoundEffect("UI_CharacterPurchase", this.transform.position);
        }

        var subLabel = charactersAfterFooter.GetComponentInChildren<TextMeshProUGUI>(true);
        if (subLabel)
        {
            subLabel.text = CharacterManager.allCharacters[characterToReward].Obtained == 1 ? Manager.Get("Vocabulary_NewCharacter") : Manager.Get("Vocabulary_Duplicate");
        }
        yield return null;

        if (newGuy != null)
        {
            if (characterLink)
            {
                characterLink.anim.SetTrigger(Player.SelectHash);
                characterLink.anim.SetInteger(UIHash, 2);
                Debug.Log("jump trigger set");
            }
            if (newCharRotator != null)
            {
                newCharRotator.DoDelayedRun(delay: 0.8f);
            }
        }
        yield return new WaitForSeconds(canClickDelay);
        // The rating counter counts first unlocks only.
        if (CharacterManager.allCharacters[characterToReward].Obtained == 1)
        {
            RatingController.CharacterRule.CheckValue++;
        }
		charactersAfterFooter.gameObject.SetActive(true);
        // An ad reroll is offered only when the roll wasn't ad-bought, the player can't afford
        // another purchase, and Generator.Range(0, 1) is at most adRerollOdds. Child 0 shows when
        // a purchase is affordable and child 1 when a reroll is offered. Child 2 shows if either
        // does, and child 3 otherwise. For example, 80 coins, a cost of 100 and a roll of 0.05
        // show children 1 and 2.
        var doAdReroll = !adPurchased && SaveData.Coins < coinsToPurchase && Generator.Range(0f, 1f) <= adRerollOdds;
        charactersAfterFooter.GetChild(0).gameObject.SetActive(SaveData.Coins >= coinsToPurchase);
        charactersAfterFooter.GetChild(1).gameObject.SetActive(doAdReroll);
        charactersAfterFooter.GetChild(2).gameObject.SetActive(SaveData.Coins >= coinsToPurchase || doAdReroll);
        charactersAfterFooter.GetChild(3).gameObject.SetActive(!(SaveData.Coins >= coinsToPurchase || doAdReroll));
        defaultClickBehavior = 1;
    }

    /// <summary>
    /// Detaches the old character so the holder is free, sets its death state, and moves it along a
    /// curving path for flyAwayTime seconds before destroying it.
    /// </summary>
    private IEnumerator FlyAwayEnum(Transform t)
    {
        t.parent = null;
        var anim = t.GetComponentInChildren<Animator>(true);
        if (anim)
        {
            anim.SetInteger(DeathHash, 1);
        }
        var time = flyAwayTime;
        var degAngle = flyAwayAngle + UnityEngine.Random.Range(-flyAwayAngleVariance / 2, flyAwayAngleVariance / 2);
        // The start direction is the screen's back vector, turned about its up axis by the
        // off-normal angle and then tilted by degAngle about the perpendicular axis.
        var forwardAngle = Quaternion.AngleAxis(-flyAwayOffNormalAngle + UnityEngine.Random.Range(-flyAwayOffNormalVariance / 2, flyAwayOffNormalVariance / 2), transform.up) * -transform.forward;
        var rotationAxis = Quaternion.AngleAxis(-90, transform.up) * forwardAngle;
        var angle = (Quaternion.AngleAxis(degAngle, rotationAxis) * forwardAngle).normalized;

        Debug.DrawLine(transform.position, transform.position + forwardAngle * 5, Color.white, 5);
        Debug.DrawLine(transform.position, transform.position + rotationAxis * 5, Color.black, 5);
        Debug.DrawLine(transform.position, transform.position + angle * 5, Color.gray, 5);
        // This loop runs the same path to completion within one frame, moving nothing and only
        // drawing it as red debug lines.
        var debugPos = t.position;
        var debugAngle = angle;
        while (time > 0)
        {
            var lastPos = debugPos;
            debugPos += debugAngle * flyAwaySpeed * Time.deltaTime;

            debugAngle = Quaternion.AngleAxis(-degAngle * 2 * Time.deltaTime / flyAwayTime, rotationAxis) * debugAngle;
            time -= Time.deltaTime;
            Debug.DrawLine(debugPos, lastPos, Color.red, 5);
        }

        time = flyAwayTime;
        while (time > 0)
        {
            t.position += angle * flyAwaySpeed * Time.deltaTime;
            // Each frame, the heading turns by -2·degAngle·dt/flyAwayTime about rotationAxis. Over
            // the whole flight it sweeps from +degAngle to -degAngle, for example from +65 to -65
            // degrees, giving an arc.
            angle = Quaternion.AngleAxis(-degAngle * 2 * Time.deltaTime / flyAwayTime, rotationAxis) * angle;

            time -= Time.deltaTime;

            yield return null;
        }

        Destroy(t.gameObject);
    }

    /// <summary>
    /// Developer test panel drawn with IMGUI, so it has to be called from an OnGUI method; OnReset
    /// runs after a screen or popup is opened.
    /// </summary>
    public static void TestGUI(Action OnReset)
    {

        float scale = 1.0f;
        // Doubles every size and position below.
        scale = 2.0f;


        // Make a background box
        GUI.Box(new Rect(15*scale, 15*scale, 285*scale, 185*scale), "");


        // Make the title label
        GUI.Label(new Rect(20*scale, 20*scale, 400*scale, 25*scale), "Reward Screen Test Menu");

		if (GUI.Button(new Rect(20*scale, 50*scale, 50*scale, 25*scale), "<<"))
		{
			// Adding Length before subtracting keeps the index non-negative, so with 10
			// characters, index 0 wraps to 9.
			testIndex = (testIndex + CharacterManager.allCharacters.Length - 1) % CharacterManager.allCharacters.Length;
		}
		GUI.Label(new Rect(75*scale, 50*scale, 170*scale, 25*scale), CharacterManager.allCharacters[testIndex].devName);
		if (GUI.Button(new Rect(245*scale, 50*scale, 50*scale, 25*scale), ">>"))
		{
			testIndex = (testIndex + 1) % CharacterManager.allCharacters.Length;
		}
        // Make the second button.
        if (GUI.Button(new Rect(20*scale, 80*scale, 275*scale, 25*scale), "Open Rewards with selected"))
        {
            CanvasController.self.OverlayScreen("RewardOpen", new EasyDictionary().Add("RewardIndex", testIndex));
            OnReset();
        }

        // Make the third button
        if (GUI.Button(new Rect(20*scale, 110*scale, 275*scale, 25*scale), "Open New Character with selected"))
        {
            NewCharacterMenu.MarkCharacterToReward(CharacterManager.allCharacters[testIndex]);
            CanvasController.self.OpenPopup("Pop04_NewCharacter");
            OnReset();
        }
        // Make the fourth button
        if (GUI.Button(new Rect(20*scale, 140*scale, 275*scale, 25*scale), "Relock Character"))
        {
            CharacterManager.RelockCharacter(testIndex);
        }

        // Make the fifth button
        if (GUI.Button(new Rect(20*scale, 170*scale, 275*scale, 25*scale), "Relock All"))
        {
            CharacterManager.Reset();
        }
    }

    /// <summary>
    /// Carries the coin amount through the ad service, so WatchedAd can recognise a doubling ad and
    /// add the same amount.
    /// </summary>
    public class DoubleCoinsArgs : ServiceAdsArgs
    {
        public int coinsToReward;

        public DoubleCoinsArgs(int coins, Action<ServiceAdsArgs> callback) : base(callback)
        {
            this.coinsToReward = coins;
        }
    }
}
