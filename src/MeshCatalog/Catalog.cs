/*
 * Shares recoloured mesh copies by key ([colour source, base mesh]). GetMesh hands out the copy for
 * a key and counts its users; ReleaseMesh drops one. The Cleaning worker picks copies left unused
 * for CleanDelay seconds and they are destroyed on the main thread; the Coloring worker rebuilds
 * the colours of copies whose source changed. SetColoring(false) (low quality) stops following
 * changes; turning it back on catches up, a few copies per frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeshCatalog
{
    public class Catalog
    {
        /// <summary>
        /// Seconds a copy must stay at zero users before Cleaning may destroy it; released at 10.0
        /// and checked at 15.2 gives 5.2, so it goes.
        /// </summary>
        const float CleanDelay = 5f;
        /// <summary>
        /// SetColoring recolours at most this many copies per frame; 20 queued take three frames:
        /// 8, 8, 4.
        /// </summary>
        const int RecolorPerFrame = 8;

        /// <summary>
        /// Cache is also the lock for Released and Changed, because the main thread and both
        /// workers touch all three.
        /// </summary>
        static readonly Dictionary<ObjectKey.Hash, MeshInstance> Cache = new Dictionary<ObjectKey.Hash, MeshInstance>();
        static readonly List<MeshInstance> Released = new List<MeshInstance>();
        static readonly List<MeshInstance> Changed = new List<MeshInstance>();
        static bool ColoringOn = true;

        public static MeshInstance GetMesh(ref ObjectKey key)
        {
            // The key needs at least two parts and the last must be a Mesh, or null is returned;
            // part zero is the colour source.
            Mesh baseMesh = key.Length > 1 ? key[key.Length - 1] as Mesh : null;
            if (!baseMesh) return null;
            ObjectKey.Hash hash = key.CreateHash();
            lock (Cache)
            {
                MeshInstance mi;
                if (!Cache.TryGetValue(hash, out mi))
                    Cache.Add(hash, mi = new MeshInstance(hash, baseMesh, key[0]));
                // Equal parts give an equal Hash and so the same copy; when it goes from 0 to 1
                // user it leaves Released, so Cleaning passes it by.
                if (mi.Refs++ == 0) Released.Remove(mi);
                return mi;
            }
        }

        public static void ReleaseMesh(ObjectKey.Hash hash)
        {
            if (hash == null) return;
            lock (Cache)
            {
                MeshInstance mi;
                // Unknown hashes and copies already at zero are ignored, so extra releases cannot
                // push Refs below zero.
                if (!Cache.TryGetValue(hash, out mi) || mi.Refs <= 0) return;
                if (--mi.Refs == 0)
                {
                    // The copy stays in Cache, so a GetMesh within CleanDelay takes it back
                    // instead of building a new one.
                    mi.ReleasedAt = Time.realtimeSinceStartup;
                    Released.Add(mi);
                }
            }
        }

        public static IEnumerator SetColoring(bool on)
        {
            ColoringOn = on;
            // Runs on the main thread with full Recolor, one batch per frame, until the queue is
            // empty or coloring is turned off again.
            while (ColoringOn)
            {
                List<MeshInstance> batch = Take(RecolorPerFrame);
                if (batch.Count == 0) yield break;
                foreach (MeshInstance mi in batch) mi.Recolor();
                yield return null;
            }
        }

        internal static void QueueColoring(MeshInstance mi)
        {
            lock (Cache)
                if (!Changed.Contains(mi)) Changed.Add(mi);
        }

        static List<MeshInstance> Take(int max)
        {
            lock (Cache)
            {
                // Takes up to max copies from the front, in the order they were queued.
                List<MeshInstance> batch = Changed.GetRange(0, Mathf.Min(max, Changed.Count));
                Changed.RemoveRange(0, batch.Count);
                return batch;
            }
        }

        public class Cleaning : UnityThread
        {
            List<MeshInstance> candidates, expired = new List<MeshInstance>();
            float now;
            bool running;

            public override void OnStart() { SetMethod(FindExpired); }

            public override void UpdateMain()
            {
                lock (Cache)
                {
                    // running keeps a new pass from starting while the last one has not been
                    // joined.
                    if (running || Released.Count == 0) return;
                    candidates = new List<MeshInstance>(Released);
                }
                // now is taken once here so FindExpired judges every candidate against the same
                // moment.
                now = Time.realtimeSinceStartup;
                running = true;
                DoMethod();
            }

            void FindExpired()
            {
                foreach (MeshInstance mi in candidates)
                    lock (Cache)
                        if (mi.Refs == 0 && now - mi.ReleasedAt >= CleanDelay) expired.Add(mi);
            }

            public override void LateUpdate()
            {
                if (!running) return;
                JoinThread();
                running = false;
                lock (Cache)
                {
                    foreach (MeshInstance mi in expired)
                    {
                        // Refs is checked again under the lock because GetMesh may have taken the
                        // copy back after FindExpired looked.
                        if (mi.Refs != 0) continue;
                        Released.Remove(mi);
                        Changed.Remove(mi);
                        // The copy leaves every list and Cache before Dispose, so no later GetMesh
                        // can hand out a destroyed mesh.
                        Cache.Remove(mi.CachedHash);
                        mi.Dispose();
                    }
                }
                expired.Clear();
            }
        }

        public class Coloring : UnityThread
        {
            List<MeshInstance> batch;

            public override void OnStart() { SetMethod(Fill); }

            public override void UpdateMain()
            {
                // With coloring off the queue is left for SetColoring(true); a non-null batch
                // means a pass is still running.
                if (!ColoringOn || batch != null) return;
                List<MeshInstance> taken = Take(int.MaxValue);
                if (taken.Count == 0) return;
                // Asking the colour source happens here in UpdateMain, and only the per-vertex
                // fill goes to Fill.
                foreach (MeshInstance mi in taken) mi.PrepareColors();
                batch = taken;
                DoMethod();
            }

            void Fill()
            {
                foreach (MeshInstance mi in batch) mi.FillColors();
            }

            public override void LateUpdate()
            {
                if (batch == null) return;
                JoinThread();
                // After the join, the new colours are put on the meshes and users are told.
                foreach (MeshInstance mi in batch) mi.ApplyColors();
                batch = null;
            }
        }
    }
}
