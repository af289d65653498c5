/*
 * Drives a tank AI that chases the local player and lobs TankBomb projectiles at it. Update runs
 * vision first: within firing distance it starts the ChargeToFire coroutine, otherwise it moves
 * toward the player. Once seen, the player is followed even without vision, and hearing only draws
 * the tank in before that first sighting. chargingShot allows one charge at a time, shotsFired
 * selects the longer first charge, and Reset clears these fields for reuse.
 */
using UnityEngine;
using System.Collections;

public class Tank : AIMovement
{
    public Transform muzzle;

    private bool chargingShot = false;
    /// <summary>
    /// Set on the first successful vision check; from then on Update follows the player without
    /// needing vision or hearing.
    /// </summary>
    private bool hasSeenPlayer = false;
    private int shotsFired = 0;

    public float offScreenFireFromDist = 10;
    public float onScreenFireFromDist = 10;
    public float chargeTime = 1;
    public float primaryChargeTime = 2;
    public float fireSpeed = 45;
    public float verticalLobPull = 0.3f;


    protected override void Start()
    {
        base.Start();

        // Tank Shot
        messenger.AddRecieveEvent("RecieveDamage", new Messenger.RecieveAction(TakeDamage));
    }

    public override void Reset()
    {
        chargingShot = false;
        hasSeenPlayer = false;
        shotsFired = 0;

        base.Reset();
    }


    // Update is called once per frame
    protected override void Update()
    {
        if (!isDead && IsVisible && HasPriority && senses != null)
        {
            if (senses.RunVisionCheck())
            {
                // Vision Desicions

                if (!chargingShot && senses.dist <= onScreenFireFromDist)
                {
                    // Inside offScreenFireFromDist the tank fires wherever it is; between that and
                    // onScreenFireFromDist it fires only if its position lies inside the camera
                    // viewport (0 to 1 on both axes). With both defaults at 10, that viewport
                    // branch is never reached.
                    if (senses.dist <= offScreenFireFromDist)
                    {
                        DC.Log("Firing from off screen", DC.Person.All, "AI");
                        StartCoroutine(ChargeToFire());
                    }
                    else
                    {
                        Vector3 pos = Camera.main.WorldToViewportPoint(transform.position);

                        if (pos.x >= 0 && pos.x <= 1 && pos.y >= 0 && pos.y <= 1)
                        {
                            DC.Log("Firing from on screen", DC.Person.All, "AI");
                            StartCoroutine(ChargeToFire());
                        }
                    }
                }
                else
                {
                    // Also reached while a charge is in progress, so the tank keeps moving toward
                    // the player while aiming.
                    SetTarget(Player.Local.transform.position, true);
                }

                hasSeenPlayer = true;

            }
            else if (hasSeenPlayer)
            {
                // If it has seen the player just follow it
                SetTarget(Player.Local.transform.position, true);
            }
            else if (senses.RunHearingCheck())
            {
                // HOW RUDE
                SetTarget(Player.Local.transform.position, true);
                if (myState != AIState.Panic)
                    SetState(AIState.Alert);
            }
        }

        base.Update();
    }
    IEnumerator ChargeToFire()
    {
        chargingShot = true;
        // The first shot uses primaryChargeTime, 2 seconds by default, and later shots use
        // chargeTime, 1 second by default.
        float t = shotsFired < 1 ? primaryChargeTime : chargeTime;
        while (t > 0)
        {
            t -= UnityEngine.Time.deltaTime;
            // The tank turns to face the player every frame of the charge.
            transform.forward = (Player.Local.transform.position - transform.position).normalized;
            yield return null;
        }
        Bullet b = (Instantiate(UnityEngine.Resources.Load("GameAssets/Prefabs/Hazards/TankBomb"), muzzle.position, Quaternion.identity) as GameObject).GetComponent<Bullet>();
        if (b)
        {
            // Adding verticalLobPull to the flat direction tilts the shot upward; a direction of
            // (1,0,0) with 0.3 becomes (1,0.3,0), normalized to about (0.958,0.287,0).
            Vector3 dir = ((Player.Local.transform.position - transform.position).normalized + Vector3.up * verticalLobPull).normalized;

            b.Fire(dir, fireSpeed, this);

            // Counted only when the prefab had a Bullet, so a failed shot does not shorten the
            // next charge.
            shotsFired++;
        }

        chargingShot = false;

    }

    public void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        if (isDead || !IsVisible)
            return;

        // Collide_Player damage is ignored; any other type, or none at all, kills the tank.
        if (data.Has<string>("DamageType"))
        {
            switch (data.Get<string>("DamageType"))
            {
                case "Collide_Player":
                    return;

                default:
                    break;
            }
        }

        Kill(data);
    }
}
