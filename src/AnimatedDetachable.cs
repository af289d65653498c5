/*
 * Runs a prop that drops when detached, then explodes or fractures when its animation signals it.
 * OnDetach unparents baseObj, sets state 1 and fires the "Detach" trigger, after which Update
 * lowers the prop along heightCurve toward the ground. Animation events "Smashable", "Fracture"
 * and "Destroy" call MakeSmashable (state 2), Fracture and Explode (state 3). While state is not
 * 0, trigger hits on child colliders deal mini-rampage damage credited to the detacher. Damage
 * messages destroy it outright for explosion types, but player collisions explode it only once it
 * is smashable.
 */
using UnityEngine;
using UnityEngine.UI;

public class AnimatedDetachable : MonoMessenger, IDetachable
{
    public static Donut.DetachableEvent OnDrop;
    private static int DetachHash = Animator.StringToHash("Detach");

    public enum Type
    {
        Default,
        FractureDefault,
        Donut,
    }

    public GameObject baseObj;
    public Animator anim;
    public Type behaviour;
    public AnimationCurve heightCurve;
    public string PSLookupOnDeath;

    /// <summary>
    /// 0 attached, 1 dropping, 2 smashable, 3 exploded.
    /// </summary>
    private int state;
    private IMessenger Detacher;
    private EasyDictionary DetachData;

    protected float timeActive;
    protected float baseHeight;
    protected float currentGround;
    /// <summary>
    /// Curve time runs at half of real time, so after 2 seconds the curve is read at 1.
    /// </summary>
    protected float fpsMultiplier = 0.5f;

