/*
 * Drives a civilian that idles and sometimes chatters, flees once it sees or hears the player or
 * enters a fear zone, and dies to any damage while visible, possibly paying out a coin. OnSpawn
 * reads optional HasCoin, RunDir and JumpDir entries from the spawn data. Once runDir leaves its
 * -Vector3.one sentinel, Update re-targets along it every frame until Reset clears it. SetState
 * keeps the flee animator flag and the chatter cooldown in step with the state, and reaching a
 * destination returns it to Idle.
 */
using UnityEngine;
using static Messenger;

// ReSharper disable once CheckNamespace

public class Pedestrian : AIMovement
{
    private bool hasCoin;

    public static int FleeHash = Animator.StringToHash("IsFleeing");

    public static float coinOdds = 0.1f;
    public float runDistOnSight = 80f;
    public float runDistOnSound = 50f;
    public float hasCoinOdds = 0.1f;

    /// <summary>
    /// Seconds until the next chatter roll, redrawn between chatterCDMin and chatterCDMax after
    /// each roll.
    /// </summary>
    private float chatterCDCurrent;
    /// <summary>
    /// Chance per expired cooldown; at 0.02, a sound plays on about one roll in fifty.
    /// </summary>
    public float chatterOdds = 0.02f;
    public float chatterCDMin = 3.0f;
    public float chatterCDMax = 10.0f;

    /// <summary>
    /// Cached listen distance; -1 when not cached.
    /// </summary>
    private float cachedListenDist = -1f;

    /// <summary>
    /// When this pedestrian gets scared, this is the Vector3 direction from the
    /// player to AI when it started running.
    /// </summary>
    private Vector3 runDir = -Vector3.one;

    public override bool IsVisible
    {
        get
        {
            return base.IsVisible;
        }
        set
        {
            base.IsVisible = value;
        }
    }

    protected override void Start()
    {
        base.Start();
        this.onDestinationReached += (AIMovement mov) => { this.SetState(AIState.Idle); };
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
        messenger.AddRecieveEvent("ZoneEvent_Entered", OnZoneEntered);
    }

    /// <summary>
    /// Saves reloadModelOnEnd before a coin spawn forces it true, so Reset can restore it.
    /// </summary>
    bool markedToReload;
    public override void OnSpawn(EasyDictionary dict)
    {
        markedToReload = reloadModelOnEnd;
        // A coin-carrying spawn forces its model to reload at end of life.
        if (dict != null && dict.Has<bool>("HasCoin"))
        {
            this.hasCoin = dict.Get<bool>("HasCoin");
            this.reloadModelOnEnd = true;
        }
        else
            this.hasCoin = false;

        base.OnSpawn(dict);

        this.chatterCDCurrent = Generator.Range(chatterCDMin, chatterCDMax);

        // A RunDir spawn faces that way and runs Update once so a flee target is set at once;
        // JumpDir sets the direction without turning. Both end in Idle, since Update's runDir
        // branch sets no state.
        if (dict != null
            && dict.Has("RunDir"))
        {
            this.runDir = dict.Get<Vector3>("RunDir", -Vector3.one);
            this.transform.forward = runDir;
            this.Update();
        }
        else if (dict != null
                && dict.Has("JumpDir"))
        {
            runDir = dict.Get<Vector3>("JumpDir", -Vector3.one);
            Update();
        }

        this.SetState(AIState.Idle);
    }

    public override void Reset()
    {
        if (debug)
        {
            DC.Log("ai reset: " + gameObject.name + ":" + loadModelIndex);
        }
        // The flee sentinel is restored before base.Reset, and the saved reload flag after it.
        runDir = -Vector3.one;
        base.Reset();

        reloadModelOnEnd = markedToReload;
    }

