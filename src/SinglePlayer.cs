/*
 * Drives a local single player by owning its property bag and running the shared Player logic each
 * frame. SinglePlayerProps holds position, score, coins and health, and forwards menu-visible
 * changes to the active game menu. Start creates the props, starts Player, and points the camera
 * and grid mover at this transform. It then waits for the generator to finish loading before
 * claiming a start position. Character controller hits become damage events sent through the
 * messenger.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SinglePlayer : MonoBehaviour, IHavePlayer, IMessenger
{
	public class SinglePlayerProps : IPlayerProperties
	{
		private IHavePlayer PlayerRef;
		private Vector3 _input;

		/// <summary>
		/// The props start flagged dead, with coins loaded from save. Health keeps its default of 0
		/// until something assigns it.
		/// </summary>
		public SinglePlayerProps(IHavePlayer PlayerRef)
		{
			this.PlayerRef = PlayerRef;
			isDead = true;
			DamageType = "Collide_Player";
			Coins = SaveData.Coins;
			Score = 0;
		}

		public Vector3 position { get; set; }
		/// <summary>
		/// Setting input also adds it to position, so each assignment is a displacement. For
		/// example, two sets of (1,0,0) move x by 2.
		/// </summary>
		public Vector3 input
		{
			get { return _input; }
			set { _input = value; position += value; }
		}

		public bool FingerDown { get; set; }
		public string DamageType { get; set; }

		public bool isDead { get; set; }

		private int _Coins;
		public int Coins
		{
			get { return _Coins; }
			set { _Coins = value; if(GameMenuInstance.active != null)GameMenuInstance.active.SetCoins(PlayerRef, value); }
		}

		private float _Score;
		public float Score
		{
			get { return _Score; }
			set { _Score = value; if(GameMenuInstance.active != null) GameMenuInstance.active.SetCurrentScore(PlayerRef, value); }
		}

		private int health;
		public int Health
		{
			get { return health; }
			set { health = value; if(GameMenuInstance.active != null)GameMenuInstance.active.OnHealthUpdated(PlayerRef, value); }
		}

		public float Charge { get; set; }
		public float SpeedAdd { get; set; }
		public float InVulnerable { get; set; }
		public float RampageMeterTotal { get; set; }

		public void EndGame()
		{
		}

		bool _IsRampaging;
		/// <summary>
		/// Only real changes act. Entering a rampage disables line-bomber spawners and the main box
		/// collider, and leaving restores both.
		/// </summary>
		public bool IsRampaging
		{
			get { return _IsRampaging; }
			set
			{
				if(_IsRampaging == value) return;

				if(value)
				{
					AIManager.DisableSpawnerOfType(AIManager.AIType.LineBomber);
				}
				else
				{
					AIManager.EnableSpawnerOfType(AIManager.AIType.LineBomber);
				}
				_IsRampaging = value;
				if(!value)
				{
					PlayerRef.Player.SetMainBoxCollider(true);
				}
				else
				{
					PlayerRef.Player.SetMainBoxCollider(false);
				}
			}
		}

		public bool IsShielding { get; set; }


		public void Discharge()
		{
			if(!PlayerRef.Player.CurrentAbility.ValidForTrigger()) return;
			
			PlayerRef.Player.CurrentAbility.DoEffect(PlayerRef.Player.CurrentAbility.RampageReady);
			PlayerRef.Player.CurrentAbility.DoEvents(PlayerRef.Player.CurrentAbility.RampageReady);
		}
		
		public void OnModelLoaded(GameObject Model)
		{
		}

		public void AbilityEndLocal(bool killed)
		{
			PlayerRef.Player.CurrentAbility.OnLocalEnd(killed);
		}

		public void TempAbilityEndLocal(string lookup, bool killed)
		{
			PlayerRef.Player.EndTempAbility(lookup, killed);
		}

		public void AddChargeFunnel()
		{
			PlayerRef.Player.AddChargeServer();
		}

		/// <summary>
		/// The meter value shown comes from the current ability's rRatio.
		/// </summary>
		public void NotifyRampageMeter(float r)
		{
			if(GameMenuInstance.active!=null)
			{
				GameMenuInstance.active.SetRampageMeter(PlayerRef, PlayerRef.Player.CurrentAbility.rRatio);
			}
		}
		
		/// <summary>
		/// Both the transform and the stored position are set, because Update moves the player to
		/// props.position every frame.
		/// </summary>
		public void Respawn(Vector3 pos)
		{
			PlayerRef.transform.position = pos;
			position = pos;
		}

		public void DoDeath(DeathArgs args)
		{
			PlayerRef.Player.DoDeath(args);
		}
	}

	public Player _Player;
	public Player Player
	{
		get { return _Player; }
		private set { _Player = value; }
	}


	private Messenger _messenger;
	public Messenger messenger
	{
		get
		{
			if(_messenger == null)
			{	
				_messenger = new Messenger(this);
			}
			return _messenger;
		}
	}

	public IPlayerProperties props { get; private set; }

	public MonoBehaviour Behaviour
	{
		get
		{
			return this;
		}
	}


	public Vector3 position
	{
		get
		{
			return transform.position;
		}
	}

	void Start()
	{
		props = new SinglePlayerProps(this);

		Player.Start(this, true);

		CameraRampage.Instance.lookAt = transform;
		ProceduralGridMover.active.target = transform;

		StartCoroutine(WaitForGeneratorLoad());
	}

	/// <summary>
	/// Yields each frame while the generator reports pending loaders. It then claims a start
	/// position, passing the current one, and writes it to Player.props.
	/// </summary>
	IEnumerator WaitForGeneratorLoad()
	{
		while(Generator.active.Loaders > 0)
		{
			yield return 0;
		}

		Player.props.position = Generator.active.ClaimStartPosition(position);
	}

	/// <summary>
	/// Player logic runs first, then the player is moved to props.position, which input assignments
	/// may have shifted.
	/// </summary>
	void Update()
	{
		this.Player.Update(true, true);
		Player.MoveTo(props.position);
	}




	public void OnEnable()
	{
		messenger.OnEnable();
	}

	public void OnDisable()
	{
		messenger.OnDisable();
	}

	public void DetermineSendMessage(IMessenger sender, IMessenger reciever, string Event, EasyDictionary data)
	{
		if(reciever != null)
		{	
			reciever.messenger.RecieveEvent(sender, Event, data);
		}
	}

	public bool isLocalPlayer { get { return true; } }

	void OnControllerColliderHit(ControllerColliderHit other)
	{
		if(other.gameObject.transform.root == gameObject.transform.root)
		{
			return;
		}
		
		// On layer 22 during a mini rampage, the hit collider is also recorded. Then damage of 1
		// with the current DamageType is sent to the object hit.
		if(other.gameObject.layer == 22 && Tools_Shared.FastEquals(props.DamageType,"Collide_PlayerMiniRampage"))
		{
			Player.AddIterationHit(other.collider);
		}

		messenger.SendEvent(other.gameObject, Messenger.Events.RecieveDamage.Build(1, props.DamageType), null, true); 
	}


	GameObject IMessenger.gameObject { get { return gameObject; } }
	Transform IMessenger.transform { get { return transform; } }
}
