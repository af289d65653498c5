/*
 * Picks and starts random one-shot world events on a timer. `Start` clears the shared static list,
 * always adds the cop chase and emergency vehicle events, and adds the rampager event if a roll
 * passes its `activateOdds`. `Update` counts down only during live play past the tutorial
 * threshold. When the timer runs out it makes a weighted pick among events whose `canSpawn` holds.
 * The pick is then held back for its inactive time and maybe run as a coroutine, and the timer is
 * reset. `CopChaseEvent.Run` walks patrol links ahead of the player to an off-screen spawn point
 * and clears vehicles from that route. It then spawns a bandit followed by a spaced line of cops.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class WorldEventManager : MonoBehaviour {

	/// <summary>
	/// Static and shared; Start clears it, so a second manager rebuilds the same list.
	/// </summary>
	public static List<WorldEvent> oneShotEvents = new List<WorldEvent>();


    /// <summary>
    /// Seconds of countdown before the first pick.
    /// </summary>
    public float timeTilOneShotsActive = 10000;
    /// <summary>
    /// Constructor arguments are min cooldown, max cooldown, inactive cooldown and choose odds, so
    /// this event reschedules in 7 to 9 seconds and stays unavailable for 25 seconds of game time.
    /// </summary>
    public CopChaseEvent copChaseEvent = new CopChaseEvent(7, 9, 25, 0.5f);
    public EmergencyVehicleEvent emergencyVehicleEvent = new EmergencyVehicleEvent(7,9, 50, 0.5f);
    public RampagerSpawnEvent rampagerSpawnEvent = new RampagerSpawnEvent(7, 9, 40, 0.5f);
    private WorldEvent activeEvent;
    private float oneShotCd = 0;
    
    void Start() {
        oneShotCd = timeTilOneShotsActive;
        oneShotEvents.Clear();
        oneShotEvents.Add(copChaseEvent);
        oneShotEvents.Add(emergencyVehicleEvent);

        if (Random.Range(0f, 1f) <= rampagerSpawnEvent.activateOdds) {
            oneShotEvents.Add(rampagerSpawnEvent);
        }
    }

    void Update () {
        if (Player.Local == null) return;
        if (AIManager.instance == null || !AIManager.instance.Initalized) return;
		if (SaveData.TutorialLevel < 3000) return;
		// The countdown pauses while the player is dead.
		if (!Player.Local.props.isDead) {
			oneShotCd -= Time.deltaTime;
            if(oneShotCd <= 0) {
                // Only events whose canSpawn holds enter the pool, and their chooseOdds add up to
                // the draw's range.
                float totOdds = 0;
                var pooled = new List<WorldEvent>();
                foreach(var o in oneShotEvents) {
                    if (!o.canSpawn) continue;
                    totOdds += o.chooseOdds;
                    pooled.Add(o);
                }
                if (pooled.Count > 0) {
                    WorldEvent chosenEvent = null;
                    // Weighted draw: with two events at 0.5 each the total is 1, and a target of
                    // 0.7 passes the first at 0.5, then picks the second when the running sum
                    // reaches 1.0.
                    var target = Generator.Range(0, totOdds);
                    float currentOdds = 0;
                    for(int i = 0; i < pooled.Count; i++) {
                        if (pooled[i] == null) continue;
                        currentOdds += pooled[i].chooseOdds;
                        if (currentOdds >= target) {
                            chosenEvent = pooled[i];
                            break;
                        }
                    }
                    // If nothing was chosen, the countdown stays at or below zero and the pick is
                    // retried next frame.
                    if(chosenEvent != null) {
                        // The inactive window starts even when the roll below skips the run.
                        chosenEvent.timeActiveAgain = Player.Local.TimeInGame + chosenEvent.cdInactive;
                        // skipOdds is not set by the constructor, so it stays 0 unless changed.
                        // The event then runs unless the roll comes out exactly 0.
                        if (Random.Range(0f, 1f) > chosenEvent.skipOdds) {
                            // The coroutine runs on this manager, and Update does not check
                            // isRunning before starting another.
                            StartCoroutine(chosenEvent.Run(Player.Local));
                        }
                        // The next pick's delay comes from the chosen event's own cooldown range,
                        // so 7 to 9 seconds for the defaults.
                        oneShotCd = Generator.Range(chosenEvent.cdMin, chosenEvent.cdMax);
                    }
                }
            }
        }

    }
}

public class WorldEvent {

    public float cdMin;
    public float cdMax;
    public float cdInactive;
    public float chooseOdds;
    public float skipOdds;
    /// <summary>
    /// Backing field for timeActiveAgain.
    /// </summary>
    float tAA;

    public enum EventType {
        FocusedOneShot,
        WorldOneShot,
        FocusedOverride,
        WorldOverride,
    }
    public virtual bool isRunning { get; protected set; }
    public virtual bool canSpawn {
        get {
            // Compared against the player's in-game time; timeActiveAgain starts at 0, so the
            // event is available from the start.
            return Player.Local.TimeInGame >= timeActiveAgain;
        }
    }

    [HideInInspector]
    public float timeActiveAgain {
        get {
            return tAA;
        }
        set {
            tAA = value;
            // Only rampager events log when their reactivation time changes.
            if (this is RampagerSpawnEvent) {
                DC.Log("TimeActive set: " + tAA);
            }
        }
    }

    /// <summary>
    /// skipOdds is left at its default of 0 here.
    /// </summary>
    public WorldEvent(float mincd, float maxcd, float inactivecd, float odds) {
        cdMin = mincd;
        cdMax = maxcd;
        chooseOdds = odds;
        cdInactive = inactivecd;
    }

    /// <summary>
    /// The base run does nothing and finishes after one frame.
    /// </summary>
    public virtual IEnumerator Run(Player p) {
        yield return null;
    }
}

[System.Serializable]
public class CopChaseEvent : WorldEvent {
    public int minCops = 2;
    public int maxCops = 5;
    public float distFromPlayer = 120;
    public float maxNodeDistFromPlayer = 200;
    public float distBetweenBanditAndCops = 80;
    public float minDistBetweenCops = 40f;
    public float maxDistBetweenCops = 50f;
    public float vehicleRenableDelay = 1;
    public float alertIconOffset = 10f;
    /// <summary>
    /// Replaced in the constructor by the indices looked up for "Cop" and "Speeder".
    /// </summary>
    private int copVehicleIndex = 6;
    private int banditVehicleIndex = 7;

    public CopChaseEvent(float mincd, float maxcd, float inactivecd, float odds) : base(mincd, maxcd, inactivecd, odds) {
        copVehicleIndex = Vehicle.GetIndex("Cop");
        banditVehicleIndex = Vehicle.GetIndex("Speeder");
    }

    public override bool canSpawn {
        get {
            if (PatrolManager.instance == null || PatrolManager.nodes.Count == 0) return false;
            // The event also needs a cop chase patrol node within maxNodeDistFromPlayer of the
            // player.
            return base.canSpawn && Vector3.Distance(Player.Local.transform.position, PatrolManager.instance.GetClosestNode(Player.Local.transform.position, PatrolManager.TraverseType.CopChase).pos) <= maxNodeDistFromPlayer;
        }
    }

    public override IEnumerator Run(Player p) {
        isRunning = true;
        // The vehicle spawner stays disabled for the whole event and is turned back on both on the
        // early exit and at the end.
        AIManager.DisableSpawnerOfType(AIManager.AIType.Vehicle);
        var cPos = p.transform.position + p.transform.forward * distFromPlayer;
        var link = PatrolManager.instance.GetClosestLink(cPos, PatrolManager.TraverseType.CopChase);
        if (link == null) {
            isRunning = false;
            AIManager.EnableSpawnerOfType(AIManager.AIType.Vehicle);
            yield break;
        }
        float vehicleSpeed = Vehicle.LoaderInfo[copVehicleIndex].prefSpeed;
        // The route length the cops must lead by is the player's time to cover distFromPlayer,
        // multiplied by the cop speed. With 120, a player speed of 20 and a cop speed of 30 that
        // is 6 seconds, or 180 units.
        float distToCover = (distFromPlayer / p.Speed) * vehicleSpeed;
        PNode startNode = link.start;
        PLink nextLink = link;
        Vector3 lastPos = cPos;
        distToCover -= Vector3.Distance(lastPos, startNode.pos);
        var allVehicleCols = new List<BoxCollider>();
        // Box colliders of every registered vehicle are collected so that vehicles on the chosen
        // route can be cleared.
        foreach(var v in AIManager.RegisteredAI[AIManager.AIType.Vehicle]) {
            var vCol = v.GetComponentInChildren<VehicleCollider>();
            if(vCol) {
                var col = vCol.GetComponent<BoxCollider>();
                if (col) {
                    allVehicleCols.Add(col);
                }
            }
        }
        Vector3 dir;
        Ray ray;
        float raydist, rd;
        dir = nextLink.B.pos - nextLink.A.pos;
        // The ray runs 5 units above each link, from A towards B, and counts only hits within the
        // link's length. Off-screen vehicles it hits are pooled; visible ones are just dropped
        // from the list. Iterating backwards keeps RemoveAt from skipping entries.
        ray = new Ray(nextLink.A.pos + Vector3.up * 5, dir.normalized);
        raydist = dir.magnitude;
        for(int i = allVehicleCols.Count - 1; i >= 0; i--) {
            if (allVehicleCols[i] == null) continue;
            if(allVehicleCols[i].bounds.IntersectRay(ray, out rd) && rd <= raydist) {
                //render despawn
                if (!AIManager.IsVisible(allVehicleCols[i].gameObject)) {
                    allVehicleCols[i].GetComponentInParent<AIBase>().ForcePool();
                }
                allVehicleCols.RemoveAt(i);
                continue;
            }
        }
        float lineColor = 1f;
        lineColor -= 0.1f;
        if (distToCover > 0 || AIManager.IsVisible(startNode.pos)) {
            // The walk continues link by link while route length remains or the current node is on
            // screen, so the spawn node ends up far enough along and out of view.
            while (distToCover > 0 || AIManager.IsVisible(startNode.pos)) {
                nextLink = startNode.GetNext(PatrolManager.TraverseType.CopChase, nextLink);
                // The next node is whichever end of the new link is not the current node.
                startNode = nextLink.A == startNode ? nextLink.B : nextLink.A;
                distToCover -= Vector3.Distance(lastPos, startNode.pos);
                lastPos = startNode.pos;
                dir = nextLink.B.pos - nextLink.A.pos;
                ray = new Ray(nextLink.A.pos + Vector3.up * 5, dir.normalized);
                raydist = dir.magnitude;
                for(int i = allVehicleCols.Count - 1; i >= 0; i--) {
                    if (allVehicleCols[i] == null) continue;
                    if(allVehicleCols[i].bounds.IntersectRay(ray, out rd) && rd <= raydist) {
                        //render despawn
                        if (!AIManager.IsVisible(allVehicleCols[i].gameObject)) {
                            allVehicleCols[i].GetComponentInParent<AIBase>().ForcePool();
                        }
                        allVehicleCols.RemoveAt(i);
                    }
                }
                lineColor -= 0.1f;
            }
        }
        var bonusNode = startNode;
        var bonusLink = nextLink;
        // One is subtracted because one cop spawns right after the bandit; the loop below spawns
        // this many more.
        int copsToSpawn = Generator.Range(minCops, maxCops + 1) - 1;
        // The speed cancels, giving copsToSpawn times the average gap; with 3 cops and gaps of 40
        // to 50 that is 3 x 45 = 135 units.
        distToCover = (Vehicle.LoaderInfo[copVehicleIndex].prefSpeed * (copsToSpawn * (((minDistBetweenCops / vehicleSpeed) / 2f) + ((maxDistBetweenCops / vehicleSpeed) / 2f))));
        lineColor = 1f;
        // The route past the spawn node is also cleared for the length the cop line will take.
        // Spawning still uses startNode, not bonusNode.
        while (distToCover > 0) {
            bonusLink = bonusNode.GetNext(PatrolManager.TraverseType.CopChase, bonusLink);
            bonusNode = bonusLink.A == bonusNode ? bonusLink.B : bonusLink.A;
            distToCover -= Vector3.Distance(lastPos, bonusNode.pos);
            lastPos = bonusNode.pos;
            dir = bonusLink.B.pos - bonusLink.A.pos;
            ray = new Ray(bonusLink.A.pos + Vector3.up * 5, dir.normalized);
            raydist = dir.magnitude;
            for(int i = allVehicleCols.Count - 1; i >= 0; i--) {
                if (allVehicleCols[i] == null) continue;
                if(allVehicleCols[i].bounds.IntersectRay(ray, out rd) && rd <= raydist) {
                    //render despawn
                    if (!AIManager.IsVisible(allVehicleCols[i].gameObject)) {
                        allVehicleCols[i].GetComponentInParent<AIBase>().ForcePool();
                    }
                    allVehicleCols.RemoveAt(i);
                    continue;
                }
            }
            lineColor -= 0.1f;
        }

        // The same dictionary is reused for every spawn, with only the variation changed for the
        // cops, so all vehicles start on the same node and link.
        var spawnDict = new EasyDictionary();
        spawnDict.Set("Pos", startNode.pos);
        spawnDict.Set("AstarCheck", false);
        spawnDict.Set("Variation", banditVehicleIndex);
        spawnDict.Set("Node", startNode);
        spawnDict.Set("Link", nextLink);
        spawnDict.Set("CanDestroy", true);

        var newai = AIManager.SpawnAIOfType(AIManager.AIType.Vehicle, spawnDict);
        if(newai != null) {
            // Only the bandit gets an alert icon, and only if its spawn succeeded.
            newai.alertIcon = AlertIcon.Claim("CarIcon", newai.transform.position, true);
            newai.alertOffset = alertIconOffset;
        }
        // The lead delay is the gap distance divided by the cop speed, for example 80 / 30, which
        // is about 2.67 seconds.
        yield return new WaitForSeconds(distBetweenBanditAndCops / vehicleSpeed);
        spawnDict.Set("Variation", copVehicleIndex);
        AIManager.SpawnAIOfType(AIManager.AIType.Vehicle, spawnDict);
        while(copsToSpawn > 0) {
            // Each further cop waits a random time matching a 40 to 50 unit gap at the cop speed.
            yield return new WaitForSeconds(Generator.Range(minDistBetweenCops / vehicleSpeed, maxDistBetweenCops / vehicleSpeed));
            AIManager.SpawnAIOfType(AIManager.AIType.Vehicle, spawnDict);
            copsToSpawn--;
        }
        // The spawner comes back only after a short delay following the last cop.
        yield return new WaitForSeconds(vehicleRenableDelay);
        AIManager.EnableSpawnerOfType(AIManager.AIType.Vehicle);
        isRunning = false;
    }
}
