/*
 * Tracks per-character unlock conditions, each a progress counter kept in PlayerPrefs under its
 * devTag. Init enables every condition whose character has not been obtained. On Enable,
 * subclasses subscribe to AI death, player death or building destruction, and increment
 * currentValue when an event matches; on Disable they unsubscribe. Once the counter reaches
 * unlockValue, the base setter marks the character as a reward, deletes the stored count and calls
 * Disable, which also drops the subscription. Base-type conditions have no event hook and advance
 * only when currentValue is written elsewhere. The temporary-unlock subclass instead stores a
 * relock timestamp that it copies onto the character.
 */
using UnityEngine;

public class CharacterUnlockManager : MonoBehaviour
{
	public class UnlockCondition
	{
		public delegate bool GameObjectCheck(GameObject go);

		public string devTag;
		public string characterID;
		public int unlockValue = 0;

		public bool enabled { get; set; }

		/// <summary>
		/// ++currentValue reads the stored count and writes it back plus one, and the write is
		/// dropped while the condition is disabled. Example: with unlockValue 1000 and a stored
		/// 999, the next increment writes 1000, which triggers the reward instead of being stored.
		/// </summary>
		public virtual int currentValue
		{
			get
			{
				return PlayerPrefs.GetInt(devTag + "_CV", 0);
			}
			set
			{
				if (!enabled) return; 

				DC.Log("CV for " + devTag + ": " + value + "/" + unlockValue, DC.Person.All, "Characters", null);
				if (value >= unlockValue)
				{
					DC.Log("unlocked character: " + characterID, DC.Person.All, "Characters", null);
					NewCharacterMenu.MarkCharacterIDToReward(characterID); // set to reward them
					// The key is removed rather than zeroed, so a later read returns the default
					// 0.
					PlayerPrefs.DeleteKey(devTag + "_CV");
					PlayerPrefs.Save();
					Disable();
				}
				else
				{
					PlayerPrefs.SetInt(devTag + "_CV", value);
				}
			}
		}

		public virtual void Enable()
		{
			enabled = true;
			DC.Log("Enabled " + devTag, DC.Person.All, "Characters", null);
		}

		public virtual void Disable()
		{
			enabled = false;
			DC.Log("Disabled " + devTag, DC.Person.All, "Characters", null);
		}
	}

	/// <summary>
	/// Counts deaths of one AI type, but only when the first sender in the death data holds a
	/// player.
	/// </summary>
	public class UnlockThruAIKill : UnlockCondition
	{
		public AIManager.AIType typeToCheck;

		public override void Enable()
		{
			// Init skips conditions that are already enabled, so Init does not add this handler
			// twice.
			AIBase.OnDeath += AIDeathCheck;
			base.Enable();
		}

		public override void Disable()
		{
			AIBase.OnDeath -= AIDeathCheck;
			base.Disable();
		}

		void AIDeathCheck(AIBase ai, EasyDictionary dict)
		{
			if (ai == null) return;

			IMessenger source = Messenger.Events.Tools.ExtractFirstSender(dict, null);
			bool pass = ai.myAIType == typeToCheck && source is IHavePlayer;
			if (pass)
				++currentValue;
		}
	}

	/// <summary>
	/// Counts deaths of AI using one character's model. With usingID empty, any player kill counts.
	/// Otherwise the player's selected character must be usingID's and must not be the borrowed
	/// one, because &amp;&amp; binds tighter than || in the check.
	/// </summary>
	public class UnlockThruCharacterKill : UnlockCondition
	{
		public string charID;
		public string usingID = string.Empty;
		int toKillIndex = -1;
		int killerIndex = -1;

		public override void Enable()
		{
			AIBase.OnDeath += AIDeathCheck;

			// Both indices are resolved once, on Enable. Each ID must name an existing character,
			// because FindCharacter's result is dereferenced directly.
			toKillIndex = CharacterManager.FindCharacter(charID).myIndex;
			killerIndex = string.IsNullOrEmpty(usingID) ? -1 : CharacterManager.FindCharacter(usingID).myIndex;
			base.Enable();
		}

		public override void Disable()
		{
			AIBase.OnDeath -= AIDeathCheck;
			base.Disable();
		}

