// Stand-in for Unity's Physics: queries (ray, line, sphere) against the world bounds of the active colliders,
// and the fixed step: rigidbody motion, push-out from solid colliders, trigger/collision enter/stay/exit messages.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public partial struct ContactPoint
    {
        public Vector3 point, normal;
        public Collider thisCollider, otherCollider;
    }

    public partial class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody;
        public Vector3 relativeVelocity;
        public ContactPoint[] contacts = new ContactPoint[0];
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
    }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        static HashSet<(Collider a, Collider b, bool trigger)> touching = new HashSet<(Collider, Collider, bool)>();

        internal static bool Live(Collider c) => c != null && c.enabled && c.go != null && !c.go.isAsset && c.go.activeInHierarchy;
        static bool Live(Rigidbody r) => r != null && r.go != null && !r.go.isAsset && r.go.activeInHierarchy;
        static (Collider, Collider) Key(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);
        internal static bool Overlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax, float eps = 0f) =>
            amax.x > bmin.x + eps && amin.x < bmax.x - eps && amax.y > bmin.y + eps && amin.y < bmax.y - eps && amax.z > bmin.z + eps && amin.z < bmax.z - eps;

        static IEnumerable<(Collider c, Bounds b)> Query(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Collider.all.ToArray())
                if (Live(c) && (mask & (1 << c.go.layer)) != 0 && (triggers || !c.isTrigger)) yield return (c, c.WorldBounds());
        }

        // Slab test; a ray that starts inside a box does not hit it (as in Unity).
        static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin; n[axis] = -Mathf.Sign(d[axis]);
            return true;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var d = direction.normalized;
            var grow = Vector3.one * radius;
            foreach (var (c, b) in Query(mask, q))
                if (RayBox(origin, d, b.min - grow, b.max + grow, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Query(layerMask, queryTriggerInteraction).Where(e => (Vector3.Max(e.b.min, Vector3.Min(e.b.max, position)) - position).sqrMagnitude <= radius * radius).Select(e => e.c).ToArray();

        struct Entry { public Collider c; public Bounds b; public Rigidbody rb; public bool mover; }

        static bool Dynamic(Rigidbody r) => r != null && !r.isKinematic;

        // One fixed step, run by the frame loop after FixedUpdate.
        internal static void Simulate(float dt)
        {
            var bodies = new Dictionary<GameObject, Rigidbody>();
            foreach (var rb in Rigidbody.all.ToArray())
            {
                if (!Live(rb)) continue;
                if (!bodies.ContainsKey(rb.go)) bodies[rb.go] = rb;
                if (!rb.isKinematic) rb.Integrate(dt);
            }
            var list = new List<Entry>();
            foreach (var c in Collider.all)
            {
                if (!Live(c)) continue;
                Rigidbody rb = null;
                for (var t = c.transform; t != null && rb == null; t = t.parent) bodies.TryGetValue(t.gameObject, out rb);
                list.Add(new Entry { c = c, b = c.WorldBounds(), rb = rb, mover = rb != null || c is CharacterController });
            }
            PushOut(list);
            list.Sort((x, y) => x.b.min.x.CompareTo(y.b.min.x));
            var now = new HashSet<(Collider, Collider, bool)>();
            for (int i = 0; i < list.Count; i++)
            {
                var A = list[i];
                for (int j = i + 1; j < list.Count && list[j].b.min.x <= A.b.max.x; j++)
                {
                    var B = list[j];
                    if (!A.mover && !B.mover || A.rb != null && A.rb == B.rb || !Overlap(A.b.min, A.b.max, B.b.min, B.b.max, -1e-4f)) continue;
                    bool trigger = A.c.isTrigger || B.c.isTrigger;
                    if (!trigger && !Dynamic(A.rb) && !Dynamic(B.rb)) continue;
                    var (a, b) = Key(A.c, B.c);
                    now.Add((a, b, trigger));
                }
            }
            var prev = touching;
            touching = now;
            foreach (var p in now) Notify(p.Item1, p.Item2, p.Item3, prev.Contains(p) ? "Stay" : "Enter");
            foreach (var p in prev) if (!now.Contains(p) && Live(p.a) && Live(p.b)) Notify(p.a, p.b, p.trigger, "Exit");
        }

        // Solid colliders of moving (non-kinematic) bodies are moved out of other solid colliders along the
        // shortest axis, and their velocity into the surface is removed.
        static void PushOut(List<Entry> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var A = list[i];
                if (!Dynamic(A.rb) || A.c.isTrigger) continue;
                foreach (var B in list)
                {
                    if (B.c.isTrigger || B.rb == A.rb || !Overlap(A.b.min, A.b.max, B.b.min, B.b.max)) continue;
                    int axis = 0; float best = float.MaxValue, sign = 1f;
                    for (int k = 0; k < 3; k++)
                    {
                        float up = B.b.max[k] - A.b.min[k], down = A.b.max[k] - B.b.min[k];
                        if (up < best) { best = up; axis = k; sign = 1f; }
                        if (down < best) { best = down; axis = k; sign = -1f; }
                    }
                    var shift = Vector3.zero; shift[axis] = best * sign;
                    A.rb.transform.position += shift;
                    A.b = new Bounds(A.b.center + shift, A.b.size);
                    if (A.rb.velocity[axis] * sign < 0f) A.rb.velocity[axis] = 0f;
                }
                list[i] = A;
            }
        }

        static void Notify(Collider a, Collider b, bool trigger, string phase)
        {
            if (!Live(a) || !Live(b)) return;
            string msg = (trigger ? "OnTrigger" : "OnCollision") + phase;
            Deliver(a, b, msg, trigger);
            if (Live(a) && Live(b)) Deliver(b, a, msg, trigger);
        }

        // Sent to the collider's object and, when different, to its rigidbody's object.
        static void Deliver(Collider self, Collider other, string msg, bool trigger)
        {
            var rb = self.attachedRigidbody;
            object arg = other;
            if (!trigger)
            {
                var orb = other.attachedRigidbody;
                Bounds sb = self.WorldBounds(), ob = other.WorldBounds();
                var min = Vector3.Max(sb.min, ob.min); var max = Vector3.Min(sb.max, ob.max);
                var n = sb.center - ob.center;
                arg = new Collision
                {
                    collider = other, rigidbody = orb,
                    relativeVelocity = (orb != null ? orb.velocity : Vector3.zero) - (rb != null ? rb.velocity : Vector3.zero),
                    contacts = new[] { new ContactPoint { point = (min + max) * 0.5f, normal = n.sqrMagnitude > 0f ? n.normalized : Vector3.up, thisCollider = self, otherCollider = other } },
                };
            }
            self.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
            if (rb != null && rb.gameObject != self.gameObject && rb.gameObject) rb.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
