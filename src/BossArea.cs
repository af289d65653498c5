/*
 * Picks one boss setup for an arena, spawns its boss when the scene starts, then forwards
 * activation and deactivation to it. Each spawn group names a boss type and holds weighted layouts
 * of spawn point, collectables and patrol circuit. Start hides every layout, picks a group by
 * weight unless chosenIndex was preset, lets the chosen group pick and show one layout, and spawns
 * the boss at that layout's spawn point.
 */
using UnityEngine;

public class BossArea : NoAIArea {
	public AIBoss subbedBoss = null;
	public int chosenIndex = -1;
	[System.Serializable]
	public class SpawnGroup {
		public string tag;
		public AIBoss.BossType bossType;
		public float chooseOdds = 0.5f;
		[System.Serializable]
		public class DynamicData {
			public GameObject spawnPoint;
			public GameObject collectableMap;
			public GameObject circuitMap;
			public float chooseOdds = 0.5f;

			public GameObject[] BuildCircuit() {
				GameObject[] retVal = new GameObject[circuitMap.transform.childCount];
				for(int i = 0; i < circuitMap.transform.childCount; i++) {
					retVal[i] = circuitMap.transform.GetChild(i).gameObject;
				}
				return retVal;
			}
		}
		public DynamicData[] dynamicMaps = new DynamicData[0];
		[HideInInspector]
		public int chosen = -1;
		public void Init() {
			for(int i = 0; i < dynamicMaps.Length; i++) {
				if(dynamicMaps[i] == null) { continue; }
				if(dynamicMaps[i].collectableMap != null) {
					dynamicMaps[i].collectableMap.gameObject.SetActive(false);
				}
				if(dynamicMaps[i].circuitMap != null) {
					dynamicMaps[i].circuitMap.gameObject.SetActive(false);
				}
			}
		}
		/// <summary>
		/// For the enabled group, draws a layout by chooseOdds weight, stores it in chosen and
		/// shows its collectables; disabling sets chosen to -1 so nothing is shown. Null layouts
		/// add no weight and are never picked.
		/// </summary>
		public void Toggle (bool enable, BossArea ba) {
			if(enable) {
				float maxOdds = 0f;
				for(int i = 0; i < dynamicMaps.Length; i++) {
					if(dynamicMaps[i] != null) {
						maxOdds += dynamicMaps[i].chooseOdds;
					}
				}
				float chosen = Generator.Range(0f, maxOdds);
				float currOdds = 0f;
				for(int i = 0; i < dynamicMaps.Length; i++) {
					if(dynamicMaps[i] == null) { continue; }
					currOdds += dynamicMaps[i].chooseOdds;
					if(chosen <= currOdds) {
						this.chosen = i;
						break;
					}
				}
			} else {
				chosen = -1;
			}
			if(chosen != -1 && dynamicMaps[chosen].collectableMap != null) {
				dynamicMaps[chosen].collectableMap.gameObject.SetActive(enable);
			}
		}
	}
	public SpawnGroup[] spawnGroups = new SpawnGroup[0];

