/*
 * Forwards this object's trigger and per-frame messages to subscribers, so other code can react
 * to a child collider or run each frame (and host coroutines) without a script of its own.
 */
using System;
using UnityEngine;

public class SubscribeEvents : MonoBehaviour
{
    public event Action<Collider> Event_OnTriggerEnter;
    public event Action<Collider> Event_OnTriggerExit;
    public event Action Event_OnUpdate;

    void OnTriggerEnter(Collider other)
    {
        if (Event_OnTriggerEnter != null) Event_OnTriggerEnter(other);
    }

    void OnTriggerExit(Collider other)
    {
        if (Event_OnTriggerExit != null) Event_OnTriggerExit(other);
    }

    void Update()
    {
        if (Event_OnUpdate != null) Event_OnUpdate();
    }
}
