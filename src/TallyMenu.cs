/*
 * Drives the single-player results screen shown after a run. Open records the score with the
 * tournament board and analytics and fills the score, best and coin texts. It then lets
 * DoBannerSetup pick and build banners from the static tallyBanners table, and adds one
 * death-cause banner from deathBanners. Banners are grouped by type into a G slot (1), a P slot
 * (2) and a full slot (3), and are ranked by ascending priority, gated by SaveData.TutorialLevel
 * and by optional forced priorities. Banner callbacks find this instance through CanvasController
 * under "TallySP" and, after a reward, call OnGainFocus to rebuild the banners. The static
 * lastBanner lets one selection steer the next, and the free-gift and borrow cooldowns keep their
 * timestamps in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class TallyMenu : MonoBehaviour {
	/// <summary>
	/// Banner chosen by the latest DoBannerSetup call that built something; when G and P are both
	/// shown it holds the G banner. OnGainFocus and the EarnChar, BorrowRemind and BorrowRemindLast
	/// checks read it, so it links one tally screen to the next.
	/// </summary>
	public static TallyBannerData lastBanner;

	#region Components
	//Text components that need to be updated with respective information
	public TextMeshProUGUI scoreText;
	public TextMeshProUGUI coinText;
	public TextMeshProUGUI bestText;

	/// <summary>
	/// Parents for the built banner prefabs; OnGainFocus destroys only the first child of each
	/// before rebuilding.
	/// </summary>
	public RectTransform longHolder;
	public RectTransform squareGHolder;
	public RectTransform squarePHolder;
	public RectTransform fullHolder;

	/// <summary>
	/// Filled at most once per instance, because Open adds a death banner only while this holder
	/// has no children.
	/// </summary>
	public RectTransform deathHolder;

	/// <summary>
	/// World anchor where coin-reward effects are spawned and parented.
	/// </summary>
	public RectTransform coinRewardPos;
	#endregion

	#region Variables/Properties
	/// <summary>
	/// A value of -1 means no forced pick. DoBannerSetup uses these only when a dictionary lacks
	/// the matching key, and during its scans it takes a banner whose priority equals the field
	/// even if that banner's CanShow would fail.
	/// </summary>
	public int forcePriorityG = -1, forcePriorityP = -1, forcePriorityF = -1;

	//Interfaces to shut off while the player isn't even able to do anything with them
	public RectTransform[] ShutOffOnFocusLoss = new RectTransform[0];

	/// <summary>
	/// Inclusive bounds for the free-gift coin amount; the FreeCollect click passes max + 1 as the
	/// upper bound.
	/// </summary>
	public int coinsToRewardMin = 60, coinsToRewardMax = 60;

	/// <summary>
	/// Free-gift cooldown in seconds. It is also the default age of a missing timestamp, so a first
	/// launch finds the gift ready.
	/// </summary>
	public float secondsTilFreeGift;
	/// <summary>
	/// Set by the FreeTime banner's OnShow; while giftTimer is non-null, Update rewrites its text
	/// every frame with this format.
	/// </summary>
	public string giftTimerFormat = string.Empty;
	public TextMeshProUGUI giftTimer;

	/// <summary>
	/// Confetti spawned by BorrowPurchaseCallback; each way of leaving the screen destroys it
	/// first.
	/// </summary>
	GameObject confetti;
	#endregion

	//Timestamp of the last collected free gift, persisted in PlayerPrefs
	DateTime lastGiftTS = DateTime.MinValue;
	public DateTime LastGiftTimeStamp {
		get {
			// DateTime.MinValue marks the value as not yet loaded. With no stored key the default
			// is now minus the cooldown: with secondsTilFreeGift 600, the age comes out at 600 s,
			// which meets the >= 600 check. A failed TryParse leaves MinValue, so the gift reads
			// as ready and the next get parses again.
			if (lastGiftTS == DateTime.MinValue) {
				DateTime.TryParse(PlayerPrefs.GetString("LastFreeGiftTS", DateTime.Now.Subtract(TimeSpan.FromSeconds(secondsTilFreeGift)).ToString()), out lastGiftTS);
			}

			return lastGiftTS;
		}
		set {
			lastGiftTS = value;
			// Saved with the default DateTime string, which drops fractions of a second; only the
			// cached field keeps full precision during the session.
			PlayerPrefs.SetString("LastFreeGiftTS", lastGiftTS.ToString());
			SaveData.Save();

			DC.Log("Setting LastGiftTS; Now: "+PlayerPrefs.GetString("LastFreeGiftTS"), DC.Person.All, "UI");
		}
	}

	public int freeAdCoinsLimit = 7;
	public int freeAdCoinsRewardMin = 5, freeAdCoinsRewardMax = 13;

	public int doubleAdLimitMin = 10, doubleAdLimitMax = 25;

	/// <summary>
	/// Asks the ads service for an ad that rewards toReward coins. BannerCoins is only the display
	/// figure: with toReward 12 and doubled true, Coins is 12 and BannerCoins is 24. With no
	/// service or no ad ready, it opens the error popup instead.
	/// </summary>
	public static void ShowAd(int toReward, bool doubled = false) {
		IServiceAds ads = PM.Get<IServiceAds>();
		if (ads != null && ads.AdReady) {
			ads.RunAd(new CoinArgs(toReward, WatchedAd) { BannerCoins = (toReward*(doubled ? 2 : 1)) });
		} else {
			// Closing the error popup calls OnSafeFocus, which re-enables the controls without
			// rebuilding the banners.
			CanvasController.self.OpenPopup("Pop03_WatchAdError", new EasyDictionary()
				.Add("OnClose", new Action(() => {
					TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
					tally.OnSafeFocus();
				}))
				.Add("BroadcastClose", false), "UI/Screens/");
		}
	}
	/// <summary>
	/// Ad completion callback. An incomplete ad shows the same error popup as ShowAd. A completed
	/// CoinArgs ad credits Coins, caches BannerCoins on the VidRewards banner, plays the coin
	/// effects and rebuilds the banners through OnGainFocus.
	/// </summary>
	private static void WatchedAd(ServiceAdsArgs args) {
		if (args.Completed == false) {
			CanvasController.self.OpenPopup("Pop03_WatchAdError", new EasyDictionary()
				.Add("OnClose", new Action(() => {
					TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
					tally.OnSafeFocus();
				}))
				.Add("BroadcastClose", false), "UI/Screens/");
		}
		else if (args is CoinArgs) {
			CoinArgs coinner = (CoinArgs)args;

			SaveData.Coins += coinner.Coins;
			// VidRewards' OnShow formats this cached figure. Its CanShow is always false, so it
			// appears only when OnGainFocus forces its priority after a VidDouble or VidFree
			// banner.
			GetBannerData("VidRewards").cachedData = coinner.BannerCoins;

			TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
			if (tally) {
				AudioManager.PlaySoundEffect("SFX_Player_CollectCoin", CanvasController.Get("TallySP").transform.position, true, 1, true);
				GameObject neo = AssetCatalog.Instantiate("UI_CoinReward", tally.coinRewardPos.transform.position);
				if (neo) {
					// Parented after spawning at the anchor's world position, so the effect
					// follows the anchor and matches its rotation.
					neo.transform.parent = tally.coinRewardPos.transform;
					neo.transform.rotation = tally.coinRewardPos.transform.rotation;
				}
				tally.OnGainFocus();
			}
        }
	}

	/// <summary>
	/// Coins added on top of a borrowed-character purchase, both by the BorrowRemind callbacks and
	/// by BorrowPurchaseCallback.
	/// </summary>
	public int bonusCoinsForBorrow = 150;

	DateTime lastBorrowTS = DateTime.MinValue;
	/// <summary>
	/// Same lazy-load and persist pattern as LastGiftTimeStamp, using secondsTilBorrow as the
	/// default age so Borrow is eligible at first run.
	/// </summary>
	public DateTime LastBorrowTimeStamp {
		get {
			if (lastBorrowTS == DateTime.MinValue) {
				DateTime.TryParse(PlayerPrefs.GetString("LastBorrowTS", DateTime.Now.Subtract(TimeSpan.FromSeconds(secondsTilBorrow)).ToString()), out lastBorrowTS);
			}

			return lastBorrowTS;
		}
		set {
			lastBorrowTS = value;
			PlayerPrefs.SetString("LastBorrowTS", lastBorrowTS.ToString());
			SaveData.Save();

			DC.Log("Setting LastBorrowTS; Now: " + PlayerPrefs.GetString("LastBorrowTS"), DC.Person.All, "UI");
		}
	}
	
	/// <summary>
	/// Credits the borrow bonus and refreshes the coin text at once. It then spawns confetti
	/// parented to this menu so that OpenSettings, OpenLeaderboards or Reset can remove it.
	/// </summary>
	private void BorrowPurchaseCallback() {
		SaveData.Coins += bonusCoinsForBorrow;
		coinText.text = SaveData.Coins.ToString() + "<sprite name=RampageFontSprites_0>";

		confetti = AssetCatalog.Instantiate("UI_NewCharacter", transform.position);
		AudioManager.PlaySoundEffect("SFX_UI_CharUnlock", transform.position, true, 1, true);
		if (confetti) {
			confetti.transform.parent = this.transform;
			confetti.transform.rotation = this.transform.rotation;
		}
	}

	/// <summary>
	/// Minimum gap in seconds between Borrow banner appearances; the gap is measured from when the
	/// banner was shown, not from a click.
	/// </summary>
	public float secondsTilBorrow = 600;

	/// <summary>
	/// Prepares challenge data and runs each banner's Init with its own entry; HSpost uses this to
	/// cache the high score.
	/// </summary>
	void Init() {
		ChallengeManager.Init();
		
		for(int i = 0; i < tallyBanners.Length; i++) {
			tallyBanners[i].Init(tallyBanners[i]);
		}

		{
			// Clears the challenge indices so that ChallComp and ChallProg stay hidden until
			// something assigns a challenge index.
			TallyBannerData tbd = GetBannerData("ChallComp");
			if (tbd != null) tbd.cachedData = null;
			tbd = GetBannerData("ChallProg");
			if (tbd != null) tbd.cachedData = null;
		}
	}

	/// <summary>
	/// Death details handed to every death banner's CanShow; its keys include DamageType, DBAIType,
	/// DBAIIndex, DBVehicleIndex and DBSourceName.
	/// </summary>
	public static EasyDictionary cachedDeathData = null;

	/// <summary>
	/// Builds the screen contents. The score is truncated to int, submitted and logged, and the
	/// texts are filled. Banners are then chosen, and the returned layout number drives the
	/// Animator.
	/// </summary>
	void Open(EasyDictionary dict = null) {
		int score = (int)Player.Local.props.Score;

		// Submits to the tournament board; the result callback is ignored.
		LeaderBoards.Tournament.Add(score, (d)=> { });

		// Session time is sent in milliseconds: 42.5 s in game becomes 42500.
		PM.BroadcastAnalytics("Session", "SinglePlayer", (int)(Player.Local.TimeInGame * 1000), score);

		scoreText.text = score.ToString();
		bestText.text = "BEST " + SaveData.HighScore.ToString();
		coinText.text = SaveData.Coins.ToString() + "<sprite name=RampageFontSprites_0>";

		int which = DoBannerSetup(dict);

		Animator anim = GetComponentInChildren<Animator>();
		// Sets BannerEnter to 0 (nothing), 1 (long G), 2 (two squares) or 3 (full banner).
		if (anim) anim.SetInteger(BannerSelectHash, which);

		// Takes the first matching entry in array order. The final Default entry accepts any data,
		// so it catches every death that no earlier entry matched.
		if (deathHolder.childCount == 0) {
			for(int i = 0; i < deathBanners.Length; i++) {
				if (deathBanners[i].CanShow(cachedDeathData)) {
					// Prefab path is DeathBannerData.basePath plus the entry's resource; SetData
					// is skipped if the prefab has no DeathBanner component.
					DeathBanner deathBanner = GameObject.Instantiate(Resources.Load<GameObject>(DeathBannerData.basePath + deathBanners[i].resource), deathHolder).GetComponent<DeathBanner>();
					if (deathBanner) {
						deathBanner.SetData(deathBanners[i]);
					}
					break;
				}
			}
		}
		// Initialises notifications on the first opening and only refreshes them afterwards.
		if (!NotificationManager.hasInit) NotificationManager.Init();
		else NotificationManager.Refresh();
	}

	/// <summary>
	/// Rebuilds the banners after a reward or challenge action. It re-enables the controls, clears
	/// each slot and turns lastBanner into forced priorities before calling Open.
	/// </summary>
	private void OnGainFocus() {
		for (int i = 0; i < ShutOffOnFocusLoss.Length; i++) {
			if (ShutOffOnFocusLoss[i] != null) ShutOffOnFocusLoss[i].gameObject.SetActive(true);
		}
		if (longHolder.childCount > 0) Destroy(longHolder.GetChild(0).gameObject);
		if (squareGHolder.childCount > 0) Destroy(squareGHolder.GetChild(0).gameObject);
		if (squarePHolder.childCount > 0) Destroy(squarePHolder.GetChild(0).gameObject);
		if (fullHolder.childCount > 0) Destroy(fullHolder.GetChild(0).gameObject);
		
		// -1 means no force, and -2 empties the P slot. Because any forced value makes the
		// dictionary non-empty, the full slot's automatic scan is skipped on that rebuild.
		int showG = -1, showP = -1;

		if (lastBanner != null) {
			// After an ad banner, VidRewards (priority 4) is forced into G to show the coins
			// earned. After FreeCollect, FreeTime (priority 5) shows the countdown.
			if (lastBanner.resource == "VidDouble" || lastBanner.resource == "VidFree") {
				showG = GetBannerData("VidRewards").priority;
			} else if (lastBanner.resource == "FreeCollect") {
				showG = GetBannerData("FreeTime").priority;
			} else if (lastBanner.resource == "ChallComp") {
				// After ChallComp, ChallProg is shown only if the click found a next uncollected
				// challenge; P is suppressed so the progress banner takes the long layout.
				TallyBannerData tallyData = GetBannerData("ChallProg");
				if (tallyData.cachedData != null) {
					showG = tallyData.priority;
					showP = -2;
				}
			}
		}

		EasyDictionary dict = new EasyDictionary();
		if (showG != -1) dict.Add("ForcePriorityG", showG);
		if (showP != -1) dict.Add("ForcePriorityP", showP);

		Open(dict);
	}

	/// <summary>
	/// Restores the hidden controls but keeps the current banners; used when an ad fails.
	/// </summary>
	public void OnSafeFocus() {
		for (int i = 0; i < ShutOffOnFocusLoss.Length; i++) {
			if (ShutOffOnFocusLoss[i] != null) ShutOffOnFocusLoss[i].gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Hides the listed controls while another screen has focus; OnGainFocus and OnSafeFocus turn
	/// them back on.
	/// </summary>
	void OnLoseFocus() {
		for (int i = 0; i < ShutOffOnFocusLoss.Length; i++) {
			if (ShutOffOnFocusLoss[i] != null) ShutOffOnFocusLoss[i].gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Picks at most one banner per slot and instantiates the chosen layout. It returns 0 when
	/// nothing is built, 1 for a long G banner, 2 for G and P squares and 3 for a full banner.
	/// </summary>
	int DoBannerSetup(EasyDictionary dict = null) {
		TallyBannerData showG = null, showP = null, showF = null;

		List<TallyBannerData> gBanners = new List<TallyBannerData>();
		List<TallyBannerData> pBanners = new List<TallyBannerData>();
		List<TallyBannerData> fBanners = new List<TallyBannerData>();

		for (int i = 0; i < tallyBanners.Length; i++) {
			// Null entries are skipped; any type other than 1, 2 or 3 is logged and left out of
			// every slot.
			if (tallyBanners[i] == null) continue;

			switch (tallyBanners[i].type) {
				case 1:
					gBanners.Add(tallyBanners[i]);
					break;
				case 2:
					pBanners.Add(tallyBanners[i]);
					break;
				case 3:
					fBanners.Add(tallyBanners[i]);
					break;
				default:
					DC.Error("Tally banner " + tallyBanners[i].resource + " doesn't have a valid type?", DC.Person.All, "UI");
					break;
			}
		}

		// Ascending order, so a lower priority number is tried first. List.Sort does not keep the
		// order of equal priorities, so Tut, BorrowRemind and BorrowRemindLast, all priority 0 in
		// type 3, may be tried in any order.
		Comparison<TallyBannerData> byPriority = (a, b)=> a.priority.CompareTo(b.priority);
		gBanners.Sort(byPriority);
		pBanners.Sort(byPriority);
		fBanners.Sort(byPriority);

		// Without a dictionary every slot scans normally. With one, a missing key falls back to
		// the matching forcePriority field.
		int forceG = -1, forceP = -1, forceF = -1;
		if (dict != null) {
			forceG = dict.Has<int>("ForcePriorityG") ? dict.Get<int>("ForcePriorityG", -1) : forcePriorityG;
			forceP = dict.Has<int>("ForcePriorityP") ? dict.Get<int>("ForcePriorityP", -1) : forcePriorityP;
			forceF = dict.Has<int>("ForcePriorityF") ? dict.Get<int>("ForcePriorityF", -1) : forcePriorityF;
		}

		DC.Log("Loading Tally with TutorialLevel " + SaveData.TutorialLevel, DC.Person.All, string.Empty);

		// The G slot opens at TutorialLevel 2000, the P slot only above 4000, and the full slot at
		// every level except exactly 2000. At level 1000, for example, only the full scan runs, so
		// Tut can show.
		if (SaveData.TutorialLevel >= 2000) {
			// A forced G other than -2 is looked up directly and skips CanShow; a missing match
			// leaves G empty.
			if (forceG == -1) {
				for (int i = 0; i < gBanners.Count; i++) {
					if (gBanners[i].priority == forcePriorityG || gBanners[i].CanShow(gBanners[i], null)) {
						showG = gBanners[i];
						break;
					}
				}
			} else if (forceG != -2) {
				showG = GetBannerData(1, forceG);
			}
		}

		if (SaveData.TutorialLevel > 4000) {
			if (forceP == -1) {
				for (int i = 0; i < pBanners.Count; i++) {
					// P candidates see the chosen G: CoinDef, for instance, shows only next to a
					// VidFree or VidDouble G banner.
					if (pBanners[i].priority == forcePriorityP || pBanners[i].CanShow(pBanners[i], showG)) {
						showP = pBanners[i];
						break;
					}
				}
			} else if (forceP != -2) {
				showP = GetBannerData(2, forceP);
			}
		}

		if (SaveData.TutorialLevel != 2000) {
			// The automatic full-slot scan runs only when no slot was forced. Its partner banner
			// is whichever of G and P has the lower priority number, with G winning ties. With G
			// VidFree (3) and P CoinDef (4), the partner is VidFree; with neither, it is null.
			if (forceF == -1 && forceG == -1 && forceP == -1) {
				TallyBannerData other = (showG != null && (showP == null || showG.priority <= showP.priority)) ? showG : showP;
				for (int i = 0; i < fBanners.Count; i++) {
					if (fBanners[i].priority == forcePriorityF || fBanners[i].CanShow(fBanners[i], other)) {
						showF = fBanners[i];
						break;
					}
				}
			} else if (forceF >= 0) {
				showF = GetBannerData(3, forceF);
			}
		}

		GameObject neo;
		TallyBanner banner;

		// A full banner wins over G and P: they were picked but are not built, and lastBanner
		// becomes the full banner.
		if (showF != null) {
			neo = GameObject.Instantiate(Resources.Load<GameObject>(TallyBannerData.basePath + "FullBanners/1F_" + showF.resource), fullHolder);
			banner = neo.GetComponent<TallyBanner>();
			if (banner) banner.LoadInData(showF);
			lastBanner = showF;
			return 3;
		}

		// Two square prefixes named 2S_ plus the resource. lastBanner records only G, which is
		// what OnGainFocus inspects.
		if (showG != null && showP != null) {
			neo = GameObject.Instantiate(Resources.Load<GameObject>(TallyBannerData.basePath + "SquareBanners/2S_" + showG.resource), squareGHolder);
			banner = neo.GetComponent<TallyBanner>();
			if (banner) banner.LoadInData(showG);

			neo = GameObject.Instantiate(Resources.Load<GameObject>(TallyBannerData.basePath + "SquareBanners/2S_" + showP.resource), squarePHolder);
			banner = neo.GetComponent<TallyBanner>();
			if (banner) banner.LoadInData(showP);

			lastBanner = showG;
			return 2;
		}

		// G alone uses the long 1L_ prefab. A P banner without a G is never built.
		if (showG != null) {
			DC.Log("trying to load in: " + TallyBannerData.basePath + "LongBanners/1L_" + showG.resource, DC.Person.All, "UI");
			neo = GameObject.Instantiate(Resources.Load<GameObject>(TallyBannerData.basePath + "LongBanners/1L_" + showG.resource), longHolder);
			banner = neo.GetComponent<TallyBanner>();
			if (banner) banner.LoadInData(showG);
			lastBanner = showG;
			return 1;
		}

		// Nothing was built, so lastBanner keeps its earlier value for the next selection.
		return 0;
	}

	/// <summary>
	/// Counts down the free gift: with a 600 s cooldown and a gift taken 450 s ago, 150 s is shown.
	/// The value goes negative once the cooldown has passed.
	/// </summary>
	void Update() {
		if (giftTimer != null) {
			float timeLeft = secondsTilFreeGift - (float)DateTime.Now.Subtract(LastGiftTimeStamp).TotalSeconds;
			giftTimer.text = string.Format(giftTimerFormat, Rampage_Tools.TimeToString(timeLeft, 0, 1));
		}
	}

	/// <summary>
	/// Opens Settings over this screen, tagged with its source, then deactivates this menu, which
	/// also stops the Update timer.
	/// </summary>
	public void OpenSettings() {
		if (confetti) Destroy(confetti);

		CanvasController.self.OverlayScreen("Settings", new EasyDictionary().Add("Source", "TallySP"));
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Same pattern as OpenSettings, but for the leaderboards popup.
	/// </summary>
	public void OpenLeaderboards() {
		DC.Log("Open leaderboards screen?", DC.Person.All, "UI");
		if (confetti) Destroy(confetti);

		CanvasController.self.OverlayScreen("Pop15_Leaderboards", new EasyDictionary().Add("Source", "TallySP"));
		gameObject.SetActive(false);
	}

	public void ShareButton() {
		// Builds the share image and continues in ShareSuccessful with the resulting texture.
		ShareImageSetup.CreateShareImage(1, 0, ShareSuccessful);
	}

	/// <summary>
	/// Opens the post popup with the image and a localized message formatted with the displayed
	/// score and the stored high score.
	/// </summary>
	void ShareSuccessful(Texture2D tex) {
		CanvasController.self.OpenPopup("Pop10_Post", new EasyDictionary()
			.Add("Tex2D", tex)
			.Add("MessageCopy", string.Format(Localization.Manager.Get(ShareImageSetup.deathCopyLocID), scoreText.text, SaveData.HighScore))
			.Add("Source", "TallySP"), "UI/Screens/");
	}

	/// <summary>
	/// Leaves the tally by loading the Main scene through the animated Loading screen; the Borrow
	/// banner's click also ends here.
	/// </summary>
	public void Reset() {
		if (confetti) Destroy(confetti);

		CanvasController.self.OpenScreen("Loading", new EasyDictionary()
			.Add("Animate", true)
			.Add("Scene", "Main"), true);
	}

	/// <summary>
	/// Returns the first entry in array order with this type and priority, or null. Forced
	/// priorities from DoBannerSetup resolve through it, e.g. type 1 with priority 4 gives
	/// VidRewards.
	/// </summary>
	public static TallyBannerData GetBannerData(int type, int priority) {
		for (int i = 0; i < tallyBanners.Length; i++) {
			if (tallyBanners[i].type == type && tallyBanners[i].priority == priority) return tallyBanners[i];
		}
		return null;
	}

	/// <summary>
	/// First entry whose resource name matches, or null.
	/// </summary>
	public static TallyBannerData GetBannerData(string resource) {
		for (int i = 0; i < tallyBanners.Length; i++) {
			if (tallyBanners[i].resource == resource) return tallyBanners[i];
		}
		return null;
	}

	#region Data
	/// <summary>
	/// Static banner table shared by every TallyMenu; values written into entries, such as
	/// cachedData, persist across screens. CanShow receives the entry and the banner already chosen
	/// for another slot, while OnShow and OnClick receive the built banner component.
	/// </summary>
	public static TallyBannerData[] tallyBanners = new TallyBannerData[] {
		new ShowLimitBannerData(null, (tb)=> {
				// Extra callback for FreeCollect that advances the tutorial from level 2000 to
				// 3000.
				if (SaveData.TutorialLevel == 2000) {
					SaveData.TutorialLevel = 3000;
				}
			}) {
			priority = 1, type = 1, format = string.Empty,
			resource = "FreeCollect",
			CanShow = (tb, ob)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				DC.Log("checking if show free gift;\nCachedTimeStamp: " + tally.LastGiftTimeStamp.ToString() +
					";\nCurrentTimeStamp: " + DateTime.Now + ";\nDifference in Seconds: " + DateTime.Now.Subtract(tally.LastGiftTimeStamp).TotalSeconds, DC.Person.All, "UI");
				// Needs the show-limit gate to be open and the full cooldown to have passed since
				// the last collection.
				return ((ShowLimitBannerData)tb).ReadyToShow && ((DateTime.Now.Subtract(tally.LastGiftTimeStamp).TotalSeconds) >= tally.secondsTilFreeGift);
			},
			OnClick = (tb)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				// Opens the reward screen with a random coin amount and the option to double it by
				// ad.
				CanvasController.self.OverlayScreen("RewardOpen", new EasyDictionary()
					.Add("Amount", Generator.Range(tally.coinsToRewardMin, tally.coinsToRewardMax + 1))
					.Add("RewardIndex", -1)
					.Add("AdDouble", true));
				// Restarts the cooldown, so on the next pick FreeCollect fails its time test and
				// FreeTime's passes.
				tally.LastGiftTimeStamp = DateTime.Now;
				tb.clickable.enabled = false;
				((ShowLimitBannerData)tb.myData).Reset();
			},
		},

		new TallyBannerData() {
			priority = 5, type = 1,	format = "More Free in {0}",
			resource = "FreeTime",
			CanShow = (tb, ob)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				// Exact complement of FreeCollect's time test: with a 600 s cooldown, 599.9 s
				// gives FreeTime and 600 s gives FreeCollect.
				return (DateTime.Now.Subtract(tally.LastGiftTimeStamp).TotalSeconds) < tally.secondsTilFreeGift;
			},
			OnShow = (tb)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				float timeLeft = tally.secondsTilFreeGift - (float)DateTime.Now.Subtract(tally.LastGiftTimeStamp).TotalSeconds;
						
				// Hands the banner's text and localized format to the menu, so Update rewrites the
				// countdown every frame.
				tally.giftTimerFormat = Localization.Manager.Get("TB_MoreFree");
				tally.giftTimer = tb.dynamicText;
				DC.Log("FreeTimer Text: " + tb.dynamicText.text, DC.Person.All, "UI");
			}
		},

		new TallyBannerData() {
			priority = 2, type = 1, format = "{0}<sprite name=RampageFontSprites_3>", resource = "VidDouble",
			CanShow = (tb, ob)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				// Inclusive range on coins picked up this run. With the defaults, 10 to 25 coins
				// qualify; VidFree covers 0 to 7, so 8 or 9 coins match neither.
				return (Player.Local != null && (Player.Local.collectedCoins >= tally.doubleAdLimitMin && Player.Local.collectedCoins <= tally.doubleAdLimitMax));
			},
			OnClick = (tb)=> {
				// Disabling the click stops a second ad request from the same banner.
				tb.clickable.enabled = false;
				ShowAd(Player.Local.collectedCoins, true);
			},
			OnShow = (tb)=> {
				if (tb.dynamicText != null) {
					// Treats the prefab's own text as the format string and inserts this run's
					// coin count.
					tb.dynamicText.text = string.Format(tb.dynamicText.text, Player.Local.collectedCoins);
				}
			}
		},
				
		new TallyBannerData() {
			priority = 3, type = 1, format = string.Empty, resource = "VidFree",
			CanShow = (tb, ob)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				// Offered when the run picked up no more than freeAdCoinsLimit coins.
				return (Player.Local != null && Player.Local.collectedCoins <= tally.freeAdCoinsLimit);
			},
			OnClick = (tb)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				tb.clickable.enabled = false;
				// Random reward within the inclusive min and max range, not doubled.
				int amount = Generator.Range(tally.freeAdCoinsRewardMin, tally.freeAdCoinsRewardMax + 1);
				ShowAd(amount);
			}
		},
				
		new TallyBannerData() {
			priority = 4, type = 1, format = "Tally_CoinsFound", resource = "VidRewards",
			CanShow = (tb, ob)=> {
				// Never chosen by a scan; it appears only when OnGainFocus forces priority 4 after
				// an ad.
				return false;
			},
			OnClick = (tb)=> {},
			OnShow = (tb)=> {
				if (tb.dynamicText != null) {
					// cachedData holds the BannerCoins value stored by WatchedAd, starting at 0.
					tb.dynamicText.text = string.Format(Localization.Manager.Get("Tally_CoinsFound"), ((int)tb.myData.cachedData).ToString());
				}
			},
			cachedData = 0
		},

		new TallyBannerData() {
			priority = 4, type = 2, format = "{0}<sprite name=RampageFontSprites_3>", resource = "CoinDef",
			CanShow = (tb, ob)=> {
				// Offered when coins are below 100 and the paired G banner is an ad banner. The
				// text shows the shortfall: 37 coins displays 63.
				return ((SaveData.Coins < 100) && (ob != null && (
					ob.resource == "VidFree" || ob.resource == "VidDouble" || ob.resource == "VidFree"))
				);
			},
			OnClick = (tb)=> {},
			OnShow = (tb)=> {
				if (tb.dynamicText != null) {
					tb.dynamicText.text = string.Format(tb.dynamicText.text, 100-SaveData.Coins);
				}
			}
		},

		new TallyBannerData() {
			priority = 1, type = 2, format = string.Empty, resource = "HSpost",
			CanShow = (tb, ob)=> {
				// Never chosen by a scan; Init still caches the high score on it.
				return false;
			},
			Init = (tb)=> {
				tb.cachedData = SaveData.HighScore;
			},
		},

		new TallyBannerData() {
			priority = 0, type = 1, format = "{0} {1} {2}", resource = "ChallComp",
			CanShow = (tb, ob)=> {
				// cachedData is an index into ChallengeManager.Challenges. The banner shows while
				// that challenge's reward is uncollected and the tutorial is past 2000.
				return tb.cachedData != null && ChallengeManager.Challenges != null &&
					!ChallengeManager.Challenges[(int)tb.cachedData].rewardCollected && (SaveData.TutorialLevel > 2000);
			},
			OnClick = (tb)=> {
				// Collects the reward, then hands ChallProg the next uncollected challenge after
				// this one. For example, after collecting index 1 with 2 collected and 3 not,
				// ChallProg gets 3; if none remain, ChallProg keeps its old value.
				int amount = ChallengeManager.Challenges[(int)tb.myData.cachedData].Collect();
				tb.clickable.enabled = false;
				for (int i = (int)tb.myData.cachedData + 1; i < ChallengeManager.Challenges.Length; i++) {
					if (!ChallengeManager.Challenges[i].rewardCollected) {
						TallyBannerData challengeProgress = GetBannerData("ChallProg");
						if (challengeProgress != null) {
							challengeProgress.cachedData = i;
						}
						break;
					}
				}
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				if (tally) {
					GameObject neo = AssetCatalog.Instantiate("UI_CoinReward", tally.coinRewardPos.transform.position);
					if (neo) {
						neo.transform.parent = tally.coinRewardPos.transform;
						neo.transform.rotation = tally.coinRewardPos.transform.rotation;
					}

					// OnGainFocus reads lastBanner ChallComp and forces ChallProg into the long G
					// layout.
					tally.OnGainFocus();
				}
			},
			OnShow = (tb)=> {
				// Text reads verb, amount needed, noun.
				ChallengeData cd = ChallengeManager.allChallengeData[ChallengeManager.Challenges[(int)tb.myData.cachedData].refIndex];
				if (tb.dynamicText != null)
					tb.dynamicText.text = cd.Verb+" "+ChallengeManager.Challenges[(int)tb.myData.cachedData].amountNeeded+" "+cd.Noun;
                TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				// Clears any forced G priority so that later scans ignore it.
				if (tally) tally.forcePriorityG = -1;
			}
		},

		new TallyBannerData() {
            priority = 6, type = 1, format = "{0} {1}/{2} {3}", resource = "ChallProg",
			CanShow = (tb, ob)=> {
				// Shows while its cached challenge still has an uncollected reward.
				return (tb.cachedData != null && ChallengeManager.Challenges != null && !ChallengeManager.Challenges[(int)tb.cachedData].rewardCollected);
			},
			OnShow = (tb)=> {
				// Only the long 1L_ variant gets text, showing what remains: 10 needed with 4
				// gained displays 6.
				if (tb.name.Contains("1L")) {
					ChallengeData cd = ChallengeManager.allChallengeData[ChallengeManager.Challenges[(int)tb.myData.cachedData].refIndex];
					if (tb.dynamicText != null)
						tb.dynamicText.text = cd.Verb + " " + (ChallengeManager.Challenges[(int)tb.myData.cachedData].amountNeeded - ChallengeManager.Challenges[(int)tb.myData.cachedData].amountGained) + " " + cd.Noun;
				}
			},
			OnClick = (tb)=> { }
		},

        new TallyBannerData() {
            priority = 0, type = 3, format = string.Empty, resource = "Tut",
			CanShow = (tb, ob)=> {
				// Shows at levels up to 750, at 1000 and 3000, or at 4000 after at least 10
				// deaths. Levels 1 to 749 pass but hit no case below, so the text and level stay
				// as they are.
				return SaveData.TutorialLevel <= 750 || SaveData.TutorialLevel == 1000 || SaveData.TutorialLevel == 3000 || (SaveData.TutorialLevel == 4000 && SaveData.Statistics.Deaths >= 10);
			},
			OnClick = (tb)=> {},
			OnShow = (tb)=> {
						// Each showing advances the tutorial: 0 or 750 to 1000, 1000 to 2000, 3000
						// to 4000 and 4000 to 5000, each with its message.
						switch (SaveData.TutorialLevel) {
							case 0:
							case 750:
								tb.dynamicText.text = Localization.Manager.Get("Tut01");
								SaveData.TutorialLevel = 1000;
								break;
							case 1000:
								tb.dynamicText.text = Localization.Manager.Get("Tut02");
								SaveData.TutorialLevel = 2000;
								break;
							case 3000:
								tb.dynamicText.text = Localization.Manager.Get("Tut03");
								SaveData.TutorialLevel = 4000;
								break;
							case 4000:
								tb.dynamicText.text = Localization.Manager.Get("Tut04");
								SaveData.TutorialLevel = 5000;
								break;
						}
					}
				},

		new ShowLimitBannerData(null, (tb)=> {
				// Extra callback for EarnChar that plays the click prompt sound after half a
				// second.
				AudioManager.PlayDelayedSoundEffect("ClickPromptSFX", CanvasController.self.transform.position, 0.5f, false, 1);
			}) {
            priority = 1, type = 3, format = string.Empty,
            resource = "EarnChar",
			CanShow = (tb, ob)=> {
				// Needs the show-limit gate, at least 100 coins, EarnChar not being the previous
				// banner, and no FreeCollect partner.
				return ((ShowLimitBannerData)tb).ReadyToShow && SaveData.Coins >= 100 && ((lastBanner == null || lastBanner.resource != "EarnChar") && (ob == null || (ob != null && ob.resource != "FreeCollect")));
			},
			OnClick = (tb)=> {
				// Opens the reward screen with no arguments and resets this entry's show limit.
				CanvasController.self.OverlayScreen("RewardOpen", null);
				((ShowLimitBannerData)tb.myData).Reset();
			}
		},
				
		new TallyBannerData() {
            priority = 2, type = 3, format = string.Empty, resource = "Borrow",
			CanShow = (tb, ob)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				DC.Log("Doing canshow check for Borrow, OB: "+(ob == null ? "NULL" : ob.resource), DC.Person.All, "UI");
				// Needs no borrowed character and a fresh 20% roll, so repeated checks can
				// disagree. It also needs the borrow cooldown to have passed, a partner outside
				// the listed ones, and at least three characters that are unlocked, unowned and
				// have borrow odds.
				if (CharacterManager.borrowed == -1 && Generator.Range(0.0f, 1.0f) <= 0.2f) {
					if (DateTime.Now.Subtract(tally.LastBorrowTimeStamp).TotalSeconds >= tally.secondsTilBorrow) {
						if (ob == null || (ob != null && (ob.resource != "HSpost" && ob.resource != "VidDouble" && ob.resource != "FreeCollect" && ob.resource != "ChallComp"))) {
							int am = 0;
							for (int i = 0; i < CharacterManager.allCharacters.Length; i++) {
								if (CharacterManager.allCharacters[i].unlockState >= 10 && CharacterManager.allCharacters[i].Obtained == 0 && ( CharacterManager.allCharacters[i].borrowOdds > 0)) {
									am++;
                                }
							}

							return (am >= 3);
						}
					}
				}
				return false;
			},
			OnShow = (tb)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				// Stamps the cooldown when the banner is shown, whether or not it is clicked.
				tally.LastBorrowTimeStamp = DateTime.Now;
			},
			OnClick = (tb)=> {
				TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
				// Reset loads the Main scene; lastBanner stays Borrow, so a later tally can show
				// BorrowRemind while a character is borrowed.
				tally.Reset();
            }
		},
				
		new TallyBannerData() {
			priority = 0, type = 3, format = string.Empty, resource = "BorrowRemind",
			OnShow = (tb)=> {
				// Caches the borrowed index so the purchase popup can use it.
				tb.myData.cachedData = CharacterManager.borrowed;
				if (tb.dynamicText != null) {
					tb.dynamicText.text = CharacterManager.allCharacters[CharacterManager.borrowed].LocalizedName;
				}
			},
			CanShow = (tb, ob)=> {
				// Second link of the borrow chain, valid only right after a Borrow banner;
				// BorrowRemindLast follows it the same way and ends the chain.
				return (CharacterManager.borrowed != -1 && (lastBanner != null && lastBanner.resource == "Borrow"));
			},
			OnClick = (tb)=> {
				// On purchase it hides the banner, opens the new-character popup for the cached
				// index, and adds bonusCoinsForBorrow.
				BorrowBanner.PurchaseBorrowedCharacter(CharacterManager.borrowed, ()=> {
					DC.Log("Callback reached?", DC.Person.All, "UI");
					tb.gameObject.SetActive(false);
					CanvasController.self.OpenPopup("Pop04_NewCharacter", new EasyDictionary()
						.Add("Index", (int)tb.myData.cachedData)
						.Add("Reset", true), "UI/Screens/");
					SaveData.Coins += CanvasController.GetComponent<TallyMenu>("TallySP").bonusCoinsForBorrow;
                });
			}
		},
				
		new TallyBannerData() {
			priority = 0, type = 3, format = string.Empty, resource = "BorrowRemindLast",
			CanShow = (tb, ob)=> {
				return (CharacterManager.borrowed != -1 && (lastBanner != null && lastBanner.resource == "BorrowRemind"));
			},
			OnShow = (tb)=> {
				tb.myData.cachedData = CharacterManager.borrowed;
			},
			OnClick = (tb)=> {
				// Buys the index cached at show time rather than re-reading the current borrowed
				// character.
				BorrowBanner.PurchaseBorrowedCharacter((int)tb.myData.cachedData, ()=> {
					DC.Log("Callback reached?", DC.Person.All, "UI");
					tb.gameObject.SetActive(false);
					CanvasController.self.OpenPopup("Pop04_NewCharacter", new EasyDictionary()
						.Add("Index", (int)tb.myData.cachedData)
						.Add("Reset", true), "UI/Screens/");
					SaveData.Coins += CanvasController.GetComponent<TallyMenu>("TallySP").bonusCoinsForBorrow;
				});
			}
		},

		new ShowLimitBannerData() {
            priority = 5, type = 3, format = string.Empty, resource = "BuyCharacter",
			CanShow = (tb, ob)=> {
				DC.Log("Doing canshow check for BuyCharacter, OB: "+(ob == null ? "NULL" : ob.resource), DC.Person.All, "UI");
				// Needs the show-limit gate and a fresh 75% roll. The partner must be absent, or
				// have priority 5 or more and not be one of the listed banners. At least one
				// unlocked, unowned character with purchase odds must exist.
				if (((ShowLimitBannerData)tb).ReadyToShow && Generator.Range(0.0f, 1.0f) <= 0.75f) {
					if (ob == null || (ob != null && ob.priority >= tb.priority && (ob.resource != "HSpost"
						&& ob.resource != "VidDouble"
						&& ob.resource != "FreeCollect"
						&& ob.resource != "ChallComp"))) {
						int am = 0;
						for (int i = 0; i < CharacterManager.allCharacters.Length; i++) {
							if (CharacterManager.allCharacters[i].unlockState >= 10 && CharacterManager.allCharacters[i].Obtained == 0 && CharacterManager.allCharacters[i].purchaseOdds > 0) {
								am++;
                            }
						}

						return (am >= 1);
					}
				}
				return false;
			},
			OnClick = (tb)=> {
				((PurchaseBanner)tb).PurchaseCharacter(()=> {
					tb.gameObject.SetActive(false);
					CanvasController.self.OpenPopup("Pop04_NewCharacter", new EasyDictionary()
						.Add("Index", ((PurchaseBanner)tb).characterData.myIndex)
						.Add("Reset", true), "UI/Screens/");
				});
			},
			roundsToCycle = 3,
			roundsTilCycle = 1
		},

		new ShowLimitBannerData(null, (tb)=> {
				// Extra callback for BuyCoinbox that links a material controller to the banner and
				// enables the LOCAL_NORMAL keyword.
				MaterialController mc = MaterialController.CreateAndLink(tb.gameObject, 3001);
				mc.EnableKeyword("LOCAL_NORMAL");
            }) {
            priority = 6, type = 3, format = string.Empty, resource = "BuyCoinbox",
			OnClick = (tb)=> {
				tb.gameObject.SetActive(false);
				CanvasController.self.OpenPopup("Pop05_Coinbox", new EasyDictionary().Add("Reset", true), "UI/Screens/");
			},
			CanShow = (tb, ob)=> {
				DC.Log("Doing canshow check for BuyCoinbox, OB: "+(ob == null ? "NULL" : ob.resource), DC.Person.All, "UI");
				// Offered only when no G or P banner was chosen, which makes the partner null, and
				// only while character "022" is unowned.
				if (((ShowLimitBannerData)tb).ReadyToShow && Generator.Range(0.0f, 1.0f) <= 1.0f && ob == null) {
					if (CharacterManager.FindCharacter("022").Obtained == 0) {
                        return true;
                    }
                    return false;
				}
				return false;
			},
			roundsToCycle = 3,
			roundsTilCycle = 1
		}
	};
	#endregion
	#region Death

	/// <summary>
	/// Checked in array order and the first match wins. Network-only results come first, then AI
	/// killers, vehicles, hazards and a catch-all default.
	/// </summary>
	public static DeathBannerData[] deathBanners = new DeathBannerData[] {
		new DeathBannerData {
			title = "You Win!",
			devTag = "Victory",
			resource = "DB_22",
			CanShow = (ed)=> {
				// The multiplayer entries are rejected outright outside a network game.
				if (!EventBroadcaster.isNetwork) return false;

				string dt = ed.Get<string>("DamageType", string.Empty);

				return (dt == "Multiplayer_Win");
            }
		},
		new DeathBannerData {
			title = "{0}",
			devTag = "Player",
			resource = "DB_21",
			CanShow = (ed)=> {
				if (!EventBroadcaster.isNetwork) return false;

				string dt = ed.Get<string>("DamageType", string.Empty);
				switch(dt) {
					case "MiniRampage":
					case "Explosion_Rampage":
					case "Collide_Player":
					case "Collide_PlayerMiniRampage":
					case "Collide_PlayerRampage":

						return true;
                }

				return false;
			}
		},
		new DeathBannerData {
			title = "Whoops! Lost the connection",
			devTag = "Disconnect",
			resource = "DB_23",
			CanShow = (ed)=> {
				if (!EventBroadcaster.isNetwork) return false;

				string dt = ed.Get<string>("DamageType", string.Empty);

				return (dt == "Multiplayer_Disconnect");
			}
		},
		new DeathBannerData {
			title = "Time's Up!",
			devTag = "TimeOut",
			resource = "DB_24",
			CanShow = (ed)=> {
				if (!EventBroadcaster.isNetwork) return false;

				string dt = ed.Get<string>("DamageType", string.Empty);

				return (dt == "Multiplayer_TimeOut");
			}
		},
		new DeathBannerData {
			title = "a Crackle",
			devTag = "Soldier",
			resource = "DB_01",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Soldier) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Bombo",
			devTag = "Kamikaze",
			resource = "DB_02",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<int>("DBAIIndex")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Kamikaze) {
					// Kamikaze kinds are told apart by the first three characters of the attacking
					// character's devName.
					if (CharacterManager.allCharacters[ed.Get<int>("DBAIIndex")].devName.Substring(0, 3) == "005") return true;
                }
				return false;
			}
		},
		new DeathBannerData {
			title = "a Dudd",
			devTag = "Kamikaze1",
			resource = "DB_17",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<int>("DBAIIndex")) return false;
				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Kamikaze) {
					if (CharacterManager.allCharacters[ed.Get<int>("DBAIIndex")].devName.Substring(0, 3) == "006") return true;
				}
				return false;
			}
		},
		new DeathBannerData {
			title = "a Terrance",
			devTag = "Kamikaze2",
			resource = "DB_16",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<int>("DBAIIndex")) return false;
				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Kamikaze) {
					if (CharacterManager.allCharacters[ed.Get<int>("DBAIIndex")].devName.Substring(0, 3) == "007") return true;
				}
				return false;
			}
		},
		new DeathBannerData {
			title = "a Bam Bam",
			devTag = "Kamikaze3",
			resource = "DB_18",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<int>("DBAIIndex")) return false;
				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Kamikaze) {
					if (CharacterManager.allCharacters[ed.Get<int>("DBAIIndex")].devName.Substring(0, 3) == "023") return true;
				}
				return false;
			}
		},
		new DeathBannerData {
			title = "a Boom Box",
			devTag = "Kamikaze4",
			resource = "DB_19",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<int>("DBAIIndex")) return false;
				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Kamikaze) {
					if (CharacterManager.allCharacters[ed.Get<int>("DBAIIndex")].devName.Substring(0, 3) == "024") return true;
				}
				return false;
			}
		},
		new DeathBannerData {
			title = "a Katy P.",
			devTag = "Jumper",
			resource = "DB_03",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Jumper) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Blitzin'",
			devTag = "Bomber",
			resource = "DB_04",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.CarpetBomber || aitype == AIManager.AIType.LineBomber) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "the Fat Lady",
			devTag = "Nuke",
			resource = "DB_14",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.NukeBomber) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Rampager",
			devTag = "Rampager",
			resource = "DB_20",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				if (aitype == AIManager.AIType.Rampager) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Boom Truck",
			devTag = "BoomTruck",
			resource = "DB_07",
			CanShow = (ed)=> {
				// Vehicle entries need the Vehicle AI type and a loader resource path containing
				// the vehicle's name.
				if (!ed.Has<AIManager.AIType>("DBAIType") && !ed.Has<int>("DBVehicleIndex")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				int vindex = ed.Get<int>("DBVehicleIndex");
				if (aitype == AIManager.AIType.Vehicle && Vehicle.LoaderInfo[vindex].resourcePath.Contains("BoomTruck")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Boom Box",
			devTag = "Tnt",
			resource = "DB_06",
			CanShow = (ed)=> {
				// Explosive hazards need no AI type, a source name and the Hazard_Explosion damage
				// type; TNT, Fireworks and PowderKeg differ only in the source-name text.
				if (ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<string>("DBSourceName")) return false;

				string dt = ed.Get<string>("DamageType", string.Empty);
				string src_resource = ed.Get<string>("DBSourceName");

				if ((dt == "Hazard_Explosion") && src_resource.Contains("TNT")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "Fireworks",
			devTag = "Fireworks",
			resource = "DB_05",
			overrideLocalizationTag = "Vocabulary_Fireworks",
			CanShow = (ed)=> {
				if (ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<string>("DBSourceName")) return false;

				string dt = ed.Get<string>("DamageType", string.Empty);
				string src_resource = ed.Get<string>("DBSourceName");

				if ((dt == "Hazard_Explosion") && src_resource.Contains("Fireworks")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "Powder Keg",
			devTag = "PowderKeg",
			resource = "DB_05",
			CanShow = (ed)=> {
				if (ed.Has<AIManager.AIType>("DBAIType") || !ed.Has<string>("DBSourceName")) return false;

				string dt = ed.Get<string>("DamageType", string.Empty);
				string src_resource = ed.Get<string>("DBSourceName");

				if ((dt == "Hazard_Explosion") && src_resource.Contains("PowderKeg")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "Drowning",
			devTag = "Water",
			resource = "DB_09",
			overrideLocalizationTag = "Vocabulary_Drowning",
			CanShow = (ed)=> {
				// Pure hazards match on damage type alone; they sit after the AI entries, so an
				// AI-caused death matches there first.
				string dt = ed.Get<string>("DamageType", string.Empty);

				if (dt == "Hazard_Drown") return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "LAVA!!!",
			devTag = "Lava",
			resource = "DB_15",
			CanShow = (ed)=> {
				string dt = ed.Get<string>("DamageType", string.Empty);

				if (dt == "Hazard_Lava") return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Hole...",
			devTag = "FallDeath",
			resource = "DB_08",
			CanShow = (ed)=> {
				string dt = ed.Get<string>("DamageType", string.Empty);

				if (dt == "Hazard_Fall") return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "Fire",
			devTag = "BurningRubble",
			resource = "DB_05",
			CanShow = (ed)=> {
				string dt = ed.Get<string>("DamageType", string.Empty);

				if (dt == "Collide_Fire") return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "Speedy",
			devTag = "Speedster",
			resource = "DB_12",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") && !ed.Has<int>("DBVehicleIndex")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				int vindex = ed.Get<int>("DBVehicleIndex");
				if (aitype == AIManager.AIType.Vehicle && Vehicle.LoaderInfo[vindex].resourcePath.Contains("Speeder")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Rescue Squad",
			devTag = "Ambulance",
			resource = "DB_13",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") && !ed.Has<int>("DBVehicleIndex")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				int vindex = ed.Get<int>("DBVehicleIndex");
				if (aitype == AIManager.AIType.Vehicle && Vehicle.LoaderInfo[vindex].resourcePath.Contains("Ambulance")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "Engine 42",
			devTag = "Firetruck",
			resource = "DB_11",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") && !ed.Has<int>("DBVehicleIndex")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				int vindex = ed.Get<int>("DBVehicleIndex");
				if (aitype == AIManager.AIType.Vehicle && Vehicle.LoaderInfo[vindex].resourcePath.Contains("FireTruck")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "the Coppers",
			devTag = "Coppers",
			resource = "DB_10",
			CanShow = (ed)=> {
				if (!ed.Has<AIManager.AIType>("DBAIType") && !ed.Has<int>("DBVehicleIndex")) return false;

				AIManager.AIType aitype = ed.Get<AIManager.AIType>("DBAIType");
				int vindex = ed.Get<int>("DBVehicleIndex");
				if (aitype == AIManager.AIType.Vehicle && Vehicle.LoaderInfo[vindex].resourcePath.Contains("Car_Police")) return true;
				return false;
			}
		},
		new DeathBannerData {
			title = "a Boom!",
			devTag = "Default",
			resource = "DB_05",
			CanShow = (ed)=> {
				// Accepts anything, so every death that reaches it gets this banner.
				return true;
			}
		}
	};
	#endregion

	/// <summary>
	/// Parameter hash computed once and used by Open to pick the banner animation.
	/// </summary>
	public static int BannerSelectHash = Animator.StringToHash("BannerEnter");

	/// <summary>
	/// Ad arguments carrying the coins to credit (Coins) and the figure shown on VidRewards
	/// (BannerCoins). The constructor sets only Coins; ShowAd sets BannerCoins in its initializer.
	/// </summary>
	public class CoinArgs : ServiceAdsArgs {
		public int Coins;
		public int BannerCoins;

		public CoinArgs(int amount, Action<ServiceAdsArgs> callback) : base(callback) {
			Coins = amount;
		}
	}
}
