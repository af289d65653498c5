/*
 * Drives a soldier or kamikaze AI unit on top of AIMovement. Each Update counts down the alert
 * icon timer. It then uses the senses vision and hearing checks to flee a rampaging player, chase
 * a target, or, for the Kamikaze type inside kamikazeStopDistance, start the ChargeToBoom
 * coroutine that ends in Kill. Path events from the base class drive a cancelable delayed suicide,
 * and messenger events route damage and fear zones into Kill and the flee state. Reset clears this
 * per-life state so the unit can spawn again, restoring the animation scale captured in Start.
 */
using UnityEngine;
using System.Collections;

public class Soldier : AIMovement
{
    private bool isMoving = false;

    public float kamikazeBoomRadius;
    public float kamikazeStopDistance;
    public float kamikazeChargeTime = 0.5f;
    public float alertOffsetMultiplier = 2;
    public float soldierKillTimer = 1;
    public float alertTimer = 2;

    /// <summary>
    /// Handle to the pending DelayTilPathSuicide coroutine, kept so a later valid path can stop it;
    /// null means no stoppable suicide is pending.
    /// </summary>
    private IEnumerator cancelableSuicide = null;

    /// <summary>
    /// Countdown in seconds until the open alert icon closes; -1 means no countdown is running, and
    /// Update tests for exactly -1 before starting one.
    /// </summary>
    private float AlertTimer = -1;

    /// <summary>
    /// -Vector3.one marks the scale as not yet captured, so Start records the animation transform's
    /// scale only once.
    /// </summary>
    private Vector3 defaultScale = -Vector3.one;

    private Player runningFrom = null;
    /// <summary>
    /// Flee direction on the XZ plane, or -Vector3.one when not fleeing; Update keeps retargeting
    /// along it every frame while it is set.
    /// </summary>
    private Vector3 runDir = -Vector3.one;

    /// <summary>
    /// True from the start of ChargeToBoom onward; it freezes the alert countdown and all sense
    /// decisions in Update.
    /// </summary>
    private bool chargingToKamikaze = false;


    /// <summary>
    /// Alerts are used only by units with a positive blast radius, so a plain soldier with
    /// kamikazeBoomRadius of 0 shows none.
    /// </summary>
    public override bool UseAlerts
    {
        get
        {
            return kamikazeBoomRadius > 0;
        }
    }

    protected override void Start()
    {
        base.Start();

        // Set Lambda Events
        onDestinationReached += (AIMovement mov) =>
        {
            SetState(AIState.Idle);
        };

        // An unreachable path schedules a delayed self-destruct, and a valid path arriving before
        // the delay ends stops it through the handler below.
        onInvalidPath += delegate (AIMovement mov)
        {
            BlowupOnDestination();
        };

        onValidPath += delegate (AIMovement mov)
        {
            if (cancelableSuicide != null)
                StopCoroutine(cancelableSuicide);
            cancelableSuicide = null;
        };

        messenger.AddRecieveEvent("RecieveDamage", new Messenger.RecieveAction(TakeDamage));
        messenger.AddRecieveEvent("ZoneEvent_Entered", new Messenger.RecieveAction(OnZoneEntered));

        // Initialize Starting animation positioning
        UnityEngine.Animation anim = GetComponentInChildren<UnityEngine.Animation>(true);
        if (defaultScale == -Vector3.one && anim != null)
            defaultScale = anim.transform.localScale;

    }

    public override void OnSpawn(EasyDictionary ed = null)
    {
        base.OnSpawn(ed);

        // The multiplier is applied only while the offset still equals the character's default, so
        // repeated spawns do not compound it; for example, with a multiplier of 2, an offset of 1
        // becomes 2 once and then stays 2.
        if (UseAlerts && alertOffset == CharacterManager.allCharacters[loadModelIndex].alertIconOffset)
            alertOffset *= alertOffsetMultiplier;

        UnityEngine.Animation anim = GetComponentInChildren<UnityEngine.Animation>(true);

        // Parenting the model under the legacy animation transform makes it follow that
        // transform's animated position and scale.
        if (anim)
            gameModel.transform.parent = anim.transform;
    }

    /// <summary>
    /// Clears flee, alert and charge state before base.Reset, and stops the legacy animation so the
    /// scale restored here is not overwritten.
    /// </summary>
    public override void Reset()
    {
        runningFrom = null;
        cancelableSuicide = null;
        chargingToKamikaze = false;

        runDir = -Vector3.one;
        AlertTimer = -1;

        UnityEngine.Animation anim = GetComponentInChildren<UnityEngine.Animation>(true);

        if (anim)
        {
            anim.Stop();
            anim.transform.localScale = defaultScale;
        }

        base.Reset();
    }

