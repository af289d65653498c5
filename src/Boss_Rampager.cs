/*
 * A rampaging boss that takes a random character model, charges straight ahead, and then picks a
 * weighted random path each time it reaches a destination. Start builds the shared IncludedModels
 * list once, loads a model, strips extra colliders, turns on rampage effects and claims an alert
 * icon, which DeregisterAI and ForcePool close. Contact hurts the player and sends
 * rampage-collision damage to anything else; that damage type, or a rampage explosion, kills this
 * boss through TakeDamage. PathList and PathAction turn lists of turn-and-wait steps into waypoint
 * lists.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;

public class Boss_Rampager : AIBoss
{
    /// <summary>
    /// Entries are matched against the first three characters of each character's devName.
    /// </summary>
    public static string[] ExcludedModels = new string[] {
        "009",
        "010",
        "011",
        "012",
        "013",
        "016",
        "022",
        "031",
        "034",
        "035",
        "036",
        "037",
        "042",
        "044",
        "045",
        "052",
        "054",
        "055",
        "056",
        "058",
        "059",
        "061",
        "062",
        "063",
        "070",
        "072",
        "073"
    };
    /// <summary>
    /// Built by the first Start and then shared by all instances. It holds indexes into
    /// CharacterManager.allCharacters.
    /// </summary>
    public static int[] IncludedModels = null;
    private static int RampHash = Animator.StringToHash("IsRampaging");
    public float initialForwardTimeMin = 1f;
    public float initialForwardTimeMax = 1f;

    public float alertOffsetMultiplier = 1.5f;

    public PathList[] paths = new PathList[0];


    public override bool UseLoadedModels { get { return false; } }

	protected override void Start()
    {
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
        onDestinationReached += OnDestReached;

        if (IncludedModels == null)
        {
            string excluded = string.Empty;
            List<int> ids = new List<int>();
            for (int i = 0; i < ExcludedModels.Length; i++)
            {
                // Wrapping each entry in brackets stops the digits of neighbouring entries from
                // running together, so a three-digit prefix can only match one whole entry.
                excluded += "[" + ExcludedModels[i] + "]";
            }
            DC.Log("Exclusion string: " + excluded);

            for (int i = 0; i < CharacterManager.allCharacters.Length; i++)
            {
                // devName must be at least three characters long for Substring.
                if (!excluded.Contains(CharacterManager.allCharacters[i].devName.Substring(0, 3)))
                {
                    ids.Add(i);
                }
            }
            IncludedModels = ids.ToArray();
        }
        // Random.Range with int arguments excludes the upper bound, so any index of IncludedModels
        // can be picked. The list must not be empty.
        LoadModel(CharacterManager.allCharacters[IncludedModels[Random.Range(0, IncludedModels.Length)]], false);

        base.Start();

        var colliders = GetComponentsInChildren<Collider>(false);
        // Removes every collider on active children except col, so trigger and collision hits come
        // only from the main collider.
        if (colliders.Length > 1)
        {
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != col)
                {
                    Destroy(colliders[i]);
                }
            }
        }

        // Both branches end with rampage trail renderers present, then Init, then a Disable whose
        // errors are only logged, then Enable. A model without a controller gets one added first.
        EffectsController effects = anim.gameObject.GetComponentInChildren<EffectsController>(true);
        if (effects)
        {
            if (effects.rampageRenderers.Length == 0)
            {
                effects.AddRampageTR();
            }
            effects.Init();
            try
            {
                effects.Disable(true);
            }
            catch (System.Exception e)
            {
                DC.Error(e.Message, DC.Person.All, "Effects");
            }
            effects.Enable();
        }
        else
        {
            effects = anim.gameObject.AddComponent<EffectsController>();
            effects.AddRampageTR();
            effects.Init();
            try
            {
                effects.Disable(true);
            }
            catch (System.Exception e)
            {
                DC.Error(e.Message, DC.Person.All, "Effects");
            }
            effects.Enable();
        }

        effects.EnableRampage("Multiplayer_Player_0");

        var stepsfx = anim.gameObject.AddComponent<FootstepSFX>();
        stepsfx.normalSFX = CharacterManager.allCharacters[loadModelIndex].rampagestepSFX;
        anim.SetBool(RampHash, true);

        // The first target is straight ahead, at the distance covered in a random
        // initialForwardTime. With speed 20 and a time of 1, it is 20 units forward.
        SetTarget(transform.position + transform.forward * speed * Random.Range(initialForwardTimeMin, initialForwardTimeMax), false, true);

        //Generate the alert icon
        alertIcon = AlertIcon.Claim("DangerIcon", transform.position, true);
        alertOffset *= alertOffsetMultiplier;
	}

    private void TakeDamage(IMessenger m, EasyDictionary ed)
    {
        if (ed.Has("DamageType"))
        {
            switch (ed.Get<string>("DamageType"))
            {
                case "Collide_PlayerRampage":
                case "Explosion_Rampage":
                    Kill(ed);
                    break;
                default:
                    break;
            }
        }
    }

    protected override void Kill(EasyDictionary FromEventData)
    {
        if (isDead)
        {
            return;
        }
		AudioManager.PlaySoundEffect("AI_Rampage_Death", transform.position, true, 1.0f, true);
        base.Kill(FromEventData);
    }

    #region Impact and Destruction
    void OnTriggerEnter(Collider col)
    {
        // Skips the boss's own colliders.
        if (col.transform.root == transform) return;

		// ignore the magnet hitbox
		if(col.GetComponent<MagnetHitbox>()) return;

		var hasPlayer = col.transform.root.GetComponent<IHavePlayer>();
		if(hasPlayer != null)
		{
			DC.Log("successfully triggered player: " + col.gameObject.name, DC.Person.All, "AI");
			messenger.SendEvent(hasPlayer, Messenger.Events.RecieveDamage.Build(1, "Collide_Boss"));
		}
		else
		{
			// Anything that is not a player gets the rampage-collision type, which the TakeDamage
			// handlers of these bosses treat as lethal.
			messenger.SendEvent(col.gameObject, Messenger.Events.RecieveDamage.Build(1, "Collide_PlayerRampage"));
		}
    }

	void OnCollisionEnter(Collision col)
	{
        if (col.transform.root == transform) return;

		// ignore the magnet hitbox
		if(col.transform.GetComponent<MagnetHitbox>()) return;

		var hasPlayer = col.transform.root.GetComponent<IHavePlayer>();
		if(hasPlayer != null)
		{
			DC.Log("successfully hit player: " + col.gameObject.name, DC.Person.All, "AI");
			messenger.SendEvent(hasPlayer, Messenger.Events.RecieveDamage.Build(1, "Collide_Boss"));
		}
		else
		{
			messenger.SendEvent(col.gameObject, Messenger.Events.RecieveDamage.Build(1, "Collide_PlayerRampage"));
		}
	}
    #endregion
    #region Path Generation and Destination Management
    private void OnDestReached(AIMovement m)
    {
        // Picks a path by weight and skips null entries. With odds 1 and 3, the total is 4; a roll
        // of 2.5 passes the first path (counter 1) and picks the second (counter 4). With no
        // paths, no path is set.
        float totalOdds = 0;
        for (int i = 0; i < paths.Length; i++)
        {
            if (paths[i] != null)
            {
                totalOdds += paths[i].chooseOdds;
            }
        }
        float roll = Random.Range(0, totalOdds);
        float counter = 0;
        for (int i = 0; i < paths.Length; i++)
        {
            if (paths[i] == null) continue;
            counter += paths[i].chooseOdds;
            if (counter >= roll)
            {
                //create a more solid, non dynamic direction and position
                Vector3 pos = new Vector3(transform.position.x, transform.position.y, transform.position.z);
                Vector3 dir = new Vector3(transform.forward.x, transform.forward.y, transform.forward.z);

                // The generated route continues from the boss's current position and facing.
                List<Vector3> path = new List<Vector3>(paths[i].GenerateFullPath(ref pos, ref dir, speed));
                SetPath(path, -1);

                break;
            }
        }
    }
    #endregion

    public override void DeregisterAI()
    {
        base.DeregisterAI();
        if (alertIcon != null)
        {
            alertIcon.Close(true);
            alertIcon = null;
        }
    }

    public override void ForcePool()
    {
        base.ForcePool();
        if (alertIcon != null)
        {
            alertIcon.Close(true);
            alertIcon = null;
        }
    }

    #region Path System
    [System.Serializable]
    public class PathList
    {
        public string tag;
        public PathAction[] fullPath;
        public float chooseOdds = 1.0f;

        public Vector3[] GenerateFullPath(ref Vector3 pos, ref Vector3 dir, float moveSpeed = 20.0f, float deltaTime = 0.1f)
        {
            // Each action starts from the position and direction the previous one left in pos and
            // dir, so the actions chain into one route.
            List<Vector3> path = new List<Vector3>();
            for (int i = 0; i < fullPath.Length; i++)
            {
                Vector3[] p = fullPath[i].GeneratePath(ref pos, ref dir, moveSpeed, deltaTime);
                for (int j = 0; j < p.Length; j++)
                {
                    path.Add(p[j]);
                }
            }

            return path.ToArray();
        }
    }

    [System.Serializable]
    public class PathAction
    {
        public float rotationAngle;
        public float rotationTime;
        public float waitTime;

        public Vector3[] GeneratePath(ref Vector3 pos, ref Vector3 dir, float moveSpeed = 20.0f, float deltaTime = 0.1f)
        {
            List<Vector3> path = new List<Vector3>();

            float t = rotationTime;
            // Splits the turn into steps of deltaTime. For example, 90 degrees over 0.5 seconds at
            // deltaTime 0.1 gives 18 degrees per step, and each step is followed by a move of
            // moveSpeed * deltaTime (2 units at speed 20). A rotationTime of zero or less applies
            // the whole angle at once and skips the loop.
            float stepDegrees = rotationTime > 0 ? rotationAngle / (rotationTime / deltaTime) : 0f;
            if (rotationTime <= 0) dir = Quaternion.AngleAxis(rotationAngle, Vector3.up) * dir;
            float stepMove = moveSpeed * deltaTime;

            while (t > 0)
            {
                dir = Quaternion.AngleAxis(stepDegrees, Vector3.up) * dir;
                pos += dir * stepMove;
                path.Add(new Vector3(pos.x, pos.y, pos.z));
                t -= deltaTime;
            }
            // The wait becomes one straight segment of waitTime * moveSpeed, added as a single
            // point at its end.
            pos += dir * waitTime * moveSpeed;
            path.Add(new Vector3(pos.x, pos.y, pos.z));
            return path.ToArray();
        }

        public Vector3 DebugDraw(ref Vector3 pos, ref Vector3 dir, float moveSpeed, Color lineColor, float timeAlive = 5.0f)
        {

            return Vector3.zero;
        }
    }
    #endregion
}
