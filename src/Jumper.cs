/*
 * Drives an enemy that chases a player it has seen or heard, winds up a charged leap and fires
 * itself through its Bullet component, but flees instead whenever the sensed player is rampaging.
 * Update runs the alert-icon countdown and the perception branches each frame and steers through
 * SetTarget, while PrepareLeap is the coroutine that charges, aims and fires, coordinated with
 * Update through the shared chargingShot and hasLeaped flags. A lost path schedules a delayed
 * PrepareLeap through BlowupOnDestination, and onValidPath stops a pending delay held in
 * cancelableSuicide. Kill broadcasts area damage around a chosen spawn point, and Reset returns
 * every per-life field to its starting value.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FileIOTools.SaveData;
using GameModeTools;
using static Messenger;

// ReSharper disable once CheckNamespace

public class Jumper : AIMovement
{
    /// <summary>
    /// Trigger hash computed once and set in PrepareLeap at the start of the charge.
    /// </summary>
    private static int LeapHash = Animator.StringToHash("Leap");

    /// <summary>
    /// Kept disabled by Start, Reset and Kill; PrepareLeap enables it just before calling Fire.
    /// </summary>
    public Bullet bulletRef;

    /// <summary>
    /// Movement speed assigned when PrepareLeap starts the wind-up.
    /// </summary>
    public float prepareLeapSpeed;
    /// <summary>
    /// Total wind-up time; only the part beyond leapAnimChargeTime is waited before the leap
    /// trigger, so 1.5 with a charge time of 1 waits 0.5 s and then charges for 1 s.
    /// </summary>
    public float prepareLeapDelay;
    /// <summary>
    /// Radius used by Kill for both the shock effect and the damage broadcast.
    /// </summary>
    public float explosionRadius;

    /// <summary>
    /// Set once the leap is fired; blocks Update's steering, BlowupOnDestination and further leaps
    /// until Reset.
    /// </summary>
    private bool hasLeaped;
    /// <summary>
    /// True while PrepareLeap is running; Update and BlowupOnDestination check it so a second
    /// charge is not started.
    /// </summary>
    private bool chargingShot;
    /// <summary>
    /// Set after the first successful vision check, so later frames without line of sight keep
    /// chasing instead of falling back to hearing.
    /// </summary>
    private bool hasSeenPlayer;
    
    /// <summary>
    /// The time left until the alert icon closes; -1 when not counting down.
    /// </summary>
    private float AlertTimer = -1f;

    /// <summary>
    /// Within this distance from the player this AI starts charging the shot,
    /// even when it is out of the camera screen.
    /// </summary>
    public float offScreenFireFromDist = 10f;
    
    /// <summary>
    /// Within this distance from the player this AI starts charging the shot
    /// when it is on the camera screen.
    /// </summary>
    public float onScreenFireFromDist = 10f;
    
    /// <summary>
    /// This is the speed the bullet is fired at.
    /// </summary>
    public float fireSpeed = 45f;

    /// <summary>
    /// This is how much upwards the bullet is fired at.
    /// </summary>
    public float fireAngle = 50f;

    /// <summary>
    /// This is how long to charge the shot during live-action.
    /// </summary>
    public float leapAnimChargeTime = 1f;
    
    /// <summary>
    /// This value represents what the AlertTimer is set to.
    /// </summary>
    public float alertTimer = 2f;
    
    /// <summary>
    /// This is the offset of the explosion spawn point.
    /// This only effects explosions from bullets.
    /// </summary>
    public Vector3 explosionOffset = Vector3.zero;
    
    /// <summary>
    /// When this Jumper gets scared, this is the Vector3 direction from the
    /// player to AI when it started running.
    /// </summary>
    private Vector3 runDir = -Vector3.one;

    /// <summary>
    /// Parent for the wind-up spark effect; OnSpawn overwrites it with the game model's transform.
    /// </summary>
    public Transform sparkHolder;

    string[] PotentialOnKillParticles = new string[]{
        "FireWorks_Blue",
        "FireWorks_Green",
        "FireWorks_Orange",
        "FireWorks_Purple"
    };

    /// <summary>
    /// Holds the DelayTilPathSuicide enumerator so onValidPath can stop that exact coroutine.
    /// </summary>
    private IEnumerator cancelableSuicide;
    /// <summary>
    /// Rampaging player being fled; while set, the alert countdown starts at a near-zero value, and
    /// Update clears it once that player stops rampaging.
    /// </summary>
    private Player runningFrom;

    /// <summary>
    /// This AI has a wind-up alert menu.
    /// </summary>
    public override bool UseAlerts { get { return true; } }

    protected override void Start()
    {
        base.Start();
        
        // set up on path finished/lost, in regard to leap conditions.
        this.bulletRef.enabled = false;
        this.bulletRef.source = this;
        // An unreachable path schedules a leap after a 0.5 s delay through BlowupOnDestination.
        this.onInvalidPath += (AIMovement mov) =>
        {
            BlowupOnDestination();
        };
        this.onValidPath += (AIMovement mov) =>
        {
            // A pending delay is stopped only before the leap has fired, and chargingShot is
            // cleared so Update may begin a new charge.
            if (this.cancelableSuicide != null && hasLeaped == false)
            {
                this.StopCoroutine(this.cancelableSuicide);
                this.cancelableSuicide = null;
                this.chargingShot = false;
            }
        };
        
        // Registered after base.Start, alongside the path callbacks above.
        this.messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
        this.messenger.AddRecieveEvent("ZoneEvent_Entered", OnZoneEntered);

        if (col)
            col.enabled = true;
    }

    /// <summary>
    /// Restores every per-life field before base.Reset, so a reused Jumper starts unalerted, not
    /// fleeing, with its bullet disabled and its model shown; the collider is re-enabled
    /// afterwards.
    /// </summary>
    public override void Reset()
    {
        hasLeaped = false;
        chargingShot = false;
        hasSeenPlayer = false;
        bulletRef.enabled = false;
        gameModel.SetActive(true);
        runDir = -Vector3.one;
        cancelableSuicide = null;
        runningFrom = null;
        AlertTimer = -1f;
        base.Reset();
        if (col)
            col.enabled = true;
    }

    private void BlowupOnDestination(bool cancelable = false)
    {
        // Ignored while charging, after the leap, or once dead, so repeated invalid paths start no
        // second charge.
        if (chargingShot || hasLeaped || isDead)
            return;
        cancelableSuicide = DelayTilPathSuicide(.5f);
        StartCoroutine(cancelableSuicide);
        // With the default false the stored reference is dropped immediately, so onValidPath has
        // nothing to stop for this call.
        if (cancelable == false)
        {
            cancelableSuicide = null;
        }
    }

    private IEnumerator DelayTilPathSuicide(float delay)
    {
        yield return new WaitForSeconds(delay);
        // Flags are checked again after the wait because Update may have started a leap, or the AI
        // may have died, during the delay.
        if (isDead == false && chargingShot == false && hasLeaped == false)
        {
            StartCoroutine(PrepareLeap());
        }
    }

    protected override void Update()
    {
        // Ticks the alert countdown only in frames where the perception block below will not, that
        // is when the AI is not visible, lacks priority or senses, or its icon is missing or
        // closed; in any frame, exactly one of the two blocks decrements the timer.
        if (!isDead
            && AlertTimer > 0f
            && !chargingShot
            && !hasLeaped
            && !(IsVisible && HasPriority && this.senses != null
                 && alertIcon != null && !alertIcon.isClosed))
        {
            AlertTimer -= Time.deltaTime;
            if (AlertTimer <= 0f)
            {
                alertIcon.Close();
                AlertTimer = -1f;
            }
        }
        
        // Perception and steering run only while alive, before the leap, visible, prioritized and
        // with senses.
        if (isDead == false && hasLeaped == false
            && IsVisible
            && HasPriority
            && this.senses != null)
        {
            if (!chargingShot && alertIcon != null && IsVisible)
            {
                if (!alertIcon.isClosed)
                {
                    // An idle timer (-1) starts when fleeing or when AIManager.IsVisible reports
                    // true; otherwise a running timer is ticked. A fresh start uses alertTimer, 2
                    // s by default, or 0.0001 while fleeing so the icon closes on the next tick.
                    if ((AlertTimer == -1f && (runningFrom != null || AIManager.IsVisible(gameObject.transform.position, 0)))
                        || (AlertTimer > 0f))
                    {
                        if (AlertTimer == -1f)
                            AlertTimer = runningFrom != null ? 0.0001f : this.alertTimer;
                        else
                        {
                            AlertTimer -= Time.deltaTime;
                            if (AlertTimer <= 0f)
                            {
                                alertIcon.Close();
                                AlertTimer = -1f;
                            }
                        }
                    }
                }
                else
                {
                    if (alertIcon.isClosed && runningFrom == null && !AIManager.IsVisible(gameObject.transform.position, 0))
                        alertIcon.Open();
                }
            }
            
            // Fleeing ends as soon as the fled player's rampage is over, returning to normal
            // perception next frame.
            if (runningFrom != null && runningFrom.props.IsRampaging == false)
            {
                runningFrom = null;
                runDir = -Vector3.one;
            }

            // -Vector3.one is the "not fleeing" sentinel; while runDir holds any other value, the
            // target is moved to runDir scaled by 200 every frame.
            if (runDir != -Vector3.one)
            {
                SetTarget(transform.position + (runDir * 200f));
            }
            else if(senses.RunVisionCheck()) // we have LOS, therefore we know where they are and can charge
            {
                // Nothing starts beyond onScreenFireFromDist. Within it, a rampaging target causes
                // flight, a target within offScreenFireFromDist causes an immediate leap, and any
                // other target causes a leap only if the viewport point lies in [0,1] on both
                // axes. With both defaults at 10, any distance that passes the first test also
                // passes the second, so the viewport test is reached only when
                // offScreenFireFromDist is smaller.
                if (chargingShot == false
                    && senses.dist <= onScreenFireFromDist)
                {
                    if (senses.target != null
                        && senses.target.props.IsRampaging)
                    {
                        if (this.alertIcon != null && this.alertIcon.isClosed == false)
                            this.alertIcon.Close(true);
                        AlertTimer = -1f;
                        runningFrom = senses.target;
                        // Direction from the player to this AI, flattened but not normalized, so
                        // the flee target lies 200 times the current horizontal separation away.
                        runDir = new Vector3(
                            transform.position.x - senses.target.transform.position.x,
                            0f,
                            transform.position.z - senses.target.transform.position.z);
                        this.SetState(AIState.Panic);
                        SetTarget(transform.position + (runDir * 200f));
                    }
                    else if (senses.dist <= offScreenFireFromDist)
                    {
                        DC.Log("Firing from off screen");
                        StartCoroutine(PrepareLeap());
                    }
                    else
                    {
                        var horizontal = Camera.main.WorldToViewportPoint(transform.position);
                        if (horizontal.x >= 0f && horizontal.x <= 1f
                                            && horizontal.y >= 0f && horizontal.y <= 1f)
                        {
                            DC.Log("Firing from on screen");
                            StartCoroutine(PrepareLeap());
                        }
                    }
                }
                else if (senses.target != null)
                    SetTarget(senses.target.transform.position);
                else if (Player.Local != null)
                    SetTarget(Player.Local.transform.position);
                // Set whether or not a charge began, so the branch below keeps chasing after line
                // of sight is lost.
                hasSeenPlayer = true;
            }
            else if (hasSeenPlayer)
            {
                if (this.senses.target != null
                        && this.senses.target.props.IsRampaging)
                {
                    runningFrom = senses.target;
                    runDir = new Vector3(
                        transform.position.x - senses.target.transform.position.x,
                        0f,
                        transform.position.z - senses.target.transform.position.z);
                    this.SetState(AIState.Panic);
                    SetTarget(transform.position + (runDir * 200f));
                }
                else if (this.senses.target != null)
                    SetTarget(senses.target.transform.position);
                else if (Player.Local != null)
                    SetTarget(Player.Local.transform.position);
            }
            else if (senses.RunHearingCheck())
            {
                if (senses.target != null
                    && senses.target.props.IsRampaging)
                {
                    runningFrom = senses.target;
                    runDir = new Vector3(
                        transform.position.x - senses.target.transform.position.x,
                        0f,
                        transform.position.z - senses.target.transform.position.z);
                    this.SetState(AIState.Panic);
                    SetTarget(transform.position + (runDir * 200f));
                }
                else if (senses.target != null)
                {
                    SetTarget(senses.target.transform.position);
                    if (myState != AIState.Panic)// scary zone or sound zone make us panic already
                        this.SetState(AIState.Alert);
                }
                else if (Player.Local != null)
                {
                    SetTarget(Player.Local.transform.position);
                    if (myState != AIState.Panic)// scary zone or sound zone make us panic already
                        this.SetState(AIState.Alert);
                }
            }
        }

        base.Update();
    }

    /// <summary>
    /// sparkHolder is assigned after base.OnSpawn, from the gameModel present once spawning
    /// completes.
    /// </summary>
    public override void OnSpawn(EasyDictionary ed = null)
    {
        base.OnSpawn(ed);
        sparkHolder = gameModel.transform;
    }

    /// <summary>
    /// Charges and fires the leap, setting chargingShot on entry and hasLeaped on exit.
    /// </summary>
    private IEnumerator PrepareLeap()
    {
        chargingShot = true;
        speed = prepareLeapSpeed;
        if (alertIcon != null && alertIcon.isClosed)
            alertIcon.Open();
        var sparksPS = AssetCatalog.Instantiate("TankTNT_Trail", sparkHolder.position);
        if (sparksPS)
            sparksPS.transform.parent = sparkHolder;

        // Only the excess of the wind-up over the animation charge is waited; with a smaller or
        // equal delay, the trigger fires at once.
        if (prepareLeapDelay > leapAnimChargeTime)
        {
            yield return new WaitForSeconds(prepareLeapDelay - leapAnimChargeTime);
        }

        anim.SetTrigger(LeapHash);
        // Movement is frozen for the charge while the AI turns each frame toward the target on the
        // horizontal plane.
        canMove = false;

        var chargeTimer = leapAnimChargeTime;

        while (chargeTimer > 0f)
        {
            yield return null;

            chargeTimer -= Time.deltaTime;

            // Aim falls back from the sensed target to the local player, then to a point straight
            // ahead, which keeps the current facing.
            Vector3 target = senses.target != null ? senses.target.transform.position
            : Player.Local != null ? Player.Local.transform.position
            : transform.position + transform.forward;

            transform.forward = new Vector3(
                target.x - transform.position.x,
                0f,
                target.z - transform.position.z).normalized;
        }

        // A death during the charge ends the coroutine before anything is fired.
        if (isDead)
            yield break;

        canMove = false;

        Vector3 target2 = senses.target != null ? senses.target.transform.position
            : Player.Local != null ? Player.Local.transform.position
            : transform.position + transform.forward;

        // Horizontal direction to the target, rotated by -fireAngle about the right axis so it
        // tilts upward; the default 50 launches 50 degrees above horizontal.
        var fireDir = Quaternion.AngleAxis(-fireAngle, transform.right) * new Vector3(
            target2.x - transform.position.x,
            0f,
            target2.z - transform.position.z).normalized;

        bulletRef.enabled = true;
        // The AI is marked airborne before Fire hands it the launch direction, speed and source.
        this.isGrounded = false;
        bulletRef.Fire(fireDir, fireSpeed, this);
        AudioManager.PlaySoundEffect("AI_Jumper", transform.position);

        // hasLeaped is set only after firing, so Update's checks stop steering from then on.
        chargingShot = false;
        hasLeaped = true;
    }

    /// <summary>
    /// The isDead guard makes repeated damage events run the death effects once; base.Kill runs
    /// before the explosion.
    /// </summary>
    protected override void Kill(EasyDictionary FromEventData)
    {
        if (isDead)
            return;

        base.Kill(FromEventData);

        // Missing damage types become an empty string, which takes the non-bullet branch below.
        var dmgType = FromEventData.Has<string>("DamageType")
                        ? FromEventData.Get<string>("DamageType")
                        : string.Empty;

        bulletRef.enabled = false;

        Vector3 spawnPos;

        // Only bullet-caused explosions use explosionOffset, converted from local space to world
        // space with TransformPoint.
        if (dmgType == "Explosion_Bullet")
            spawnPos = base.transform.TransformPoint(explosionOffset);
        else
            spawnPos = base.transform.position;

        AudioManager.PlaySoundEffect("SFX_JumperExplode", spawnPos);
        // A firework effect is chosen by a random index into the four names.
        AssetCatalog.Instantiate(PotentialOnKillParticles[Generator.Range(0, PotentialOnKillParticles.Length)], spawnPos);
        AudioManager.PlaySoundEffect("Boom_Fireworks", spawnPos);

        var forceKill = true;
        if (forceKill)
        {
            if (GameMenuInstance.active != null)
                GameMenuInstance.active.TryShock(spawnPos, explosionRadius);
            // Sends one point of "Hazard_Explosion" damage to everything within explosionRadius of
            // spawnPos, passing the triggering event data along; the damage itself is built with
            // the AI's own position.
            Global.SendMessageInRange(
                    spawnPos,
                    explosionRadius,
                    this,
                    Events.RecieveDamage.Build(1, transform.position, explosionRadius, 20f, "Hazard_Explosion"),
                    FromEventData);
        }

        // Hides the model; Reset shows it again.
        this.gameModel.SetActive(false);
    }

    /// <summary>
    /// Ignored while dead or not visible, and collisions with other AI are skipped; any other
    /// damage, with or without a type, kills.
    /// </summary>
    public void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        if (isDead || !IsVisible)
            return;
        
        if (data.Has<string>("DamageType")) {
            switch (data.Get<string>("DamageType"))
            {
                case "Collide_AI":
                    return;
            }   
        }
        
        this.Kill(data);
    }

    private void OnZoneEntered(IMessenger sender, EasyDictionary dict)
    {
        if (sender == null)
            return;

        switch (dict.Get<string>("ZoneType"))
        {
            // Fear zones set a horizontal flee direction away from the zone without setting
            // runningFrom, so Update never clears it and it lasts until Reset.
            case "Fear":
                runDir = new Vector3(
                    transform.position.x - sender.transform.position.x,
                    0f,
                    transform.position.z - sender.transform.position.z);
                this.SetState(AIState.Panic);
                SetTarget(transform.position + (runDir * 200f));
                break;
        }
    }
}
