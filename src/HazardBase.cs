/*
 * Base for hazards that take messages. `Start` routes "HitByFracturedObject" and "RecieveDamage"
 * to `TakeDamage`, which does nothing at this level. `OnKill` raises the shared static `OnDeath`
 * event.
 */
using UnityEngine;

public class HazardBase : MonoMessenger, IHaveBounds
{
    /// <summary>
    /// Static, so one subscriber list is shared across every hazard. Each call passes the first
    /// sender found in the event data, or this hazard as the fallback, plus this hazard.
    /// </summary>
    public static Messenger.MessengerTriggeredEvent OnDeath;

    public Bounds bounds
    {
        get
        {
            var col = GetComponent<BoxCollider>();
            if (!col) return default(Bounds);
            // The bounds use the box collider's local center and size, without the transform's
            // position or scale. With no box collider they fall back to default bounds.
            return new Bounds(col.center, col.size);
        }
    }

    public bool modifyGrid => true;

    Transform IHaveBounds.transform => transform;

    public virtual void Start()
    {
        messenger.AddRecieveEvent("HitByFracturedObject", TakeDamage);
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);
    }

    public virtual void TakeDamage(IMessenger sender, EasyDictionary data)
    {
    }

    public virtual void OnKill(EasyDictionary FromEvent)
    {
        DC.Log("Send ondeath event for: " + gameObject.name, DC.Person.All, "Messaging");
        if (OnDeath != null) OnDeath(Messenger.Events.Tools.ExtractFirstSender(FromEvent, this), this);
    }
}
