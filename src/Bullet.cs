/*
 * Moves a projectile by hand each frame and blows it up when it falls to the terrain height plus
 * an offset, or when it touches something outside its own hierarchy and its shooter's. `Fire` sets
 * the velocity and the shooter. `Start` makes the body kinematic and frozen, so only `Update`
 * moves it. `Update` also adds gravity, capped at a terminal fall speed, and can scale a shadow
 * projector by how far the bullet has dropped. `Explode` sends damage and plays sounds, then
 * spawns the explosion visuals and optional fire, and finally destroys the bullet.
 */
using UnityEngine;

public class Bullet : MonoBehaviour {
	/// <summary>
	/// Offset added to the terrain height; the bullet detonates once it descends to terrain height
	/// plus this value.
	/// </summary>
	public float explodeAtHeight = 0;
	/// <summary>
	/// Cap on downward speed, as a magnitude; starting from rest with gravityAccel 9.8 the cap of
	/// 20 is reached after about 2.04 seconds.
	/// </summary>
	public float termYVelocity = 20;
	public float gravityAccel = 9.8f;
	public float explosionRange = 20;
    public bool isAI = false;
    public bool upIsForward = false;
    public bool createFire = false;
    public string assetCatalogLookup = string.Empty;

	public string onDropCatalogLookup = string.Empty;
	public string explodeCatalogLookup = string.Empty;
	public string explodeLibraryLookup = "Boom_Large";
    public MonoMessenger source { get; set; }
    public bool lockForward = true;
    /// <summary>
    /// Used only when assetCatalogLookup is empty: an explosionRange of 45 or more spawns
    /// "Bomber_Explosion", smaller ranges spawn "TankTNT".
    /// </summary>
    private float rangeForLargeExplo = 45;
    public Projector proj;
    public bool shadowShrinks = true;
    public float shadowMinOrthSize = 15f;
    public float shadowMaxOrthSize = 30f;
    public float shadowDistFromGroundTilMaxSize = 50f;
	protected Vector3 velocity;
    /// <summary>
    /// World height captured in Start; the shadow scaling measures the drop from this height.
    /// </summary>
    private float defaultYPos = -1f;

	void Start() {
		var rbody = GetComponent<Rigidbody>();
		if(!rbody) {
			rbody = gameObject.AddComponent<Rigidbody>();
		}
		if(rbody) {
			// A negative threshold keeps the body from going to sleep. Kinematic plus FreezeAll
			// stops physics moving it, so all motion comes from Update.
			rbody.sleepThreshold = -1;
			rbody.constraints = RigidbodyConstraints.FreezeAll;
			rbody.isKinematic = true;
		}
        defaultYPos = transform.position.y;

        if (!string.IsNullOrEmpty(onDropCatalogLookup)) {
            // The drop sound uses the bullet's x and z but the local player's height, or 0 when
            // there is no local player.
            AudioManager.PlaySoundEffect(onDropCatalogLookup, new Vector3(transform.position.x, (Player.Local != null ? Player.Local.transform.position.y : 0), transform.position.z));
		}
        // Start only fills source when Fire has not already set it, so a shooter passed to Fire is
        // kept.
        if (source == null) {
            source = GetComponent<MonoMessenger>();
        }
	}
	
	// Update is called once per frame
	void Update () {
        // Position moves before gravity changes the velocity, so this frame's gravity only shows
        // up in the next frame's step.
        transform.position += velocity * Time.deltaTime;

        if (lockForward) {
            // lockForward wins over upIsForward; the upIsForward branch runs only when lockForward
            // is false.
            transform.forward = this.velocity.normalized;
        }
        else if (upIsForward) {
            transform.rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);
            // After LookRotation points forward along the velocity, pitching 90 degrees about
            // local x turns local up to face the direction of travel.
            transform.Rotate(90, 0, 0);
        }
        // Example: with velocity.y at -19.9, gravity 9.8 and a 0.02 s frame, the new value of
        // -20.096 is clamped to -20.
        velocity.y = Mathf.Max(-termYVelocity, velocity.y - gravityAccel * Time.deltaTime);

        if (proj) {
            // offset runs from 0 at the starting height to 1 at the absolute height
            // shadowDistFromGroundTilMaxSize; with a start of 100 and 50, a bullet at y 75 gives
            // (100-75)/(100-50) = 0.5.
            float offset = Mathf.Clamp((defaultYPos - transform.position.y) / (defaultYPos - shadowDistFromGroundTilMaxSize), 0, 1);
            // When shrinking, size = max*(1-offset) + min*offset, so with the default 30 and 15 it
            // goes from 30 down to 15 as offset goes from 0 to 1; otherwise it grows from 15 to
            // 30.
            proj.orthographicSize = shadowMaxOrthSize * (shadowShrinks ? 1f - offset : offset) + shadowMinOrthSize * (shadowShrinks ? offset : 1f - offset);
        }

