/*
 * A boss that walks a loop of waypoints while activated, hurts the player on contact, and is
 * killed by rampage damage types or by a player-death event naming it. pathIndex holds the patrol
 * state, with -1 meaning not patrolling. Activate starts the boss at the first waypoint and
 * OnDestReached advances it around the loop. After Deactivate, the boss finishes the current lap
 * and then heads for startPoint.
 */
using UnityEngine;
using UnityEngine.Events;

public class Boss_Pacer : AIBoss
{

    public static WeightedCharID[] possibleIDs = new WeightedCharID[3] {new WeightedCharID () {
        id = "005",
        odds = 0.2f
    }, new WeightedCharID () {
        id = "023",
        odds = 0.4f
    }, new WeightedCharID () {
        id = "024",
        odds = 0.4f
    }
};
	public GameObject startPoint;
	public GameObject[] patrolPath = new GameObject[0];
	private bool markToReturn;
	private int pathIndex = -1;
	public override bool UseLoadedModels{get{return true;}}

	protected override void Start () {
		messenger.AddRecieveEvent ("RecieveDamage", new Messenger.RecieveAction (TakeDamage));
		onDestinationReached += OnDestReached;
		base.Start ();
		anim.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController> ("Animations/Misc/BossController");
		var stepsfx = anim.gameObject.AddComponent<FootstepSFX> ();
		stepsfx.normalSFX = CharacterManager.allCharacters [loadModelIndex].rampagestepSFX;
	}

	public override void OnEnable () {
		// Subscribing on enable and unsubscribing on disable keeps the static Player.OnDeath event
		// from calling a disabled boss.
		Player.OnDeath += OnPlayerDeath;
		base.OnEnable ();
	}

	public override void OnDisable () {
		Player.OnDeath -= OnPlayerDeath;
		base.OnDisable ();
	}

	public override void Activate()
	{
		base.Activate();
		markToReturn = false;
		// Only a boss that is not patrolling restarts at waypoint 0. A boss still on its loop just
		// has its pending return cancelled. patrolPath needs at least one entry here.
		if(pathIndex == -1)
		{
			pathIndex = 0;
			SetTarget(patrolPath[0].transform.position, false, true);
			HasPriority = true;
			Update();
		}
	}

	public override void Deactivate()
	{
		// The return happens later, in OnDestReached, once the lap wraps back to the first
		// waypoint.
		markToReturn = true;
		base.Deactivate();
	}

    #region Impacts and Destruction
	void OnTriggerEnter(Collider col)
	{
		// ignore the magnet hitbox
		if(col.GetComponent<MagnetHitbox>()) return;

		var hasPlayer = col.transform.root.GetComponent<IHavePlayer>();
		if(hasPlayer != null)
		{
			DC.Log("successfully triggered player: " + col.gameObject.name, DC.Person.All, "AI");
			messenger.SendEvent(hasPlayer, Messenger.Events.RecieveDamage.Build(1, "Collide_Boss"));
		}
	}

	void OnCollisionEnter(Collision col)
	{
		// ignore the magnet hitbox
		if(col.transform.GetComponent<MagnetHitbox>()) return;

		var hasPlayer = col.transform.root.GetComponent<IHavePlayer>();
		if(hasPlayer != null)
		{
			DC.Log("successfully hit player: " + col.gameObject.name, DC.Person.All, "AI");
			messenger.SendEvent(hasPlayer, Messenger.Events.RecieveDamage.Build(1, "Collide_Boss"));
		}
	}

	protected override void Kill(EasyDictionary FromEventData)
	{
		if(isDead)
		{
			return;
		}
		DC.Log( "---------Boss_Pacer Death Events-------\n" + Messenger.Events.Tools.ExtractHistory(FromEventData), DC.Person.All, "AI" );
		AudioManager.PlaySoundEffect("Boom_Gen", transform.position, true, 1.0f, true);
		AssetCatalog.Instantiate("Boss_Explode", transform.position,-1f);
		// Unity destroys the object at the end of the frame, so base.Kill still runs on this
		// instance.
		Destroy(this.gameObject);
		base.Kill(FromEventData);
	}

	void OnPlayerDeath(IMessenger messenger, IMessenger player)
	{
		// The boss is killed only when the death event's messenger is this boss.
		if(messenger == this)
		{
			this.Kill(new EasyDictionary());
		}
	}

	void TakeDamage(IMessenger m, EasyDictionary ed)
	{
		if( ed.Has("DamageType") )
		{
			switch( ed.Get <string>("DamageType") ){
			case "Collide_PlayerRampage":
			case "Explosion_Rampage":
				Kill( ed );
				break;
			default:
				break;
			}
		}
	}
    #endregion

    #region Patrol Path SetTarget
    private void OnDestReached(AIMovement m)
    {
        if (patrolPath.Length == 0 || pathIndex == -1) return;
        // With three waypoints, reaching index 2 gives (2 + 1) % 3 = 0. If a return is pending,
        // the boss heads to startPoint with pathIndex -1, and on arriving there it exits at the
        // guard above.
        pathIndex = (pathIndex + 1) % patrolPath.Length;


        if (pathIndex == 0 && markToReturn)
        {
            pathIndex = -1;
            SetTarget(startPoint.transform.position, false, true);
            return;
        }
        SetTarget(patrolPath[pathIndex].transform.position, false, true);
    }
    #endregion
}
