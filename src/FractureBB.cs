/*
 * One chunk of a fractured building, working as a BuildingBase that takes its share of score from
 * its FracturedObject. When killed, it broadcasts an "Explode" command whose keys RemoteCall reads
 * to run the explosion and the detach. OnDetach runs once per chunk: rubble and a fire roll happen
 * once per object, score goes to the first sender and a destroyed-item event to the last. The
 * chunk then either falls physically or is removed with debris. "Fire" calls only ever raise
 * FireState.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class FractureBB : BuildingBase
{
    /// <summary>
    /// When set, an event detach sends a Debris particle event at the chunk.
    /// </summary>
    public bool DoDebris = true;
    /// <summary>
    /// True removes the chunk at once; false removes it after two seconds.
    /// </summary>
    public bool ImmediateDestroy = true;

    /// <summary>
    /// Owning FracturedObject; its chunk count, score, rubble and flags are shared by all sibling
    /// chunks.
    /// </summary>
    protected FracturedObject obj;
    private FracturedChunk c;

    private iFractureListener ifl;

    /// <summary>
    /// Hold the score and destroyed-item events to one each per chunk.
    /// </summary>
    public bool GaveScore = false;
    public bool GaveDi = false;

    private bool particle = false;

    private bool didDetach = false;

    /// <summary>
    /// False makes this chunk ignore both kill and detach.
    /// </summary>
    [NonSerialized]
    public bool doDetach = true;

    /// <summary>
    /// Before an immediate destroy, each child is unparented and given its own detach instead of
    /// being destroyed with the chunk.
    /// </summary>
    [HideInInspector]
    public bool SafeDetachChild = false;

    /// <summary>
    /// FireState determines how much fire stuff has spread.
    /// 0: None
    /// 1: Smoke
    /// 2: Fire
    /// </summary>
    private int FireState = 0;
    /// <summary>
    /// Smoke on the building's parent; if it exists, a later level-2 call adds no fire.
    /// </summary>
    private GameObject Smoke;

    public void Awake()
    {
        // Found in Awake because Start divides by this object's chunk count.
        obj = GetComponentInParent<FracturedObject>();
    }

    public override void Start()
    {
        ImmuneToCollide = true;

        c = GetComponent<FracturedChunk>();

        // Share of the object's total score; 1000 over 20 chunks gives 50 each.
        Score = obj.TotalScore / obj.ListFracturedChunks.Count;
        loopSFXLookup = obj.LoopSFX;

        ifl = GetComponentInParent(typeof(iFractureListener)) as iFractureListener;

        if (ifl != null)
        {
            ifl.RegisterFrag(this);
        }

        SetCollideFlag = obj.SetCollideFlag;

        base.Start();

        // Set after base.Start, so this false is the value that stands.
        AllowRespawn = false;
    }

    public override void OnKill(IMessenger sender, EasyDictionary data)
    {
        if (!doDetach)
        {
            return;
        }

        if (c)
        {

            // Defaults when the kill data gives none: the chunk's position, radius 5, power 3000.
            Vector3 pos = transform.position;
            float radius = 5;
            float power = 3000;

            if (data.Has<Vector3>("Position"))
            {
                pos = data.Get<Vector3>("Position");
            }
            if (data.Has<float>("Radius"))
            {
                radius = data.Get<float>("Radius");
            }
            if (data.Has<float>("Power"))
            {
                power = data.Get<float>("Power");
            }

            // Short keys match what RemoteCall reads back for "Explode".
            EasyDictionary hasht = new EasyDictionary();
            hasht.Add("Px", pos.x);
            hasht.Add("Py", pos.y);
            hasht.Add("Pz", pos.z);
            hasht.Add("r", radius);
            hasht.Add("w", power);
            hasht.Add("t", data.Get<string>("DamageType"));

            EventBroadcaster.active.BroadcastWithLocal(this, "Explode", 
                Messenger.Events.Tools.ExtractFirstSender(data, this), hasht.InnerData);

            // The detach carries the kill data so OnDetach can find the senders.
            c.DetachFromObject(new DetachEventArgs() { _LastSenderData = data, type = DetachEventArgs.Type.EventSender }, true);
        }
        else
        {
            DC.Error("No OBJ?", DC.Person.All, string.Empty);
        }
    }

    public override void RemoteCall(string command, IMessenger player, System.Collections.IDictionary Data)
    {
        if (command.FastEquals("Explode"))
        {
            Vector3 pos = transform.position;
            float radius = 5;
            float power = 3000;
            string DamageType = "Building_Explosion";
            // Each value is parsed from its string form, so numbers and strings both work; a
            // missing key keeps its default.
            if (Data.Contains("Px"))
            {
                pos.x = float.Parse(Data["Px"].ToString());
            }
            if (Data.Contains("Py"))
            {
                pos.y = float.Parse(Data["Py"].ToString());
            }
            if (Data.Contains("Pz"))
            {
                pos.z = float.Parse(Data["Pz"].ToString());
            }
            if (Data.Contains("r"))
            {
                radius = float.Parse(Data["r"].ToString());
            }
            if (Data.Contains("w"))
            {
                power = float.Parse(Data["w"].ToString());
            }
            if (Data.Contains("t"))
            {
                DamageType = Data["t"].ToString();
            }

            EasyDictionary hasht = Messenger.Events.RecieveDamage.Build(1, pos, radius, power, DamageType);
            if (player != null)
            {
                // Records the calling player in the send history that OnDetach reads for its
                // senders.
                hasht.Add("SendStack", new List<Messenger.EventHistory>() { new Messenger.EventHistory(player, hasht) });
            }
            // If Awake found no FracturedObject, the parent chain is searched again.
            if (!obj)
            {
                ForceFindObj();
            }
            if (obj)
            {
                obj.Explode(pos, power, radius, false, true, true, true, hasht);
            }
            // The detach runs even when no FracturedObject was found.
            OnDetach(new DetachEventArgs() { _LastSenderData = hasht, type = DetachEventArgs.Type.EventSender });
        }
        else if (command.FastEquals("Fire"))
        {
            // Effects attach to the building's parent, so without one nothing is lit.
            if (obj == null || obj.transform.parent == null)
            {
                return;
            }
            int tolerance = 0;
            if (Data.Contains("s"))
            {
                tolerance = int.Parse(Data["s"].ToString());
            }

            // FireState only rises: a request at or below the current level, such as 1 after 2,
            // does nothing.
            if (FireState >= tolerance)
            {
                return;
            }

            FireState = tolerance;

            switch (FireState)
            {
                case 1:
                    Smoke = Rampage_Tools.AttachParticle("RubbleSmoke", obj.transform.parent);
                    break;
                case 2:
                    // FireState is already 2 here, so under this tutorial level the fire is
                    // skipped and never retried.
                    if (SaveData.TutorialLevel < 750)
                    {
                        break;
                    }
                    // A chunk that went to 1 and then to 2 keeps only its smoke.
                    if (!Smoke)
                    {
                        Smoke = Rampage_Tools.AttachParticle("RubbleSmoke", obj.transform.parent);
                        BuildingFire bf = obj.transform.parent.gameObject.AddComponent<BuildingFire>();
                        Bounds b = obj.bounds;
                        // The fire area is the object's bounds with the extents cut to three
                        // quarters.
                        bf.Begin(Smoke, new Bounds() { center = b.center, extents = b.extents * 0.75f });

                    }
                    break;
            }
        }
        // Every command, including these two, also reaches the base class.
        base.RemoteCall(command, player, Data);
    }

    private void ForceFindObj()
    {
        // Starts at this transform itself and climbs until a FracturedObject is found or the root
        // is passed.
        Transform t = transform;

        while (t != null && obj == null)
        {
            obj = t.gameObject.GetComponent<FracturedObject>();
            t = t.parent;
        }
    }

    void SpawnObject(GOER.Args<GameObject> args)
    {
        // A failed load gives no object and no rubble.
        if (args.LoadedObject)
        {
            SpawnRubble(args.LoadedObject, obj.gameObject);
        }
    }

    public override void OnDetach(DetachEventArgs args)
    {
        if (!doDetach)
        {
            return;
        }
        if (didDetach)
        {
            return;
        }
        // Set before any work, so a chunk detaches only once.
        didDetach = true;

        BoxCollider b = GetComponent<BoxCollider>();
        if (b)
        {
            // The chunk stops being solid, and its trigger shrinks to half size on each axis.
            b.isTrigger = true;
            b.size /= 2f;
        }

        gameObject.layer = 0;

        // SpawnedRubble lives on the shared object, so only the first chunk to detach spawns
        // rubble and rolls for fire.
        if (obj && !obj.SpawnedRubble)
        {
            obj._rubblePrefab.LoadObject(new GOER.Args<GameObject>(SpawnObject));
            obj.SpawnedRubble = true;

            //Fire
            if (obj.CanSpawnFire)
            {
                int st = 0;
                // First roll above 50 gives 0; otherwise a second roll above 50 gives 1, else 2.
                st = Generator.Range(0, 100) > 50 ? 0 : 1;
                if (st == 1)
                {
                    st = Generator.Range(0, 100) > 50 ? 1 : 2;
                }
                // Sent as "Fire" so the level passes through RemoteCall and its only-rise rule.
                if (st > FireState)
                {
                    EventBroadcaster.active.BroadcastWithLocal(this, "Fire", null,
                        new System.Collections.Hashtable() { { "s", st } });
                }
            }
        }

        // Score goes to the first sender in the history, and the destroyed-item event with its
        // sounds to the last.
        IMessenger sender = Messenger.Events.Tools.ExtractFirstSender(args.LastSenderData, null);

        if (sender != null && !GaveScore)
        {
            GaveScore = true;
            messenger.SendEvent(sender, Messenger.Events.RecieveScore.Build(Score), args.LastSenderData);
        }

        sender = Messenger.Events.Tools.ExtractLastSender(args.LastSenderData, null);

        

        if (sender != null && !GaveDi)
        {
            GaveDi = true;
            EasyDictionary data = Messenger.Events.DestoryedItem.Build(1);
            if (!string.IsNullOrEmpty(impactSFXLookup))
            {
                data.Add("SFX_OneShot", impactSFXLookup);
            }
            if (!string.IsNullOrEmpty(loopSFXLookup))
            {
                data.Add("SFX_Loop", loopSFXLookup);
            }
            messenger.SendEvent(sender, data, args.LastSenderData);
        }

        sender = Messenger.Events.Tools.ExtractLastSender(args.LastSenderData, null);

        if (particle)
        {
            return;
        }
        particle = true;
        if (args.type == DetachEventArgs.Type.Gravity)
        {
            StartCoroutine(Fall());
        }
        else
        {
            if (ifl != null)
            {
                // The listener gets the sender's position, or the object's when there is no
                // sender.
                ifl.RemoveFrag(this, sender != null && sender.transform != null ? sender.transform.position : obj.transform.position, args.LastSenderData);
            }

            if (ImmediateDestroy)
            {
                if (SafeDetachChild)
                {
                    // Counts down because unparenting removes the child from this list.
                    for (int i = transform.childCount - 1; i >= 0; i--)
                    {
                        Transform child = transform.GetChild(i);
                        child.parent = null;

                        IDetachable d = child.GetComponentInChildren<IDetachable>();
                        if (d != null)
                        {
                            d.OnDetach(args);
                        }
                        else
                        {
                            child.BroadcastMessage("OnDetach", args);
                        }
                    }
                }

                // Destroy takes effect at frame end, so the transform.position read for debris
                // below is still this chunk's.
                Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject, 2f);
            }
            if (DoDebris)
            {
                messenger.SendEvent(sender, Messenger.Events.SpawnEventParticle.Build(new List<ShardOptions>() {
                new ShardOptions() { Keyword = "Debris", WorldPosition = transform.position }
            }, obj.GetComponentInChildren<ComplexMeshColor>()), args.LastSenderData);
            }
        }
    }

    public IEnumerator Fall()
    {
        Rigidbody r = gameObject.GetComponent<Rigidbody>();
        if (!r)
        {
            r = gameObject.AddComponent<Rigidbody>();
        }

        r.useGravity = true;

        if (r.angularVelocity == Vector3.zero)
        {
            // A chunk already spinning keeps its spin; a still one gets a random spin.
            r.angularVelocity = new Vector3(Generator.Range(-90, 90), Generator.Range(-90, 90), Generator.Range(-90, 90));
        }

        Vector3 vel = r.velocity;

        // Random horizontal push up to 20 each way and a small upward kick of 2.
        vel.z = Generator.Range(-20, 20);
        vel.x = Generator.Range(-20, 20);
        vel.y = 2;

        r.velocity = vel;

        yield return new WaitForSeconds(1);

        // Starting at int.MinValue makes the loop sample the ground at least once. It ends when
        // the ground under the chunk is above it or no generator is active.
        float h = int.MinValue;

        while (h <= transform.position.y && Generator.active != null)
        {
            h = Generator.active.getHeight(transform.position);
            yield return 0;
        }

        Destroy(gameObject);
    }
}