	protected override void Start () {
		base.Start();
		for(int i = 0; i < spawnGroups.Length; i++) {
			if(spawnGroups[i] != null) {
				spawnGroups[i].Init();
			}
		}

		// -1 means no preset group. A roll from 0 to the sum of the odds picks the first group
		// whose running total reaches it: odds 0.5 and 1.5 with a roll of 0.8 give totals 0.5 then
		// 2.0, so group 1.
		if(chosenIndex == -1) {
			float maxOdds = 0f;
			for(int i = 0; i < spawnGroups.Length; i++) {
				if(spawnGroups[i] != null) {
					maxOdds += spawnGroups[i].chooseOdds;
				}
			}
			float chosen = Generator.Range(0f, maxOdds);
			float currOdds = 0f;
			for(int i = 0; i < spawnGroups.Length; i++) {
				if(spawnGroups[i] == null) { continue; }
				currOdds += spawnGroups[i].chooseOdds;
				if(chosen <= currOdds) {
					chosenIndex = i;
					break;
				}
			}
			if(chosenIndex == -1) {
				DC.Error("How are we -1? chosen: " + chosen + "; maxOdds: " + maxOdds + "; cO: " + currOdds);
				chosenIndex = Generator.Range(0, 2);
			}
		}
		
		for(int i = 0; i < spawnGroups.Length; i++) {
			if(spawnGroups[i] != null) {
				spawnGroups[i].Toggle(i == chosenIndex, this);
			}
		}
		// Needs the chosen group to have picked a layout with a spawn point. A Pacer boss also
		// gets that spawn point as its start and the circuit map's children, in order, as its
		// patrol path.
		subbedBoss = SpawnBoss(spawnGroups[chosenIndex].bossType, spawnGroups[chosenIndex].dynamicMaps[spawnGroups[chosenIndex].chosen].spawnPoint.transform.position);
		subbedBoss.bossArea = this;
		if (subbedBoss is Boss_Pacer) {
			(subbedBoss as Boss_Pacer).startPoint = spawnGroups[chosenIndex].dynamicMaps[spawnGroups[chosenIndex].chosen].spawnPoint;
			(subbedBoss as Boss_Pacer).patrolPath = spawnGroups[chosenIndex].dynamicMaps[spawnGroups[chosenIndex].chosen].BuildCircuit();
		}
	}

	/// <summary>
	/// Maps the boss type to a Resources prefab path and, for Pacer and SpinFire, a weighted
	/// character ID with a default; Bomber keeps variation -1. An unknown type, or a prefab without
	/// AIBoss, gives null. The boss faces a random yaw.
	/// </summary>
	public AIBoss SpawnBoss(AIBoss.BossType bossType, Vector3 spawnPoint) {
		string prefabPath = string.Empty;
		int charVariationIndex = -1;
		switch(bossType) {
			case AIBoss.BossType.Pacer: 
				prefabPath = "GameAssets/Prefabs/AI/Bosses/Boss_Pacer";
				charVariationIndex = CharacterManager.FindCharacter(AIBoss.WeightedCharID.DetermineID(Boss_Pacer.possibleIDs, "005")).myIndex;
				break;
			case AIBoss.BossType.SpinFire: 
				prefabPath = "GameAssets/Prefabs/AI/Bosses/Boss_SpinFire";
				charVariationIndex = CharacterManager.FindCharacter(AIBoss.WeightedCharID.DetermineID(Boss_SpinFire.possibleIDs, "007")).myIndex;
				break;
			case AIBoss.BossType.Bomber: prefabPath = "GameAssets/Prefabs/AI/Bosses/Boss_Bomber";
				break;
		}
		if(string.IsNullOrEmpty(prefabPath)) {
			return null;
		}
		AIBoss spawnedBoss = (GameObject.Instantiate(Resources.Load(prefabPath), spawnPoint, Quaternion.Euler(0f, Generator.Range(0f, 360f), 0f)) as GameObject).GetComponent<AIBoss>();
		if(spawnedBoss == null) {
			return null;
		}
		// The boss is never despawned by distance, skips the A* clamp and is treated as visible
		// before OnSpawn receives the variation.
		spawnedBoss.despawnDist = float.MaxValue;
		spawnedBoss.runAStarClamp = false;
		spawnedBoss.IsVisible = true;
		if (spawnedBoss is Boss_SpinFire) {
			(spawnedBoss as Boss_SpinFire).characterIndex = charVariationIndex;
		}
		spawnedBoss.OnSpawn(new EasyDictionary().Add("Variation", charVariationIndex));
		return spawnedBoss;
	}

	/// <summary>
	/// Forwards to the boss after the base handling; does nothing if no boss was spawned.
	/// </summary>
	protected override void Activate(IHavePlayer player) {
		base.Activate(player);
		if(subbedBoss == null) { return; }
		subbedBoss.Activate();
	}

	protected override void Deactivate (IHavePlayer player) {
		base.Deactivate(player);

		if(subbedBoss == null) { return; }
		subbedBoss.Deactivate();
	}
}
