// Stand-in for UnityEngine.Mesh: keeps real vertex/triangle/colour arrays and computes bounds (also on setting
// triangles, as Unity does); nothing is uploaded.
using System;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Color32[] m_Colors = new Color32[0];
        [SerializeField] int[] m_Triangles = new int[0];
        /// <summary>
        /// These are plain fields here, so editing an element of the array read out edits the mesh,
        /// while Unity's normals, uv and uv2 getters return copies.
        /// </summary>
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Vector2[] uv2 = new Vector2[0];
        public Bounds bounds;
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public int vertexCount => m_Vertices.Length;
        public int[] triangles { get => (int[])m_Triangles.Clone(); set { m_Triangles = value == null ? new int[0] : (int[])value.Clone(); RecalculateBounds(); } }
        public Color32[] colors32 { get => (Color32[])m_Colors.Clone(); set => m_Colors = value == null ? new Color32[0] : (Color32[])value.Clone(); }
        public Color[] colors
        {
            get => Array.ConvertAll(m_Colors, c => (Color)c);
            set => m_Colors = value == null ? new Color32[0] : Array.ConvertAll(value, c => (Color32)c);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
}
