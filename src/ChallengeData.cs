/*
 * Defines challenges that listen for game events and count matching ones toward a goal.
 * ChallengeData is one challenge definition: Enable subscribes the handler for its ListenFor kind,
 * each handler filters events against the '|'-separated tokens in checkTag, and a match advances
 * the linked ChallengeRefData. ChallengeRefData holds one slot's progress, goal and reward, and
 * serializes them. ChallengeRefData.Enable must set activeRef before ChallengeData.Enable runs,
 * because the handlers, AdvanceCount and GenerateString all read activeRef. When progress reaches
 * the goal, the ref saves, unsubscribes, refreshes ChallengeManager and sets up the completion
 * banner.
 */
using DarkTonic.MasterAudio;
using MiniJSON_LBF;
using Security;
using System;
using System.Linq;
using Unity.IO.Compression;
using UnityEngine;
using UnityEngine.UI;

public class ChallengeData
{
    /// <summary>
    /// Scales each counted event by the object cached from that event. The default returns 1, so
    /// each match adds one.
    /// </summary>
    public delegate float MultiplierCheck(GameObject go);
    /// <summary>
    /// minNeeded and maxNeeded form the inclusive range ChallengeRefData draws amountNeeded from.
    /// </summary>
    public int minNeeded = 5,
               maxNeeded = 10,
               coinsMin = 10,
               coinsMax = 25,
               maxTier = 5;

    public enum ListenFor { AIDeath, AIKill, VehicleKill, Hazard, BuildingBase, Detachable, FracturedObject, Points, Coins, CharacterUnlock }

    public ListenFor toListenFor;
    /// <summary>
    /// checkTag may hold several tokens separated by '|', and a match on any token counts. verb and
    /// noun are vocabulary keys, and spaces are stripped before lookup.
    /// </summary>
    public string checkTag = string.Empty, verb = string.Empty, noun = string.Empty;
    public int minTier;
    /// <summary>
    /// Enable and Disable return early when already in the target state, so a handler is never
    /// added twice and never removed when it was not added.
    /// </summary>
    public bool enabled = false;

    public ChallengeRefData activeRef;
    /// <summary>
    /// Holds the object from the latest matching event and is passed to multiplierCheck in
    /// AdvanceCount.
    /// </summary>
    protected GameObject cachedObj;

    /// <summary>
    /// Looks up "Vocabulary_" plus the noun with spaces removed; if the lookup returns "***", the
    /// key itself is shown. For example, noun "Big Tree" looks up "Vocabulary_BigTree".
    /// </summary>
    public string Noun { get { return Localization.Manager.Get("Vocabulary_" + noun.Replace(" ", string.Empty)) != "***" ? Localization.Manager.Get("Vocabulary_" + noun.Replace(" ", string.Empty)) : "Vocabulary_" + noun.Replace(" ", string.Empty); } }
    public string Verb { get { return Localization.Manager.Get("Vocabulary_" + verb.Replace(" ", string.Empty)) != "***" ? Localization.Manager.Get("Vocabulary_" + verb.Replace(" ", string.Empty)) : "Vocabulary_" + verb.Replace(" ", string.Empty); } }

    public MultiplierCheck multiplierCheck = new MultiplierCheck((go) => { return 1f; });

    /// <summary>
    /// Built from checkTag in Enable. Until then it is empty, so every handler loop finds no match.
    /// </summary>
    protected string[] fullTagCheck = new string[0];

