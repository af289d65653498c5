/*
 * Models a detachable piece that stays still until it is detached. Once detached, it leaves its
 * parent, drifts and spins in a chosen direction, falls until it meets terrain height, then rolls
 * along the ground until it destroys itself. OnDetach moves the state from 0 to 1 and records who
 * detached it. Update drives movement and the 0/1/2 state machine. OnTriggerEnter turns contact
 * into damage credited to that detacher, while explosive or untyped damage through TakeDamage
 * removes the piece at any time.
 */
using System;
using UnityEngine;

public class Dumbbell : MonoMessenger, IDetachable
{
    public static Donut.DetachableEvent OnDrop;

    private Vector3 TravelVector;
    private float RotateSpeed;
    private float Yvel;
    private float yvel;
    private float CurrentTravel;
    public Transform Rotator;

    private IMessenger Detacher;
    private EasyDictionary DetachData;

    /// <summary>
    /// 0 means attached and idle, 1 means detached and falling, 2 means on the ground, and only
    /// OnDetach moves it out of 0.
    /// </summary>
    private int state = 0;
    private bool markedToDestroy = false;

    public float traveltime = 5f;
    public float forceKillTime = 10f;
    public float rotateAccel = 3f;
    public float MaxRotateSpeed = 60f;
    public float rotationMultiplier = 2f;
    private Vector3 RotateVector = new Vector3(-1, 0, 0);

    private void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        DC.Log("Take Damage " + data, DC.Person.All, "Detachable");
        // Without a DamageType entry the method falls through and destroys; with one, only the two
        // explosion types destroy.
        if (data.Has<string>("DamageType"))
        {
            switch (data.Get<string>("DamageType"))
            {
                case "Hazard_Explosion":
                case "Explosion_Bullet":
                    break;
                default:
                    return;
            }
        }
        DC.Log("Destroy", DC.Person.All, "Detachable");
        Destroy(gameObject);
    }

    public void OnTriggerEnter(Collider other)
    {
        if (state == 0)
        {
            return;
        }

        // Contacts with its own hierarchy and with anything under an IHavePlayer component are
        // ignored.
        if (other.gameObject.transform.root == gameObject.transform.root)
        {
            return;
        }

        if (other.gameObject.GetComponentInParent<IHavePlayer>() != null)
        {
            return;
        }

        EasyDictionary data = Messenger.Events.RecieveDamage.Build(1, "MiniRampage");
        // Sending through the detacher's messenger credits the 1 damage to whoever caused the
        // detach; otherwise this object is the sender.
        if (Detacher != null)
        {
            Detacher.messenger.SendEvent(other.gameObject, data, DetachData);
        }
        else
        {
            messenger.SendEvent(other.gameObject, data, DetachData);
        }

        // Once Update has marked it, touching a BuildingBase removes it.
        if (markedToDestroy && other.GetComponent<BuildingBase>())
        {
            Destroy(gameObject);
        }
    }

    public void OnDetach(DetachEventArgs args)
    {
        DC.Log("Detach", DC.Person.All, "Detachable");
        if (state == 0)
        {
            transform.parent = null;
            state = 1;

            // Outside the single player broadcaster the direction is always -1 on x, while single
            // player picks either sign at even odds.
            float direction = -1;
            if (EventBroadcaster.active is EventBroadcaster.SinglePlayerBroadcaster)
            {
                direction = Generator.Range(0, 100) < 50 ? 1 : -1;
            }
            RotateVector.x = direction;
            // Scaling the forward axis by the same sign keeps the travel direction matched to the
            // spin direction.
            TravelVector = Mathf.Sign(RotateVector.x) * Rotator.forward;

            DetachData = args.LastSenderData;
            CurrentTravel = 0;
            Detacher = Messenger.Events.Tools.ExtractFirstSender(args.LastSenderData, this);

            if (OnDrop != null)
            {
                OnDrop(this, new EasyDictionary().Add("Args", args));
            }
            DC.Log("state now: 1", DC.Person.All, "Detachable");
        }
    }

    void Update()
    {
        if (state == 0)
        {
            return;
        }

        // Speed ramps from zero at rotateAccel per second, up to MaxRotateSpeed; with defaults,
        // after 2s it is 6 units/s of travel and 12 degrees/s of spin (times rotationMultiplier
        // 2).
        RotateSpeed = Mathf.Clamp(RotateSpeed + Time.deltaTime * rotateAccel, 0, MaxRotateSpeed);

        Vector3 pos = transform.position;
        pos += TravelVector * RotateSpeed * Time.deltaTime;

        if (state == 1)
        {
            // Yvel grows by half of gravity per second and is added to y each frame as a direct
            // displacement.
            Yvel += Physics.gravity.y / 2 * Time.deltaTime;
            pos.y += Yvel;
        }

        if (Generator.active != null)
        {
            float low = Generator.active.getHeight(pos);

            if (pos.y < low)
            {
                // On landing, a slow descent stops dead and a faster one is reflected at 1/1.4
                // strength, so -0.7 becomes 0.5.
                if (Yvel > -0.1f)
                {
                    Yvel = 0;
                }
                else
                {
                    Yvel = -Yvel / 1.4f;
                }
                DC.Log("state now: 2", DC.Person.All, "Detachable");
                state = 2;
                pos.y = low;
            }

            // On the ground, y is pinned to terrain height and CurrentTravel counts the seconds
            // spent grounded.
            if (state == 2)
            {
                pos.y = low;
                CurrentTravel += Time.deltaTime;
                // With defaults, marking happens after 5s grounded and forced destruction after
                // 10s; the else skips the kill check on the frame the mark is set.
                if (CurrentTravel > traveltime && !markedToDestroy)
                {
                    DC.Log("marked to destroy", DC.Person.All, "Detachable");
                    markedToDestroy = true;
                }
                else if (CurrentTravel > forceKillTime)
                {
                    Destroy(gameObject);
                }
            }
        }

        transform.position = pos;
        Rotator.Rotate(RotateVector * Time.deltaTime * RotateSpeed * rotationMultiplier);
    }
}
