/*
 * Spawns one emergency vehicle on the cop-chase patrol network ahead of the player. Run pauses the
 * regular vehicle spawner and picks a vehicle variation. It then walks the route from the link
 * nearest a point in front of the player, and along each walked link it pools hidden ordinary
 * vehicles that stand in the way. It spawns the emergency vehicle with an alert icon and turns the
 * spawner back on after a delay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EmergencyVehicleEvent : WorldEvent
{
	/// <summary>
	/// Loader index of the vehicle chosen for the current run, set at the start of Run.
	/// </summary>
	int vehicleIndex;

	public string[] vehicleTags = new string[] { "Ambulance", "FireTruck" };

	public float distFromPlayer = 120f;

	/// <summary>
	/// canSpawn fails when the closest cop-chase node is farther than this from the player.
	/// </summary>
	public float maxNodeDistFromPlayer = 200f;

	public float vehicleRenableDelay = 1f;

	public float alertIconOffset = 20f;

	/// <summary>
	/// When not -1, Run uses vehicleTags[overrideIndex] and then resets it to -1, so an override
	/// applies to a single spawn.
	/// </summary>
	public int overrideIndex = -1;

	public override bool canSpawn
	{
		get
		{
			// With no patrol manager or no nodes there is nowhere to place a vehicle, so the event
			// cannot fire.
			if ((Object)PatrolManager.instance == (Object)null || PatrolManager.nodes.Count == 0)
			{
				return false;
			}
			return base.canSpawn && Vector3.Distance(Player.Local.transform.position, PatrolManager.instance.GetClosestNode(Player.Local.transform.position, PatrolManager.TraverseType.CopChase).pos) <= maxNodeDistFromPlayer;
		}
	}

	public EmergencyVehicleEvent(float mincd, float maxcd, float inactivecd, float odds)
		: base(mincd, maxcd, inactivecd, odds)
	{
	}

	public override IEnumerator Run(Player p)
	{
		isRunning = true;
		// The regular vehicle spawner stays off for the whole run, and both exit paths turn it
		// back on.
		AIManager.DisableSpawnerOfType(AIManager.AIType.Vehicle);
		if (overrideIndex == -1)
		{
			vehicleIndex = Vehicle.GetIndex(vehicleTags[Generator.Range(0, vehicleTags.Length)]);
		}
		else
		{
			vehicleIndex = Vehicle.GetIndex(vehicleTags[overrideIndex]);
			overrideIndex = -1;
		}
		Vector3 pos = p.transform.position + p.transform.forward * distFromPlayer;
		PLink link = PatrolManager.instance.GetClosestLink(pos, PatrolManager.TraverseType.CopChase);
		if (link == null)
		{
			isRunning = false;
			AIManager.EnableSpawnerOfType(AIManager.AIType.Vehicle);
			yield break;
		}
		float prefspeed = Vehicle.LoaderInfo[vehicleIndex].prefSpeed;
		// This is the distance the vehicle covers while the player covers distFromPlayer at their
		// current speed, minus the gap to link.start. For example, 120 units at player speed 30
		// and prefSpeed 15 gives 120 / 30 * 15 = 60.
		float distLeftToCover = distFromPlayer / p.Speed * prefspeed;
		PNode currentNode = link.start;
		PLink currentLink = link;
		Vector3 lastPos = pos;
		distLeftToCover -= Vector3.Distance(lastPos, currentNode.pos);
		List<BoxCollider> allVehicleColliders = new List<BoxCollider>();
		// Collects the box colliders of all registered vehicles so that those standing on the
		// route can be cleared.
		foreach (AIBase rai in AIManager.RegisteredAI[AIManager.AIType.Vehicle])
		{
			VehicleCollider vc = rai.GetComponentInChildren<VehicleCollider>();
			if (!vc)
			{
				continue;
			}
			BoxCollider vbc = vc.GetComponent<BoxCollider>();
			if ((bool)vbc)
			{
				allVehicleColliders.Add(vbc);
			}
		}
		Vector3 dir = currentLink.B.pos - currentLink.A.pos;
		// The ray runs along the link, raised 5 units, and a hit within the link's length means
		// the vehicle sits on that stretch. Only vehicles IsVisible reports as unseen are pooled,
		// but every hit is dropped from the list so it is checked just once.
		Ray ray = new Ray(currentLink.A.pos + Vector3.up * 5f, dir.normalized);
		float raydist = dir.magnitude;
		float dist;
		for (int j = allVehicleColliders.Count - 1; j >= 0; j--)
		{
			if ((Object)allVehicleColliders[j] != (Object)null && allVehicleColliders[j].bounds.IntersectRay(ray, out dist) && dist <= raydist)
			{
				if (!AIManager.IsVisible(allVehicleColliders[j].gameObject, 15f))
				{
					allVehicleColliders[j].GetComponentInParent<AIBase>().ForcePool();
				}
				allVehicleColliders.RemoveAt(j);
			}
		}
		if (distLeftToCover > 0f || AIManager.IsVisible(currentNode.pos, 15f))
		{
			// Keeps advancing node by node while distance remains or the current node is reported
			// visible, and clears each new link the same way.
			while (distLeftToCover > 0f || AIManager.IsVisible(currentNode.pos, 15f))
			{
				currentLink = currentNode.GetNext(PatrolManager.TraverseType.CopChase, currentLink);
				// The next node is whichever end of the new link is not the current node.
				currentNode = ((currentLink.A != currentNode) ? currentLink.A : currentLink.B);
				distLeftToCover -= Vector3.Distance(lastPos, currentNode.pos);
				lastPos = currentNode.pos;
				dir = currentLink.B.pos - currentLink.A.pos;
				ray = new Ray(currentLink.A.pos + Vector3.up * 5f, dir.normalized);
				raydist = dir.magnitude;
				for (int i = allVehicleColliders.Count - 1; i >= 0; i--)
				{
					if ((Object)allVehicleColliders[i] != (Object)null && allVehicleColliders[i].bounds.IntersectRay(ray, out dist) && dist <= raydist)
					{
						if (!AIManager.IsVisible(allVehicleColliders[i].gameObject, 15f))
						{
							allVehicleColliders[i].GetComponentInParent<AIBase>().ForcePool();
						}
						allVehicleColliders.RemoveAt(i);
					}
				}
			}
		}
		// The vehicle is placed on the final node and link reached by the walk, so it continues
		// along the route from there.
		EasyDictionary data = new EasyDictionary(new Hashtable
		{
			{ "Pos", currentNode.pos },
			{ "AstarCheck", false },
			{ "Variation", vehicleIndex },
			{ "Node", currentNode },
			{ "Link", currentLink },
			{ "CanDestroy", true }
		});
		AIBase spawned = AIManager.SpawnAIOfType(AIManager.AIType.Vehicle, data);
		if ((bool)(Object)spawned)
		{
			spawned.alertIcon = AlertIcon.Claim("CarIcon", spawned.transform.position, true);
			spawned.alertOffset = alertIconOffset;
		}
		// The spawner returns only after vehicleRenableDelay seconds, and isRunning clears last.
		yield return new WaitForSeconds(vehicleRenableDelay);
		AIManager.EnableSpawnerOfType(AIManager.AIType.Vehicle);
		isRunning = false;
	}
}
