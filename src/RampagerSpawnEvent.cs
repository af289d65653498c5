/*
 * Spawns the Rampager boss from its Resources prefab at distFromPlayer in a random direction
 * around the player, facing roughly toward the player, and hands it the despawn distance. canSpawn
 * only adds a log line to the base check.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class RampagerSpawnEvent : WorldEvent
{
	public float activateOdds = 1f;

	public float distFromPlayer = 120f;

	public float despawnDist = 500f;

	public float toPlayerAngleVariance = 15f;

	public override bool canSpawn
	{
		get
		{
			if (base.canSpawn)
			{
				DC.Log("Rampager Spawn Check; PlayerTime: " + Player.Local.TimeInGame + "; SpawnTime: " + timeActiveAgain, DC.Person.All);
			}
			return base.canSpawn;
		}
	}

	public RampagerSpawnEvent(float mincd, float maxcd, float inactivecd, float odds)
		: base(mincd, maxcd, inactivecd, odds)
	{
	}

	public override IEnumerator Run(Player p)
	{
		DC.Log("Rampager Spawning!", DC.Person.All);
		Vector3 pos = p.transform.position + Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * p.transform.forward * distFromPlayer;
		// The heading toward the player is turned by a random angle within half the variance
		// either way. For example, 15 gives -7.5 to 7.5 degrees.
		Vector3 dir = Quaternion.AngleAxis(Random.Range((0f - toPlayerAngleVariance) / 2f, toPlayerAngleVariance / 2f), Vector3.up) * (p.transform.position - pos).normalized;
		AIBoss b = (Object.Instantiate(Resources.Load("GameAssets/Prefabs/AI/Bosses/Boss_Rampager"), pos, Quaternion.Euler(0f, Generator.Range(0f, 360f), 0f)) as GameObject).GetComponent<AIBoss>();
		// Stops here if the instantiated prefab has no AIBoss component.
		if ((Object)b == (Object)null)
		{
			yield break;
		}
		b.transform.forward = dir;
		b.despawnDist = despawnDist;
		b.runAStarClamp = false;
		b.IsVisible = true;
	}
}
