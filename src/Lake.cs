using UnityEngine;

public class Lake : HazardBase {
	public enum _Type {
		Water,
		Lava,
		Fire,
	}
	public bool InstaKill;

	public bool isLava;
	public _Type Type = _Type.Water;

	// Use this for initialization
	public override void Start () {
		//Init Recieve Events.

		//Override, recieve any events as damage.
		messenger.AddRecieveEvent("RecieveDamage", KillSender);
		if(isLava) {
			Type = _Type.Lava;
		}
	}

	public void KillSender(IMessenger sender, EasyDictionary data) {
		// Send event back to player (Instakill, and special death effect based on Type)
		var DT = data.Get<string>("DamageType", string.Empty);
		if(Tools_Shared.FastEquals(DT, "MiniRampage") || Tools_Shared.FastEquals(DT, "Explosion_Rampage")) {
			return;
		}
		var DamageType = string.Empty;
		switch(Type) {
			case _Type.Fire:
				DamageType = "Collide_Fire";
				break;
			case _Type.Lava:
				DamageType = "Hazard_Lava";
				break;
			case _Type.Water:
			default:
				DamageType = "Hazard_Drown";
				break;
		}

		messenger.SendEvent(sender, Messenger.Events.RecieveDamage.Build(1, InstaKill, DamageType));
	}
}
