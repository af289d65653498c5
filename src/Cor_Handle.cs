/*
 * Collects visibility flips for subscribed CreateOnRange objects and applies them in small
 * per-frame batches. OnStart installs UpdateNewValues as the UnityThread method, and UpdateMain
 * runs it. That method walks the shared linked list and queues every entry whose CheckToggle
 * reports a flip. LateUpdate calls JoinThread before draining the queue. WaitForCorLoop lets a
 * coroutine wait until a full pass has begun and ended after it registered.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Cor_Handle : UnityThread 
{
    static LinkedList<CreateOnRange> COR_Active = new LinkedList<CreateOnRange>();
	static LinkedListNode<CreateOnRange> COR_Current;
    static Queue<CreateOnRange> COR_Toggles = new Queue<CreateOnRange>();

    /// <summary>
    /// LateUpdate stops after 20 toggles or once about one 60 Hz frame (about 16.7 ms) of real time
    /// has passed, whichever comes first. Leftovers stay queued for the next frame.
    /// </summary>
    const int Cor_MaxPerFrame = 20;
    float CreateTime;
    const float FrameRate = 1.0f / 60f;//60Hz normal

    public static LinkedListNode<CreateOnRange> AddActiveCor(CreateOnRange item)
    {
        return COR_Active.AddLast(item);
    }

    public static void RemoveActiveCor(LinkedListNode<CreateOnRange> item)
    {
        lock (item)
        {
            COR_Active.Remove(item);
        }
    }
    /// <summary>
    /// state moves 0 to 1 when a pass starts and 1 to 2 when it ends. A waiter added mid-pass
    /// therefore stays at 0 and waits for the whole following pass.
    /// </summary>
    public class CorWait
    {
        public int state;
    }
    public static List<CorWait> waiters = new List<CorWait>();
    public override void OnStart()
    {
        SetMethod(UpdateNewValues);
    }

    public override void UpdateMain()
    {
        DoMethod();
    }


    public void UpdateNewValues()
    {
        lock (waiters)
        {
            foreach (CorWait c in waiters)
            {
                lock (c)
                {
                    if (c.state == 0)
                    {
                        c.state = 1;
                        Debug.Log("Beginning Wait");
                    }
                }
            }
        }

        // An empty list still runs EndLoop, so waiters get released.
        if (COR_Active.Count == 0)
        {
            EndLoop();
            return;
        }

        COR_Current = COR_Active.First;

        while (COR_Current != null)
        {
            if (COR_Current.Value != null && COR_Current.Value.CheckToggle())
            {
                COR_Toggles.Enqueue(COR_Current.Value);
            }

            // Advancing under a lock on the node pairs with RemoveActiveCor, which locks the same
            // node before unlinking it.
            lock (COR_Current)
            {
                COR_Current = COR_Current.Next;
            }
        }

        EndLoop();
    }

    void EndLoop()
    {
        lock (waiters)
        {
            foreach (CorWait c in waiters)
            {
                lock (c)
                {
                    if (c.state == 1)
                    {
                        Debug.Log("Ending Wait");
                        c.state = 2;
                    }
                }
            }
        }
    }

    public static IEnumerator WaitForCorLoop()
    {
        CorWait wait = new CorWait();
        lock (waiters)
        {
            waiters.Add(wait);
        }
        bool loop = true;
        while (loop)
        {
            yield return 0;
            lock (wait)
            {
                loop = wait.state != 2;
            }
        }
        lock (waiters)
        {
            waiters.Remove(wait);
        }
    }

    public override void LateUpdate()
    {
        JoinThread();

        if (COR_Toggles.Count > 0)
        {
            CreateTime = Time.realtimeSinceStartup;

            for (int e = 0; COR_Toggles.Count > 0 && e < Cor_MaxPerFrame && Time.realtimeSinceStartup - CreateTime < FrameRate; e++)
            {
                COR_Toggles.Dequeue().DoToggle();
            }
        }
    }
}
