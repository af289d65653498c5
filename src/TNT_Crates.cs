/*
 * Runs a crate that dies on its first damage message. A kill sends "Effects" and then "Destroy"
 * through the event broadcaster, and both arrive back in `RemoteCall`. Separate flags make each
 * command run at most once. "Effects" deals area damage around the crate, shakes the camera and
 * sends a shock in range, then plays the optional sound and particles and an explosion or random
 * fireworks. "Destroy" removes the crate, or soft-destroys it through a `CreateOnRange` parent.
 */
using UnityEngine;
using System.Collections;

public class TNT_Crates : HazardBase {

	public bool useFireworksParticle = false;
	public float KillRangeRadius = 8.0f;
	/// <summary>
	/// One of these is picked at random when useFireworksParticle is set, replacing the
	/// "Bomber_Explosion" particle.
	/// </summary>
	private string[] PotentialFireworksParticles = {
		"FireWorks_Blue",
		"FireWorks_Green",
		"FireWorks_Orange",
		"FireWorks_Purple"
	};
	public enum DamageTypeEnum
	{
		Hazard_Explosion,
		Instant_Death,
	}
	public DamageTypeEnum DamageType = DamageTypeEnum.Hazard_Explosion;

	public string sfxLookup;
	public string particleLookup;

	/// <summary>
	/// Set on the first damage, so later hits, including fracture hits, are ignored.
	/// </summary>
	private bool isDead = false;

	/// <summary>
	/// Guard each broadcast command on its own, so a repeated "Effects" or "Destroy" arriving
	/// through RemoteCall has no further effect.
	/// </summary>
	private bool didEffect;
	private bool didDestroy;

	public override void Start()
	{
		messenger.AddRecieveEvent("HitByFracturedObject", TakeDamage);
		messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
	}

	public override void TakeDamage(IMessenger sender, EasyDictionary data)
	{
		if (isDead) return;
		isDead = true;
		OnKill(data);
	}

	/// <summary>
	/// The order is "Effects" broadcast, hide the crate, raise OnDeath, then "Destroy" broadcast.
	/// The effects use the crate's position, which hiding does not change.
	/// </summary>
	public override void OnKill(EasyDictionary FromEvent) {
		EventBroadcaster.active.BroadcastWithLocal(this, "Effects");
		gameObject.SetActive(false);
		base.OnKill(FromEvent);
        EventBroadcaster.active.BroadcastWithLocal(this, "Destroy");
    }

    public override void RemoteCall(string command, IMessenger player, System.Collections.IDictionary Data)
    {
        switch (command)
        {
            case "Destroy":
                if (didDestroy)
                    return;
                didDestroy = true;
                // Crates spawned under a CreateOnRange parent go back through SoftDestroy; other
                // crates are destroyed outright.
                var gen = GetComponentInParent<CreateOnRange>();
                if (gen)
                {
                    gen.SoftDestroy();
                }
                else
                {
                    Destroy(gameObject);
                }
                break;
            case "Effects":
                if (didEffect)
                {
                    return;
                }
                didEffect = true;
                var DT = "";
                switch (DamageType)
                {
                    case DamageTypeEnum.Hazard_Explosion:
                        // The damage type string is simply the enum member's name.
                        DT = string.Format("Hazard_Explosion");
                        break;
                    case DamageTypeEnum.Instant_Death:
                        DT = string.Format("Instant_Death");
                        break;
                }

                // Everything within KillRangeRadius gets damage built from the crate position,
                // that radius, the value 10 and the type string, with this crate as sender.
                Messenger.Global.SendMessageInRange(transform.position, KillRangeRadius, this, Messenger.Events.RecieveDamage.Build(1, transform.position, KillRangeRadius, 10, DT));
                // The transform is checked again after the damage send before any position-based
                // effects.
                if (!transform)
                    return;
                if (CameraRampage.Instance)
                    CameraRampage.Instance.CameraShake(transform.position, 1f, true);

                if (GameMenuInstance.active != null)
                {
                    GameMenuInstance.active.TryShock(transform.position, KillRangeRadius);
                }

                if (!string.IsNullOrEmpty(sfxLookup))
                {
                    AudioManager.PlaySoundEffect(sfxLookup, transform.position, true);
                }
                if (!string.IsNullOrEmpty(particleLookup))
                {
                    Rampage_Tools.SpawnParticle(particleLookup, transform.position, Quaternion.identity);
                }

                if (!useFireworksParticle)
                {
                    Rampage_Tools.SpawnParticle("Bomber_Explosion", transform.position, Quaternion.identity);
                }
                else
                {
                    Rampage_Tools.SpawnParticle(PotentialFireworksParticles[Generator.Range(0, PotentialFireworksParticles.Length)], transform.position, Quaternion.identity);
                }
                break;
        }
    }
}
