/*
 * Runs a coroutine on the shared pump and hands it its own CancelableCoroutine object, so the
 * routine can poll Cancelled and stop itself. The wrapper starts it from the constructor and
 * forwards each value it yields.
 */
using UnityEngine;
using System.Collections;

public class CancelableCoroutine
{
    public delegate IEnumerator CC_Delegate<T>(CancelableCoroutine flag, T one);

    public bool Cancelled { get; set; }
}

public class CancelableCoroutine<T> : CancelableCoroutine
{
    T args;

    public CancelableCoroutine(CC_Delegate<T> Sub, T args)
    {
        this.args = args;
        Tools_Shared.CoroutinePump.StartCoroutine(Main(Sub));
    }

    private IEnumerator Main(CC_Delegate<T> Sub)
    {
        IEnumerator wait = Sub(this, args);

        for (; wait.MoveNext(); )
        {
            yield return wait.Current;
        }
        yield break;
    }
}
