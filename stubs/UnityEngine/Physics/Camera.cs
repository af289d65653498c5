// Stand-in for Unity's Camera (perspective/orthographic maths from its transform and Screen size; draws
// nothing) and GeometryUtility (frustum planes, plane/box test).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        public float fieldOfView = 60f, orthographicSize = 5f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool orthographic;
        public RenderTexture targetTexture;

        public Camera() { cameras.Add(this); }
        protected internal override void OnDestroyInternal() => cameras.Remove(this);

        static bool Live(Camera c) => !c.destroyed && c.go != null && !c.go.isAsset && c.isActiveAndEnabled;
        public static Camera main => cameras.FirstOrDefault(c => Live(c) && c.CompareTag("MainCamera"));

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Aspect here is always worked out from the pixel size and has no setter, unlike Unity,
        /// where Camera.aspect can be assigned.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        /// <summary>
        /// Render is empty in this stub and draws nothing, unlike Unity, where Camera.Render
        /// renders the camera's view.
        /// </summary>
        public void Render() { }

        // Half height of the view at distance z from the camera.
        float HalfHeight(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform;
            var l = Quaternion.Inverse(t.rotation) * (p - t.position);
            float h = HalfHeight(l.z);
            return new Vector3(0.5f + 0.5f * l.x / (h * aspect), 0.5f + 0.5f * l.y / h, l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var t = transform;
            float h = HalfHeight(v.z);
            return t.position + t.rotation * new Vector3((v.x - 0.5f) * 2f * h * aspect, (v.y - 0.5f) * 2f * h, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));

        public Ray ScreenPointToRay(Vector3 s)
        {
            var origin = ScreenToWorldPoint(new Vector3(s.x, s.y, nearClipPlane));
            return new Ray(origin, orthographic ? transform.forward : (origin - transform.position).normalized);
        }
    }

    public static partial class GeometryUtility
    {
        // Unity's order: left, right, bottom, top, near, far; normals point into the frustum.
        public static Plane[] CalculateFrustumPlanes(Camera cam)
        {
            var t = cam.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            var planes = new Plane[6];
            if (cam.orthographic)
            {
                float h = cam.orthographicSize, w = h * cam.aspect;
                planes[0] = new Plane(r, p - r * w); planes[1] = new Plane(-r, p + r * w);
                planes[2] = new Plane(u, p - u * h); planes[3] = new Plane(-u, p + u * h);
            }
            else
            {
                float tv = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad), th = tv * cam.aspect;
                planes[0] = new Plane((r + f * th).normalized, p); planes[1] = new Plane((f * th - r).normalized, p);
                planes[2] = new Plane((u + f * tv).normalized, p); planes[3] = new Plane((f * tv - u).normalized, p);
            }
            planes[4] = new Plane(f, p + f * cam.nearClipPlane);
            planes[5] = new Plane(-f, p + f * cam.farClipPlane);
            return planes;
        }

    }
}