    private void Start()
    {
        if (baseObj == null)
            baseObj = gameObject;

        if (anim != null)
        {
            AnimationEventListener listener = anim.GetComponent<AnimationEventListener>();

            if (listener == null)
                listener = anim.gameObject.AddComponent<AnimationEventListener>();

            listener.RegisterFunction("Destroy", Explode);
            listener.RegisterFunction("Fracture", Fracture);
            listener.RegisterFunction("Smashable", MakeSmashable);
        }

        // Child fracture pieces stay attached until the Fracture animation event turns detaching
        // back on.
        FractureBB[] children = GetComponentsInChildren<FractureBB>(true);
        for (int i = 0; i < children.Length; i++)
        {
            children[i].doDetach = false;
        }

        if (transform.parent!=null)
        {
            FractureBB pFracture = transform.parent.GetComponent<FractureBB>();
            if (pFracture)
                pFracture.SafeDetachChild = true;
        }

        // Only child colliders get a SubscribeEvents forwarder, because Unity already calls
        // OnTriggerEnter for colliders on this object itself.
        Collider[] colliders = gameObject.GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i].gameObject == gameObject)
                continue;

            SubscribeEvents se = colliders[i].gameObject.AddComponent<SubscribeEvents>();
            se.Event_OnTriggerEnter += OnTriggerEnter;
        }

        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
    }

    private void Update()
    {
        if (state != 1)
            return;

        timeActive += Time.deltaTime;

        // Curve value 1 keeps the height at baseHeight and 0 puts it on the ground; with
        // baseHeight 10, ground 2 and curve 0.5 the y is 0.5 * 8 + 2 = 6.
        baseObj.transform.position = new Vector3(baseObj.transform.position.x,heightCurve.Evaluate(timeActive*fpsMultiplier) * (baseHeight - currentGround) + currentGround, baseObj.transform.position.z);

        if (Generator.active != null)
        {
            // Within 0.1 units of the ground, the ground height is sampled again so the drop ends
            // on the terrain below.
            if (Mathf.Abs(baseObj.transform.position.y - currentGround) < .1f)
            {
                currentGround = Generator.active.getHeight(baseObj.transform.position);
            }
        }
    }

    protected void Explode(AnimationEvent ae)
    {
        state = 3;

        switch (behaviour)
        {
            // Covers Default and FractureDefault.
            default:
                
                if (!string.IsNullOrEmpty(PSLookupOnDeath))
                {
                    // Particles spawn at the animated child if there is one, dropped to terrain
                    // height when a generator exists.
                    Vector3 loc = anim != null ? anim.transform.position : transform.position;
                    if (Generator.active != null)
                        loc.y = Generator.active.getHeight(loc);
                    
                    AssetCatalog.Instantiate(PSLookupOnDeath, loc);
                }
                
                Destroy(baseObj);
                break;

            case Type.Donut:
                
                // Eight directions 45 degrees apart on the XZ plane: these four and their
                // negations below.
                Vector3 Right = new Vector3(0, 0, 1);
                Vector3 upRight = new Vector3(.8f, 0, .8f).normalized;
                Vector3 Up = new Vector3(1, 0, 0);
                Vector3 upLeft = new Vector3(.8f,0,-.8f).normalized;

                // Requires anim and Generator.active to be set, unlike the default branch.
                Vector3 loc2 = new Vector3(anim.transform.position.x,Generator.active.getHeight(anim.transform.position),anim.transform.position.z);
                AssetCatalog.Instantiate("DonutExplode", loc2);

                float donutSpawnDis = 8f;
                float jumpMag = 20f;
                float jumpMod = 2f;
                float jumpScale = .6f;
                float jumpGrav = 1f;
                // All eight pedestrians use this same variation index.
                var idUsed = CharacterManager.FindCharacter("014").myIndex;

                // Each pedestrian starts 8 units out from the centre and jumps outward along its
                // own direction.
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 + Right * donutSpawnDis).Add("JumpDir", Right).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads",false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy1";
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 + upRight * donutSpawnDis).Add("JumpDir", upRight).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads", false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy2";
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 + Up * donutSpawnDis).Add("JumpDir", Up).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads", false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy3";
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 + upLeft * donutSpawnDis).Add("JumpDir", upLeft).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads", false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy4";
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 - Right * donutSpawnDis).Add("JumpDir", -Right).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads", false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy5";
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 - upRight * donutSpawnDis).Add("JumpDir", -upRight).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads", false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy6";
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 - Up * donutSpawnDis).Add("JumpDir", -Up).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads", false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy7";
                AIManager.SpawnAIOfType(AIManager.AIType.Pedestrian, new EasyDictionary().Add("Pos", loc2 - upLeft * donutSpawnDis).Add("JumpDir", -upLeft).Add("JumpMag", jumpMag).Add("JumpMod", jumpMod).Add("JumpScale", jumpScale).Add("JumpGrav", jumpGrav).Add("Variation", idUsed).Add("AstarCheck", false).Add("AvoidRoads", false).Add("MarkToReload", true)).transform.gameObject.name = "DonutBoy8";
                
                Destroy(baseObj);

                break;
        }
    }

    protected void Fracture(AnimationEvent ae)
    {
        // Reverses the Start step so child pieces can come loose now.
        FractureBB[] children = GetComponentsInChildren<FractureBB>(true);
        for (int i = 0; i < children.Length; i++)
        {
            children[i].doDetach = true;
        }

        // A FracturedObject child collapses its chunks; without one, an Explode broadcast at this
        // position with radius 5 and force 3000 stands in.
        FracturedObject fracture = GetComponentInChildren<FracturedObject>(true);
        if (fracture)
            fracture.CollapseChunks();
        else
        {
            Vector3 w = transform.position;
            float radiusXZ = 5f;
            float forceYMag = 3000;

            EasyDictionary data = new EasyDictionary();
            data.Add("Px", w.x);
            data.Add("Py", w.y);
            data.Add("Pz", w.z);
            data.Add("r", radiusXZ);
            data.Add("w", forceYMag);
            data.Add("t", "MiniRampage");


            EventBroadcaster.active.BroadcastWithLocal(this, "Explode", null, data.InnerData);
        }
    }

    protected void MakeSmashable(AnimationEvent ae)
    {
        DC.Log("now Smashable?");
        // Colliders become kinematic triggers without gravity, so contacts arrive as
        // OnTriggerEnter, and state 2 lets player collisions explode the prop.
        state = 2;

        Collider[] colliders = gameObject.GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].isTrigger = true;

            Rigidbody r = colliders[i].GetComponent<Rigidbody>();
            if (r == null)
                r = colliders[i].gameObject.AddComponent<Rigidbody>();

            r.isKinematic = true;
            r.useGravity = false;
        }
    }

    public void OnDetach(DetachEventArgs args)
    {
        // Only the first detach counts; once state leaves 0, later calls are ignored.
        if (state > 0)
            return;
        baseObj.transform.parent = null;
        state = 1;

        if (anim)
        {
            anim.speed = 1;
            anim.SetTrigger(DetachHash);
        }

        // The first sender of the detaching hit is kept so damage dealt while falling is credited
        // to it; this object is the fallback.
        Detacher = Messenger.Events.Tools.ExtractFirstSender(args.LastSenderData, this);
        DetachData = args.LastSenderData;

        // This height is where the curve value 1 places the prop.
        baseHeight = transform.position.y;
        if (Generator.active != null)
            currentGround = Generator.active.getHeight(transform.position);

        if(OnDrop!=null)
            OnDrop(this,new EasyDictionary().Add("Args",args));
    }

    private void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        DC.Log("Take Damage " + data, DC.Person.All, "Detachable");
        if (data.Has<string>("DamageType"))
        {
            
            string type = data.Get<string>("DamageType");
            // Only the two explosion types fall through to destruction, as does a message without
            // DamageType; every other typed damage is ignored.
            switch (type)
            {
                case "Hazard_Explosion":
                case "Explosion_Bullet":
                    break;
                case "Collide_Player":
                case "Collide_PlayerMiniRampage":
                case "Collide_PlayerRampage":
                    if (state == 2)
                        Explode(null);
                    return;
                default:
                    return;
            }
        }

        if (!string.IsNullOrEmpty(PSLookupOnDeath))
        {
            if (anim != null)
            {
                AssetCatalog.Instantiate(PSLookupOnDeath, anim.transform.position);
            }
            else
                AssetCatalog.Instantiate(PSLookupOnDeath, transform.position);
        }

        DC.Log("Destroy", DC.Person.All, "Detachable");
        // Removes this object, while Explode removes baseObj.
        Destroy(gameObject);
    }

    public void OnTriggerEnter(Collider other)
    {
        // No damage while still attached.
        if (state == 0)
            return;

        // Skips its own hierarchy and anything that belongs to a player.
        if (other.gameObject.transform.root == gameObject.transform.root)
            return;
        
        if (other.gameObject.GetComponentInParent<IHavePlayer>() != null)
            return;

        // Each touch deals 1 MiniRampage damage, sent through the detacher's messenger when one
        // was recorded.
        EasyDictionary data = Messenger.Events.RecieveDamage.Build(1, "MiniRampage");

        if (Detacher != null)
        {
            Detacher.messenger.SendEvent(other.gameObject, data,DetachData);
        }
        else
            messenger.SendEvent(other.gameObject, data, DetachData);
        
    }
}