    protected override void Update()
    {
        if (isDead == false
           && this.IsVisible
            && this.HasPriority
            && this.senses != null)
        {
            // Every flee frame uses runDistOnSound, so a sighting targets 80 units on its first
            // frame and 50 afterwards by default.
            if (runDir != -Vector3.one)
            {
                SetTarget(transform.position + (runDir * runDistOnSound));
            }
            else if(this.senses.RunVisionCheck())
            {
                // Flee direction is taken from the local player and normalized with its vertical
                // part kept, unlike fear zones, which flatten it.
                runDir = (transform.position - Player.Local.transform.position).normalized;
                SetTarget(transform.position + (runDir * runDistOnSight));
                this.SetState(AIState.Panic);
            }
            else if (this.senses.RunHearingCheck())
            {
                runDir = (transform.position - Player.Local.transform.position).normalized;
                SetTarget(transform.position + (runDir * runDistOnSound));
                this.SetState(AIState.Panic);
            }

            // Chatter is rolled only while Idle: with defaults, every 3 to 10 s at a 2% chance.
            if (this.myState == AIState.Idle)
            {
                chatterCDCurrent -= Time.deltaTime;
                if (chatterCDCurrent <= 0f)
                {
                    if (Generator.Range(0f, 1f) <= chatterOdds)
                    {
                        AudioManager.PlaySoundEffect("PedChatterSFX", transform.position);
                    }

                    chatterCDCurrent = Generator.Range(chatterCDMin, chatterCDMax);
                }
            }
        }
       
        base.Update();
    }

    protected override void Kill(EasyDictionary FromEventData)
    {
        base.Kill(FromEventData);
    }

    /// <summary>
    /// Ignored while dead or not visible. hasCoin is cleared before paying out so a coin is given
    /// only once: a player sender receives it directly with the damage data attached, and any other
    /// sender causes a coin to be flung away from the local player.
    /// </summary>
    public void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        if (isDead || !IsVisible)
            return;

        Kill(data);
        Rampage_Tools.SpawnParticle("Citizen_Death", transform.position, Quaternion.identity);
        AudioManager.PlaySoundEffect("AI_PedDeath", transform.position);

        if (hasCoin)
        {
            hasCoin = false;
            if (sender is IHavePlayer)
            {
                messenger.SendEvent(sender, Events.RecieveCoins.Build(1), data);
            }
            else
            {
                var flingDir = (transform.position - Player.Local.transform.position).normalized;
                Coin.SpawnAndFling(transform.position, flingDir);
            }
        }
    }

    private void OnZoneEntered(IMessenger sender, EasyDictionary dict)
    {
        if (sender == null)
            return;

        switch (dict.Get<string>("ZoneType"))
        {
            // The direction is flattened and normalized, and the target is placed runDistOnSight
            // units away from the zone.
            case "Fear":
                runDir = new Vector3(
                    transform.position.x - sender.transform.position.x,
                    0f,
                    transform.position.z - sender.transform.position.z).normalized;
                this.SetState(AIState.Panic);
                SetTarget(transform.position + (runDir * runDistOnSight));
                
                break;
        }
    }

    public override void SetState(AIState newState)
    {
        // The previous state is kept so the chatter cooldown is redrawn only on entering Idle, not
        // on each repeated Idle call, such as every destination reached.
        AIState _state = this.myState;
        base.SetState(newState);

        if (this.anim == null)
            return;

        if (this.myState == AIState.Idle)
        {
            anim.SetBool(FleeHash, false);
            if (_state != myState)
                this.chatterCDCurrent = Generator.Range(chatterCDMin, chatterCDMax);
        }
        else if (this.myState == AIState.Panic
            || this.myState == AIState.Alert)
        {
            anim.SetBool(FleeHash, true);
        }
    }

    /// <summary>
    /// Colliders are always stripped whatever argument is passed, then the shared pedestrian
    /// material is applied to the loaded model.
    /// </summary>
    protected override void LoadModel(CharacterInfo ci, bool destroyColliders = true)
    {
        base.LoadModel(ci, true);
        SharedMaterials.setMaterialOnObject("Pedestrian", this.gameModel);
    }
}
