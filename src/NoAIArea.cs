/*
 * Turns all AI off while the local player is inside a box trigger. Each area keeps its own list of
 * local players inside it. A static counter shared by all areas tracks how many areas are
 * occupied, and its setter switches AI through AIManager only when the count leaves or returns to
 * zero. Trigger callbacks come from a SubscribeEvents component on the collider, which Start
 * connects.
 */
using System.Collections.Generic;
using UnityEngine;

public class NoAIArea : MonoMessenger
{
    public BoxCollider triggerCollider;

    protected SubscribeEvents subEvents;

    public Color col = Color.red;

    /// <summary>
    /// Only the edges matter: going from 0 to 2 disables AI once, 2 to 1 changes nothing, and 1 to
    /// 0 re-enables it. The old value is compared before it is overwritten, so the assignment has
    /// to come last.
    /// </summary>
    public static int ActiveAreas
    {
        get { return activeAreas; }
        protected set
        {
            if (activeAreas > 0 &&  value == 0)
            {
                AIManager.EnableAll(true);
            }
            else if ( activeAreas == 0 && value > 0)
            {
                AIManager.DisableAll(true);
            }
            activeAreas = value;
        }
    }

    public bool isActive { get { return subbedPlayers.Count>0; } }

    protected static int activeAreas = 0;
    protected List<IHavePlayer> subbedPlayers = new List<IHavePlayer>();

    public static List<BoxCollider> AllBounds = new List<BoxCollider>();

    protected virtual void Start()
    {
        if (triggerCollider == null)
        {
            triggerCollider = GetComponentInChildren<BoxCollider>(true);
        }

        if (triggerCollider == null)
            return;

        triggerCollider.isTrigger = true;
        subEvents = triggerCollider.GetComponent<SubscribeEvents>();
        if (subEvents == null)
        {
            subEvents = triggerCollider.gameObject.AddComponent<SubscribeEvents>();
        }
        subEvents.Event_OnTriggerEnter += TriggerEnter;
        subEvents.Event_OnTriggerExit += TriggerExit;

        // Each area gets a random opaque colour, replacing the inspector value.
        col = new Color(Generator.Range(0f, 1f), Generator.Range(0f, 1f), Generator.Range(0f, 1f), 1f);
    }

    /// <summary>
    /// Unity runs OnEnable before Start, so the collider lookup is repeated here to have it ready
    /// for AllBounds on the first enable.
    /// </summary>
    public override void OnEnable()
    {
        if (triggerCollider == null)
        {
            triggerCollider = GetComponentInChildren<BoxCollider>(true);
        }

        if (triggerCollider != null)
        {
            AllBounds.Add(triggerCollider);
        }

        base.OnEnable();
    }

    public override void OnDisable()
    {
        if (triggerCollider != null)
        {
            AllBounds.Remove(triggerCollider);
        }

        // Without this, disabling an occupied area would leave its count in ActiveAreas and keep
        // AI off. Deactivate receives the first listed player.
        if (isActive)
        {
            IHavePlayer target = subbedPlayers[0];
            subbedPlayers.Clear();
            ActiveAreas--;
            Deactivate(target);
        }

        base.OnDisable();
    }

    protected virtual void Activate(IHavePlayer target) { }
    protected virtual void Deactivate(IHavePlayer target) { }

    /// <summary>
    /// Every entering collider gets a Fear zone event, player or not. Only the local player's root
    /// IHavePlayer is counted, and a repeat entry from the same player is ignored.
    /// </summary>
    protected virtual void TriggerEnter(Collider col)
    {
        if ( col.gameObject != null )
        {
            messenger.SendEvent(col.gameObject, Messenger.Events.ZoneEvent.Build("Fear", true));
        }

        IHavePlayer target = col.transform.root.GetComponent<IHavePlayer>();
        if (target != null && target.Player == Player.Local)
        {
            if (subbedPlayers.Contains(target))
                return;

            if (!isActive)
            {
                ActiveAreas ++;
                Activate(target);
            }
            subbedPlayers.Add(target);
        }
    }
    /// <summary>
    /// Exits from players that were never recorded are ignored, so the counter drops only for areas
    /// that raised it.
    /// </summary>
    protected virtual void TriggerExit(Collider col)
    {
        if (col.gameObject != null)
        {
            messenger.SendEvent(col.gameObject, Messenger.Events.ZoneEvent.Build("Fear", false));
        }

        IHavePlayer target = col.transform.root.GetComponent<IHavePlayer>();
        if (target != null && target.Player == Player.Local)
        {
            if (!subbedPlayers.Contains(target))
                return;

            if (subbedPlayers.Contains(target))
            {
                subbedPlayers.Remove(target);
            }

            if (!isActive)
            {
                ActiveAreas--;
                Deactivate(target);
            }
        }
    }
}
