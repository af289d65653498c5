/*
 * Drives timed character challenges. Init evaluates a static table of events against the clock,
 * calling RunInit on every entry to set each character's unlock state and to choose ActiveEvent
 * and RecentEvent. While an event is active, the Collected setter counts pickups toward its
 * target; when the target is reached it queues the character as a reward and clears ActiveEvent.
 * The count and the start time of the last event seen are kept in PlayerPrefs, so progress resets
 * only when a different event becomes active. Init also schedules the end or begin notification,
 * and DeserializeData reruns Init when a newer version arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CharacterEventManager : MonoBehaviour
{
	/// <summary>
	/// All hour fields are offsets from startTime. With the defaults, an event is active for 72
	/// hours, stays purchasable up to hour 96 and is hidden until hour 408; after that the
	/// character is unlocked.
	/// </summary>
	public class CharacterEventData
	{
		public string charID;
		public string resource;
		public string resLocID;
		public string uiCollectRes;
		public DateTime startTime;

		/// <summary>
		/// Stays -1 until RunInit finds the character; Init checks for -1 before indexing
		/// CharacterManager.allCharacters with it.
		/// </summary>
		public int charIndex = -1;
		public int toCollect = 500;
		public float hoursTilEnd = 72;
		public float hoursTilClose = 96;
		public float hoursTilReopen = 408;

		private GameObject resObj;

		public CharacterEventData()
		{
		}

		/// <summary>
		/// Loads the collectable prefab on first access and caches it; if the load yields null, the
		/// next access tries again.
		/// </summary>
		public GameObject Resource
		{
			get
			{
				if (resObj == null)
					resObj = Resources.Load<GameObject>("GameAssets/Prefabs/Collectables/" + "CharacterChallenges/" + resource);
				return resObj;
			}
		}

		/// <summary>
		/// Overwrites the target count and the end and reopen offsets, and leaves hoursTilClose as
		/// it was. A value that fails to parse becomes zero, because TryParse writes the default on
		/// failure.
		/// </summary>
		public void Deserialize(IDictionary dict)
		{
			Int32.TryParse(dict["count"].ToString(), out toCollect);
			float.TryParse(dict["hrsTilEnd"].ToString(), out hoursTilEnd);
			float.TryParse(dict["hrsTilOpen"].ToString(), out hoursTilReopen);
			DateTime.TryParse(dict["startTime"].ToString(), out startTime);
		}

		public void RunInit(DateTime now)
		{
			// Hours elapsed since the event began, negative before it starts. During the tutorial
			// Init passes DateTime.MinValue, which makes this negative for every event.
			float hourStart = (float)now.Subtract(startTime).TotalHours;

			CharacterInfo characterInfo = CharacterManager.FindCharacter(charID);
			if (characterInfo == null) return;
			// A character already owned, or waiting to be rewarded, is unlocked whatever the event
			// window says.
			if (characterInfo.Obtained > 0 || NewCharacterMenu.ToReward.Contains(charID))
			{
				characterInfo.unlockState = (int)CharacterInfo.UnlockState.Unlocked;
				charIndex = characterInfo.myIndex;
				return;
			}
			charIndex = characterInfo.myIndex;
			// Before the start, or between closing and reopening, the character is hidden. Example
			// with the defaults: at hour 100, 100 > 96 and 100 < 408, so it is not available.
			if (hourStart < 0 || (hourStart > hoursTilClose && hourStart < hoursTilReopen))
			{
				// This event is not available
				characterInfo.unlockState = (int)CharacterInfo.UnlockState.NotAvailable;
				characterInfo.unlockOdds = 0;
				characterInfo.borrowOdds = 0;
				characterInfo.purchaseOdds = 0;
				return;
			}
			else if (hourStart < hoursTilEnd)
			{
				// Within the first hoursTilEnd hours this is the active event; if several entries
				// qualify, the last one in the table wins.
				ActiveEvent = this;
			}
			else if (hourStart < hoursTilReopen)
			{
				// Only hours from the end up to the close reach here, because later hours before
				// reopening returned above.
				RecentEvent = this;
			}
			// Example with the defaults: at hour 50 the event is active and purchasable, and at
			// hour 80 it is recent and still purchasable.
			if (hourStart <= hoursTilClose)
			{
				characterInfo.unlockState = (int)CharacterInfo.UnlockState.Purchasable;
				characterInfo.unlockOdds = 0;
				characterInfo.borrowOdds = 0;
				characterInfo.purchaseOdds = 0;

				// The end warning is scheduled only when the window is longer than the warning
				// lead time.
				if (hoursTilClose > NotificationManager.CharChallWarningB4Hours)
				{
					NotificationManager.NotificationData ceEnd = NotificationManager.FindActive("CC_End");
					if (ceEnd != null)
					{
						// Times count from what is left of the window. At hour 50 with close at
						// 96, maxDate is 46 hours from now and the post time is 46 minus the
						// warning hours.
						ceEnd.maxDate = DateTime.Now.AddHours(hoursTilClose - hourStart);
						ceEnd.overrideDescription = String.Format(ceEnd.localizedDescription, CharacterManager.allCharacters[charIndex].LocalizedName);
						ceEnd.overrideTicker = String.Format(ceEnd.localizedTicker, CharacterManager.allCharacters[charIndex].LocalizedName);
						// SetPostTime's result decides whether the notification list is refreshed
						// or this notification is cancelled.
						bool cr = ceEnd.SetPostTime(hoursTilClose - hourStart - NotificationManager.CharChallWarningB4Hours);
						if (cr)
						{
							if (NotificationManager.hasInit)
							 NotificationManager.Refresh();
						}
						else
						{
							NotificationManager.CancelNotification(ceEnd);
						}
					}
				}
			}
			else
			{
				// Reached only at or after hoursTilReopen.
				characterInfo.unlockState = (int)CharacterInfo.UnlockState.Unlocked;
			}
		}
	}

	/// <summary>
	/// The first entry overrides all three windows (end after 6 days, close after 7, reopen after
	/// 12); the other entries use the class defaults.
	/// </summary>
	public static CharacterEventData[] eventData = new CharacterEventData[]
	{
		new CharacterEventData { charID="035", resource = "PuddingPop", uiCollectRes = "UI_PuddingPop", resLocID = "CharChallenge_035_Res", startTime = new DateTime(2018, 3, 24), hoursTilEnd = 24 * 6, hoursTilClose = 24 * 7, hoursTilReopen = 24 * 12 },
		new CharacterEventData { charID="036", resource = "ChickenLeg", uiCollectRes = "UI_ChickenLeg", resLocID = "CharChallenge_036_Res", startTime = new DateTime(2018, 4, 7) },
		new CharacterEventData { charID="052", resource = "FlourSack", uiCollectRes = "UI_FlourSack", resLocID = "CharChallenge_052_Res", startTime = new DateTime(2018, 4, 21) },
		new CharacterEventData { charID="058", resource = "Star", uiCollectRes = "UI_Star", resLocID = "CharChallenge_058_Res", startTime = new DateTime(2018, 5, 5) },
		new CharacterEventData { charID="042", resource = "Cheeseburger", uiCollectRes = "UI_Cheeseburger", resLocID = "CharChallenge_042_Res", startTime = new DateTime(2018, 5, 19) },
		new CharacterEventData { charID="016", resource = "JellyJar", uiCollectRes = "UI_JellyJar", resLocID = "CharChallenge_016_Res", startTime = new DateTime(2018, 6, 2) },
		new CharacterEventData { charID="061", resource = "Binoculars", uiCollectRes = "UI_Binoculars", resLocID = "CharChallenge_061_Res", startTime = new DateTime(2018, 6, 16) },
		new CharacterEventData { charID="063", resource = "Mushroom", uiCollectRes = "UI_Mushroom", resLocID = "CharChallenge_063_Res", startTime = new DateTime(2018, 6, 30) }
	};
	
	public static CharacterEventData ActiveEvent { get; private set; }
	public static CharacterEventData RecentEvent { get; private set; }

	static int collected = -1;
	static float eventVersion = 1f;
	static int cachedStartingTutLevel = -1;
	
	/// <summary>
	/// Items picked up for the active event, read lazily from PlayerPrefs on first access.
	/// </summary>
	public static int Collected
	{
		get
		{
			if (collected == -1)
				collected = PlayerPrefs.GetInt("CE_CV", 0);
			return collected;
		}
		set
		{
			if (ActiveEvent == null) return;
			collected = value;
			DC.Log("Collected: " + collected + "/" + ActiveEvent.toCollect, DC.Person.All, "Characters", null);

			// Example: with toCollect at 500, writing 500 rewards the character, stores 0 and
			// clears ActiveEvent, so later writes are ignored until the next Init finds an active
			// event.
			if (collected >= ActiveEvent.toCollect)
			{
				collected = 0;
				NewCharacterMenu.MarkCharacterIDToReward(ActiveEvent.charID);
				ActiveEvent = null;
			}
			PlayerPrefs.SetInt("CE_CV", collected);
		}
	}

	public static void Init()
	{
		ActiveEvent = null;
		// The tutorial level seen on the first call stays cached in static state, so a player who
		// started at level 0 keeps every event unavailable while that state lives.
		if (cachedStartingTutLevel == -1)
			cachedStartingTutLevel = SaveData.TutorialLevel;

		if (cachedStartingTutLevel == 0 || SaveData.TutorialLevel < 5000)
		{
			for (int i = 0; i < eventData.Length; i++)
				eventData[i].RunInit(DateTime.MinValue);

			return;
		}
		DateTime now = DateTime.Now;
		for (int i = 0; i < eventData.Length; i++)
			eventData[i].RunInit(now);

		if (ActiveEvent != null)
		{
			// if we have an active character event, check if the last time the player logged in was
			//  before this event started or if this is a new event
			//  if it is a new event, reset the collected count

			DateTime lastStart;
			// A missing key parses as DateTime.MinValue, which never equals a real start time.
			DateTime.TryParse(PlayerPrefs.GetString("CE_LTS", DateTime.MinValue.ToString()), out lastStart);
			if (ActiveEvent.startTime != lastStart)
			{
				Collected = 0;
				PlayerPrefs.SetString("CE_LTS", ActiveEvent.startTime.ToString());
				SaveData.Save();
			}
		}
		else
		{
			// Events that have already started have hoursTill <= 0 and are skipped, leaving the
			// nearest future start.
			CharacterEventData soon = null;
			float resSoon = Single.MaxValue;
			for (int i = 0; i < eventData.Length; i++)
			{
				double hoursTill = eventData[i].startTime.Subtract(DateTime.Now).TotalHours;
				if (hoursTill > 0 && hoursTill < resSoon)
				{
					soon = eventData[i];
					resSoon = (float)hoursTill;
				}
			}

			if (soon != null)
			{
				NotificationManager.NotificationData ceSoon = NotificationManager.FindActive("CC_Begin");
				if (ceSoon != null)
				{
					ceSoon.SetPostTime(resSoon);
					// charIndex is still -1 if RunInit never found the character; in that case the
					// localized text keeps its default.
					if (soon.charIndex != -1)
					{
						ceSoon.overrideDescription = String.Format(ceSoon.localizedDescription, CharacterManager.allCharacters[soon.charIndex].LocalizedName);
						ceSoon.overrideTicker = String.Format(ceSoon.localizedTicker, CharacterManager.allCharacters[soon.charIndex].LocalizedName);
					}
					if (NotificationManager.hasInit)
						NotificationManager.Refresh();
				}
			}
		}
	}

	public void DeserializeData(IDictionary dict)
	{
		// Only a strictly greater version reruns Init; eventVersion starts at 1, so a version of 1
		// or less does nothing.
		if (dict.Contains("version") && float.Parse(dict["version"].ToString()) > eventVersion)
		{
			eventVersion = float.Parse(dict["version"].ToString());
			Init();
		}
	}
}
