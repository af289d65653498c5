// Stand-in for UnityEngine renderers, materials, shaders and quality settings: values kept, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material instanced;
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }

        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                if (m == null || ReferenceEquals(m, instanced)) return m;
                instanced = new Material(m) { name = m.name + " (Instance)" };
                sharedMaterial = instanced;
                return instanced;
            }
            set { sharedMaterial = value; instanced = value; }
        }

        protected virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }

        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = m.bounds;
                var b = new Bounds(transform.TransformPoint(lb.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? lb.max.x : lb.min.x, (i & 2) != 0 ? lb.max.y : lb.min.y, (i & 4) != 0 ? lb.max.z : lb.min.z)));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        protected override Mesh BoundsMesh => sharedMesh;
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();
    }

    public partial class ParticleSystemRenderer : Renderer { }

    public partial class Projector : Behaviour
    {
        public float orthographicSize = 10f;
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// This always returns a new shader with the given name, whereas Unity returns null when no
        /// shader by that name is found.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
    }

    public partial class Material : Object
    {
        [SerializeField] Shader m_Shader;
        [SerializeField] List<string> m_Keywords = new List<string>();
        public int renderQueue = 2000;
        public Material() { }
        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            if (source == null) return;
            name = source.name; m_Shader = source.m_Shader; renderQueue = source.renderQueue;
            m_Keywords.AddRange(source.m_Keywords);
        }
        public Shader shader { get => m_Shader ??= Shader.Find("Standard"); set => m_Shader = value; }
        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }
    }

    public enum ShadowQuality { Disable, HardOnly, All }

    public static partial class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// This draws nothing here; Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