    /// <summary>
    /// Only one delayed suicide runs at a time while the unit can move. With cancelable false, the
    /// handle is dropped right after starting, so onValidPath cannot stop it and a later call may
    /// start another.
    /// </summary>
    private void BlowupOnDestination(bool cancelable = true)
    {
        if (debug)
            DC.Log("Called", DC.Person.All, "AI");

        if (isDead)
            return;

        if (canMove)
        {
            if (cancelableSuicide != null)
                return;
            cancelableSuicide = DelayTilPathSuicide(0.5f);
            StartCoroutine(cancelableSuicide);

            if (!cancelable)
                cancelableSuicide = null;
        }
    }

    /// <summary>
    /// Waits out the delay and only charges if the unit is still alive, since it may have been
    /// killed in the meantime.
    /// </summary>
    private IEnumerator DelayTilPathSuicide(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (isDead)
            yield break;

        StartCoroutine(ChargeToBoom());
    }

    // Update is called once per frame
    protected override void Update()
    {
        // Counts the alert icon down while one is running; when it reaches zero the icon closes
        // and the timer returns to the -1 idle marker.
        if (!isDead && AlertTimer > 0 && !chargingToKamikaze)
        {
            AlertTimer -= UnityEngine.Time.deltaTime;
            if (AlertTimer <= 0)
            {
                alertIcon.Close();
                AlertTimer = -1;
            }
        }

        if (!isDead && IsVisible && HasPriority && senses != null && !chargingToKamikaze)
        {
            // Alert Icon Stuff
            if (alertIcon != null && IsVisible)
            {
                // An open icon starts its countdown once, either when fleeing or when
                // AIManager.IsVisible reports true for this position.
                if (!alertIcon.isClosed)
                {
                    if (AlertTimer == -1 && !isDead)
                    {
                        if (runningFrom != null || AIManager.IsVisible(gameObject.transform.position, 0))
                        {
                            // While fleeing, the tiny value makes the icon close on the next
                            // frame's decrement instead of after the full alertTimer.
                            AlertTimer = runningFrom != null ? 0.0001f : alertTimer;
                        }
                    }
                }
                else
                {
                    // A closed icon reopens only when the unit is not fleeing and
                    // AIManager.IsVisible reports false for its position.
                    if (alertIcon.isClosed && runningFrom == null && !AIManager.IsVisible(gameObject.transform.position, 0))
                    {
                        alertIcon.Open();
                    }
                }
            }

            // Fleeing ends once the player it runs from stops rampaging, which clears runDir back
            // to its marker.
            if (runningFrom != null && !runningFrom.props.IsRampaging)
            {
                runningFrom = null;
                runDir = -Vector3.one;
            }

            // Weird Check
            if (runDir != -Vector3.one)
            {
                // runDir is not normalized, so the target lies farther away the farther the unit
                // was from the threat; a unit at (5,0,0) fleeing a player at (2,0,3) gets runDir
                // (3,0,-3) and a target at (605,0,-600).
                SetTarget(transform.position + runDir * 200, true);
            }
            else if (senses.RunVisionCheck())
            {
                // Vision Desicions
                // Am I suppsed to flee?
                if (senses.target != null && senses.target.props.IsRampaging)
                {
                    if (alertIcon != null)
                    {
                        if (!alertIcon.isClosed)
                        {
                            alertIcon.Close(true);
                        }
                    }
                    // Stops any running alert countdown, since panic replaces the alert.
                    AlertTimer = -1;

                    runningFrom = senses.target;
                    runDir = new Vector3(transform.position.x - runningFrom.transform.position.x, 0, transform.position.z - runningFrom.transform.position.z);
                    SetState(AIState.Panic);

                    SetTarget(transform.position + runDir * 200, true);
                }
                else if (myAIType == AIManager.AIType.Kamikaze && senses.dist <= kamikazeStopDistance)
                {
                    // ChargeToBoom sets chargingToKamikaze before its first yield, so later frames
                    // skip this whole block and the charge starts only once.
                    StartCoroutine(ChargeToBoom());
                }
                else if (senses.target != null)
                {
                    SetTarget(senses.target.transform.position, true);
                    SetState(AIState.Alert);
                }
                else if (Player.Local != null)
                {
                    // Vision succeeded without a target, so the local player becomes the chase
                    // target.
                    SetTarget(Player.Local.transform.position, true);
                    SetState(AIState.Alert);
                }

            }
            else if (senses.RunHearingCheck())
            {
                // HOW RUDE
                if (senses.target != null && senses.target.props.IsRampaging)
                {
                    // Same flee setup as the vision branch, but the alert icon and timer are left
                    // as they are.
                    runningFrom = senses.target;
                    runDir = new Vector3(transform.position.x - runningFrom.transform.position.x, 0, transform.position.z - runningFrom.transform.position.z);
                    SetState(AIState.Panic);

                    SetTarget(transform.position + runDir * 200, true);
                }
                else if (senses.target != null)
                {
                    SetTarget(senses.target.transform.position, true);
                    // Hearing never downgrades an existing Panic to Alert.
                    if(myState != AIState.Panic)
                        SetState(AIState.Alert);
                }
                else if (Player.Local != null)
                {
                    SetTarget(Player.Local.transform.position, true);
                    if (myState != AIState.Panic)
                        SetState(AIState.Alert);
                }
            }
        }

        // Runs after the decisions above so the base movement uses the target and state set this
        // frame.
        base.Update();
    }

