/*
 * One player in a multiplayer arena (the component on DualClient.PlayerPrefab). Setup binds it to
 * its synced properties and starts its Player. The local player moves from its own input like in
 * single player and sends each new position to the server with a rising move number; a remote
 * player follows the positions the server relays (Observer). The health balloons are copies of
 * HealthPrefab under a holder that follows the player without turning with it.
 */
using System.Collections.Generic;
using TorlaNex.Networking.Messages.GoBoom;
using TorlaNex.Utilities;
using TorlaNex.Utilities.NetMessage;
using UnityEngine;

public class NetworkPlayer : MonoBehaviour, IHavePlayer
{
	public Player _Player = new Player();
	public GameObject HealthPrefab;
	[HideInInspector]
	public List<GameObject> SpawnedHealths = new List<GameObject>();
	public AnimationCurve RampageFlyCurve = new AnimationCurve();
	public AnimationCurve HazardFlyCurve = new AnimationCurve();

	private DualClient.NetPlayerProps _props;
	private Messenger _messenger;
	private Observer observer;
	private Owner owner;
	private Transform healthHolder;

	public Player Player { get { return _Player; } }

	public IPlayerProperties props { get { return _props; } }

	public bool isLocalPlayer { get { return _props != null && _props.isLocal; } }

	public Messenger messenger
	{
		get
		{
			if (_messenger == null)
				_messenger = new Messenger(this);
			return _messenger;
		}
	}

	public MonoBehaviour Behaviour { get { return this; } }

	public Vector3 position { get { return transform.position; } }

	GameObject IMessenger.gameObject { get { return gameObject; } }

	Transform IMessenger.transform { get { return transform; } }

	public void Setup(DualClient.NetPlayerProps props, bool local)
	{
		_props = props;
		props.position = transform.position;
		if (local)
			props.OnPositionUpdate = owner = new Owner(this);
		else
			props.OnPositionUpdate = observer = new Observer(this);
		if (HealthPrefab)
		{
			HealthPrefab.SetActive(false);
			healthHolder = HealthPrefab.transform.parent;
			if (healthHolder == transform)
				healthHolder = null;
			else if (healthHolder)
				healthHolder.SetParent(null, true);
		}
		Player.Start(this, local);
		if (local && CameraRampage.Instance)
			CameraRampage.Instance.lookAt = transform;
	}

	void OnEnable()
	{
		messenger.OnEnable();
	}

	void OnDisable()
	{
		messenger.OnDisable();
	}

	void OnDestroy()
	{
		if (healthHolder)
			Destroy(healthHolder.gameObject);
	}

	void Update()
	{
		if (_props == null)
			return;
		Player.Update(false, isLocalPlayer);
		if (owner != null)
			owner.Move();
		else if (observer != null)
			observer.Follow(Time.deltaTime);
	}

	void LateUpdate()
	{
		if (healthHolder)
			healthHolder.position = transform.position;
	}

	// Another player's blast or charge hurts the local player through Player.Net_TakeDamage (the game
	// where a player is local counts its balloons); everything else goes to the receiver's handlers.
	public void DetermineSendMessage(IMessenger sender, IMessenger reciever, string Event, EasyDictionary data)
	{
		NetworkPlayer other = reciever as NetworkPlayer;
		if (Event == "RecieveDamage" && other != null && other != this && other.isLocalPlayer)
			other.Player.Net_TakeDamage(sender, data);
		else if (reciever != null && reciever.messenger != null)
			reciever.messenger.RecieveEvent(sender, Event, data);
	}

	void OnControllerColliderHit(ControllerColliderHit other)
	{
		if (!isLocalPlayer || other.gameObject.transform.root == transform.root)
			return;
		if (other.gameObject.layer == 22 && Tools_Shared.FastEquals(props.DamageType, "Collide_PlayerMiniRampage"))
			Player.AddIterationHit(other.collider);
		messenger.SendEvent(other.gameObject, Messenger.Events.RecieveDamage.Build(1, props.DamageType), null, true);
	}

	// The local player's mover: input moves it, every change of place goes to the server.
	private class Owner : IServerPosition
	{
		private readonly NetworkPlayer np;
		private bool enableMoving = true;
		private int moveNum;
		private Vector3 lastSent = new Vector3(float.NaN, 0f, 0f);

		public Owner(NetworkPlayer np)
		{
			this.np = np;
		}

		public bool EnableMoving { set { enableMoving = value; } }

		// The server echoes this player's own moves back; the local position already holds them.
		public void OnStateChange(Vector3 pos, int moveNum)
		{
		}

		public void PositionMove(Vector3 pos)
		{
			np.transform.position = pos;
			np._props.position = pos;
			Send(pos);
		}

		public void LocalInput(Vector3 input)
		{
			if (enableMoving)
				np._props.position += input;
		}

		public void Move()
		{
			if (!enableMoving || np._props.isDead)
				return;
			np.Player.MoveTo(np._props.position);
			if (np.transform.position != lastSent)
				Send(np.transform.position);
		}

		private void Send(Vector3 pos)
		{
			lastSent = pos;
			SyncData<PositionArgs> d = ObjectPool<SyncData<PositionArgs>>.Get();
			d.Key = (byte)SyncDataType.Position;
			d.Value.pos.x = pos.x;
			d.Value.pos.y = pos.z;
			d.Value.MoveNum = ++moveNum;
			np._props.SendSyncData(d);
		}
	}
}
