/*
 * A gift box that runs one spawn from a weighted pool: a burst of AI, AI carrying coins, or a
 * hazard explosion. Three events can trigger it: a player walking in, its building breaking, or
 * enough of its fragments being removed. Start picks the pool entry up front and recolors the box
 * when that entry is a hazard. hasSpawned ensures only the first trigger spawns. Spawned AI are
 * fanned around the direction to the player, leaving a gap centered on that direction.
 */
using UnityEngine;

public class SurpriseBox : MonoMessenger, iFractureListener {

    private BuildingBase bb;
    [System.Serializable]
    public class SpawnPool {
        public enum SpawnType {
            AI, Coin, Hazard
        }
        public SurpriseBox.SpawnPool.SpawnType spawnType;
        public float spawnOdds;
        public int spawnMin;
        public int spawnMax;
        public AIManager.AIType toSpawn;
        [System.Serializable]
        public class Advanced {
            public float spawnDistMin;
            public float spawnDistMax;
            /// <summary>
            /// These bounds set the total width in degrees of the excluded arc centered on the
            /// player direction, rolled once per call.
            /// </summary>
            public float minDeadAngle = 45.0f;
            public float maxDeadAngle = 70.0f;
            public float minAngleDelta = 10.0f;
            public float maxAngleDelta = 10.0f;
            public float maxCycleAngle = 20.0f;
            public float minLeapMagnitude = 15.0f;
            public float maxLeapMagnitude = 25.0f;
            public float minYMod = 1.8f;
            public float maxYMod = 2.2f;
            public float gravMultiplier = 2f;

            public Vector3[] GetDirections(Vector3 toPlayerDir, int toSpawn) {
                Vector3[] directions = new Vector3[toSpawn];

                float deadAngleArea = Generator.Range(minDeadAngle, maxDeadAngle);
                float playerAngleArea = 360.0f - deadAngleArea;
                // The remaining arc is split into one slot per spawn, and each step may stray from
                // the slot width by the min and max deltas.
                float minAngleArea = playerAngleArea / toSpawn - minAngleDelta;
                float maxAngleArea = playerAngleArea / toSpawn + maxAngleDelta;

                float firstAngle = deadAngleArea / 2.0f;
                float angle = firstAngle;

                for (int i = 0; i < toSpawn; i++) {
                    // Each angle advances by about one slot but is capped at its slot start plus
                    // maxCycleAngle. With a 60 degree dead arc and 3 spawns, the slots are 100
                    // wide, the first is 30, and the cap is 20, so rolls of 100 give angles of 50,
                    // 150 and 250.
                    angle = Mathf.Min(angle + Generator.Range(minAngleArea, maxAngleArea), firstAngle + playerAngleArea / toSpawn * i + maxCycleAngle);
                    angle = Mathf.Min(angle, playerAngleArea + firstAngle); // Don't let the angle exceed our player area - the deadarea, or they may spawn in the dead area
                    // Rotation is about Y, so the results stay flat when toPlayerDir is flat.
                    directions[i] = Quaternion.Euler(0, angle, 0) * toPlayerDir;
                }

                return directions;
            }
        }
        public Advanced advanced;
        public string tag = string.Empty;

