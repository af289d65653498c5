/*
 * Base of every AI character (pedestrians, soldiers, tanks, bombers, vehicles, bosses). A spawner
 * registers it with AIManager and calls OnSpawn, which loads its character model (the "Variation"
 * index, or a weighted pick from the selected character's enemy loader set for this AI type) and
 * claims its alert icon. Each frame it snaps onto the walk graph when asked (runAStarClamp, after
 * which it counts as visible, meaning placed and active), gets thinking time (HasPriority) every
 * few frames by distance to the player, and is pooled when farther than despawnDist and off screen.
 * Kill marks it dead, plays the death animation and raises OnDeath; the next frame it leaves the
 * registered list, and AIManager pools it once readyToPool (on the ground, inactive or forced).
 * Reset restores it for reuse and drops the model if reloadModelOnEnd was set.
 */
using System;
using Pathfinding;
using UnityEngine;

public class AIBase : MonoMessenger
{
	public static int NormSpeedHash = Animator.StringToHash("NormalizedSpeed");
	public static int DeathHash = Animator.StringToHash("IsDead");
	public static event Action<AIBase, EasyDictionary> OnDeath;

	public AIManager.AIType aiType;
	public AIState myState;
	public bool debug;
	public float despawnDist = 500f;
	public bool runAStarClamp;
	public bool reloadModelOnEnd;
	public int loadModelIndex = -1;
	[HideInInspector]
	public bool HasPriority;
	[HideInInspector]
	public bool isGrounded = true;

	public Animator anim;
	public Collider col;
	public AISenses senses;
	public GameObject gameModel;
	[HideInInspector]
	public AlertIcon alertIcon;
	public float alertOffset = 20f;
	public string alertIconName = "DangerIcon";

	private bool visible = true;
	private bool registered;
	private bool managed;
	private bool forcePool;
	private int priorityWait;
	private GraphNode flockNode;

	public AIManager.AIType myAIType { get { return aiType; } }

	public bool isDead { get; set; }

	public virtual bool IsVisible
	{
		get { return visible; }
		set { visible = value; }
	}

	public virtual bool readyToPool
	{
		get { return forcePool || isGrounded || !gameObject.activeInHierarchy; }
	}

	public virtual bool UseAlerts { get { return false; } }

	protected virtual void Start()
	{
		if (!col)
			col = GetComponent<Collider>() ?? GetComponentInChildren<Collider>();
		if (!senses)
			senses = GetComponent<AISenses>();
		if (!anim)
			anim = GetComponentInChildren<Animator>();
	}

	protected virtual void Update()
	{
		if (isDead && registered)
			DeregisterAI();
		if (!isDead && runAStarClamp && AstarPath.active != null)
		{
			NNInfo nearest = AstarPath.active.GetNearest(transform.position, NNConstraint.Default);
			if (nearest.node != null)
				transform.position = nearest.clampedPosition;
			runAStarClamp = false;
			IsVisible = true;
		}
		Player p = Player.Local;
		if (p != null && p.transform != null)
		{
			float dist = Vector3.Distance(transform.position, p.transform.position);
			if (!isDead && (registered || !managed) && dist > despawnDist && Camera.main != null && !AIManager.IsVisible(gameObject, 15f))
			{
				ForcePool();
				return;
			}
			HasPriority = --priorityWait <= 0;
			if (HasPriority)
				priorityWait = AIManager.GetPriorityFrames(dist);
		}
		if (alertIcon != null && !alertIcon.isClosed && Camera.main != null)
			alertIcon.updateWorldPos(transform.position + Camera.main.transform.up * alertOffset);
	}

	public virtual void SetState(AIState newState)
	{
		myState = newState;
	}

	public virtual void Reset()
	{
		isDead = false;
		forcePool = false;
		isGrounded = true;
		HasPriority = false;
		priorityWait = 0;
		myState = AIState.Idle;
		if (alertIcon != null)
		{
			alertIcon.Close(true);
			alertIcon = null;
		}
		if (anim)
		{
			anim.SetInteger(DeathHash, 0);
			anim.SetFloat(NormSpeedHash, 0f);
		}
		if (reloadModelOnEnd)
		{
			if (gameModel)
				Destroy(gameModel);
			gameModel = null;
			reloadModelOnEnd = false;
		}
	}

