using UnityEngine;

public class Manhole : HazardBase {
	
	// Use this for initialization
	public override void Start () {
		//Init Recieve Events.

		//Override, recieve any events as damage.
		messenger.AddRecieveEvent("RecieveDamage", KillSender);
	}

	public void KillSender(IMessenger sender, EasyDictionary data) {
		// Send event back to player
		DC.Log("Fall", DC.Person.All, "Messaging");
		messenger.SendEvent(sender,Messenger.Events.RecieveDamage.Build(1, "Hazard_Fall"), data);
	}
}