        public void DoSpawn(Vector3 fromPos, Vector3 playerPos, SurpriseBox parent, EasyDictionary fromEvent = null) {
            DC.Log("Doing surprise spawn for " + tag);
            if (spawnType == SurpriseBox.SpawnPool.SpawnType.Hazard) {
                // Hazard entries spawn nothing. spawnMin serves as the damage range, the maximum
                // damage is 20, and the blast, sound and particle all happen at the box.
                Messenger.Global.SendMessageInRange(fromPos, spawnMin, parent, Messenger.Events.RecieveDamage.Build(1, fromPos, spawnMin, 20, "Hazard_Explosion"));
                AudioManager.PlaySoundEffect("Boom_Gen", fromPos);
                AssetCatalog.Instantiate(parent.hazardPSLookup, fromPos);
                return;
            }

            // Determine our general direction to go
            Vector3 averageDirection = new Vector3(playerPos.x - fromPos.x, 0, playerPos.z - fromPos.z).normalized; // find the general direction to the player
            int toSpawn = Generator.Range(spawnMin, spawnMax + 1); // Find the # of objects we're spawning
            // A zero count returns before GetDirections would split the arc into zero slots.
            if (toSpawn == 0)
                return;
            Vector3[] spread = advanced.GetDirections(averageDirection, toSpawn); // calculate the spread based on the main direction

            #region Create and Set Kinematics
            for (int i = 0; i < toSpawn; i++) {

                // Each spawn is placed along its direction at a random distance and leaps in that
                // same direction.
                EasyDictionary spawnOptions = new EasyDictionary()
                        .Add("Pos", fromPos + spread[i] * Generator.Range(advanced.spawnDistMin, advanced.spawnDistMax))
                        .Add("JumpDir", spread[i])
                        .Add("JumpMag", Generator.Range(advanced.minLeapMagnitude, advanced.maxLeapMagnitude))
                        .Add("JumpMod", Generator.Range(advanced.minYMod, advanced.maxYMod))
                        .Add("JumpGrav", advanced.gravMultiplier)
                        .Add("JumpScale", 1)
                        .Add("JumpInvincible", true)
                        .Add("AstarCheck", false)
                        .Add("AvoidRoads", false);
                // Coin entries spawn the same AI type, flagged with HasCoin.
                if (spawnType == SurpriseBox.SpawnPool.SpawnType.Coin) {
                    spawnOptions.Add("HasCoin", true);
                }

                GameObject obj = AIManager.SpawnAIOfType(this.toSpawn, spawnOptions).gameObject;
                obj.name = "Surprise boy";
            }
            #endregion
        }
    }
    public SpawnPool[] spawnPool;
    /// <summary>
    /// These colour keys replace the white entry and the second palette entry when the chosen entry
    /// is a hazard.
    /// </summary>
    public string overrideColorKey1 = "Midtown_Pallet_Black_V1";
    public string overrideColorKey2 = "Midtown_Pallet_Red_V10";
    public string hazardPSLookup = "Bomber_Explosion";
    /// <summary>
    /// Index of the pool entry picked in Start. While it is -1, each trigger path runs its own
    /// weighted roll.
    /// </summary>
    private int chosen = -1;

    // Spawn details
    private bool hasSpawned;

    /// <summary>
    /// Fraction of registered fragments that must be removed before RemoveFrag spawns.
    /// </summary>
    public float fracturePercentRequired = 0.85f;

    private int maxFrags;
    private int fragments;
    public int Fragments {
        get {
            return fragments;
        }
        set {
            fragments = value;
            if (maxFrags < fragments) {
                maxFrags = fragments;
            }
        }
    }

	// Use this for initialization
	void Start () {
        // If bb is not already set it is looked up in children, and its local destroy event is
        // routed to OnBreak.
        if (bb == null)
            bb = GetComponentInChildren<BuildingBase>();
        if(bb != null) {
            bb.OnDestroyLocal += OnBreak;
        }
        // Weighted pick: weights 2, 0 and 1 total 3, and a choice of 2.4 passes the running sum of
        // 2 and stops at the third entry, where the sum reaches 3.
        float weight = 0, current = 0;
        for(int i = 0; i < spawnPool.Length; i++) {
            if (spawnPool[i] != null)
                weight += spawnPool[i].spawnOdds;
        }
        float choice = Generator.Range(0, weight);
        for (int i = 0; i < spawnPool.Length; i++) {
            if (spawnPool[i] == null)
                continue;
            current += spawnPool[i].spawnOdds;
            if (choice <= current) {
                chosen = i;
                break;
            }
        }
        // For a hazard, both palette entries get new values, are re-selected, and are then pushed
        // to the child renderers.
        if (spawnPool[chosen].spawnType == SpawnPool.SpawnType.Hazard) {
            ComplexMeshColor cc = GetComponentInChildren<ComplexMeshColor>();
            cc.dictionary[Color.white].Value = overrideColorKey1;
            cc.dictionary[new Color32(191, 32, 37, 255)].Value = overrideColorKey2;
            cc.dictionary[Color.white].SelectNewItem(cc.dictionary, null);
            cc.dictionary[new Color32(191, 32, 37, 255)].SelectNewItem(cc.dictionary, null);
            cc.RefreshChildren();
        }
    }
	
