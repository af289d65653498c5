/*
 * Receives the animation events of this object's clips (each clip event calls OnAnimationEvent
 * with its name as the string parameter) and runs the functions registered under that name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimationEventListener : MonoBehaviour
{
    readonly Dictionary<string, Action<AnimationEvent>> functions = new Dictionary<string, Action<AnimationEvent>>();

    public void RegisterFunction(string eventName, Action<AnimationEvent> function)
    {
        Action<AnimationEvent> current;
        functions.TryGetValue(eventName, out current);
        functions[eventName] = current + function;
    }

    public void OnAnimationEvent(AnimationEvent ae)
    {
        Action<AnimationEvent> function;
        if (ae != null && ae.stringParameter != null && functions.TryGetValue(ae.stringParameter, out function) && function != null)
            function(ae);
    }
}
