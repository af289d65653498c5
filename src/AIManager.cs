/*
 * Tracks AI agents per type, as live registered lists and inactive pools, drives the spawners
 * every frame and recycles agents that despawn. Start runs a coroutine that resets the static
 * tables, waits for level loading, the pathfinding graph and the local player, then initializes
 * the spawners; Update does nothing until that finishes. A despawned agent goes straight to the
 * pool if it is ready and off screen, otherwise into a waiting list that Update rechecks a few
 * entries per frame. Visibility is judged by projecting a point, pulled toward the player, into
 * the main camera's viewport.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AIManager : MonoBehaviour {
	/// <summary>
	/// Maps AI types to name strings; Rampager has no entry here.
	/// </summary>
	public static Dictionary<AIType, string> PrefabLookup = new Dictionary<AIType, string>
	{
		{AIType.Pedestrian, "Pedestrian" },
		{AIType.Soldier, "Soldier" },
		{AIType.Kamikaze, "Kamikaze" },
		{AIType.Tank, "Tank" },
		{AIType.LineBomber, "LineBomber" },
		{AIType.CarpetBomber, "CarpetBomber" },
		{AIType.Vehicle, "Vehicle" },
		{AIType.NukeBomber, "NukeBomber" },
		{AIType.Jumper, "Jumper" }
	};

	/// <summary>
	/// Live agents per type, added by RegisterAI and removed by DeregisterAI; static, so it is
	/// shared by every manager and emptied again whenever WaitForGrid runs.
	/// </summary>
	public static Dictionary<AIType, List<AIBase>> RegisteredAI = new Dictionary<AIType, List<AIBase>>();
	/// <summary>
	/// Inactive agents parked under poolParent; TakeFromPool hands out the oldest first.
	/// </summary>
	public static Dictionary<AIType, List<AIBase>> PooledAI = new Dictionary<AIType, List<AIBase>>();
	public static Vector2 GridDimensions = new Vector2(500, 500);
	public static AIManager instance;
	public GameObject poolParent;
	public AISpawner[] spawners;
	public static float minVehiclePool = 20;

	public AIBase[] Pool;
	bool Initing = false;
	public bool Initalized = false;
	/// <summary>
	/// Distance thresholds mapped to frame counts, read by GetPriorityFrames.
	/// </summary>
	public static Dictionary<float, int> PriorityLookup = new Dictionary<float, int>
	{
		{0, 1 },
		{80, 3 },
		{100, 4 },
		{120, 5 },
		{150, 7 },
		{200, 10 }
	};

	/// <summary>
	/// Agents that despawned while not ready to pool or still on screen; Update scans them
	/// round-robin from wtpIndex, wtpChecksPerCycle entries per frame.
	/// </summary>
	private static List<AIBase> WaitingToPool = new List<AIBase>();
	private int wtpIndex = 0;
	private int wtpChecksPerCycle = 5;
	public static float blockSize = 200;
	public static float roadBuffer = 30;
	public float vehicleDist = 50;

	void Start() {
		StartCoroutine(WaitForGrid());
	}

	IEnumerator WaitForGrid() {
		Initing = true;
		poolParent = new GameObject("PoolParent");
		// The parent is inactive, so anything pooled under it stays inactive in the hierarchy.
		poolParent.SetActive(false);
		instance = this;
		// Refilling from the enum guarantees both tables hold a list for every AIType, Rampager
		// included.
		RegisteredAI.Clear();
		PooledAI.Clear();
		WaitingToPool.Clear();
		foreach (AIType type in System.Enum.GetValues(typeof(AIType))) {
			RegisteredAI.Add(type, new List<AIBase>());
			PooledAI.Add(type, new List<AIBase>());
		}

		Bomber.alertShown = false;
		for (int i = 0; i < 13; i++) {
			yield return null;
		}
		// After a fixed 13-frame wait, keep yielding until the generator has no loaders left.
		while (Generator.active.Loaders > 0) {
			yield return null;
		}
		ProceduralGridMover.active.UpdateGraph();
		// The graph update must finish and a local player must exist before spawners can
		// initialize.
		while (ProceduralGridMover.active.updatingGraph || Player.Local == null) {
			yield return null;
		}

		for (int i = 0; i < spawners.Length; i++) {
			spawners[i].Init();
		}
		Initing = false;
		Initalized = true;
	}

	public static void PrintActive(AIType type) {
		if (RegisteredAI.ContainsKey(type)) {
			List<AIBase> ais = RegisteredAI[type];
			int Total = 0;
			int Visible = 0;
			foreach (AIBase ai in ais) {
				Total++;
				Visible += ai.IsVisible ? 1 : 0;
			}

			DC.Log(string.Format("Stats for Registered Total {0} Visible {1}", Total, Visible));
		}
	}

	/// <summary>
	/// A duplicate registration only logs an error; the agent is not added twice.
	/// </summary>
	public static void RegisterAI(AIBase ai) {
		if (!RegisteredAI.ContainsKey(ai.myAIType)) {
			RegisteredAI.Add(ai.myAIType, new List<AIBase>() { ai });
		} else if (RegisteredAI[ai.myAIType].Contains(ai)) {
			DC.Error("AI " + ai.name + " already registered?");
		} else {
			RegisteredAI[ai.myAIType].Add(ai);
		}
	}

	/// <summary>
	/// Even when the agent was not registered, it is still routed to pooling and may trigger a
	/// respawn.
	/// </summary>
	public static void DeregisterAI(AIBase ai) {
		if (!RegisteredAI.ContainsKey(ai.myAIType)) {
			DC.Error("Registered AIs don't contain key " + ai.myAIType + " to remove?");
			RegisteredAI.Add(ai.myAIType, new List<AIBase>());
		} else if (!RegisteredAI[ai.myAIType].Contains(ai)) {
			DC.Error("AI" + ai.name + " not registered?");
		} else {
			RegisteredAI[ai.myAIType].Remove(ai);
		}
		if (!ai.readyToPool || IsVisible(ai.gameObject, 15)) {
			WaitingToPool.Add(ai);
		} else {
			AddToPool(ai);
		}

		// Only the first enabled spawner of this type with SpawnOnDespawn spawns, so one despawn
		// yields at most one replacement.
		if (instance) {
			for (int i = 0; i < instance.spawners.Length; i++) {
				if (instance.spawners[i].Enabled && instance.spawners[i].myType == ai.myAIType && instance.spawners[i].SpawnOnDespawn) {
					instance.spawners[i].DoSpawn();
					break;
				}
			}
		}
	}

	/// <summary>
	/// Relies on instance being set, since it reads instance.poolParent.
	/// </summary>
	public static void AddToPool(AIBase ai) {
		if (!PooledAI.ContainsKey(ai.myAIType)) {
			DC.Error("Pool doesn't contain pool: " + ai.myAIType + ". Ignore this for the current build! I've got it fixed but I need to come back for a \"proper\" fix later");
			PooledAI.Add(ai.myAIType, new List<AIBase>());
		}
		ai.Reset();
		ai.gameObject.SetActive(false);
		ai.transform.parent = instance.poolParent.transform;
		PooledAI[ai.myAIType].Add(ai);
	}

	/// <summary>
	/// Returns null after logging when the pool is empty; otherwise removes and returns index 0.
	/// </summary>
	public static AIBase TakeFromPool(AIType type) {
		if (!PooledAI.ContainsKey(type) || PooledAI[type].Count == 0) {
			DC.Error("Pool doesnt have this requested AI?! " + type);
			return null;
		}
		AIBase ai = PooledAI[type][0];
		PooledAI[type].RemoveAt(0);
		return ai;
	}

	/// <summary>
	/// Uses the first spawner whose type matches; null when there is no manager or no such spawner.
	/// </summary>
	public static AIBase SpawnAIOfType(AIType type, EasyDictionary data) {
		if (!instance) {
			return null;
		}
		for (int i = 0; i < instance.spawners.Length; i++) {
			if (instance.spawners[i].myType == type) {
				return instance.spawners[i].ForceSpawn(data);
			}
		}
		return null;
	}

	public static AISpawner FindSpawnerOfType(AIType type) {
		for (int i = 0; i < instance.spawners.Length; i++) {
			if (instance.spawners[i].myType == type) {
				return instance.spawners[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Unlike FindSpawnerOfType, this and EnableSpawnerOfType change every spawner of the type.
	/// </summary>
	public static void DisableSpawnerOfType(AIType type) {
		for (int i = 0; i < instance.spawners.Length; i++) {
			if (instance.spawners[i].myType == type) {
				instance.spawners[i].CanSpawn = false;
			}
		}
	}

	public static void EnableSpawnerOfType(AIType type) {
		for (int i = 0; i < instance.spawners.Length; i++) {
			if (instance.spawners[i].myType == type) {
				instance.spawners[i].CanSpawn = true;
			}
		}
	}

	/// <summary>
	/// NukeBomber spawners are always skipped here and in EnableAll.
	/// </summary>
	public static void DisableAll(bool excludeVehicles = false) {
		for (int i = 0; i < instance.spawners.Length; i++) {
			if (instance.spawners[i].myType == AIType.NukeBomber) {
				continue;
			}
			if (excludeVehicles && instance.spawners[i].myType == AIType.Vehicle) {
				continue;
			}
			instance.spawners[i].CanSpawn = false;
		}
		DC.Log("All Disabled");
	}

	public static void EnableAll(bool excludeVehicles = false) {
		for (int i = 0; i < instance.spawners.Length; i++) {
			if (instance.spawners[i].myType == AIType.NukeBomber) {
				continue;
			}
			if (excludeVehicles && instance.spawners[i].myType == AIType.Vehicle) {
				continue;
			}
			instance.spawners[i].CanSpawn = true;
		}
		DC.Log("All Enabled");
	}

	/// <summary>
	/// Sends an instant-death damage event to each registered agent of the listed types within
	/// radius, measured as full 3D distance.
	/// </summary>
	public static void ClearArea(Vector3 center, float radius, IMessenger sender, params AIType[] types) {
		List<AIBase> tempAIs = new List<AIBase>();
		for (int i = 0; i < types.Length; i++) {
			if (!RegisteredAI.ContainsKey(types[i])) continue;
			if (RegisteredAI[types[i]].Count == 0) continue;
			tempAIs = RegisteredAI[types[i]];
			for (int j = 0; j < tempAIs.Count; j++) {
				if (Vector3.Distance(tempAIs[j].transform.position, center) > radius) continue;
				tempAIs[j].messenger.RecieveEvent(sender, "RecieveDamage", Messenger.Events.RecieveDamage.Build(10, "Instant_Death"));
			}
		}
	}

	/// <summary>
	/// Bombers and vehicles are left out; every other registered agent is flagged to clamp to the
	/// A* graph.
	/// </summary>
	public static void DoAIAstarCheck() {
		foreach (AIType type in RegisteredAI.Keys) {
			if (type == AIType.CarpetBomber) continue;
			if (type == AIType.LineBomber) continue;
			if (type == AIType.Vehicle) continue;
			foreach (AIBase ai in RegisteredAI[type]) {
				ai.runAStarClamp = true;
			}
		}
	}

	/// <summary>
	/// Only x and z are compared with the bounds, so height is ignored.
	/// </summary>
	public static void ClearAstarBounds(Bounds b) {
		List<AIBase> all = new List<AIBase>();
		foreach (AIType type in RegisteredAI.Keys) {
			if (type == AIType.CarpetBomber) continue;
			if (type == AIType.LineBomber) continue;
			if (type == AIType.Vehicle) continue;
			foreach (AIBase ai in RegisteredAI[type]) {
				if (!ai) { continue; }
				if (Mathf.Abs(b.center.x - ai.transform.position.x) >= b.extents.x) {
					continue;
				}
				if (Mathf.Abs(b.center.z - ai.transform.position.z) > b.extents.z) {
					continue;
				}
				// Keeps agents whose IsVisible flag is set but which the camera test reports as
				// off screen.
				if (!ai.IsVisible || IsVisible(ai.gameObject, 15)) continue;
				all.Add(ai);
			}
		}
		// ForcePool runs after the scan, outside the enumeration of RegisteredAI.
		foreach (AIBase ai in all) {
			ai.ForcePool();
		}
	}

	void Update() {
		// Nothing spawns or pools while there is no live local player or initialization is still
		// running.
		if (Player.Local == null || Player.Local.props.isDead || Initing) return;
		for (int i = 0; i < spawners.Length; i++) {
			spawners[i].Update(Time.deltaTime);
		}
		if (WaitingToPool.Count > 0) {
			// The list may have shrunk since last frame, so the saved index is wrapped first.
			wtpIndex = wtpIndex % WaitingToPool.Count;
			// At most five checks, stopping after the first agent pooled; with three waiting and
			// wtpIndex 2, it checks 2, 0, then 1.
			for (int i = 0; i < Mathf.Min(wtpChecksPerCycle, WaitingToPool.Count); i++) {
				if (WaitingToPool[wtpIndex].readyToPool) {
					if (!IsVisible(WaitingToPool[wtpIndex].gameObject, 15)) {
						AddToPool(WaitingToPool[wtpIndex]);
						WaitingToPool.RemoveAt(wtpIndex);
						break;
					}
				}
				wtpIndex = (wtpIndex + 1) % WaitingToPool.Count;
			}
		}
	}

	public static bool IsVisible(GameObject go, float offset = 15) {
		// Inactive objects always count as not visible.
		if(!go.activeInHierarchy) {
			return false;
		}

		return IsVisible(go.transform.position, offset);
	}

	public static bool IsVisible(Vector3 position, float offset = 15) {
		// The point is moved offset units toward the player before projecting, so an object about
		// 15 units past the screen edge can still count as visible.
		Vector3 dirFromPlayer = (position - Player.Local.transform.position).normalized;
		Vector3 offsetPos = position - dirFromPlayer * offset;
		Vector3 screenPos = Camera.main.WorldToViewportPoint(offsetPos);
		return screenPos.x > 0 && screenPos.x < 1 && screenPos.y > 0 && screenPos.y < 1;
	}

	public enum AIType {
		Pedestrian, Soldier, Tank, LineBomber, Kamikaze, CarpetBomber, Vehicle, NukeBomber, Jumper, Rampager
	}

	/// <summary>
	/// Picks the largest threshold not above distance: 130 gives 120, so 5 frames; 50 or any
	/// negative distance gives 0, so 1 frame.
	/// </summary>
	public static int GetPriorityFrames(float distance) {
		float currentHighest = 0;
		foreach (float range in PriorityLookup.Keys) {
			if (range < currentHighest) continue;
			if (range > distance) continue;
			currentHighest = range;
		}
		return PriorityLookup[currentHighest];
	}
}
