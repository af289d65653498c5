/*
 * Gives a vehicle AI a kinematic hitbox. Contacts send "Collide_Vehicle" damage from the owning
 * AI, and only to the local player or to other AI, following the vehicle's destroy rules. `Start`
 * finds the owner and copies its `canDestroy` and parked state. On kill, an owned hitbox forwards
 * the damage to its owner. One with no owner runs the explosion, sound and effect from the
 * matching vehicle info.
 */
using UnityEngine;

public class VehicleCollider : BuildingBase {
    public MonoMessenger source { get; private set; }
    public bool canDestroy = false;
    public bool isActive = false;
    public bool DoVibration;
    
	public override void Start () {
        base.Start();
		// The owner is the nearest AIBase among the parents; it stays null when there is none, and
		// then contacts are ignored.
		source = GetComponentInParent<AIBase>();
        var rbody = GetComponent<Rigidbody>();
        if (!rbody) {
            rbody = gameObject.AddComponent<Rigidbody>();
        }
        if (rbody) {
            rbody.sleepThreshold = -1;
            rbody.constraints = RigidbodyConstraints.FreezeAll;
            rbody.isKinematic = true;
        }
        // canDestroy and isActive are copied once here; a parked vehicle's hitbox stays inactive
        // unless isActive is changed later.
        if (source is Vehicle) {
            canDestroy = (source as Vehicle).canDestroy;
            isActive = !(source as Vehicle).isParked;
        }
	}

    public void OnTriggerEnter(Collider other) {
        // Looked up from the other root's children before the guards run; it decides the
        // vehicle-versus-vehicle rules.
        var otherVeh = other.transform.root.GetComponentInChildren<Vehicle>();
        if (source == null) return;
        if (!isActive) return;
        if (other.gameObject.transform.root == gameObject.transform.root) return;
        if (other.transform.root == Player.Local.transform && !canDestroy) return;
        if (other.GetComponent<MagnetHitbox>() != null) return;
        // Damage passes only to the local player when canDestroy is set, or to anything with an
        // AIBase in its parents.
        if ((other.transform.root != Player.Local.transform || !canDestroy) && !other.transform.GetComponentInParent<AIBase>()) return;
        // Between vehicles, only a destroying vehicle hits, and only one that cannot destroy. A
        // destroying car hitting a parked ordinary car deals damage, while two destroying cars
        // ignore each other.
        if (otherVeh != null && !canDestroy) return;
        if (otherVeh != null && otherVeh.canDestroy) return;
        source.messenger.SendEvent(other.gameObject, Messenger.Events.RecieveDamage.Build(1, "Collide_Vehicle"));
    }

    /// <summary>
    /// The rules mirror OnTriggerEnter, except that the magnet check reads the component from the
    /// collision's transform.
    /// </summary>
    public void OnCollisionEnter(Collision col) {
        var otherVeh = col.transform.root.GetComponentInChildren<Vehicle>();
        if (source == null) return;
        if (!isActive) return;
        if (col.gameObject.transform.root == gameObject.transform.root) return;
        if (col.transform.root == Player.Local.transform && !canDestroy) return;
        if (col.transform.GetComponent<MagnetHitbox>() != null) return;
        if ((col.transform.root != Player.Local.transform || !canDestroy) && !col.transform.GetComponentInParent<AIBase>()) return;
        if (otherVeh != null && !canDestroy) return;
        if (otherVeh != null && otherVeh.canDestroy) return;
		
		source.messenger.SendEvent(col.gameObject, Messenger.Events.RecieveDamage.Build(1, "Collide_Vehicle"));
    }

    public override void OnKill(IMessenger sender, EasyDictionary data)
    {
        base.OnKill(sender, data);
        if (source == null) {
            var vehicleInfo = Vehicle.FindInfoForObject(gameObject);
            if(vehicleInfo != null) {
                if(vehicleInfo.explosionRadius != 0) {
                    if (GameMenuInstance.active != null) {
                        GameMenuInstance.active.TryShock(transform.position, vehicleInfo.explosionRadius);
                    }
                    // Receivers are chosen within the vehicle info's explosionRadius, while the
                    // damage payload carries a fixed 30 and 10 and "Hazard_Explosion"; the
                    // original event data is passed along too.
                    Messenger.Global.SendMessageInRange(transform.position, vehicleInfo.explosionRadius, this, Messenger.Events.RecieveDamage.Build(1, transform.position, 30, 10, "Hazard_Explosion"), data);
                }
                if(!string.IsNullOrEmpty(vehicleInfo.explosionLookup)) {
                    // The offset is rotated by the object's rotation, so the effect sits at the
                    // same spot relative to the vehicle whatever its heading.
                    AssetCatalog.Instantiate(vehicleInfo.explosionLookup, transform.position + Quaternion.Euler(transform.eulerAngles) * vehicleInfo.explosionOffset);
                }
                if(!string.IsNullOrEmpty(vehicleInfo.explodeSound)) {
                    AudioManager.PlaySoundEffect(vehicleInfo.explodeSound, transform.position, true);
                }
            }
        } else {
            // An owned hitbox hands the kill to its owner as a "RecieveDamage" event, naming the
            // last sender in the data as the source.
            source.messenger.RecieveEvent(Messenger.Events.Tools.ExtractLastSender(data, this), "RecieveDamage", data);
        }
        // Both the component flag and the player's save setting must allow vibration.
        if (DoVibration && SaveData.AllowVibration) {
            Handheld.Vibrate();
        }
    }
}