    public void Enable()
    {
        if (enabled) return;

        switch (toListenFor)
        {
            case ChallengeData.ListenFor.AIDeath: AIBase.OnDeath += AIDeathCheck; break;
            // AIKill listens to Player.OnDeath, and AIKillCheck counts only senders that are
            // AIBase of a matching type.
            case ChallengeData.ListenFor.AIKill: Player.OnDeath += AIKillCheck; break;
            case ChallengeData.ListenFor.Hazard: HazardBase.OnDeath += HazardCheck;break;
            case ChallengeData.ListenFor.BuildingBase: BuildingBase.OnDestroy += GONameCheck; break;
            case ChallengeData.ListenFor.FracturedObject: FracturedObject.OnDamage += GONameCheck; break;
            case ChallengeData.ListenFor.Detachable:
                // Detachable: the tag picks which drop event to listen to. Any tag other than the
                // two named ones listens to both AnimatedDetachable and DroppableSign drops.
                switch (checkTag)
                {
                    case "DoNut": Donut.OnDrop += GONameCheck; break;
                    case "Dumbbell": Dumbbell.OnDrop += GONameCheck; break;
                    default: AnimatedDetachable.OnDrop += GONameCheck; DroppableSign.OnDrop += GONameCheck; break;
                }
                break;
            case ChallengeData.ListenFor.VehicleKill:
                // A tag equal to the Vehicle AI type name is replaced with the last path segment
                // of every vehicle loader resource path, joined by '|'. Paths ".../Car" and
                // ".../Bus" become "Car|Bus", so any vehicle prefab name matches. The rewrite is
                // kept in checkTag, so a later Enable uses the expanded list.
                if (checkTag == AIManager.AIType.Vehicle.ToString())
                {
                    checkTag = string.Empty;
                    for (int i = 0; i < Vehicle.LoaderInfo.Length; i++)
                    {
                        string[] path = Vehicle.LoaderInfo[i].resourcePath.Split('/');
                        checkTag += (i > 0 ? "|" : string.Empty) + path[path.Length - 1];
                    }
                }
                BuildingBase.OnDestroy += GONameCheck;
                break;
            // These three kinds subscribe to no event; instead activeRef is placed in a
            // ChallengeManager slot, which Disable sets back to null.
            case ChallengeData.ListenFor.Coins: ChallengeManager.CoinChallenge = activeRef;break;
            case ChallengeData.ListenFor.Points: ChallengeManager.PointChallenge = activeRef; break;
            case ChallengeData.ListenFor.CharacterUnlock: ChallengeManager.CharacterChallenge = activeRef; break;
        }

        enabled = true;
        // Split after the switch so the VehicleKill expansion above is included in the tokens.
        fullTagCheck = checkTag.Split('|');
        DC.Log("Enabled: " + GenerateString(true), DC.Person.All, "Challenges");
    }

    /// <summary>
    /// Mirrors Enable kind by kind. Detachable switches on checkTag again, so checkTag must not
    /// change between Enable and Disable or the wrong event would be unsubscribed.
    /// </summary>
    public void Disable()
    {
        if (!enabled) return;
        switch (toListenFor)
        {
            case ChallengeData.ListenFor.AIDeath: AIBase.OnDeath -= AIDeathCheck; break;
            case ChallengeData.ListenFor.AIKill: Player.OnDeath -= AIKillCheck; break;
            case ChallengeData.ListenFor.VehicleKill: BuildingBase.OnDestroy -= GONameCheck; break;
            case ChallengeData.ListenFor.Hazard: HazardBase.OnDeath -= HazardCheck; ; break;
            case ChallengeData.ListenFor.BuildingBase: BuildingBase.OnDestroy -= GONameCheck; break;
            case ChallengeData.ListenFor.FracturedObject: FracturedObject.OnDamage -= GONameCheck; break;
            case ChallengeData.ListenFor.Detachable:
                switch (checkTag)
                {
                    case "DoNut": Donut.OnDrop -= GONameCheck; break;
                    case "Dumbbell": Dumbbell.OnDrop -= GONameCheck; break;
                    default: AnimatedDetachable.OnDrop -= GONameCheck; DroppableSign.OnDrop -= GONameCheck; break;
                }
                break;
            case ChallengeData.ListenFor.Coins: ChallengeManager.CoinChallenge = null; break;
            case ChallengeData.ListenFor.Points: ChallengeManager.PointChallenge = null; break;
            case ChallengeData.ListenFor.CharacterUnlock: ChallengeManager.CharacterChallenge = null; break;
        }
        enabled = false;

        DC.Log("Disabled: " + GenerateString(true), DC.Person.All, "Challenges");
    }

