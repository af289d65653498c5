/*
 * Spawns and recycles the AI of one AIManager type around the local player, with settings filled
 * in from serialized data. Init makes sure the shared registered and pooled lists exist for the
 * type, then places an initial batch. Each Update counts down a cooldown, adds at most one spawn
 * to a pending queue when CanSpawn allows, and drains that queue either right away or after a
 * random wave delay. Each queued spawn picks a point, moves it off screen, off roads, onto A*
 * nodes or vehicle patrol nodes as configured, and finally ServerSpawn takes an instance from the
 * pool or loads the prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Pathfinding;

using System.Linq;

[System.Serializable]
public class AISpawner
{
    /// <summary>
    /// Resources folder prefix; ServerSpawn appends AIManager.PrefabLookup[myType] to it to load
    /// the prefab when the pool cannot supply an instance.
    /// </summary>
    private const string resourceBase = "GameAssets/Prefabs/AI/";

    public bool SpawnOnDespawn = true;

    public string tag;
    /// <summary>
    /// Selects the shared AIManager lists this spawner counts against and feeds from, and switches
    /// on the vehicle and pedestrian paths.
    /// </summary>
    public AIManager.AIType myType;

	/// <summary>
	/// Compared with the registered count of myType in CanSpawn, and also trims group sizes in
	/// DoSpawn_INT.
	/// </summary>
	public int spawnCap = 300;

    /// <summary>
    /// Chance per spawn check: Update queues a spawn only when a roll in 0..1 is less than or equal
    /// to this value.
    /// </summary>
    public float spawnOdds = 1;
    public bool DoWaveSpawn;

    /// <summary>
    /// Distance band for non-initial spawns, measured from the player along the chosen direction;
    /// initial spawns use minDist and maxDist instead.
    /// </summary>
    public float initialDistMin = 15;
    public float initialDistMax = 200;

    /// <summary>
    /// Chooses whether startVal is compared with the player's score or with the player's time in
    /// game.
    /// </summary>
    public SpawnDeterminer determiner;
    public int initialMin;
    public int initialMax;
    /// <summary>
    /// Threshold for the determiner; a value of exactly -1 blocks spawning in CanSpawn.
    /// </summary>
    public float startVal;

    public float cdMin;
    public float cdMax;
    /// <summary>
    /// Remaining cooldown; Update lowers it by deltaTime and sets a new random value in
    /// cdMin..cdMax after each spawn check.
    /// </summary>
    private float cdTime;

    /// <summary>
    /// Distance band for initial spawns, measured from the world origin because the initial path
    /// uses a zero offset.
    /// </summary>
    public float minDist;
    public float maxDist;

    public float initialAntiClumpDist = 7;

    /// <summary>
    /// Offset in degrees added to the player's flattened forward direction before the random spread
    /// is applied.
    /// </summary>
    public float playerForwardAngle;
    public float despawnDist = 500;
    /// <summary>
    /// Full width of the spawn cone; 90 gives a random turn between -45 and 45 degrees around the
    /// offset forward direction.
    /// </summary>
    public float spawnAreaAngle = 360;
    public bool dontSpawnOnRoads;
    public bool doAstarCheck = true;

    /// <summary>
    /// Range for the delay before a queued wave is released when DoWaveSpawn is set.
    /// </summary>
    public float MinWaveTimer = 1;
    public float MaxWaveTimer = 1;

    public bool debug;

    /// <summary>
    /// When it has at least one grouping, DoSpawn_INT hands every spawn to ForceSpawn through a
    /// grouping, so the default single grouping sends all spawns down that path.
    /// </summary>
    public Advanced advanced = new Advanced();

    [System.Serializable]
    public class Advanced
    {
        /// <summary>
        /// Limits for the outward search for an off-screen A* node: with 10 cycles and step 10,
        /// probes lie 0, 10, ..., 90 units past the spawn point, moving away from the player.
        /// </summary>
        public int astarOffScreenCycles = 10;
        public float astarOffScreenStepDist = 10;

        /// <summary>
        /// The default grouping spawns one AI with zero angle and zero distance, so its only
        /// position is the base spawn point itself.
        /// </summary>
        public MultiSpawn[] groupings = new MultiSpawn[] { new MultiSpawn { toSpawn = 1, chooseOdds = 1, maxAngle = 0, minAngle = 0, minDist = 0, maxDist = 0 } };

        [System.Serializable]
        public class MultiSpawn
        {
            public int toSpawn = 1;
            public float minAngle = 170;
            public float maxAngle = 190;
            public float maxCycleAngle = 180;
            public float chooseOdds = 1;
            public float minDist;
            public float maxDist;
            public bool clampAngleMaxTo360;

            /// <summary>
            /// Reused on each call, so the list returned by GetAdjustedPositions is cleared by the
            /// next call and must be used before then.
            /// </summary>
            private List<Vector3> adjustedPosistions = new List<Vector3>();

            public MultiSpawn()
            {
                toSpawn = 1;
                chooseOdds = 1;
            }

            /// <summary>
            /// Places up to toSpawn points around pos, turning by a random minAngle..maxAngle step
            /// each time, and keeps only the points outside every NoAIArea.
            /// </summary>
            public List<Vector3> GetAdjustedPositions(Vector3 pos, bool debug, int toSpawn)
            {
                adjustedPosistions.Clear();

                Vector3 to_return;

                // A random start angle, so groups do not always begin facing the same way.
                float originalAngle = Generator.Range(0f, 360f);

                float curAngle = originalAngle;

                float dist = 0;

                for (int i = 0; i < toSpawn; i++)
                {
                    // Each turn is capped at the start angle plus this slot's even share of the
                    // circle (integer 360/toSpawn times i) plus maxCycleAngle; with toSpawn 3,
                    // start 0 and steps of 180, the angles come out as 180, 300 (capped from 360)
                    // and 420 (capped from 480).
                    curAngle = Mathf.Min(curAngle + Generator.Range(minAngle, maxAngle), originalAngle + ((360/toSpawn) * i) + maxCycleAngle);

                    // Keeps the last angle within one full turn of the start.
                    if (clampAngleMaxTo360)
                        curAngle = Mathf.Min(curAngle, 360 + originalAngle);

                    dist = Generator.Range(minDist, maxDist);

                    to_return = pos + Quaternion.Euler(0, curAngle, 0) * (Vector3.forward * dist);

                    // Rejected points are simply left out; DoSpawn_INT adds the shortfall back to
                    // the pending count.
                    if (AISpawner.IsValidSpawnPosition(to_return))
                    {
                        adjustedPosistions.Add(to_return);
                    }

                    if (debug)
                        Debug.DrawLine(to_return, to_return + (Vector3.up * 10), Color.red, 5);
                }

                return adjustedPosistions;
            }
        }
    }

    public enum SpawnPositioner
    {
        BasicDistance,
        Regional
    }

    public enum SpawnDeterminer
    {
        Time,
        Score
    }

    /// <summary>
    /// Becomes true only when the disabler count is zero; setting it true removes one disabler and
    /// setting it false adds one, so two false sets followed by one true set still leave it
    /// disabled.
    /// </summary>
    public bool Enabled
    {
        get { return disablers == 0; }
        // Floors the count at zero so extra enables cannot build up credit.
        private set { disablers = Mathf.Max(0, disablers + (value ? -1 : 1)); }
    }

    /// <summary>
    /// Runs the checks in order, and the first failing one returns false: disablers, the startVal
    /// of -1, cooldown, cap, tutorial level, vehicle patrol nodes, and then the score or time
    /// threshold for the local player.
    /// </summary>
    public bool CanSpawn
    {
        get
        {
            if (!Enabled) { if (debug) DC.Log("Can't spawn because we're disabled: " + tag, DC.Person.All, "AI"); return false; }
            if (startVal == -1) { if (debug) DC.Log("Can't spawn because startval si set to -1: " + tag, DC.Person.All, "AI"); return false; }

            if (cdTime > 0) { if (debug) DC.Log("Can't spawn because we're still on cd: " + cdTime + ": " + tag, DC.Person.All, "AI"); return false; }

            // Indexes RegisteredAI directly, so Init must have created the list for myType before
            // this is read.
            if (AIManager.RegisteredAI[myType].Count >= spawnCap) { if (debug) DC.Log("Can't spawn because we're at cap: " + AIManager.RegisteredAI[myType].Count + ">" + spawnCap +": " + tag, DC.Person.All, "AI"); return false; }

            // Every type other than Pedestrian waits until SaveData.TutorialLevel reaches 750.
            if (SaveData.TutorialLevel < 750 && myType != AIManager.AIType.Pedestrian)
            {
                if (debug)
                    DC.Log("Can't spawn because we are still learning!", DC.Person.All, "AI");
                return false;
            }

            if (myType == AIManager.AIType.Vehicle)
            {
                if (PatrolManager.nodes.Count == 0)
                    return false;
            }

            // With no local player there is nothing to measure against, so spawning is refused.
            Player p = Player.Local;

            if (p != null)
            {
                switch (determiner)
                {
                    case SpawnDeterminer.Score:
                        if (debug && p.props.Score < startVal) DC.Log("Can't spawn because score is too low: " + p.props.Score + "<" + startVal, DC.Person.All, "AI");
                        return p.props.Score >= startVal;
                    case SpawnDeterminer.Time:
                        if (debug && p.TimeInGame < startVal) DC.Log("Can't spawn because time is too early: " + p.TimeInGame + "<" + startVal, DC.Person.All, "AI");
                        return p.TimeInGame >= startVal;
                    default:
                        return false;
                }
            }

            return false;
        }

        // Goes through the Enabled counter, so setting CanSpawn false adds one disabler rather
        // than setting a flag.
        set
        {
            Enabled = value;
        }
    }

    /// <summary>
    /// Count of outstanding disables that Enabled reads and changes.
    /// </summary>
    private int disablers;

    /// <summary>
    /// Call this before Update or CanSpawn, since both index the AIManager lists for myType that
    /// are created here.
    /// </summary>
    public void Init()
    {
        if (debug)
            DC.Log("starting init for: " + myType, DC.Person.All, "AI");

        if(!AIManager.RegisteredAI.ContainsKey(myType))
            AIManager.RegisteredAI.Add(myType, new List<AIBase>());

        if (!AIManager.PooledAI.ContainsKey(myType))
            AIManager.PooledAI.Add(myType, new List<AIBase>());

        // A vehicle type with no patrol nodes gets its lists but no initial batch.
        if(myType == AIManager.AIType.Vehicle)
        {
            if (PatrolManager.nodes.Count == 0)
                return;
        }

        // Initial spawns skip the spawn queue and the off-screen push, and they measure distance
        // from the world origin.
        int numToSpawn = Generator.Range(initialMin, initialMax + 1);

        for (int i = 0; i < numToSpawn; i++)
        {
            DoSpawn_INT(true);
        }

        // Removes one disabler; from the default count of zero the count stays at zero.
        Enabled = true;

        if (debug)
            DC.Log("init complete for: " + myType, DC.Person.All, "AI");
    }

    /// <summary>
    /// Wave countdown; the WaveSpawnNumber setter starts it only when DoWaveSpawn is set and the
    /// queue goes from empty to non-empty.
    /// </summary>
    private float WaveTimer;
    private bool DidSpawnOne;

    /// <summary>
    /// Pass runSpawnCheck false to keep ticking timers and draining the queue without queuing new
    /// spawns.
    /// </summary>
    public void Update(float deltaTime, bool runSpawnCheck = true)
    {
        if (cdTime > 0)
        {
            cdTime -= deltaTime;
        }
        if (CanSpawn && runSpawnCheck)
        {
            if (Generator.Range(0, 1f) <= spawnOdds)
            {
                WaveSpawnNumber += 1;
            }
            else if (debug)
                DC.Log("Not Spawning because of spawn odds", DC.Person.All, "AI");
            // The cooldown restarts whether or not the odds roll succeeded, so a failed roll still
            // costs a full cooldown.
            cdTime = Generator.Range(cdMin, cdMax);
        }

        // With a wave pending, the queue is held until the timer drops below zero, so everything
        // queued during the delay spawns together.
        if (WaveTimer > 0)
        {
            WaveTimer -= deltaTime;

            // A timer that lands on exactly zero does not release here; on the next frame the else
            // branch drains the queue instead.
            if (WaveTimer < 0)
            {
                int toSpawn = WaveSpawnNumber;

                WaveSpawnNumber = 0;

                for (int i = 0; i < toSpawn; i++)
                {
                    DoSpawn_INT();
                }
            }
        }
        else
        {
            // Without a running wave timer, queued spawns go out on the same frame.
            int toSpawn = WaveSpawnNumber;

            WaveSpawnNumber = 0;

            for (int i = 0; i < toSpawn; i++)
            {
                DoSpawn_INT();
            }
        }
    }

    /// <summary>
    /// Backing field for the queue. DoSpawn_INT and ForceSpawn add retries to it directly, which
    /// skips the setter and so starts no wave timer; these retries drain on the next Update.
    /// </summary>
    private int _WaveSpawnNumber;

    private int WaveSpawnNumber
    {
        get
        {
            return _WaveSpawnNumber;
        }
        set
        {
            // Starts the wave timer only on the change from empty to non-empty, so later additions
            // join the wave already running.
            if (DoWaveSpawn && _WaveSpawnNumber <= 0 && value > 0)
            {
                WaveTimer = UnityEngine.Random.Range(MinWaveTimer, MaxWaveTimer);
            }

            _WaveSpawnNumber = value;
        }
    }

    /// <summary>
    /// Queues one spawn for the next Update without checking CanSpawn.
    /// </summary>
    public void DoSpawn()
    {
        WaveSpawnNumber += 1;
    }

    /// <summary>
    /// Performs one spawn. Positions rejected by NoAIArea are added back to the queue, but a
    /// vehicle spawn that finds no usable patrol node is dropped.
    /// </summary>
    private void DoSpawn_INT(bool initial = false)
    {
		if (debug)
			DC.Log("Spawning " + myType, DC.Person.All, "AI");

		// Initial spawns measure from the world origin, while later ones measure from the player's
		// ground-plane position.
		Vector3 playerOffset = initial ? Vector3.zero : new Vector3(Player.Local.transform.position.x, 0, Player.Local.transform.position.z);

        DidSpawnOne = true;

        Vector3 spawnPos;
        Vector3 spawnDir;

        if (initial)
        {
            spawnDir = Quaternion.Euler(0, (float)Generator.Range(0, 360), 0) * Vector3.forward;

            spawnPos = playerOffset + (spawnDir * Generator.Range(minDist, maxDist));
        }
        else
        {
            // Flattens the player's forward to the ground plane before it is turned by the offset
            // and the random spread.
            spawnDir = Player.Local.transform.forward;
            spawnDir.y = 0;

            spawnDir = Quaternion.Euler(0, playerForwardAngle + Generator.Range(-(spawnAreaAngle / 2), (spawnAreaAngle / 2)), 0) * spawnDir.normalized;

            spawnPos = playerOffset + (spawnDir * Generator.Range(initialDistMin, initialDistMax));

            // Pushes a point that would appear inside the camera view out past the nearest screen
            // edge.
            spawnPos = ApplyVisibilityMod(spawnPos);
        }

        if (debug)
        {
            Debug.DrawLine(spawnPos, spawnPos + (Vector3.up * 10), Color.magenta, 5);
        }

		// Weighted choice: with odds 1 and 3 the sum is 4, and a roll of 2.5 passes 1 and then
		// reaches 4, so the second grouping is chosen.
		if (advanced != null && advanced.groupings.Length > 0)
		{
			float oddsSum = 0;

            for (int i = 0; i < advanced.groupings.Length; i++)
                oddsSum += advanced.groupings[i].chooseOdds;

            float rand = Generator.Range(0, oddsSum);

            float selectiveSum = 0;

            for (int i = 0; i < advanced.groupings.Length; i++)
            {
                selectiveSum += advanced.groupings[i].chooseOdds;

                if (selectiveSum >= rand)
                {
                    // Trims the group to the room left under spawnCap.
                    int toSpawn = Mathf.Min(advanced.groupings[i].toSpawn, spawnCap - AIManager.RegisteredAI[myType].Count);

                    List<Vector3> multiPos = advanced.groupings[i].GetAdjustedPositions(spawnPos, debug, toSpawn);

					// Puts back any group members whose positions landed in a NoAIArea, so they
					// are tried again later.
					_WaveSpawnNumber += toSpawn - multiPos.Count;

					for (int j = 0; j < multiPos.Count; j++)
					{
						// ForceSpawn applies the off-road, A*, vehicle and coin steps itself, so
						// this branch returns without doing them here.
						ForceSpawn(new EasyDictionary().Add("Pos", multiPos[j]).Add("Initial", initial).Add("Original", spawnPos));
					}

					break;
				}
			}

			if (debug)
				AIManager.PrintActive(myType);

			return;
        }
        else if (dontSpawnOnRoads)
        {
            float x, z;

            spawnPos = ApplyOffRoadMod(spawnPos, out x, out z);

            if (initial)
                ApplyAntiClumpMod(spawnPos, (int)x, (int)z);
        }

        bool astarCheckPassed = false;

        if (doAstarCheck)
        {
            Vector2 dist = new Vector2(Mathf.Abs(spawnPos.x - Player.Local.transform.position.x), Mathf.Abs(spawnPos.z - Player.Local.transform.position.z));

            // The A* snap is tried only within half of AIManager.GridDimensions of the player on
            // both x and z.
            if (dist.x <= AIManager.GridDimensions.x / 2 && dist.y <= AIManager.GridDimensions.y / 2)
            {
                GraphNode node = AstarPath.active.GetNearest(spawnPos, NNConstraint.Default).node;

                if (node != null)
                {

                    Vector3 nodePos = (Vector3)node.position;
                    Vector3 norm = (spawnPos - new Vector3(Player.Local.transform.position.x, 0, Player.Local.transform.position.z)).normalized;

                    // A visible node makes the code walk outward from the player; if no probe
                    // finds a hidden node it falls back to the first node, and astarCheckPassed
                    // stays false so the AI is clamped later.
                    if (!initial && AIManager.IsVisible(nodePos, 15))
                    {
                        int cycles = advanced != null ? advanced.astarOffScreenCycles : 10;
                        float stepDist = advanced != null ? advanced.astarOffScreenStepDist : 10;

                        for (int i = 0; i < cycles; i++)
                        {
                            node = AstarPath.active.GetNearest(spawnPos + (norm * (float)i * stepDist), NNConstraint.Default).node;

                            if (node != null && !AIManager.IsVisible((Vector3)node.position, 15))
                            {
                                spawnPos = (Vector3)node.position;
                                astarCheckPassed = true;

                                break;
                            }
                        }

                        if (!astarCheckPassed)
                        {
                            spawnPos = nodePos;
                        }
                    }
                    else
                    {
                        spawnPos = (Vector3)node.position;
                        astarCheckPassed = true;
                    }

                    if (debug)
                        Debug.DrawLine(spawnPos, spawnPos + (Vector3.up * 30), Color.yellow, 5);
                }
            }
        }

        bool pullFromPool = true;

        int vehicleIndex = -1;

        PNode node_start = null;

        if (myType == AIManager.AIType.Vehicle)
        {
            // The vehicle step can move the point onto a patrol node, or return -Vector3.one to
            // abort the spawn.
            spawnPos = ApplyVehicleMod(spawnPos, ref node_start, ref vehicleIndex, out pullFromPool, initial);

            if (spawnPos == -Vector3.one)
                return;
        }

        if (!IsValidSpawnPosition(spawnPos))
        {
            _WaveSpawnNumber += 1;
            return;
        }

        EasyDictionary dict = new EasyDictionary().Add("PullPool", pullFromPool)
                                                    .Add("yRot", Generator.Range(0, 360f))
                                                    .Add("SpawnPos", spawnPos);

        if (myType == AIManager.AIType.Vehicle)
        {
            if (vehicleIndex != -1)
                dict.Add("Variation", vehicleIndex);

            dict.Add("Node", node_start);
        }

        // AstarCheck tells the spawned AI to clamp to A* itself; it is true when the check is
        // enabled but no node snap succeeded.
        if (dict.Has("AstarCheck"))
            dict.Set("AstarCheck", doAstarCheck && !astarCheckPassed);
        else
            dict.Add("AstarCheck", doAstarCheck && !astarCheckPassed);

		// Pedestrians may carry a coin, which uses the coin character variation, with odds scaled
		// by the passive multiplier.
		if (myType == AIManager.AIType.Pedestrian)
		{
			if (Generator.Range(0, 1f) <= Pedestrian.coinOdds * PassiveManager.PedCoinMultiplier)
			{
				dict.Add("Variation", CharacterManager.Quick.Coin.myIndex);
				dict.Add("HasCoin", true);
			}
			else
				dict.Add("HasCoin", false);
		}

		ServerSpawn(dict);

        if (debug)
            AIManager.PrintActive(myType);
	}

	/// <summary>
	/// Returns false when the point lies inside any NoAIArea bounds; with no areas, every point is
	/// valid.
	/// </summary>
	public static bool IsValidSpawnPosition(Vector3 spawnPos)
	{
		var allBounds = NoAIArea.AllBounds;

		foreach (var b in allBounds)
		{
			bool inside = b.bounds.Contains(spawnPos);

			if (inside)
				return false;
		}

		return true;
	}

    /// <summary>
    /// Spawns from a settings dictionary. Keys that can be read include Pos, AvoidRoads, Initial,
    /// AstarCheck, Variation, Node, CheckZone, HasCoin, CanDestroy and Link, and any that are
    /// missing fall back to the spawner's own defaults. Returns null when the spawn is aborted.
    /// </summary>
    public AIBase ForceSpawn(EasyDictionary dict)
    {
		// -Vector3.one is the sentinel for no position given, and it causes a fresh point in the
		// player's forward cone.
		Vector3 spawnPos = dict.Has<Vector3>("Pos") ? dict.Get<Vector3>("Pos") : -Vector3.one;

        if (spawnPos == -Vector3.one)
        {
            Vector3 spawnDir = Player.Local.transform.forward;
            spawnDir.y = 0;

            spawnDir = Quaternion.Euler(0, playerForwardAngle + Generator.Range(-(spawnAreaAngle / 2), (spawnAreaAngle / 2)), 0) * spawnDir.normalized;

            spawnPos = new Vector3(Player.Local.transform.position.x, 0, Player.Local.transform.position.z) + (spawnDir * Generator.Range(initialDistMin, initialDistMax));

            spawnPos = ApplyVisibilityMod(spawnPos);
        }

		if (dontSpawnOnRoads)
        {
            // AvoidRoads set to false turns off the road shift for this call only.
            if (!dict.Has<bool>("AvoidRoads") || dict.Get<bool>("AvoidRoads"))
            {
                float x, z;

                spawnPos = ApplyOffRoadMod(spawnPos, out x, out z);

                if (dict.Has<bool>("Initial") && dict.Get<bool>("Initial"))
                    ApplyAntiClumpMod(spawnPos, (int)x, (int)z);
            }
        }

        bool astarCheckPassed = false;
        // A caller's AstarCheck false turns off snapping, but it cannot turn it on when
        // doAstarCheck is off.
        bool isAstarOn = doAstarCheck && (!dict.Has<bool>("AstarCheck") || dict.Get<bool>("AstarCheck"));

        if (isAstarOn)
        {
            Vector2 dist = new Vector2(Mathf.Abs(spawnPos.x - Player.Local.transform.position.x), Mathf.Abs(spawnPos.z - Player.Local.transform.position.z));

            if (dist.x <= AIManager.GridDimensions.x / 2 && dist.y <= AIManager.GridDimensions.y / 2)
            {
                GraphNode node = AstarPath.active.GetNearest(spawnPos, NNConstraint.Default).node;

                bool nodeHandled = false;

                // Initial spawns and points with no nearby node count as passed without snapping,
                // so their AI are not clamped later.
                if (!dict.Has<bool>("Initial") || !dict.Get<bool>("Initial"))
                {
                    if (node != null)
                    {
                        Vector3 nodePos = (Vector3)node.position;
                        Vector3 norm = (spawnPos - new Vector3(Player.Local.transform.position.x, 0, Player.Local.transform.position.z)).normalized;

                        if (AIManager.IsVisible(nodePos, 15))
                        {
                            int cycles = advanced != null ? advanced.astarOffScreenCycles : 10;
                            float stepDist = advanced != null ? advanced.astarOffScreenStepDist : 10;

                            for (int i = 0; i < cycles; i++)
                            {
                                node = AstarPath.active.GetNearest(spawnPos + (norm * (float)i * stepDist), NNConstraint.Default).node;

                                if (node != null && !AIManager.IsVisible((Vector3)node.position, 15))
                                {
                                    spawnPos = (Vector3)node.position;

                                    astarCheckPassed = true;

                                    break;
                                }
                            }

                            if (!astarCheckPassed)
                            {
                                spawnPos = nodePos;
                            }
                        }
                        else
                        {
                            spawnPos = (Vector3)node.position;
                            astarCheckPassed = true;
                        }

                        if (debug)
                            Debug.DrawLine(spawnPos, spawnPos + (Vector3.up * 30), Color.yellow, 5);

                        nodeHandled = true;
                    }
                }

                if (!nodeHandled)
                    astarCheckPassed = true;
            }
        }

        bool pullFromPool = true;

        // A caller's Variation and Node are used by the vehicle step instead of picking new ones.
        int vehicleIndex = dict.Has<int>("Variation") ? dict.Get<int>("Variation") : -1;
        PNode node_start = dict.Has<PNode>("Node") ? dict.Get<PNode>("Node") : null;

        if (myType == AIManager.AIType.Vehicle)
        {
            spawnPos = ApplyVehicleMod(spawnPos, ref node_start, ref vehicleIndex, out pullFromPool, dict.Has<bool>("Initial") && dict.Get<bool>("Initial"));

            if (spawnPos == -Vector3.one)
                return null;
        }

        // CheckZone false lets the caller place the AI inside a NoAIArea.
        if (!dict.Has<bool>("CheckZone") || dict.Get<bool>("CheckZone"))
        {
            if (!IsValidSpawnPosition(spawnPos))
            {
                _WaveSpawnNumber += 1;
                return null;
            }
        }

        dict.Add("PullPool", pullFromPool)
            .Add("yRot", Generator.Range(0, 360f))
            .Add("SpawnPos", spawnPos);

        if (myType == AIManager.AIType.Vehicle)
        {
            if (vehicleIndex != -1 && !dict.Has("Variation"))
                dict.Add("Variation", vehicleIndex);
        }


        // Unless snapping was turned off, the value is recomputed here.
        if (dict.Has("AstarCheck"))
            dict.Set("AstarCheck", isAstarOn && !astarCheckPassed);
        else
            dict.Add("AstarCheck", isAstarOn && !astarCheckPassed);

        // An explicit HasCoin with a Variation already set is cleared to false, since the coin
        // needs the coin variation.
        if (dict.Has<bool>("HasCoin") && dict.Get<bool>("HasCoin"))
        {
            if (dict.Has<int>("Variation"))
                dict.Set("HasCoin", false);
            else
                dict.Add("Variation", CharacterManager.Quick.Coin.myIndex);
        }
        else if (myType == AIManager.AIType.Pedestrian && !dict.Has<bool>("HasCoin") && !dict.Has<int>("Variation"))
        {
            if (Generator.Range(0, 1f) <= Pedestrian.coinOdds * PassiveManager.PedCoinMultiplier)
            {
                dict.Add("Variation", CharacterManager.Quick.Coin.myIndex);
                dict.Add("HasCoin", true);
            }
            else
                dict.Add("HasCoin", false);
        }

        return ServerSpawn(dict);
    }

    /// <summary>
    /// Builds the AI from the prepared dictionary: it takes a pooled instance when PullPool allows
    /// and the pool is not empty, and otherwise loads the prefab. Both paths set the despawn
    /// distance and A* clamp, register the AI, and then run its spawn hook.
    /// </summary>
    private AIBase ServerSpawn(EasyDictionary dict)
	{
		AIBase newAI = null;

        if (dict.Get<bool>("PullPool", true) && AIManager.PooledAI.ContainsKey(myType) && AIManager.PooledAI[myType].Count > 0)
        {
            newAI = AIManager.TakeFromPool(myType);

            if (newAI == null)
            {
                DC.Error("Tried to pull from the pool but got a null?! " + myType, DC.Person.All, "AI", null, false);
                return null;
            }

            // Detaches the pooled instance from its pool parent before placing and activating it.
            newAI.transform.parent = null;

            newAI.transform.rotation = Quaternion.Euler(0, dict.Get<float>("yRot", 0f), 0);
            newAI.transform.position = dict.Get<Vector3>("SpawnPos", Vector3.zero);

            newAI.gameObject.SetActive(true);

            newAI.despawnDist = despawnDist;
            newAI.runAStarClamp = dict.Get<bool>("AstarCheck", true);

            newAI.RegisterAI();

            // Counts as visible when it is an initial spawn or when no later A* clamp is pending.
            newAI.IsVisible = ((dict.Has<bool>("Initial") && dict.Get<bool>("Initial")) || !dict.Get<bool>("AstarCheck", true));

            // Vehicles use VehicleSpawn with a link: the caller's Link if given, otherwise the
            // next link from Node for the variation's vehicle type, or null when either key is
            // missing.
            if (myType != AIManager.AIType.Vehicle)
                newAI.OnSpawn(dict);
            else
            {
                if (dict.Has<bool>("CanDestroy"))
                    (newAI as Vehicle).canDestroy = dict.Get<bool>("CanDestroy");

                (newAI as Vehicle).VehicleSpawn(dict.Get<int>("Variation", -1), dict.Get<PNode>("Node", (PNode)null), dict.Has<PLink>("Link") ? dict.Get<PLink>("Link") : ((dict.Has("Node") && dict.Has("Variation")) ? dict.Get<PNode>("Node", (PNode)null).GetNext(Vehicle.LoaderInfo[dict.Get<int>("Variation")].myType, null) : null));
            }
        }
        else
        {
            // Applies the same steps as the pool path, except that the prefab is loaded from
            // Resources and created at the stored position and rotation.
            newAI = (UnityEngine.Object.Instantiate(Resources.Load(resourceBase + AIManager.PrefabLookup[myType]), dict.Get<Vector3>("SpawnPos", Vector3.zero), Quaternion.Euler(0, dict.Get<float>("yRot", 0f), 0)) as GameObject)
                                            .GetComponent<AIBase>();

            if (!newAI)
            {
                DC.Error("Error instantiating new AI of type " + myType, DC.Person.All, "AI", null, false);
                return null;
            }

            newAI.despawnDist = despawnDist;
            newAI.runAStarClamp = dict.Get<bool>("AstarCheck", true);

            newAI.RegisterAI();

            newAI.IsVisible = ((dict.Has<bool>("Initial") && dict.Get<bool>("Initial")) || !dict.Get<bool>("AstarCheck", true));

            if (myType != AIManager.AIType.Vehicle)
                newAI.OnSpawn(dict);
            else
            {
                if (dict.Has<bool>("CanDestroy"))
                    (newAI as Vehicle).canDestroy = dict.Get<bool>("CanDestroy");

                (newAI as Vehicle).VehicleSpawn(dict.Get<int>("Variation", -1), dict.Get<PNode>("Node", (PNode)null), dict.Has<PLink>("Link") ? dict.Get<PLink>("Link") : ((dict.Has("Node") && dict.Has("Variation")) ? dict.Get<PNode>("Node", (PNode)null).GetNext(Vehicle.LoaderInfo[dict.Get<int>("Variation")].myType, null) : null));
            }
        }

        return newAI;
    }

    /// <summary>
    /// Only points that project inside the viewport are moved. Each one goes along its
    /// farther-off-center axis to 0.1 past that edge; for example (0.8, 0.6) has x farther from
    /// center, so x becomes 1.1.
    /// </summary>
    public Vector3 ApplyVisibilityMod(Vector3 spawnPos)
    {
        Vector3 passedPos = Camera.main.WorldToViewportPoint(spawnPos);

        if (passedPos.x > 0 && passedPos.x < 1 && passedPos.y > 0 && passedPos.y < 1)
        {
            if (Mathf.Abs(0.5f - passedPos.x) > Mathf.Abs(0.5f - passedPos.y))
            {
                if (passedPos.x <= 0.5f)
                    passedPos.x = -0.1f;
                else
                    passedPos.x = 1.1f;
            }
            else
            {
                if (passedPos.y <= 0.5f)
                    passedPos.y = -0.1f;
                else
                    passedPos.y = 1.1f;
            }

            Vector3 old = spawnPos;

            // Keeps the original camera depth when converting back, then flattens the result to y
            // = 0.
            spawnPos = Camera.main.ViewportToWorldPoint(passedPos);
            spawnPos.y = 0;

            if (debug)
            {
                Debug.DrawLine(old, old + (Vector3.up * 20), new Color(0, 0.5f, 0.5f, 1), 5);
                Debug.DrawLine(old + (Vector3.up * 20), spawnPos + (Vector3.up * 20), new Color(0, 0.75f, 0.75f, 1), 5);
                Debug.DrawLine(spawnPos, spawnPos + (Vector3.up * 20), Color.cyan, 5);
            }
        }

        return spawnPos;
    }

    /// <summary>
    /// Moves a point that lies within roadBuffer of a block edge back inside the block. The outputs
    /// become +1 or -1 for the direction each axis moved, or 0 when it did not move.
    /// </summary>
    public Vector3 ApplyOffRoadMod(Vector3 spawnPos, out float modX, out float modZ)
    {
        // Shifts by half a block so that roads sit at both ends of the 0..blockSize range. With
        // blockSize 100 and roadBuffer 10, x = 47 gives 97, which is past 90, so x moves to 40 and
        // modX becomes -1.
        modX = (spawnPos.x + (AIManager.blockSize / 2)) % AIManager.blockSize;
        modZ = (spawnPos.z + (AIManager.blockSize / 2)) % AIManager.blockSize;

        // The C# % operator keeps the sign of a negative x, so this wraps the result into
        // 0..blockSize; for example -10 becomes 90.
        if (modX < 0) modX = modX + AIManager.blockSize;
        if (modZ < 0) modZ = modZ + AIManager.blockSize;

        if (modX < AIManager.roadBuffer)
        {
            spawnPos.x += AIManager.roadBuffer - modX;
            modX = 1;
        }
        else if (modX > AIManager.blockSize - AIManager.roadBuffer)
        {
            spawnPos.x -= modX - (AIManager.blockSize - AIManager.roadBuffer);
            modX = -1;
        }
        else
        {
            modX = 0;
        }

        if (modZ < AIManager.roadBuffer)
        {
            spawnPos.z += AIManager.roadBuffer - modZ;
            modZ = 1;
        }
        else if (modZ > AIManager.blockSize - AIManager.roadBuffer)
        {
            spawnPos.z -= modZ - (AIManager.blockSize - AIManager.roadBuffer);
            modZ = -1;
        }
        else
        {
            modZ = 0;
        }

        return spawnPos;
    }

    /// <summary>
    /// Pushes each registered AI of this type that is closer than initialAntiClumpDist out to
    /// exactly that distance from spawnPos. The spawn point itself is not moved.
    /// </summary>
    public void ApplyAntiClumpMod(Vector3 spawnPos, int bckMx, int bckMz)
    {
        // Works on a copy of the list, so moving entries during the loop does not disturb the
        // iteration.
        AIBase[] allOtherAI = AIManager.RegisteredAI[myType].ToArray();

        if (allOtherAI.Length > 0)
        {
            for (int i = 0; i < allOtherAI.Length; i++)
            {
                if (allOtherAI[i] != null && Vector3.Distance(spawnPos, allOtherAI[i].transform.position) < initialAntiClumpDist)
                {
                    Vector3 norm;

                    // The push direction is flattened to the ground plane, and the new height
                    // comes from spawnPos.
                    if (allOtherAI[i].transform.position != spawnPos)
                    {
                        norm = allOtherAI[i].transform.position - spawnPos;
                        norm.y = 0;
                        norm.Normalize();
                    }
                    else
                    {
                        // When an AI sits exactly on the spawn point, the road shift direction is
                        // used; if both components are 0 the normalized vector is zero and the AI
                        // stays in place.
                        norm = new Vector3(bckMx, 0, bckMz);
                        norm.Normalize();
                    }

                    // Moved AI are given a new A* clamp because the move can take them off their
                    // node.
                    allOtherAI[i].transform.position = spawnPos + (norm * initialAntiClumpDist);
                    allOtherAI[i].runAStarClamp = doAstarCheck;
                }
            }
        }
    }

    /// <summary>
    /// Puts a vehicle on a patrol node. A node passed in by the caller is used as given, and its
    /// position is returned with no further checks. Otherwise the closest node to spawnPos is
    /// taken, and a neighbour is tried if that node is visible or crowded. Returns -Vector3.one
    /// when no node can be used.
    /// </summary>
    public Vector3 ApplyVehicleMod(Vector3 spawnPos, ref PNode node, ref int vehicleIndex, out bool pullFromPool, bool initial)
    {
		if (vehicleIndex == -1)
            vehicleIndex = Vehicle.GetIndex();

        var loaderInfo = Vehicle.LoaderInfo[vehicleIndex];

        pullFromPool = false;

        // Pulls from the pool only when it holds more than minVehiclePool vehicles and one of them
        // has the chosen variation index.
        if (AIManager.PooledAI[AIManager.AIType.Vehicle].Count > AIManager.minVehiclePool)
        {
            foreach (AIBase ai in AIManager.PooledAI[AIManager.AIType.Vehicle])
            {
                Vehicle vehAi = ai as Vehicle;

                if (vehAi.cIndex == vehicleIndex)
                {
                    pullFromPool = true;
                    break;
                }
            }
        }

        if (node == null)
        {
            node = PatrolManager.instance.GetClosestNode(spawnPos, loaderInfo.myType);

            if (node == null)
                return -Vector3.one;

            // For non-initial spawns a visible node is refused, and any registered vehicle within
            // vehicleDist also blocks it.
            bool cannotUse = !initial && AIManager.IsVisible(node.pos, 15);

            foreach (AIBase ai in AIManager.RegisteredAI[myType])
            {
                if (Vector3.Distance(ai.transform.position, node.pos) <= AIManager.instance.vehicleDist)
                {
                    cannotUse = true;
                    break;
                }
            }

            if (cannotUse)
            {
                bool successfulUse = false;

                // Makes up to five attempts; node is reassigned only on success, so every attempt
                // takes a link from the same closest node and tests the node at its other end.
                for (int i = 0; i < 5; i++)
                {
                    PLink link = node.GetNext(loaderInfo.myType, null);
                    PNode possibleProped;

                    if (node == link.A)
                        possibleProped = link.B;
                    else
                        possibleProped = link.A;

                    cannotUse = false;

                    if (initial || !AIManager.IsVisible(possibleProped.pos, 15))
                    {
                        foreach (AIBase ai in AIManager.RegisteredAI[myType])
                        {
                            if (Vector3.Distance(ai.transform.position, possibleProped.pos) <= AIManager.instance.vehicleDist)
                            {
                                cannotUse = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        cannotUse = true;
                    }

                    if (!cannotUse)
                        successfulUse = true;

                    if (successfulUse)
                    {
                        spawnPos = possibleProped.pos;
                        node = possibleProped;
                        break;
                    }
                }

                if (!successfulUse)
                    return -Vector3.one;
            }
            else if (node != null)
                return node.pos;
            else
                return -Vector3.one;
        }

        return node.pos;
    }
}
