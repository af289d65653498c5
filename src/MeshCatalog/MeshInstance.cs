/*
 * One recoloured copy of a base mesh, shared by every user of the same key. Its colour source is
 * the key's first part: a colour dictionary maps each base vertex colour, a single colour item
 * paints the whole mesh, and none keeps the base colours. When the source reports a change the
 * copy is queued for recolouring; OnUpdate(Mesh) tells users a new mesh state is in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeshCatalog
{
    public class MeshInstance
    {
        public enum UpdateType { Mesh }

        public Mesh Mesh;
        public Vector3[] verts, normals;
        public Color32[] colors;
        public int[] tris;
        public ObjectKey.Hash CachedHash;
        public event Action<UpdateType> OnUpdate;

        internal int Refs;
        internal float ReleasedAt;
        readonly object source;
        readonly Color32[] baseColors;
        readonly Dictionary<int, Color32> map = new Dictionary<int, Color32>();
        Color32[] next;

        internal MeshInstance(ObjectKey.Hash hash, Mesh baseMesh, object colorSource)
        {
            CachedHash = hash;
            source = colorSource;
            verts = baseMesh.vertices;
            tris = (int[])baseMesh.triangles.Clone();
            normals = Fit(baseMesh.normals, verts.Length, Vector3.zero);
            baseColors = Fit(baseMesh.colors32, verts.Length, new Color32(255, 255, 255, 255));
            Mesh = new Mesh { name = baseMesh.name + " (colored)" };
            Mesh.vertices = verts;
            Mesh.normals = normals;
            Mesh.uv = baseMesh.uv;
            Mesh.triangles = tris;
            Recolor();
            if (source is IMeshSub) ((IMeshSub)source).Sub(SourceChanged);
        }

        static T[] Fit<T>(T[] from, int length, T fill)
        {
            T[] result = new T[length];
            for (int i = 0; i < length; i++) result[i] = from != null && i < from.Length ? from[i] : fill;
            return result;
        }

        static int Pack(Color32 c) { return c.r | c.g << 8 | c.b << 16 | c.a << 24; }

        void SourceChanged() { Catalog.QueueColoring(this); }

        // Main thread: asks the source for the colour of each distinct base colour.
        internal void PrepareColors()
        {
            map.Clear();
            IColorMeshDict dict = source as IColorMeshDict;
            IColorMesh single = source as IColorMesh;
            foreach (Color32 c in baseColors)
            {
                int k = Pack(c);
                if (!map.ContainsKey(k)) map[k] = dict != null ? dict.GetColor(c) : single != null ? single.Color : c;
            }
        }

        // Any thread: builds the new vertex colours from what PrepareColors gathered.
        internal void FillColors()
        {
            lock (map)
            {
                Color32[] result = new Color32[baseColors.Length];
                for (int i = 0; i < result.Length; i++) result[i] = map[Pack(baseColors[i])];
                next = result;
            }
        }

        // Main thread: puts the new colours on the mesh and tells the users.
        internal void ApplyColors()
        {
            if (next == null || !Mesh) return;
            colors = next;
            next = null;
            Mesh.colors32 = colors;
            if (OnUpdate != null) OnUpdate(UpdateType.Mesh);
        }

        // Main thread, all three steps at once; the lock keeps a Coloring worker off this copy meanwhile.
        internal void Recolor()
        {
            lock (map)
            {
                PrepareColors();
                FillColors();
                ApplyColors();
            }
        }

        internal void Dispose()
        {
            if (source is IMeshSub) ((IMeshSub)source).UnSub(SourceChanged);
            OnUpdate = null;
            if (Mesh) UnityEngine.Object.Destroy(Mesh);
        }
    }
}
