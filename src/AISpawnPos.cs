/*
 * Spawns one character of a set type when the local player comes within range, then turns itself
 * off for good. The range is taken from the matching spawner's despawn distance once AIManager is
 * initialised, and a roll against spawnOdds decides whether anything spawns.
 */
using UnityEngine;
using System.Collections.Generic;

public class AISpawnPos : MonoBehaviour {
	/// <summary>
	/// Static, so it outlives this object: a spawn point at a recorded position disables itself in
	/// Start and cannot spawn twice.
	/// </summary>
	static List<Vector3> spawnedPos = new List<Vector3>();
	public bool astarSnap = false;
	public AIManager.AIType aiType = AIManager.AIType.Pedestrian;
	public string characterID = "001";
	public float spawnOdds = 1f;
	public float despawnGrace = 50f;
	public float waitForDist = -1f;
	// Use this for initialization
	void Start () {
		if(spawnedPos.Contains(transform.position)) {
			gameObject.SetActive(false);
		}
	}
	void HasRunSpawn() {
		if(!spawnedPos.Contains(transform.position)) {
			spawnedPos.Add(transform.position);
		}
	}
	
	// Update is called once per frame
	void Update () {
		if(AIManager.instance == null) {
			return;
		}
		if(waitForDist == -1f && AIManager.instance != null && AIManager.instance.Initalized) {
			AISpawner Spawner = AIManager.FindSpawnerOfType(aiType);
			if(Spawner != null) {
				waitForDist = Spawner.despawnDist;
			}
		}
		if(waitForDist != -1f && Vector3.Distance(Player.Local.transform.position, transform.position) <= waitForDist) {
			DC.Log("Do spawn?");
			if(Generator.Range(0f, 1f) <= this.spawnOdds) {
				EasyDictionary ed = new EasyDictionary().Add("AstarCheck", this.astarSnap).Add("Pos", this.transform.position);
				if(!string.IsNullOrEmpty(this.characterID)) {
					CharacterInfo CI = CharacterManager.FindCharacter(characterID);
					if(CI != null) {
						ed.Add("Variation", CI.myIndex).Add("MarkToReload", true);
						DC.Log("Set variation?");
					}
				}
				AIBase Base = AIManager.SpawnAIOfType(this.aiType, ed);
				DC.Log("Did Spawn?");
				if(Base != null) {
					Base.gameObject.name = "SpawnedAI_" + this.characterID;
					if(this.characterID == "012") {
						Base.debug = true;
					}
				}
			}
			// Recorded and disabled whether or not the roll spawned anything, so each point gets
			// one attempt.
			HasRunSpawn();
			gameObject.SetActive(false);
		}
	}
}
