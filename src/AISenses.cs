/*
 * Decides whether the AI notices the local player, by sight within a distance and view cone with a
 * clear line, or by hearing within a radius; both fail while the player is dead.
 */
using UnityEngine;

public class AISenses : MonoBehaviour {
	[HideInInspector]
	public bool debug = false;
	Player pt = null;

	public float visionDist = 10f;
	public float visionAngle = 120f;
	public float listenDist = 20f;

	float d = -1f;

	void Start() {
		AIBase Base = GetComponent<AIBase>();
		if(Base) {
			debug = Base.debug;
		}
	}

	/// <summary>
	/// Distance to the player is computed at most once per frame; LateUpdate resets the -1 marker.
	/// </summary>
	public float dist {
		get {
			if(d == -1f) {
				d = Vector3.Distance(target.transform.position, transform.position);
			}
			return d;
		}
	}

	public Player target {
		get {
			if(pt == null) {
				pt = Player.Local;
			}
			return pt;
		}
	}

	void LateUpdate() {
		d = -1f;
	}

	public bool RunVisionCheck() {
		if(Player.Local.props.isDead) {
			return false;
		}
		if(dist <= visionDist) {
			if(Vector3.Angle(transform.forward, (Player.Local.transform.position - transform.position).normalized) <= (visionAngle / 2f)) {
				RaycastHit hit;
				// The sight line runs 2 units above both positions on layers 0 and 22; hitting
				// part of the player, or hitting nothing, counts as seen. visionAngle is the full
				// cone, so 120 allows 60 degrees each side.
				if(Physics.Linecast(transform.position + Vector3.up * 2f, Player.Local.transform.position + Vector3.up * 2f, out hit, (1 << 0) | (1 << 22))) {
					if(hit.collider.transform.root == Player.Local.transform) {
						return true;
					}
					//Did See player but not Players collider
					if(debug) {
						DC.Error("Tried to see Player, saw " + hit.collider.transform.root.name + " instead");
					}
					return false;
				}
				return true;
			}
		}
		return false;
	}

	public bool RunHearingCheck() {
		if(Player.Local.props.isDead) {
			return false;
		}
		// -1 means hearing from any distance.
		if(listenDist == -1f) {
			return true;
		}
		return (dist <= listenDist);
	}
}