		void AIDeathCheck(AIBase ai, EasyDictionary dict)
		{
			if (ai == null) return;

			IMessenger source = Messenger.Events.Tools.ExtractFirstSender(dict, null);
			bool pass = ai.loadModelIndex == toKillIndex
				&& source is IHavePlayer
				&& (killerIndex == -1 || killerIndex == (source as IHavePlayer).Player.SelectedCharacter
				&& killerIndex != CharacterManager.borrowed);

			if (pass)
				++currentValue;
		}
	}

	/// <summary>
	/// Counts player deaths where the receiver holds a player. When playerID is set, that character
	/// must be the one selected and not borrowed; when senderConditions is set, it must accept the
	/// sender's GameObject.
	/// </summary>
	public class UnlockThruPlayerDeath : UnlockCondition
	{
		public string playerID;

		private int pID = -1;
		public GameObjectCheck senderConditions;

		public override void Enable()
		{
			Player.OnDeath += PlayerDeathCheck;
			pID = string.IsNullOrEmpty(playerID) 
				? -1 
				: CharacterManager.FindCharacter(playerID).myIndex;
			base.Enable();
		}

		public override void Disable()
		{
			Player.OnDeath -= PlayerDeathCheck;
			base.Disable();
		}

		void PlayerDeathCheck(IMessenger sender, IMessenger reciever)
		{
			if (sender == null || !(reciever is IHavePlayer))
				return;

			bool pass =
				(pID == -1 || pID == (reciever as IHavePlayer).Player.SelectedCharacter 
					&& pID != CharacterManager.borrowed)
				&& (senderConditions == null || senderConditions(sender.gameObject));

			if (pass)
				++currentValue;
		}
	}

	/// <summary>
	/// Counts destroyed buildings whose event data carries a player Source; with objectConditions
	/// null, nothing is counted.
	/// </summary>
	public class UnlockThroughBreakObject : UnlockCondition
	{
		public string playerID;
		public GameObjectCheck objectConditions;
		private int pID = -1;

		public override void Enable()
		{
			BuildingBase.OnDestroy += ObjectCheck;
			pID = string.IsNullOrEmpty(playerID) 
				? -1 : CharacterManager.FindCharacter(playerID).myIndex;
			base.Enable();
		}

		public override void Disable()
		{
			BuildingBase.OnDestroy -= ObjectCheck;
			base.Disable();
		}

		void ObjectCheck(BuildingBase bb, EasyDictionary ed)
		{
			if (objectConditions == null || !ed.Has<IMessenger>("Source"))
				return;

			IMessenger source = ed.Get<IMessenger>("Source");
			if (source == null || !(source is IHavePlayer)) return;

			bool pass = (pID == -1 || pID == (source as IHavePlayer).Player.SelectedCharacter && pID != CharacterManager.borrowed)
				&& objectConditions(bb.gameObject);

			if (pass)
				++currentValue;
		}
	}

	public class UnlockTempToPurchase : UnlockCondition
	{
		/// <summary>
		/// MinValue plus one second marks a value not yet loaded. It differs from MinValue, which
		/// is what a missing stored value parses to.
		/// </summary>
		private System.DateTime relockTime = System.DateTime.MinValue.Add(System.TimeSpan.FromSeconds(1));

		public System.DateTime RelockTime
		{
			get
			{
				// Loads once. A missing key gives MinValue, which QuickRelock treats as never set.
				if (relockTime == System.DateTime.MinValue.Add(System.TimeSpan.FromSeconds(1)))
					relockTime = System.DateTime.Parse(PlayerPrefs.GetString(devTag + "_TS", System.DateTime.MinValue.ToString()));
				return relockTime;
			}
			set
			{
				relockTime = value;
				// Persisted and saved at once, so the timestamp survives a restart.
				PlayerPrefs.SetString(devTag + "_TS", relockTime.ToString());
				SaveData.Save();
				DC.Log("Setting " + devTag + "_TS; Now: " + PlayerPrefs.GetString(devTag + "_TS"), DC.Person.All, "UI", null);
			}
		}