    public static int KamikazeChargeHash = Animator.StringToHash("KamikazeCharge");
    IEnumerator ChargeToBoom()
    {
        // Disabling movement stops path following, and BlowupOnDestination does nothing while
        // canMove is false.
        canMove = false;
        chargingToKamikaze = true;

        if (anim)
            anim.SetBool(KamikazeChargeHash, true);

        if(alertIcon != null)
            if (alertIcon.isClosed)
                alertIcon.Open();

        UnityEngine.Animation legacyAnim = GetComponentInChildren<UnityEngine.Animation>(true);
        if (legacyAnim)
        {
            DC.Log("should be playing", DC.Person.All, "AI");
            legacyAnim.Play();
        }
        // Reading material gives this renderer its own material instance, so the keyword changes
        // only this unit's look.
        GetComponentInChildren<SkinnedMeshRenderer>().material.EnableKeyword("GLOSS_ON");
        yield return new WaitForSeconds(kamikazeChargeTime);
        if (anim)
            anim.SetBool(KamikazeChargeHash, false);
        // An empty dictionary stands in for the triggering event and is forwarded by Kill into the
        // blast's SendMessageInRange call.
        Kill(new EasyDictionary());
    }

    public override void OnCollideWithPlayerHurtBox(IMessenger player)
    {
        if (!IsVisible || isDead)
            return;

        // Plain soldiers deal no contact damage; other types send 1 damage tagged Collide_AI.
        if (myAIType == AIManager.AIType.Soldier)
            return;

        messenger.SendEvent(player, Messenger.Events.RecieveDamage.Build(1, "Collide_AI"));
    }

    protected override void Kill(EasyDictionary FromEvent)
    {
        if (isDead) return;

        // Don't Use Direction Damage since I need a bit of radius

        if (myAIType == AIManager.AIType.Kamikaze)
        {
            DC.Log("Kamikaze is now ded?", DC.Person.All, "AI");
            isDead = true;
            gameObject.SetActive(false);
            AudioManager.PlaySoundEffect("Boom_Gen", transform.position);
            AssetCatalog.Instantiate("Kamikaze_Death", transform.position);
            if (GameMenuInstance.active != null)
                GameMenuInstance.active.TryShock(transform.position, kamikazeBoomRadius);
            Messenger.Global.SendMessageInRange(transform.position, kamikazeBoomRadius, this, Messenger.Events.RecieveDamage.Build(1, transform.position, kamikazeBoomRadius, 20, "Hazard_Explosion"), FromEvent);
            if (alertIcon != null)
            {
                if (!alertIcon.isClosed)
                {
                    alertIcon.Close(true);
                    // The reference is cleared only when the icon was still open.
                    alertIcon = null;
                }
            }
            DeregisterAI();
        }
        else
        {
            AudioManager.PlaySoundEffect("AI_Soldier_Death", transform.position);
            AssetCatalog.Instantiate("Soldier_Death", transform.position);
            base.Kill(FromEvent);
        }
    }

    public void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        if (isDead || !IsVisible)
            return;

        // Collide_AI hits are ignored, so units do not kill each other by contact; any other type,
        // or an absent DamageType, kills the unit.
        switch(data.Get<string>("DamageType", string.Empty))
        {
            case "Collide_AI":
                break;

            default:
                Kill(data);
                break;
        }
    }

    private void OnZoneEntered(IMessenger sender, EasyDictionary dict)
    {
        if (sender == null)
            return;

        // Only Fear zones react. They set runDir away from the zone's sender but leave runningFrom
        // null, so the rampage check in Update never clears this flee; only Reset does.
        switch (dict.Get<string>("ZoneType"))
        {
            case "Fear":
                runDir = new Vector3(transform.position.x - sender.transform.position.x, 0, transform.position.z - sender.transform.position.z);
                SetState(AIState.Panic);

                SetTarget(transform.position + runDir * 200, true);
                break;
        }
    }

    protected override void LoadModel(CharacterInfo ci, bool destroyColliders = true)
    {
        // Kamikaze units get the Kami shared material applied to gameModel before the base class
        // loads the model.
        if (myAIType == AIManager.AIType.Kamikaze)
            SharedMaterials.setMaterialOnObject("Kami", gameModel);

        base.LoadModel(ci, destroyColliders);
    }
}
