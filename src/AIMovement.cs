/*
 * Moves a pooled AI character along a path, turns it toward where it is going and hands it to
 * physics when it dies. SetTarget sends a request to the A* Seeker, and OnPathComplete claims the
 * result and picks a starting waypoint; SetPath instead installs a fixed point list that takes
 * precedence. Each frame that the character is alive and visible, Update spends speed times delta
 * time along the waypoints. Reaching the end runs DestinationReached, whose callback may supply
 * the next path. Kill and Leap take control away through canMove, isGrounded and isDead, and Reset
 * restores walking state for reuse.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Pathfinding;

public class AIMovement : AIBase {
	public float minSpeed = 5f;
	public float maxSpeed = 5f;
	public float knockbackSpeed = 60f;
	public float knockBackVerticalMod = 0.5f;
	public float knockBackRotationMultiplier = 10f;
	public float timeTilPool = 2f;

	private float kbTimer = 0f;
	private GameObject AttachedParticle;

	public int cIndex = 0;
	private Rigidbody r;
	private Rigidbody rBody {
		get {
			if(!r) { r = GetComponent<Rigidbody>(); }
			return r;
		}
	}

	public List<Vector3> overridePath = null;
	Path currentPath = null;
	/// <summary>
	/// A fixed override path wins over the seeker path; null means there is nothing to walk.
	/// </summary>
	private List<Vector3> path {
		get {
			if(overridePath != null) {
				return overridePath;
			}
			if(currentPath != null) {
				return currentPath.vectorPath;
			}
			return null;
		}
	}

	public Seeker seeker;
	Vector3 lastFallPos = Vector3.zero;

	public UnityEngine.Events.UnityAction<AIMovement> onDestinationReached;
	public UnityEngine.Events.UnityAction<AIMovement> onInvalidPath;
	public UnityEngine.Events.UnityAction<AIMovement> onValidPath;

	protected float speed = -1f;
	[HideInInspector]
	public bool canMove = true;
	public float turningSpeed = 5f;

	private GameObject cachedFlyAwayer;

	/// <summary>
	/// A thrown body stays out of the pool until its flight timer runs out, on top of the base
	/// conditions.
	/// </summary>
	public override bool readyToPool {
		get {
			return base.readyToPool && kbTimer <= 0f;
		}
	}

	// Use this for initialization
	protected override void Start () {
		base.Start();

		seeker = GetComponent<Seeker>();
		if(seeker == null) { seeker = gameObject.AddComponent<Seeker>(); }
		if(speed == -1f && !(this is Vehicle)) {
			speed = Generator.Range(minSpeed, maxSpeed);
		}
	}
	public override void OnSpawn (EasyDictionary ed = null)
	{
		base.OnSpawn(ed);
		if(!(this is Vehicle)) {
			speed = Generator.Range(minSpeed, maxSpeed);
		}
		if(ed != null && ed.Has<Vector3>("JumpDir")) {
			transform.forward = ed.Get<Vector3>("JumpDir", transform.forward);
			// Missing values default to magnitude 10, no scale growth, the knockBackVerticalMod
			// vertical, normal gravity and a killable jump.
			StartCoroutine(this.Leap(
				ed.Get<Vector3>("JumpDir", transform.forward),
				ed.Has<float>("JumpMag") ? ed.Get<float>("JumpMag") : 10f,
				ed.Has<float>("JumpScale") ? ed.Get<float>("JumpScale") : -1f,
				ed.Has<float>("JumpMod") ? ed.Get<float>("JumpMod") : -1f,
				ed.Has<float>("JumpGrav") ? ed.Get<float>("JumpGrav") : 1f,
				ed.Has<bool>("JumpInvincible") ? ed.Get<bool>("JumpInvincible") : false
			));
		}
	}
	public override void Reset ()
	{
		base.Reset();
		if(col != null) { col.gameObject.layer = 11; }
		if(AttachedParticle) {
			Destroy(AttachedParticle);
		}
		kbTimer = 0f;
		if(currentPath != null) {
			currentPath.Release(this);
			currentPath = null;
		}
		cIndex = 0;
		overridePath = null;
		DoRepath = false;
		canMove = true;
		if(rBody) {
			rBody.isKinematic = true;
			rBody.useGravity = false;
		}
		if(cachedFlyAwayer) {
			Collider dCol = cachedFlyAwayer.GetComponent<Collider>();
			if(dCol) {
				dCol.isTrigger = true;
			}
		}
		isGrounded = true;
	}
	public override void ForcePool ()
	{
		kbTimer = 0f;
		base.ForcePool ();
	}
	// Update is called once per frame
	protected override void Update () {
		if(isDead) {
			if(HasPriority && Generator.active != null && !isGrounded && rBody != null) {
				//If the gameobject keeps falling it would never become poolable,
				//		so pool it once it drops below the ground or stops moving
				if(rBody.velocity.y < 0) {
					// Dropping below the generated ground height, or not moving since the last
					// falling frame, ends the fall; otherwise the position is kept for the next
					// check.
					if(Generator.active.getHeight(transform.position) > transform.position.y) {
						ForcePool();
					} else if(transform.position == lastFallPos) {
						ForcePool();
					} else {
						lastFallPos = transform.position;
					}
				}
			}
			if(kbTimer > 0) {
				kbTimer -= Time.deltaTime;
			}
			base.Update();
			return;
		} else if(!IsVisible) {
			base.Update();
			return;
		}

		if(canMove && path != null && path.Count > 0 && cIndex < path.Count) {
			float targetDist = speed * Time.deltaTime;

			CalculateNextPos(targetDist, transform.position);

			if(anim) {
				anim.SetFloat(AIBase.NormSpeedHash, 1f);
			}
			// While DoRepath is set, each moving frame requests a fresh path to the stored target;
			// SetTarget drops calls while one is pending, so requests run one at a time.
			if(DoRepath) {
				SetTarget(repath, true, true);
			}
		} else {
			if(anim) {
				anim.SetFloat(AIBase.NormSpeedHash, 0f);
			}
		}
		base.Update();
	}
	/// <summary>
	/// Picks the waypoint to head for after spending dist, skipping points the character has passed
	/// or faces away from. Flat distances are always measured from the current position; a point
	/// nearer than dist is passed and the rest is carried on, else the first point within
	/// dirAngleMin of facing yields the next index. Reaching the last point returns it, or the
	/// index after the first rejected point. Example with four points and dist 0.1: point 0 is two
	/// units behind and point 1 ten degrees off, so the backup is 1 and the result is 2.
	/// </summary>
	int GetNextIndex(float dist, int ix = 0, float dirAngleMin = 30f, int bckUpI = -1) {
		float ix_dist = Vector3.Distance(transform.position, new Vector3(path[ix].x, transform.position.y, path[ix].z));
		if(ix == path.Count - 1) {
			//At end, we can't move that way
			if(bckUpI == -1) {
				return ix;
			}
			return bckUpI;
		} else if(dist > ix_dist) {
			float overFlow = dist - ix_dist;
			return GetNextIndex(overFlow, ix + 1, dirAngleMin, -1);
		} else if(Vector3.Angle(transform.forward, (path[ix] - transform.position).normalized) <= dirAngleMin) {
			//Moving to this index within current Dir Limits
			return ix + 1;
		}
		//All previous try to move too far
		if(bckUpI == -1) {
			bckUpI = ix + 1;
		}
		return GetNextIndex(0, ix + 1, dirAngleMin, bckUpI);
	}
	/// <summary>
	/// Spends dist along the path recursively, keeping lastPos height so path following never
	/// changes y; speed 5 at 0.02 seconds gives 0.1. Passing a waypoint only advances cIndex and
	/// recurses with the overflow measured from it; the last step then moves from the current
	/// position toward the new target.
	/// </summary>
	void CalculateNextPos(float dist, Vector3 lastPos) {
		float tDist = Vector3.Distance(lastPos, new Vector3(path[this.cIndex].x, lastPos.y, path[this.cIndex].z));

		// Overshooting the last point snaps onto it and hands the unused distance to
		// DestinationReached, so a path set by the callback is followed in the same frame.
		if(dist > tDist && this.cIndex == this.path.Count - 1) {
			RotateTowards((new Vector3(path[cIndex].x, lastPos.y, path[cIndex].z) - transform.position).normalized);
			transform.position = new Vector3(path[cIndex].x, lastPos.y, path[cIndex].z);
			this.DestinationReached(this.onDestinationReached, dist - tDist);
		} else if(dist > tDist) {
			float overFlow = dist - tDist;
			this.cIndex++;
			CalculateNextPos(overFlow, new Vector3(path[this.cIndex - 1].x, lastPos.y, path[this.cIndex - 1].z));
		} else {
			Vector3 dir = (new Vector3(path[cIndex].x, lastPos.y, path[cIndex].z) - transform.position).normalized;
			transform.position += dir * dist;
			RotateTowards(dir);
		}
	}

	public void RotateTowards(Vector3 dir, bool force = false) {
		if(dir == Vector3.zero) {
			return;
		}
		Quaternion currRot = transform.rotation, tarDir = Quaternion.LookRotation(dir);
		if(!force) {
			// Without force it eases turningSpeed times delta time of the way each frame (5 at
			// 0.02 seconds is a tenth) and keeps only yaw; force snaps at once, pitch included.
			currRot = Quaternion.Slerp(currRot, tarDir, turningSpeed * Time.deltaTime);
			Vector3 euler = currRot.eulerAngles;
			euler.z = 0;
			euler.x = 0;
			currRot = Quaternion.Euler(euler);
		} else {
			currRot = tarDir;
		}
		transform.rotation = currRot;
	}

	public void DestinationReached(UnityEngine.Events.UnityAction<AIMovement> callback = null, float leftOver = -1f) {
		// Characters other than pedestrians, vehicles and bosses that arrive while the local
		// player is dead and out of view (AIManager.IsVisible with 15) are killed instead.
		if(!(this is Pedestrian) && !(this is Vehicle) && !(this is AIBoss) && Player.Local.props.isDead && !AIManager.IsVisible(this.gameObject, 15f)) {
			Kill(new EasyDictionary());
			return;
		}
		this.cIndex = 0;
		if(currentPath != null) {
			currentPath.Release(this);
			currentPath = null;
		}
		overridePath = null;
		if(callback != null) {
			callback.Invoke(this);
		}
		if(path != null && leftOver != -1f) { //Check again in case callback added a new path
			this.CalculateNextPos(leftOver, transform.position);
		}
	}

	/// <summary>
	/// Replaces any seeker path with a fixed point list, which needs at least one point. With
	/// startingIndex -1 the start is one past GetNextIndex, clamped to the last point.
	/// </summary>
	public void SetPath(List<Vector3> newPath, int startingIndex = -1) {
		if(currentPath != null) {
			currentPath.Release(this);
			currentPath = null;
		}
		overridePath = newPath;
		DoRepath = false;
		cIndex = startingIndex;
		if(cIndex == -1) {
			this.cIndex = Mathf.Min(GetNextIndex(speed * Time.deltaTime) + 1, path.Count - 1);
		}
	}

	public void SetTarget(Vector3 destination, bool checkForNode = true, bool clampToHeightMap = true) {
		if(makingPath) { return; }
		makingPath = true;
		overridePath = null;
		if(checkForNode) {
			if(debug) {
				NNInfo nearest = AstarPath.active.GetNearest(transform.position, new NNConstraint { walkable = true, constrainWalkability = true });
				DC.Log(string.Format("{0} {1} {2}", transform.position, nearest.clampedPosition, nearest.node.position));
			}
			repath = destination;
			DoRepath = true;
			// The start snaps to the nearest walkable node, and the destination, moved to the
			// character's height, snaps to the nearest node; the result arrives in OnPathComplete.
			seeker.StartPath(AstarPath.active.GetNearest(transform.position, new NNConstraint { walkable = true, constrainWalkability = true }).clampedPosition, checkForNode ? AstarPath.active.GetNearest(new Vector3(destination.x, transform.position.y, destination.z)).clampedPosition : new Vector3(destination.x, transform.position.y, destination.z), OnPathComplete);
		} else {
			// Without snapping, the path is one point at the destination, on the generated ground
			// height if available, and is walked from the next frame.
			overridePath = new List<Vector3> { new Vector3(destination.x, (clampToHeightMap && Generator.active != null ? Generator.active.getHeight(destination) : transform.position.y), destination.z) };
			DoRepath = false;
			makingPath = false;
			cIndex = 0;
		}
	}

	Vector3 repath = Vector3.zero;
	bool DoRepath = false;
    

	protected override void Kill (EasyDictionary FromEventData)
	{
		if(isDead) { return; }
		
		base.Kill(FromEventData);

		Vector3 dir = (transform.position - Player.Local.transform.position).normalized;
		// y is replaced, not added, so the push is not unit length: with the player level and dir
		// (1,0,0) it becomes (1,0.5,0), an impulse of (60,30,0) with the defaults.
		dir.y = knockBackVerticalMod;
		FlyAway(this.gameObject, dir, knockbackSpeed);
	}

	/// <summary>
	/// Jumps along a hand-integrated arc with movement off until landing on the generated ground.
	/// dir.y becomes yMod, or knockBackVerticalMod for -1. A toScale other than -1 starts the
	/// character at scale 0.01 and grows it 3 per second toward toScale. makeUnkillable sets isDead
	/// for the flight, so Kill returns early. The first frame always runs because the start height
	/// is set one unit below.
	/// </summary>
	protected IEnumerator Leap(Vector3 dir, float magnitude, float toScale = -1f, float yMod = -1f, float gravMultiplier = 1f, bool makeUnkillable = false) {
		dir.y = (yMod == -1f ? knockBackVerticalMod : yMod);
		Vector3 velocity = dir * magnitude;

		if(toScale != -1f) {
			transform.localScale = Vector3.one * 0.01f;
		}
		canMove = false;
		isGrounded = false;
		if(makeUnkillable) {
			this.isDead = true;
		}
		bool hasSetAnim = false;
		float curHeight = transform.position.y - 1f;
		while(transform.position.y > curHeight) {
			transform.position += velocity * Time.deltaTime;
			velocity.y += Physics.gravity.y * gravMultiplier * Time.deltaTime;

			if(transform.localScale.x < toScale) {
				transform.localScale = Vector3.one * Mathf.Clamp(transform.localScale.x + Time.deltaTime * 3f, 0f, toScale);
			}
			yield return null;

			curHeight = Generator.active.getHeight(transform.position);
			if(!hasSetAnim) {
				anim.SetInteger(AIBase.DeathHash, 1);
				hasSetAnim = true;
			}
		}
		if(transform.localScale.x < toScale) {
			transform.localScale = Vector3.one * toScale;
		}
		transform.position = new Vector3(transform.position.x, curHeight, transform.position.z);
		anim.SetInteger(AIBase.DeathHash, 0);
		isGrounded = true;
		canMove = true;
		this.HasPriority = true;
		if(makeUnkillable) {
			this.isDead = false;
		}
		this.Update();
	}

	/// <summary>
	/// Turns the character into a thrown physics body: a solid collider, a non-kinematic rigidbody
	/// with gravity, an impulse and random torque, and a kbTimer that delays pooling. With no
	/// collider it stops after the animation and layer change.
	/// </summary>
	protected void FlyAway(GameObject toFly, Vector3 dir, float speed) {
		if(anim != null) {
			anim.SetInteger(AIBase.DeathHash, 1);
		}
		if(col != null) {
			col.gameObject.layer = 0;
		}
		Vector3 flyDir = dir * speed;
		Collider dCol = col == null ? GetComponent<Collider>() : col;
		if(dCol) {
			dCol.isTrigger = false;
		} else {
			return;
		}
		if(!rBody) {
			r = gameObject.AddComponent<Rigidbody>();
		}
		if(r) {
			r.isKinematic = false;
			r.useGravity = true;
			r.AddForce(dir * speed, ForceMode.Impulse);
			r.AddTorque((new Vector3(Generator.Range(-1, 1), Generator.Range(-1, 1), Generator.Range(-1, 1))) * knockBackRotationMultiplier, ForceMode.Force);
		}
		AttachedParticle = Rampage_Tools.AttachParticle("TankTNT_Trail", transform);
		isGrounded = false;
		cachedFlyAwayer = toFly;
		kbTimer = timeTilPool;
	}

	public bool makingPath = false;

	/// <summary>
	/// Seeker callback. makingPath is cleared first so callbacks can request again. An error path,
	/// an empty one, or a single point within about 1.41 units (square distance under 2) is
	/// invalid. A valid path is claimed so the pathfinding pool keeps it until released, and its
	/// start index comes from GetNextIndex clamped to the last point.
	/// </summary>
	void OnPathComplete (Path p) {
		makingPath = false;
		if(currentPath != null) {
			if(debug) {
				DC.Error("Pathing null path");
			}
			currentPath.Release(this);
			currentPath = null;
		}
		if(p.vectorPath.Count <= 1 && !p.error) {
			if(debug) {
				DC.Error("Pathing " + p.vectorPath.Count + " points");
			}
			if(p.vectorPath.Count == 1) {
				if(debug) {
					DC.Log((transform.position - p.vectorPath[0]).sqrMagnitude);
				}
				if((transform.position - p.vectorPath[0]).sqrMagnitude < 2f) {
					DestinationReached(onInvalidPath);
					return;
				}
			} else {
				DestinationReached(onInvalidPath);
				return;
			}
		}
		if(p.error) {
			if(debug) {
				DC.Error("Pathing error! " + p.errorLog);
			}
			DestinationReached(onInvalidPath);
			return;
		} 
		if(onValidPath != null) {
			onValidPath.Invoke(this);
		}
		if(debug) {
			DC.Log(p.vectorPath.Count);
		}
		currentPath = p;
		currentPath.Claim(this);
		cIndex = Mathf.Min(GetNextIndex(speed * Time.deltaTime), path.Count - 1);
		UpdateFlockNode(false);
	}
}
