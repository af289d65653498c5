/*
 * Keeps five daily challenges, each a reference into the allChallengeData table, stored as JSON in
 * PlayerPrefs along with the next reset time and a collected flag. Init starts things once the
 * tutorial level reaches 5000. Refresh then either regenerates the set when the reset time has
 * passed or re-enables the current set, and it always saves. Slot i draws only from entries whose
 * tier range covers i, and no entry repeats one used by an earlier slot. DoTestIcon shows a
 * short-lived icon over the local player.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class ChallengeManager : MonoBehaviour {

    private static ChallengeRefData[] challenges;
    public static ChallengeRefData PointChallenge;
    public static ChallengeRefData CoinChallenge;
    public static ChallengeRefData CharacterChallenge;
    public static float resetHour = 4;
    private static float alertIconLifeTime = 1f;
    private static bool hasInit = false;

    /// <summary>
    /// Stored as the DateTime's string form. With no saved value it parses DateTime.MinValue, which
    /// is always in the past, so the first Refresh regenerates the set.
    /// </summary>
    public static DateTime ResetTime
    {
        get
        {
            string key = "CMR_TS";
            DateTime min = DateTime.MinValue;
            DateTime parsed;
            return DateTime.TryParse(PlayerPrefs.GetString(key, min.ToString()), out parsed) ? parsed : min;
        }
        set
        {
            PlayerPrefs.SetString("CMR_TS", value.ToString());
        }
    }

    /// <summary>
    /// Stored as 1 or 0, and Refresh clears it whenever a new set is generated.
    /// </summary>
    public static bool ChallCompleteCollected
    {
        get
        {
            return PlayerPrefs.GetInt("CM_CCC", 0) == 1;
        }
        set
        {
            PlayerPrefs.SetInt("CM_CCC", (value ? 1 : 0));
        }
    }

    /// <summary>
    /// Each entry pairs a check tag with the event kind it listens for, a display verb and noun,
    /// and a needed-count range. Saved challenges hold an index into this array, and an index past
    /// its end is repicked on load.
    /// </summary>
    public static ChallengeData[] allChallengeData = new ChallengeData[]
    {
        new ChallengeData() { checkTag = "TNT", toListenFor = ChallengeData.ListenFor.Hazard, verb = "Hit", noun="TNT", minNeeded=5, maxNeeded=10, coinsMin = 10, coinsMax = 25 },
        new ChallengeData() { checkTag = AIManager.AIType.Kamikaze.ToString(), toListenFor = ChallengeData.ListenFor.AIKill, verb = "Hit", noun="Bombos", minNeeded=2, maxNeeded=3 },
        new ChallengeData() { checkTag = AIManager.AIType.Jumper.ToString(), toListenFor = ChallengeData.ListenFor.AIKill, verb = "Hit", noun="Katy P's", minNeeded=2, maxNeeded=3 },
        new ChallengeData() { checkTag = "Bomber", toListenFor = ChallengeData.ListenFor.AIKill, verb = "Hit", noun="Blitzens", minNeeded=2, maxNeeded=3 },
        new ChallengeData() { checkTag = "BoomTruck", toListenFor = ChallengeData.ListenFor.VehicleKill, verb = "Hit", noun="Boom Trucks", minNeeded=1, maxNeeded=3 },
        new ChallengeData() { checkTag = "Stop", toListenFor = ChallengeData.ListenFor.BuildingBase, verb = "Smash", noun="Stop Signs", minNeeded=5, maxNeeded=10 },
        new ChallengeData() { checkTag = "Tree", toListenFor = ChallengeData.ListenFor.BuildingBase, verb = "Smash", noun="Trees", minNeeded=100, maxNeeded=200 },
        new ChallengeData() { checkTag = "FruitStand", toListenFor = ChallengeData.ListenFor.BuildingBase, verb = "Smash", noun="Fruit Stands", minNeeded=5, maxNeeded=10 },
        new ChallengeData() { checkTag = "Mailbox", toListenFor = ChallengeData.ListenFor.BuildingBase, verb = "Smash", noun="Mailboxes", minNeeded=5, maxNeeded=10 },
        
        new ChallengeData() { checkTag = "Crates01|Crates02|Crates03|Crates04", toListenFor = ChallengeData.ListenFor.BuildingBase, verb = "Smash", noun="Cardboard Boxes", minNeeded=20, maxNeeded=50, multiplierCheck = delegate(GameObject go) 
            { 
                string name = go.name;
                // Strips a trailing "(Clone)", which is 7 characters, so instances match their
                // prefab names: "Crates01(Clone)" becomes "Crates01" and weighs 5, while any other
                // name weighs 1.
                if (name.Contains("(Clone)")) name = name.Substring(0, name.Length - 7); // Clean up "(Clone)" postfix
                switch (name) 
                {
                    default: return 1f;
                    case "Crates01":
                        return 5f;
                    case "Crates02":
                        return 3f;
                    case "Crates03":
                        return 2f;
                    case "Crates04":
                        return 3f;

                }
        } },

            new ChallengeData() { checkTag = "Fountain", toListenFor = ChallengeData.ListenFor.FracturedObject, verb = "Smash", noun="Fountains", minNeeded=1, maxNeeded=3 },
            new ChallengeData() { checkTag = "City_|Residential_", toListenFor = ChallengeData.ListenFor.FracturedObject, verb = "Smash", noun="Buildings", minNeeded=20, maxNeeded=50 },

            new ChallengeData() { checkTag = AIManager.AIType.Pedestrian.ToString(), toListenFor = ChallengeData.ListenFor.AIDeath, verb = "Smash", noun="Citizens", minNeeded=20, maxNeeded=50 },
            new ChallengeData() { checkTag = AIManager.AIType.Vehicle.ToString(), toListenFor = ChallengeData.ListenFor.VehicleKill, verb = "Smash", noun="Cars", minNeeded=20, maxNeeded=50 },

            new ChallengeData() { checkTag = "DoNut", toListenFor = ChallengeData.ListenFor.Detachable, verb = "Drop", noun="Donut", minNeeded=1, maxNeeded=1 },
            new ChallengeData() { checkTag = "Dumbbell", toListenFor = ChallengeData.ListenFor.Detachable, verb = "Drop", noun="Dumbbell", minNeeded=1, maxNeeded=1 },
            new ChallengeData() { checkTag = "Pancake", toListenFor = ChallengeData.ListenFor.Detachable, verb = "Drop", noun="Pancake", minNeeded=1, maxNeeded=1 },
            new ChallengeData() { checkTag = "Burger", toListenFor = ChallengeData.ListenFor.Detachable, verb = "Drop", noun="Cheeseburger", minNeeded=1, maxNeeded=1 },
            new ChallengeData() { checkTag = "WaterTower", toListenFor = ChallengeData.ListenFor.Detachable, verb = "Drop", noun="Water Tower", minNeeded=1, maxNeeded=1 },

            new ChallengeData() { checkTag = string.Empty, toListenFor = ChallengeData.ListenFor.Points, verb = "Collect", noun="Points", minNeeded=3000, maxNeeded=3000 },
            new ChallengeData() { checkTag = string.Empty, toListenFor = ChallengeData.ListenFor.Coins, verb = "Collect", noun="Coins", minNeeded=100, maxNeeded=100 },
            new ChallengeData() { checkTag = string.Empty, toListenFor = ChallengeData.ListenFor.CharacterUnlock, verb = "Collect", noun="Character", minNeeded=1, maxNeeded=1 },
    };

    public static int[,] TieredRewards = new int[,]
    {
        // Coins, Tier Up Gems
        { 50, 50},
        { 50, 50},
        { 50, 50},
        { 50, 50},
        { 50, 50},
        { -1, -1}
    };

    /// <summary>
    /// Loaded lazily on first read. A saved JSON list under CM_CRD is rebuilt one string per slot;
    /// without one, a new set is generated and saved.
    /// </summary>
    public static ChallengeRefData[] Challenges
    {
        get
        {
            if (challenges == null)
            {
                // Loading
                if (PlayerPrefs.HasKey("CM_CRD"))
                {
                    DC.Log("Loading challenges, found: " + PlayerPrefs.GetString("CM_CRD"), DC.Person.All, "Challenges");
                    List<object> objs = MiniJSON_LBF.Json.Deserialize(PlayerPrefs.GetString("CM_CRD")) as List<object>;
                    challenges = new ChallengeRefData[objs.Count];
                    for (int i = 0; i < objs.Count; i++)
                    {
                        challenges[i] = new ChallengeRefData(objs[i].ToString());

                        // Something weird happened, its pointing to empty data... We need to repick a challenge
                        if (challenges[i].refIndex >= allChallengeData.Length)
                        {
                            List<int> valid = new List<int>();
                            valid.Clear();
                            for (int j = 0; j < allChallengeData.Length; j++)
                            {
                                bool cont = false;
                                // No Duplicates
                                for (int ci = 0; ci < i; ci++)
                                {
                                    if (challenges[ci].refIndex == j) { cont = true; break; }
                                }
                                if (cont)
                                    continue;

                                // Proper Tier
                                ChallengeData d = allChallengeData[j];
                                if (d.minTier <= i && d.maxTier >= i)
                                    valid.Add(j);
                            }
                            // At least one entry must fit the slot, since an empty list leaves
                            // nothing to pick.
                            int random = UnityEngine.Random.Range(0, valid.Count);
                            challenges[i] = new ChallengeRefData(valid[random], i);
                        }
                    }
                }
                // Generating
                else
                {
                    GenerateNewChallenges();
                }
            }
            return challenges;
        }
        set
        {
            challenges = value;
        }
    }

    /// <summary>
    /// Returns the index of the first slot not yet completed, Length when all are done, and -1
    /// before the set is loaded. It reads the field, so it never triggers loading. Example: needed
    /// counts of 5 and 3 with 5 and 2 gained give 1.
    /// </summary>
    public static int ActiveTier
    {
        get
        {
            if (challenges == null)
                return -1;
            for (int i = 0; i < Challenges.Length; i++)
            {
                if (Challenges[i].amountGained < Challenges[i].amountNeeded)
                    return i;
            }
            return Challenges.Length;
        }
    }

    public static void Init()
    {
        // Before tutorial level 5000 nothing happens and hasInit stays false, so later calls try
        // again. After the first success, every call just refreshes.
        if (hasInit) { Refresh(); return; }

        if (SaveData.TutorialLevel < 5000) { return; }

        Refresh(true);
            
        hasInit = true;
    }
  
    public static void Refresh(bool init = false)
    {
        DateTime now = DateTime.UtcNow;
        // The set has expired when the stored reset time is at or before now, in UTC.
        if (ResetTime.Subtract(now).TotalSeconds <= 0d)
        {
            // The 'Disable' call makes sure the current running checks are all disabled correctly before we override them with new data
            if (challenges != null)
                for (int i = 0; i < challenges.Length; i++)
                    challenges[i].Disable();
            GenerateNewChallenges();
            // The next reset is resetHour o'clock UTC on the following day. At 23:00 or at 02:00,
            // with resetHour 4, both give 04:00 the next day, so a set can last more than 24
            // hours.
            DateTime target = now.Subtract(now.TimeOfDay).Add(TimeSpan.FromHours(resetHour)).Add(TimeSpan.FromDays(1));
            ResetTime = target;
            ChallCompleteCollected = false;
            // Each slot is enabled with its index, the same value passed as its tier when it was
            // created.
            for (int i = 0; i < Challenges.Length; i++)
                Challenges[i].Enable(i);
        }
        else
        {
            for (int i = 0; i < Challenges.Length; i++)
                Challenges[i].Enable(i);
        }
        Save();
    }

    public static void Save()
    {
        // Each slot serializes to one entry of a JSON list under CM_CRD, the key the Challenges
        // getter loads. SaveData.Save is called afterwards.
        List<object> challenges = new List<object>();
        for(int i = 0; i < Challenges.Length; i++)
        {
            challenges.Add(Challenges[i].Serialize());
        }
        PlayerPrefs.SetString("CM_CRD", MiniJSON_LBF.Json.Serialize(challenges));
        SaveData.Save();
    }


    private static void GenerateNewChallenges()
    {
        // challenges is assigned before the closing Save, so when Save reads Challenges it finds
        // the field set and does not regenerate.
        challenges = new ChallengeRefData[5];
        List<int> valid = new List<int>();
        for (int i = 0; i < challenges.Length; i++)
        {
            valid.Clear();
            // Valid picks for slot i are entries unused by slots 0..i-1 with minTier <= i <=
            // maxTier.
            for (int j = 0; j < allChallengeData.Length; j++)
            {
                bool cont = false;
                // No Duplicates
                for (int ci = 0; ci < i; ci++)
                {
                    if (challenges[ci].refIndex == j) { cont = true; break; }
                }
                if (cont)
                    continue;

                // Proper Tier
                ChallengeData d = allChallengeData[j];
                if (d.minTier <= i && d.maxTier >= i)
                    valid.Add(j);
            }
            int random = UnityEngine.Random.Range(0, valid.Count);
            challenges[i] = new ChallengeRefData(valid[random], i);
        }
        Save();
    }
    #region Alert
    /// <summary>
    /// Shows the ChallengeIcon widget above the local player for alertIconLifeTime seconds, raised
    /// along the camera's up axis by the selected character's offset.
    /// </summary>
    public static void DoTestIcon()
    {
        AlertIcon icon = AlertIcon.Claim("ChallengeIcon", Player.Local.transform.position + Camera.main.transform.up * CharacterManager.allCharacters[Player.Local.SelectedCharacter].alertIconOffset, true);
        icon.StartCoroutine(TrackPlayer(icon, alertIconLifeTime));
    }
    /// <summary>
    /// Runs on the icon itself and keeps it in the player's cachedIcons while it is shown.
    /// Close(true, 0) then hides it and returns it to the pool at once.
    /// </summary>
    static IEnumerator TrackPlayer(AlertIcon icon, float tilClose)
    {
        Player.Local.cachedIcons.Add(icon);
        yield return new WaitForSeconds(tilClose);
        Player.Local.cachedIcons.Remove(icon);
        icon.Close(true, 0);
    }
    #endregion
}