	public virtual void OnSpawn(EasyDictionary ed = null)
	{
		isDead = false;
		if (ed != null && ed.Get<bool>("MarkToReload", false))
			reloadModelOnEnd = true;
		AIBoss boss = this as AIBoss;
		if (boss == null || boss.UseLoadedModels)
		{
			int variation = ed != null ? ed.Get<int>("Variation", -1) : -1;
			if (variation < 0 && gameModel == null)
				variation = PickCharacter();
			if (variation >= 0 && variation < CharacterManager.allCharacters.Length && (gameModel == null || variation != loadModelIndex))
				LoadModel(CharacterManager.allCharacters[variation]);
		}
		if (loadModelIndex >= 0 && loadModelIndex < CharacterManager.allCharacters.Length)
			alertOffset = CharacterManager.allCharacters[loadModelIndex].alertIconOffset;
		if (UseAlerts && alertIcon == null)
			alertIcon = AlertIcon.Claim(alertIconName, transform.position, true);
	}

	// Weighted pick (chooseOdds) among the enemy loader entries for this AI type in the set of the
	// selected character; -1 when the set has none.
	private int PickCharacter()
	{
		var sets = CharacterManager.EnemyLoaderLookups;
		if (sets == null || sets.Length == 0)
			return -1;
		var list = default(System.Collections.Generic.List<CharacterInfo.EnemyLoaderData>);
		if (!sets[Mathf.Clamp(CharacterManager.EnemyLoaderIndex, 0, sets.Length - 1)].TryGetValue(myAIType, out list) || list.Count == 0)
			return -1;
		float total = 0f;
		foreach (var e in list)
			total += Mathf.Max(0f, e.chooseOdds);
		float roll = Generator.Range(0f, total), sum = 0f;
		foreach (var e in list)
		{
			sum += Mathf.Max(0f, e.chooseOdds);
			if (roll <= sum)
				return e.index;
		}
		return list[list.Count - 1].index;
	}

	// Puts the character's model under this object as gameModel and uses its Animator. Its
	// colliders go (unless kept) and so do the player's hurt boxes it carries.
	protected virtual void LoadModel(CharacterInfo ci, bool destroyColliders = true)
	{
		if (ci == null)
			return;
		loadModelIndex = ci.myIndex;
		alertOffset = ci.alertIconOffset;
		GameObject prefab = ci.GetResource();
		if (prefab == null)
			return;
		if (gameModel)
			Destroy(gameModel);
		gameModel = Instantiate(prefab, transform);
		gameModel.transform.localPosition = Vector3.zero;
		gameModel.transform.localRotation = Quaternion.identity;
		anim = gameModel.GetComponentInChildren<Animator>();
		if (destroyColliders)
		{
			foreach (Collider c in gameModel.GetComponentsInChildren<Collider>(true))
				Destroy(c);
		}
		foreach (PlayerHurtBox h in gameModel.GetComponentsInChildren<PlayerHurtBox>(true))
			Destroy(h);
	}

	protected virtual void Kill(EasyDictionary FromEventData)
	{
		if (isDead)
			return;
		isDead = true;
		if (anim)
			anim.SetInteger(DeathHash, 1);
		if (alertIcon != null)
		{
			alertIcon.Close(true);
			alertIcon = null;
		}
		if (OnDeath != null)
			OnDeath(this, FromEventData ?? new EasyDictionary());
	}

	public void RegisterAI()
	{
		if (registered)
			return;
		registered = managed = true;
		AIManager.RegisterAI(this);
	}

	public virtual void DeregisterAI()
	{
		if (!registered)
			return;
		registered = false;
		AIManager.DeregisterAI(this);
	}

	// Pools at once when off screen (AIManager waits until then); an AI that no spawner made is
	// destroyed instead.
	public virtual void ForcePool()
	{
		forcePool = true;
		if (registered)
			DeregisterAI();
		else if (!managed)
			Destroy(gameObject);
	}

	public virtual void OnCollideWithPlayerHurtBox(IMessenger player)
	{
	}

	// Remembers the graph node the AI now heads from; release forgets it.
	public void UpdateFlockNode(bool release)
	{
		flockNode = release || AstarPath.active == null ? null : AstarPath.active.GetNearest(transform.position).node;
	}
}