    /// <summary>
    /// While incomplete this shows the amount still needed; once complete it shows the full goal.
    /// With needed 8: gained 3 gives "5", gained 9 gives "8". The full form is Verb, the number and
    /// Noun joined by spaces.
    /// </summary>
    public string GenerateString(bool fullString = true)
    {
        string itemCount = string.Empty;
        if (activeRef.amountGained >= activeRef.amountNeeded)
        {
            itemCount = activeRef.amountNeeded.ToString();
        }
        else
        {
            itemCount = (activeRef.amountNeeded - activeRef.amountGained).ToString(); // How much it takes
        }

        return fullString ? Verb + " " + itemCount + " " + Noun : itemCount;
    }

    /// <summary>
    /// Matches the AI type name against each token, and the three bomber types also match the token
    /// "Bomber". The event counts only when DamageType is one of the player collision types; an
    /// event without DamageType is ignored.
    /// </summary>
    void AIDeathCheck(AIBase ai, EasyDictionary dict)
    {
        if (ai == null) return;
        bool result = false;
        for (int i = 0; i < fullTagCheck.Length; i++)
        {
            result |= ai.myAIType.ToString() == fullTagCheck[i];
        }
        switch (ai.myAIType)
        {
            case AIManager.AIType.CarpetBomber:
            case AIManager.AIType.LineBomber:
            case AIManager.AIType.NukeBomber:
                for (int i = 0; i < fullTagCheck.Length; i++)
                {
                    result |= fullTagCheck[i] == "Bomber";
                }
                break;
        }

        if (!dict.Has<string>("DamageType")) return;
        switch (dict.Get<string>("DamageType"))
        {
            case "Collide_Player":
            case "Collide_PlayerMiniRampage":
            case "Collide_PlayerRampage":
                break;
            default: return;
        }

        if (result) { cachedObj = ai.gameObject; AdvanceCount(); }
    }

    /// <summary>
    /// Uses the same type and bomber matching as AIDeathCheck but has no damage-type filter.
    /// cachedObj is set even when nothing matches.
    /// </summary>
    void AIKillCheck(IMessenger sender, IMessenger receiver)
    {
        if (sender == null || !(sender is AIBase)) return;

        AIBase ai = sender as AIBase;
        bool result = false;
        for (int i = 0; i < fullTagCheck.Length; i++)
        {
            result |= ai.myAIType.ToString() == fullTagCheck[i];
        }
        switch (ai.myAIType)
        {
            case AIManager.AIType.CarpetBomber:
            case AIManager.AIType.LineBomber:
            case AIManager.AIType.NukeBomber:
                for (int i = 0; i < fullTagCheck.Length; i++)
                {
                    result |= fullTagCheck[i] == "Bomber";
                }
                break;
        }

        cachedObj = sender.gameObject;

        if (result) AdvanceCount();
    }

    /// <summary>
    /// Counts when the hazard's name contains any token and the other party is an IHavePlayer whose
    /// Player is Player.Local.
    /// </summary>
    void HazardCheck(IMessenger m, IMessenger hazard)
    {
        DC.Log("Hazard Checking; Other: " + m.gameObject.name + "; Hazard: " + hazard.gameObject.name, DC.Person.All, "Challenges");
        bool result = false;
        for (int i = 0; i < fullTagCheck.Length; i++)
        {
            result |= hazard.gameObject.name.Contains(fullTagCheck[i]);
        }

        if (result && m is IHavePlayer && (m as IHavePlayer).Player == Player.Local)
        {
            cachedObj = hazard.gameObject;
            AdvanceCount();
        }
    }

    /// <summary>
    /// Records the sender as cachedObj, then matches on its object name.
    /// </summary>
    void GONameCheck(IMessenger m)
    {
        if (m != null)
            cachedObj = m.gameObject;
        GONameCheck(m.gameObject.name);
    }