	// Update is called once per frame
	void Update () {
		
	}

    void OnTriggerEnter(Collider col) {
        // Any collider under an IHavePlayer counts. hasSpawned is set first so the other paths
        // won't spawn as well.
        if(!hasSpawned && col.GetComponentInParent<IHavePlayer>() != null) {
            hasSpawned = true;
            if (chosen == -1) {
                float weight = 0, current = 0;
                for (int i = 0; i < spawnPool.Length; i++) {
                    if (spawnPool[i] != null)
                        weight += spawnPool[i].spawnOdds;
                }
                float choice = Generator.Range(0, weight);
                for (int i = 0; i < spawnPool.Length; i++) {
                    if (spawnPool[i] == null)
                        continue;
                    current += spawnPool[i].spawnOdds;
                    if (choice <= current) {
                        spawnPool[i].DoSpawn(transform.position, col.transform.position, this);
                        break;
                    }
                }
            } else
                spawnPool[chosen].DoSpawn(transform.position, col.transform.position, this);

            // Only the walk-in path destroys the box; the break and fragment paths leave it in
            // place.
            Destroy(gameObject);
        }
    }

    void OnBreak(BuildingBase b, EasyDictionary ed) {
        DC.Log("On break called for giftbox; hasSpawned: " + hasSpawned);
        if (!hasSpawned) {
            hasSpawned = true;

            #region Get the player to spawn to
            Player p;
            // Spawns aim at the last sender of the breaking event if it is a Player, and otherwise
            // at the local player. With neither, nothing spawns, but hasSpawned stays set.
            IMessenger pIm = Messenger.Events.Tools.ExtractLastSender(ed, null);

            if (pIm != null && pIm is Player)
                p = pIm as Player;
            else
                p = Player.Local;

            if (p == null) {
                return;
            }
            #endregion

            // Get odds for different spawn types
            #region Select Spawnertype and Spawn
            if (chosen == -1) {
                float weight = 0, current = 0;
                for (int i = 0; i < spawnPool.Length; i++) {
                    if (spawnPool[i] != null)
                        weight += spawnPool[i].spawnOdds;
                }
                float choice = Generator.Range(0, weight);
                for (int i = 0; i < spawnPool.Length; i++) {
                    if (spawnPool[i] == null)
                        continue;
                    current += spawnPool[i].spawnOdds;
                    if (choice <= current) {
                        spawnPool[i].DoSpawn(transform.position, p.transform.position, this, ed);
                        break;
                    }
                }
            } else {
                spawnPool[chosen].DoSpawn(transform.position, p.transform.position, this, ed);
            }
            #endregion
        }
    }

    public void RegisterFrag(FractureBB frag) {
        Fragments++;
    }
    public void RemoveFrag(FractureBB frag, Vector3 source, EasyDictionary fromEvent) {
        // This bypasses the setter, so maxFrags keeps the peak count. With 20 fragments and 0.85
        // required, leaving 2 qualifies (1 - 2/20 = 0.9).
        fragments--;
        if (!hasSpawned && 1.0f - (float)fragments/(float)maxFrags >= fracturePercentRequired) {
            hasSpawned = true;
            // Fragment spawns always aim at the local player and pass the fracture event on to
            // DoSpawn.
            Player p = Player.Local;
            if (p == null) {
                return;
            }

            // Get odds for different spawn types
            #region Select Spawnertype
            if (chosen == -1) {
                float weight = 0, current = 0;
                for (int i = 0; i < spawnPool.Length; i++) {
                    if (spawnPool[i] != null)
                        weight += spawnPool[i].spawnOdds;
                }
                float choice = Generator.Range(0, weight);
                for (int i = 0; i < spawnPool.Length; i++) {
                    if (spawnPool[i] == null)
                        continue;
                    current += spawnPool[i].spawnOdds;
                    if (choice <= current) {
                        spawnPool[i].DoSpawn(transform.position, p.transform.position, this, fromEvent);
                        break;
                    }
                }
            } else {
                spawnPool[chosen].DoSpawn(transform.position, p.transform.position, this, fromEvent);
            }
            #endregion
        }
    }
}
