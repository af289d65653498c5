/*
 * Gives a destructible scenery object health, score and destruction effects, taking hits through
 * the "RecieveDamage" messenger event. TakeDamage filters by damage type, subtracts Amount, and on
 * the killing hit lets an enclosing CreateOnRange update its grid before calling OnKill. OnKill
 * broadcasts an "Effects" remote call, sends score to the first sender and, in single-player only,
 * raises the destroy events. RemoteCall then spawns shards, sounds and particles once, destroys or
 * soft-destroys the object, and spawns rubble.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BuildingBase : MonoMessenger, IHaveBounds, IDetachable {
    
    public enum Type
    {
        Wood,
        Stone,
        Glass
    }

    public delegate void BuildingBaseEvent(BuildingBase bb,EasyDictionary dict);
    /// <summary>
    /// Raised for every kill while the single-player broadcaster is active, with only the damage
    /// source in a new dictionary.
    /// </summary>
    public static BuildingBase.BuildingBaseEvent OnDestroy;
    /// <summary>
    /// Per-instance counterpart of OnDestroy that receives the original damage data.
    /// </summary>
    public BuildingBase.BuildingBaseEvent OnDestroyLocal;

    public List<ShardOptions> Shards = new List<ShardOptions>();
    public GameObject RubblePrefab;

    public string impactSFXLookup;
    public string loopSFXLookup;
    public string DestoryParticle;

    public bool ImmuneToCollide;
    /// <summary>
    /// Start assigns this from an added CollidableHelper unless it was already set; TakeDamage
    /// calls it in place of applying collision damage.
    /// </summary>
    public Action SetCollideFlag;

    private bool didDestory;
    private bool didEffects;

    public float Score = 1f;
    public int Health = 1;
    public int NumofItemsDestroyed = 1;

    public bool modGrid = true;
    public bool destroyGameObject = true;

    public List<string> DamageTypeImmune = new List<string>();

    public virtual bool modifyGrid
    {
        get { return modGrid; }
    }

    /// <summary>
    /// Built from the BoxCollider's local center and size, so it is in local space; without a
    /// BoxCollider it is an empty bounds at the origin.
    /// </summary>
    public virtual Bounds bounds
    {
        get
        {
            BoxCollider col = GetComponent<BoxCollider>();
            if (!col)
                return new Bounds();
            return new Bounds(col.center,col.size);
        }
    }

    public virtual void Start()
    {
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);

        if (ImmuneToCollide)
        {
            gameObject.layer = 22;
            if(SetCollideFlag==null)
                SetCollideFlag = gameObject.AddComponent<CollidableHelper>().SetCollideFlag;
        }
        AllowRespawn = true;
    }

    public bool isDead
    {
        get { return Health <= 0; }
    }

    public void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        if (data.Has<string>("DamageType"))
        {
            string type = data.Get<string>("DamageType");
            // Every type starting with "Collide" is swallowed here except the two player rampage
            // types, which still deal damage.
            if (ImmuneToCollide && Tools_Shared.FastStartsWith(type, "Collide")
                && !Tools_Shared.FastEquals(type, "Collide_PlayerRampage") && !Tools_Shared.FastEquals(type, "Collide_PlayerMiniRampage"))
            {
                if (SetCollideFlag != null)
                    SetCollideFlag();

                return;
            }
            else if (DamageTypeImmune.Contains(type))
                return;
        }

        // Dead objects ignore further hits, so this path reaches OnKill at most once.
        if (isDead)
            return;

        // A message without an int Amount does nothing, even after passing the type checks.
        if(!data.Has<int>("Amount"))
            return;

        int amount = data.Get<int>("Amount");
        // Health 1 with Amount 1 leaves 0, which counts as dead; Health 3 with Amount 1 leaves 2
        // and returns.
        Health -= amount;

        if (isDead == false)
            return;
        else
        {
            CreateOnRange cor = GetComponentInParent<CreateOnRange>();
            if (cor)
                cor.ModGrid(true);

            OnKill(sender, data);
        }
    }

    public virtual void OnKill(IMessenger sender, EasyDictionary data)
    {
        // Effects go through the broadcaster and come back as RemoteCall, while score is credited
        // to the first sender in the chain.
        EventBroadcaster.active.BroadcastWithLocal(this, "Effects", Messenger.Events.Tools.ExtractLastSender(data, sender), null);
        messenger.SendEvent(Messenger.Events.Tools.ExtractFirstSender(data, sender), Messenger.Events.RecieveScore.Build(Score), data);
        
        if (EventBroadcaster.active is EventBroadcaster.SinglePlayerBroadcaster)
        {
            if (OnDestroy != null)
                OnDestroy(this, new EasyDictionary().Add("Source", sender));
            if (OnDestroyLocal != null)
                OnDestroyLocal(this, data);
        }

    }

    public override void RemoteCall(string command, IMessenger player, System.Collections.IDictionary Data)
    {
        if (command == "Effects")
        {
            // Stops a repeated Effects call from spawning shards, sounds and rubble twice.
            if (didEffects)
                return;
            didEffects = true;

            for (int i = 0; i < Shards.Count; i++)
            {
                // Shard positions are fixed in world space now, before the object is removed
                // below.
                Shards[i].WorldPosition = transform.TransformPoint(Shards[i].LocalOffset);
            }

            EasyDictionary data = Messenger.Events.DestoryedItem.Build(NumofItemsDestroyed);
            if (!string.IsNullOrEmpty(impactSFXLookup))
                data.Add("SFX_OneShot", impactSFXLookup);
            if (!string.IsNullOrEmpty(loopSFXLookup))
                data.Add("SFX_Loop", loopSFXLookup);

            if (!string.IsNullOrEmpty(DestoryParticle))
                AssetCatalog.Instantiate(DestoryParticle, transform.position);

            messenger.SendEvent(player, data,new EasyDictionary());

            ComplexMeshColor meshColor = GetComponentInChildren<ComplexMeshColor>();
            messenger.SendEvent(player, Messenger.Events.SpawnEventParticle.Build(Shards,meshColor), new EasyDictionary());

            // Objects under a CreateOnRange are removed by it instead of by Destroy.
            if (destroyGameObject)
            {
                CreateOnRange cor = GetComponentInParent<CreateOnRange>();
                if (cor)
                {
                    cor.SoftDestroy();
                }
                else
                {
                    Destroy(gameObject);
                }
            }

            // Still works after Destroy, because Unity removes the object only at the end of the
            // frame.
            BuildingBase.SpawnRubble(RubblePrefab, gameObject);

        } 
    }

    public virtual void OnDetach(DetachEventArgs args)
    {
        
    }

    /// <summary>
    /// Does nothing without a prefab or a CreateOnRange parent; otherwise the rubble becomes a
    /// sibling of main, takes its mesh colors, and is stored as the range's Spawned object.
    /// </summary>
    public static void SpawnRubble(GameObject Prefab, GameObject main)
    {
        if (!Prefab)
            return;

        CreateOnRange cor = main.GetComponentInParent<CreateOnRange>();
        if (cor)
        {
            GameObject o = GameObject.Instantiate(Prefab);
            o.transform.parent = main.transform; //this is so that the copy transform script on the piece matches the parent for copying
            // Resetting while parented to main places the rubble exactly on main before it moves
            // up to main's parent.
            Rampage_Tools.Reset(o.transform);
            o.transform.parent = main.transform.parent;
            var colors = main.GetComponentInChildren<ComplexMeshColor>();
            var pcolors = o.GetComponentInChildren<ComplexMeshColor>();
            if (colors && pcolors)
            {
                pcolors.SetData(new System.Collections.Hashtable { { "OverrideDictionary", colors.dictionary } });
            }


            cor.Spawned = o;
        }
    }

    Transform IHaveBounds.transform
    {
        get { return transform; }
    }
}