    /// <summary>
    /// Counts a destroyed building only when the dictionary's "Source" implements IHavePlayer. The
    /// building itself becomes cachedObj.
    /// </summary>
    void GONameCheck(BuildingBase bb, EasyDictionary dict)
    {
        IMessenger source = dict.Get<IMessenger>("Source");
        if (source == null || !(source is IHavePlayer)) return;

        cachedObj = bb.gameObject;
        GONameCheck(bb.gameObject.name);
    }

    /// <summary>
    /// The name checked is the fractured object's, but cachedObj is the culprit, so multiplierCheck
    /// sees the player side here.
    /// </summary>
    void GONameCheck(FracturedObject fo, EasyDictionary dict)
    {
        IMessenger culprit = Messenger.Events.Tools.ExtractFirstSender(dict, null);
        if (culprit == null || !(culprit is IHavePlayer)) return;
        cachedObj = culprit.gameObject;
        GONameCheck(fo.gameObject.name);
    }

    /// <summary>
    /// Casts to each known detachable type to reach its object name; any other IDetachable is
    /// ignored.
    /// </summary>
    void GONameCheck(IDetachable det, EasyDictionary dict)
    {
        if (det is Donut) GONameCheck((det as Donut).gameObject.name);
        else if (det is AnimatedDetachable) GONameCheck((det as AnimatedDetachable).gameObject.name);
        else if (det is Dumbbell) GONameCheck((det as Dumbbell).gameObject.name);
        else if (det is DroppableSign) GONameCheck((det as DroppableSign).gameObject.name);
    }

    /// <summary>
    /// Matching is by substring, so token "Car" also matches "PoliceCar". The log message is built
    /// on every call but written only when debug is true.
    /// </summary>
    void GONameCheck(string toCheck, bool debug = false)
    {
        string msg = "Checking " + toCheck + " against \"" + checkTag + "\"";
        bool result = false;
        for (int i = 0; i < fullTagCheck.Length; i++)
        {
            result |= toCheck.Contains(fullTagCheck[i]);
            msg += "\n" + toCheck + " contains \"" + fullTagCheck[i] + "? " + toCheck.Contains(fullTagCheck[i]) + "; contains: " + result;
        }
        msg += "\nContains:" + result;
        if (debug) DC.Log(msg, DC.Person.All, "Challenges");

        if (result) AdvanceCount();
    }

    /// <summary>
    /// Checks a VehicleCollider's own object name, or a Vehicle's first child name; a Vehicle with
    /// no children is ignored.
    /// </summary>
    void VehicleCheck(IMessenger sender, IMessenger receiver)
    {
        if (sender == null) return;

        GameObject go = null;
        if (sender is VehicleCollider) go = sender.transform.gameObject;
        else if (sender is Vehicle && sender.transform.childCount > 0) go = sender.transform.GetChild(0).gameObject;
        if (go == null) return;

        bool result = false;
        for (int i = 0; i < fullTagCheck.Length; i++)
        {
            result |= go.name.Contains(fullTagCheck[i]);
        }

        if (result) { cachedObj = sender.gameObject; AdvanceCount(); }
    }

    void AdvanceCount()
    {
        // The multiplier result is truncated to an int: 2.7 adds 2, and 0.5 adds nothing.
        activeRef.AdvanceCount((int)(1f * multiplierCheck(cachedObj)), true);
    }
}

/// <summary>
/// One challenge slot's saved progress. refIndex indexes ChallengeManager.allChallengeData, and -1
/// makes Enable and Disable do nothing.
/// </summary>
public class ChallengeRefData
{
    public int amountGained = 0,
               amountNeeded = 0;
    public bool rewardCollected = false;
    public int refIndex = -1, rewardAmount = -1;

