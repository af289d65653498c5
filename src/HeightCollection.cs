/*
 * Caches height maps, keyed by id, that are read from Unity resource assets and each hold
 * Size×Size float heights. LoadMap is a coroutine that loads the asset asynchronously and then
 * parses its bytes. It either parses them on the calling thread or hands a ThreadArgs to a
 * HeightMapLoader background thread and polls until the map is marked Ready. Maps come from Claim,
 * which reuses a released map of the same size from a pool before allocating a new one. Release
 * and ReleaseAll return maps to that pool and mark them not Ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

public static class HeightCollection
{
    static Dictionary<string, HeightMap> LoadedMaps = new Dictionary<string, HeightMap>();
    /// <summary>
    /// Pool of released maps. Claim locks this list because Claim may also run on the loader
    /// thread.
    /// </summary>
    static List<HeightMap> BlockUnused = new List<HeightMap>();

    /// <summary>
    /// Reads Size*Size floats in stored order into the flat node array, so the i-th float becomes
    /// getData(i); for Size 4 that is 16 floats, or 64 bytes. Ready is set only after every node is
    /// written, and ThreadArgs.Finished waits on that flag.
    /// </summary>
    static void LoadData(HeightMap hm, byte[] data)
    {
        using (MemoryStream fs = new MemoryStream(data))
        {
            using (BinaryReader br = new BinaryReader(fs))
            {
                int bound = hm.Size * hm.Size;
                for (int i = 0; i < bound; i++)
                    hm.getData(i).Height = br.ReadSingle();
            }
        }
        hm.Ready = true;
    }

    public static IEnumerator LoadMap(string id, int size, HeightMapLoader LoaderThread = null)
    {
        // An id that is already loaded returns at once without loading again.
        if (LoadedMaps.ContainsKey(id))
            yield break;

        HeightMap hm = null;
        string path = "Cache/HeightMap/" + id;
        ResourceRequest rr = Resources.LoadAsync<TextAsset>(path);
        yield return rr;
        // A missing asset ends the coroutine with nothing stored under the id.
        if (!rr.asset)
            yield break;
        if (LoaderThread != null)
        {
            var args = new ThreadArgs(size, (rr.asset as TextAsset).bytes);
            LoaderThread.Add(args);
            // Yields one frame at a time until the loader thread has claimed and filled the map.
            while (!args.Finished)
                yield return 0;
            hm = args.created;
        }
        else
        {
            hm = Claim(size);
            LoadData(hm, (rr.asset as TextAsset).bytes);
        }

        if (hm != null)
            LoadedMaps[id] = hm;
        DC.Log("Loaded", DC.Person.All, "Generator", null);
    }

    public static HeightMap get(string id)
    {
        if (LoadedMaps.ContainsKey(id))
            return LoadedMaps[id];
        return null;
    }

    public static HeightMap Claim(int size)
    {
        HeightMap hm = null;
        lock (BlockUnused)
        {
            if (BlockUnused.Count > 0)
            {
                // Scans from the end and takes the first map whose size matches; maps of other
                // sizes stay in the pool.
                for (int i = BlockUnused.Count - 1; i >= 0; i--)
                {
                    if (BlockUnused[i].Size == size)
                    {
                        hm = BlockUnused[i];
                        BlockUnused.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        if (hm == null)
            hm = new HeightMap(size);
        return hm;
    }

    public static void Release(HeightMap m)
    {
        // Cleared so that a reused map is not reported Ready before LoadData refills it.
        m.Ready = false;
        BlockUnused.Add(m);
    }

    public static void ReleaseAll()
    {
        foreach (var s in LoadedMaps)
            Release(s.Value);
        LoadedMaps.Clear();
    }

    public class HeightMap
    {
        public int Size;
        public bool Ready;
        Node[] _Sample;

        public HeightMap(int size)
        {
            this.Size = size;
            _Sample = new Node[Size * Size];
            for (int x = 0; x < Size * Size; x++)
                _Sample[x] = new Node();
        }

        public void setData(int x, int y, Node n)
        {
            // The index is x * Size + y, so with Size 4 the node (1, 2) is at index 6.
            _Sample[x * Size + y] = n;
        }

        public Node getData(int x, int y)
        {
            return _Sample[x * Size + y];
        }

        public Node getData(int x)
        {
            return _Sample[x];
        }

        public class Node
        {
            public float Height;

        }
    }

    public class HeightMapLoader : UnityThread
    {
        static ManualResetEvent LoadWait = new ManualResetEvent(false);
        Queue<ThreadArgs> q = new Queue<ThreadArgs>();
        bool RunThread = true;

        public HeightMapLoader(){ }

        public void Add(ThreadArgs args)
        {
            lock (q)
            {
                q.Enqueue(args);
                LoadWait.Set();
            }
        }

        public override void OnStart()
        {
            SetMethod(new ThreadStart(Loop));
            DoMethod();
        }

        public void Loop()
        {
            while (RunThread)
            {
                // Reset before the queue is drained; an Add made during the drain sets the event
                // again, so WaitOne returns at once for pending work.
                LoadWait.Reset();
                try
                {
                    while (q.Count > 0)
                    {
                        ThreadArgs args;
                        lock (q)
                            args = q.Dequeue();

                        if (args == null)
                            continue;
                        args.created = HeightCollection.Claim(args.size);
                        LoadData(args.created, args.data);

                    }

                }
                catch (Exception e)
                {
                    // The failure is kept in TheadException, and the thread goes back to waiting.
                    TheadException = e;

                }
                LoadWait.WaitOne();
            }

        }

        public override void Clean()
        {
            RunThread = false;
            // Wakes the waiting loop so it sees RunThread as false and exits.
            LoadWait.Set();
        }

    }

    public class ThreadArgs
    {
        public HeightMap created;
        public readonly byte[] data;
        public readonly int size;

        public ThreadArgs(int size, byte[] data)
        {
            this.size = size;
            this.data = data;
        }

        public bool Finished
        {
            get
            {
                // Both checks are needed because created is assigned before LoadData runs, so a
                // non-null map alone does not mean it is filled.
                return created != null && created.Ready;
            }
        }
    }
}
