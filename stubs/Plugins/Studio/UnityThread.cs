// Stand-in for the studio's UnityThread: a worker System.Threading.Thread plus per-frame main-thread hooks (Update/LateUpdate).
using System;
using System.Threading;
using UnityEngine;

public abstract class UnityThread
{
    protected Thread thread;
    protected Exception TheadException;
    ThreadStart method;

    public void Begin() { OnStart(); }

    public void Update()
    {
        UpdateMain();
        Report();
    }

    public virtual void LateUpdate() { }

    public void Stop() { Clean(); }

    public virtual void OnStart() { }

    public virtual void UpdateMain() { }

    public virtual void Clean() { }

    protected void SetMethod(ThreadStart m) { method = m; }

    // Runs the set method on a new worker thread unless the previous run is still going.
    protected void DoMethod()
    {
        if (method == null || (thread != null && thread.IsAlive)) return;
        ThreadStart m = method;
        thread = new Thread(() =>
        {
            try { m(); }
            catch (Exception e) { TheadException = e; }
        }) { Name = GetType().Name };
        thread.Start();
    }

    protected void JoinThread()
    {
        if (thread != null && thread.IsAlive) thread.Join();
        Report();
    }

    void Report()
    {
        Exception e = TheadException;
        if (e == null) return;
        TheadException = null;
        Debug.LogException(e);
    }
}