    public ChallengeRefData(int index, int tier)
    {
        refIndex = index;

		ChallengeData data = ChallengeManager.allChallengeData[index];
		// The reward comes from TieredRewards row tier, with columns 0 and 1 as inclusive bounds;
		// the +1 is needed because the int Random.Range excludes its upper bound. The goal works
		// the same way: min 5 and max 10 give 5 to 10.
		rewardAmount = UnityEngine.Random.Range(ChallengeManager.TieredRewards[tier, 0], ChallengeManager.TieredRewards[tier, 1] + 1);
        amountGained = 0;
        amountNeeded = UnityEngine.Random.Range(data.minNeeded, data.maxNeeded + 1);
        rewardCollected = false;
    }

    /// <summary>
    /// Reads the keys Serialize writes, so the key names in both methods must stay identical.
    /// </summary>
    public ChallengeRefData(string data)
    {
        EasyDictionary dict = EasyDictionary.Deserialize(data);

        refIndex = dict.Get<int>("index");
        rewardAmount = dict.Get<int>("reward");
        amountGained = dict.Get<int>("value");
        amountNeeded = dict.Get<int>("goal");
        rewardCollected = dict.Get<bool>("collected");
    }

    /// <summary>
    /// activeRef is linked even for finished challenges so their text can still be generated.
    /// Events are subscribed only while unfinished and only for the slot that equals ActiveTier.
    /// </summary>
    public void Enable(int myIndex)
    {
        if (refIndex == -1) return;
        ChallengeManager.allChallengeData[refIndex].activeRef = this;
        if (amountGained < amountNeeded && ChallengeManager.ActiveTier == myIndex)
        { ChallengeManager.allChallengeData[refIndex].Enable(); }
    }

    public void Disable()
    {
        if (refIndex == -1) return;
        ChallengeManager.allChallengeData[refIndex].Disable();
    }

    public void AdvanceCount(int amount, bool doIcon = false)
    {
        // The icon shows only when the challenge was still incomplete before this amount is added.
        if (doIcon)
        {
            if (amountGained < amountNeeded)
            {
                ChallengeManager.DoTestIcon();
            }
        }
        amountGained += amount;
        
        // Each call at or past the goal repeats save, disable and refresh; Disable's guard makes
        // the repeated unsubscribe a no-op.
        if (amountGained >= amountNeeded)
        {
            ChallengeManager.Save();
            Disable();
            ChallengeManager.Refresh();
            TallyBannerData bannerData = null;
            bannerData = TallyMenu.GetBannerData("ChallComp");
            if (bannerData != null)
            {
                // Finds this ref's slot by reference in ChallengeManager.Challenges and stores
                // that index in the banner. It then raises the tally menu's forced priority to the
                // banner's priority.
                for (int i = 0; i < ChallengeManager.Challenges.Length; i++)
                {
                    if (ChallengeManager.Challenges[i] == this)
                    {
                        bannerData.cachedData = i;

                        TallyMenu tally = CanvasController.GetComponent<TallyMenu>("TallySP");
                        if (tally)
                        {
                            tally.forcePriorityG = bannerData.priority;
                        }
                        else
                        {
                            DC.Error("Couldn't find tally menu?", DC.Person.All);
                        }
                        break;
                    }
                }
            }
            else
            {
                DC.Error("Couldn't find Challenge Banner?", DC.Person.All);
            }
        }
    }

    /// <summary>
    /// Adds the coins, marks the slot collected and saves at once so the reward is persisted.
    /// ChallengeEntry hides its button afterwards.
    /// </summary>
    public int Collect()
    {
        SaveData.Coins += rewardAmount;
        rewardCollected = true;
        ChallengeManager.Save();
        return rewardAmount;
    }

    /// <summary>
    /// Writes the same keys the string constructor reads, encoded as JSON.
    /// </summary>
    public string Serialize()
    {
        EasyDictionary dict = new EasyDictionary();

        dict.Add("index", refIndex);
        dict.Add("reward", rewardAmount);
        dict.Add("value", amountGained);
        dict.Add("goal", amountNeeded);
        dict.Add("collected", rewardCollected);

        return Json.Serialize(dict.Serialize());
    }

    public static ChallengeRefData Deserialize(string data)
    {
        return new ChallengeRefData(data);
    }
}