		// Blow up if below height
		if(velocity.y < 0) {
			// The height test runs only while descending, so a bullet still rising below the
			// threshold does not detonate.
			var pos = transform.position;
			var target = Generator.active.getHeight(pos) + explodeAtHeight;
			if(pos.y <= target) {
				// The bullet snaps up to the threshold height first, so the effects and damage
				// happen at ground level and not below it.
				pos.y = target;
				transform.position = pos;
				// explode!
				Explode();
			}
		}
	}

	/// <summary>
	/// dir is not normalized here, so the launch speed is speed times dir's length. Until Fire is
	/// called the velocity is zero and the bullet only falls under gravity.
	/// </summary>
	public void Fire(Vector3 dir, float speed, MonoMessenger source) {
		velocity = dir * speed;
		this.source = source;
	} 

	void Explode() {
        // For AI shooters, damage goes straight to the shooter's own messenger as a received
        // event, and the method returns at once, before any of the sound, effect and destroy steps
        // below.
        if (isAI) {
            (source as AIBase).messenger.RecieveEvent(source, "RecieveDamage", Messenger.Events.RecieveDamage.Build(1, "Explosion_Bullet"));
            return;
        }
        else {
            if (GameMenuInstance.active != null) {
                GameMenuInstance.active.TryShock(transform.position, explosionRange);
            }
            // Damage goes to every receiver within explosionRange, with source as the sender.
            Messenger.Global.SendMessageInRange(transform.position, explosionRange, source, Messenger.Events.RecieveDamage.Build(1, "Explosion_Bullet"));
        }

        if (!string.IsNullOrEmpty(explodeCatalogLookup)) {
            AudioManager.PlaySoundEffect(explodeCatalogLookup, transform.position);
        }
        // explodeLibraryLookup defaults to "Boom_Large", so an explosion sound plays unless it is
        // cleared.
        if (!string.IsNullOrEmpty(explodeLibraryLookup)) {
            AudioManager.PlaySoundEffect(explodeLibraryLookup, transform.position, true);
        }

		// A range of zero or less skips the explosion visual entirely.
		if(explosionRange > 0) {
			GameObject explosion;
			if(!string.IsNullOrEmpty(assetCatalogLookup)){
				explosion = AssetCatalog.Instantiate(assetCatalogLookup, transform.position);
			} else{
				if(explosionRange >= rangeForLargeExplo) {
					explosion = AssetCatalog.Instantiate("Bomber_Explosion", transform.position);
				} else {
					explosion = AssetCatalog.Instantiate("TankTNT", transform.position);
				}
				// Only the fallback prefabs are given a 3 second lifetime here; a prefab from
				// assetCatalogLookup is left as spawned.
				if(explosion) {
					Destroy(explosion.gameObject, 3);
				} 
			}
		}

        if (createFire) {
            var pos = transform.position;
            if (Generator.active != null) {
                // When a terrain generator exists, the fire is dropped to the terrain height under
                // the bullet.
                pos.y = Generator.active.getHeight(pos);
            }
            Instantiate(Resources.Load("Particles/Prefabs_Particles/ArenaBomberFire"), pos, Quaternion.identity);
        }

		Destroy(gameObject);
	}

	public void OnTriggerEnter(Collider other) {
        // A missing source is only logged; the checks below still run, and the shooter-hierarchy
        // test is then skipped.
        if(source == null) {
            DC.Error("No source for " + gameObject.name);
        }
		if (!enabled) return;
		// Hits are ignored on anything sharing this bullet's root or the shooter's root, on magnet
		// hitboxes, and on objects tagged "Voxel".
		if( other.gameObject.transform.root == gameObject.transform.root ||
            (source != null && other.gameObject.transform.root == source.transform.root)) return;
		if(other.gameObject.GetComponent<MagnetHitbox>() != null) return;
		if(other.gameObject.tag == "Voxel") return;

		DC.Log("Bullet hit: " + other.gameObject.name + " thru trigger");
		Explode();
	}
	
	public void OnCollisionEnter(Collision col) {
        if (source == null) {
            DC.Error("No source for " + gameObject.name);
        }
        if (!enabled) return;
        // Unlike the trigger path, collisions also bail out if either object has been destroyed,
        // and they do not filter the "Voxel" tag.
        if (!gameObject || !col.gameObject) return;
		if (col.gameObject.transform.root == gameObject.transform.root ||
            (source != null && col.gameObject.transform.root == source.transform.root)) return;
		if(col.gameObject.GetComponent<MagnetHitbox>() != null) return;
		
		DC.Log("Bullet hit: " + col.gameObject.name + " thru collision");
		Explode();
	}
}