		public override void Enable()
		{
			// Only the first three characters of characterID are used, so it must have at least
			// three. The character becomes Unobtained or Unlocked depending on whether it is
			// owned.
			CharacterInfo ci = CharacterManager.FindCharacter(characterID.Substring(0, 3));
			if (ci != null)
			{
				ci.tempUnlockEndTime = RelockTime;
				ci.unlockState = ci.Obtained == 0 ? (int)CharacterInfo.UnlockState.Unobtained : (int)CharacterInfo.UnlockState.Unlocked;
				DC.Error("Set RelockTimeTS for " + devTag + "; Is: " + ci.tempUnlockEndTime, DC.Person.All, string.Empty);
			}
			else
				DC.Error(devTag + " unable to find character?", DC.Person.All, string.Empty);

			base.Enable();
		}
		public override void Disable()
		{
			base.Disable();
		}

		/// <summary>
		/// Stores the new relock time, applies it to the character, and with doVisual queues the
		/// reward visual for a character that is owned.
		/// </summary>
		public void TempUnlock(System.DateTime relockTS, bool doVisual = false)
		{
			RelockTime = relockTS;

			CharacterInfo ci = CharacterManager.FindCharacter(characterID.Substring(0, 3));
			if (ci != null)
			{
				ci.tempUnlockEndTime = RelockTime;
				ci.unlockState = ci.Obtained == 0 ? (int)CharacterInfo.UnlockState.Unobtained : (int)CharacterInfo.UnlockState.Unlocked;
				DC.Error("Set RelockTimeTS for " + devTag + "; Is: " + ci.tempUnlockEndTime, DC.Person.All, string.Empty);
				if (ci.Obtained > 0 && doVisual)
				{
					NewCharacterMenu.MarkCharacterVisualReward(ci);
				}
			}
		}

		public void QuickRelock(bool overrideObtainable = false)
		{
			// Expires the temporary unlock by moving the relock time to one day ago in UTC. This
			// happens only if a time was ever stored or overrideObtainable is set; the character
			// state is reapplied either way.
			if (RelockTime != System.DateTime.MinValue || overrideObtainable)
			{
				RelockTime = System.DateTime.UtcNow.Subtract(System.TimeSpan.FromDays(1));
			}

			CharacterInfo ci = CharacterManager.FindCharacter(characterID.Substring(0, 3));
			if (ci != null)
			{
				ci.tempUnlockEndTime = RelockTime;
				ci.unlockState = ci.Obtained == 0 ? (int)CharacterInfo.UnlockState.Unobtained : (int)CharacterInfo.UnlockState.Unlocked;
				DC.Error("Set RelockTimeTS for " + devTag + "; Is: " + ci.tempUnlockEndTime, DC.Person.All, string.Empty);
				if (ci.Obtained > 0)
				{
					NewCharacterMenu.MarkCharacterVisualReward(ci);
				}
			}
		}
	}

	/// <summary>
	/// These accessors depend on fixed positions in unlockables. Reordering the array changes what
	/// they return, and the casts at positions 7 to 9 throw if those entries are not
	/// UnlockTempToPurchase.
	/// </summary>
	public static UnlockCondition EricUnlock { get { return unlockables[2]; } }
	public static UnlockCondition BillyUnlock { get { return unlockables[1]; } }
	public static UnlockCondition TVsetUnlock { get { return unlockables[4]; } }
	public static UnlockCondition FacebookUnlock { get { return unlockables[5]; } }
	public static UnlockCondition DrRubikUnlock { get { return unlockables[6]; } }
	public static UnlockTempToPurchase BronzeUnlock { get { return (UnlockTempToPurchase)unlockables[9]; } }
	public static UnlockTempToPurchase SilverUnlock { get { return (UnlockTempToPurchase)unlockables[8]; } }
	public static UnlockTempToPurchase GoldUnlock { get { return (UnlockTempToPurchase)unlockables[7]; } }

	public static void Init()
	{
		// Calling this again enables only conditions not yet enabled whose character exists and is
		// unobtained, so handlers are not subscribed twice.
		for (int i = 0; i < unlockables.Length; i++)
		{
			if (unlockables[i].enabled)
				continue;

			CharacterInfo ci = CharacterManager.FindCharacter(unlockables[i].characterID);
			if (ci != null && ci.Obtained == 0)
				unlockables[i].Enable();
		}
	}

