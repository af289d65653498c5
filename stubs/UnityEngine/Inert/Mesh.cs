// Stand-in for UnityEngine.Mesh: keeps real vertex/triangle/colour arrays and computes bounds (also on setting
// triangles, as Unity does); nothing is uploaded.
using System;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Color32[] cols = new Color32[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public int vertexCount => verts.Length;
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        int[] tris = new int[0];
        public int[] triangles { get => tris; set { tris = value ?? new int[0]; RecalculateBounds(); } }
        public Color32[] colors32 { get => (Color32[])cols.Clone(); set => cols = value == null ? new Color32[0] : (Color32[])value.Clone(); }
        public Color[] colors
        {
            get => Array.ConvertAll(cols, c => (Color)c);
            set => cols = value == null ? new Color32[0] : Array.ConvertAll(value, c => (Color32)c);
        }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }
}