	/// <summary>
	/// Entries without unlockValue default to 0, so their first counted write unlocks; the 012 kill
	/// condition, for example, unlocks on one kill.
	/// </summary>
	public static UnlockCondition[] unlockables = new UnlockCondition[]
	{
		new UnlockThruAIKill 
		{ 
			devTag = "009_Unlock", 
			characterID = "009", 
			unlockValue = 1000, 
			typeToCheck = AIManager.AIType.Pedestrian 
		},
		new UnlockThroughBreakObject 
		{ 
			devTag = "010_Unlock", 
			characterID = "010", 
			unlockValue = 50,
			objectConditions = go => { return go.name.Contains("VendingMachine"); }
		},
		new UnlockCondition 
		{ 
			devTag = "011_Unlock", 
			characterID = "011", 
			unlockValue = 1000 
		},
		new UnlockThruCharacterKill
		{ 
			devTag = "012_Unlock", 
			characterID = "012",
			charID = "012"
		},
		new UnlockCondition 
		{ 
			devTag = "013_Unlock",
			characterID = "013", 
			unlockValue = 10 
		},
		new UnlockCondition
		{ 
			devTag = "045_Unlock", 
			characterID = "045", 
			unlockValue = 1 
		},
		new UnlockCondition 
		{ 
			devTag = "073_Unlock", 
			characterID = "073", 
			unlockValue = 1000 
		},
		new UnlockTempToPurchase { devTag = "Gld_Unlock", characterID = "054" },
		new UnlockTempToPurchase { devTag = "Svr_Unlock", characterID = "055" },
		new UnlockTempToPurchase { devTag = "Brz_Unlock", characterID = "056" },
		new UnlockThruCharacterKill 
		{
			devTag = "031_Unlock", 
			characterID = "031", 
			unlockValue = 1,
			charID = "031", 
			usingID = "030" 
		},
		new UnlockThruPlayerDeath 
		{
			devTag = "024_Unlock",
			characterID = "024",
			unlockValue = 100,
			senderConditions = go => 
			{
				// Explosive senders count: a soldier with a kamikaze radius, a jumper, bomber or
				// boss, or a vehicle with an explosion radius. Unity's bool conversion makes the
				// check below false for a missing or destroyed component.
				AIBase ai = go.GetComponent<AIBase>();
				if (ai)
				{
					if ((ai is Soldier && (ai as Soldier).kamikazeBoomRadius > 0) 
						|| ai is Jumper || ai is Bomber || ai is AIBoss 
						|| (ai is Vehicle && (ai as Vehicle).explosionRadius > 0))
						return true;

					return false;
				}

				// is a vehicle collider for a boom truck
				VehicleCollider vc = go.GetComponent<VehicleCollider>();
				if (vc && vc.gameObject.name.Contains("BoomTruck"))
					return true;


				// is a tnt crate
				if (ai == null && vc == null && go.GetComponent<TNT_Crates>())
					return true;

				return false;
			}
		},
		new UnlockThruPlayerDeath 
		{ 
			devTag = "070_Unlock", 
			characterID = "070", 
			playerID = "069", 
			unlockValue = 1, 
			senderConditions = go => 
			{
				// Deaths by fire count, meaning a BuildingFire or a fire-type Lake anywhere under
				// the sender, and only while character 069 is selected.
				if (go.GetComponentInChildren<BuildingFire>())
					return true;

				Lake fire = go.GetComponentInChildren<Lake>();
				if (fire && fire.Type == Lake._Type.Fire)
					return true;

				return false;
			}
		},
		new UnlockThruPlayerDeath 
		{ 
			devTag = "026_Unlock", 
			characterID = "026", 
			unlockValue = 5, 
			senderConditions = go => 
			{
				// A vehicle counts when its loader resource path names a speeder; a bare vehicle
				// collider counts by its GameObject name.
				Vehicle vComp = go.GetComponent<Vehicle>();
				if (vComp && Vehicle.LoaderInfo[vComp.prefabIndex].resourcePath.Contains("Speeder"))
					return true;

				VehicleCollider vcComp = go.GetComponent<VehicleCollider>();
				if (vcComp && go.name.Contains("Speeder"))
					return true;

				return false;
			}
		},
		new UnlockThroughBreakObject 
		{ 
			devTag = "072_Unlock", 
			characterID = "072", 
			unlockValue = 10, 
			playerID = "066", 
			objectConditions = go => 
			{
				// Matched by name, so any object whose name contains this text counts when broken
				// while character 066 is selected.
				return go.name.Contains("FireHydrant");
			}
		}
	};
}
