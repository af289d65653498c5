/*
 * Keeps a camera trailing a target at a fixed offset, optionally leading ahead along the target's
 * forward axis and pulled further back on portrait screens, then adds a decaying random shake on
 * top. LateUpdate runs the per-frame flow: it derives the wanted position, eases an unshaken
 * position toward it, applies shake, and recomputes the frustum planes that BoundsInPlanes tests
 * boxes against. CameraShake calls only raise the shake level, which LateUpdate lowers over time,
 * and ForceSnap moves every stored position straight to the target.
 */
#pragma warning disable 0618

using UnityEngine;

public class CameraRampage : MonoBehaviour {
   public static CameraRampage Instance;
   public Transform lookAt;
   public Vector3 IdealDistanceFromFollow;
   public float ShakeIntensity;
   public float ShakeDecay;
   public float ShakeScale;
   /// <summary>
   /// Camera position before shake is added; easing runs on this value, so shake offsets never
   /// build up in the follow.
   /// </summary>
   private Vector3 NoShakePosition;
   private Vector3 wantedPosition;
   private Camera cam;
   public bool DebugPlanes;
   public float FollowSpeed = 10f;
   public float LeadFollowDist { get; set; }
   public float LeadFollowCap = 20f;
   Plane[] planes = new Plane[0];
   public float PortraitDistanceMultiplier = 1.5f;
   private bool FirstTarget = true;
   public bool TrackPlayerPosition = true;
   public bool TrackPlayerVisual = true;

   void Awake() {
      Instance = this;
   }

   // Use this for initialization
   void Start() {
      cam = GetComponent<Camera>();
      NoShakePosition = wantedPosition = transform.position;
   }

   /// <summary>
   /// Keeps the strongest of overlapping shakes because it only ever raises ShakeIntensity; nothing
   /// happens when the saved setting turns camera shake off.
   /// </summary>
   public void CameraShake(float magnitude, bool vibrate = false) {
      if (!SaveData.AllowCameraShake) {
         return;
      }
      if (vibrate && SaveData.AllowVibration) {
         Handheld.Vibrate();
      }
      if (magnitude > ShakeIntensity) {
         ShakeIntensity = magnitude;
      }
   }

   /// <summary>
   /// Magnitude falls off with squared distance from the target: 5 units away gives 25/100, so
   /// 0.75, and 10 units or more gives 0. Without a target nothing happens.
   /// </summary>
   public void CameraShake(Vector3 center, float MaxMagnitude, bool vibrate = true) {
      if (!lookAt) {
         return;
      }
      float dist = (center - lookAt.position).sqrMagnitude;
      const float MAXDIST = 100;
      const float MINDIST = 00000; // 0    * 0
      float cVal = Mathf.Clamp((dist - MINDIST) / (MAXDIST - MINDIST), 0, 1);
      CameraShake(1 - cVal, vibrate);
   }

   private Vector3 vel = Vector3.zero;
   void LateUpdate() {

      if (lookAt) {
         // Leads ahead of the target by LeadFollowDist, capped at LeadFollowCap; an aspect above 1
         // (landscape) keeps the offset as is, while portrait scales it by
         // PortraitDistanceMultiplier.
         Vector3 newPos = lookAt.position
                     + (lookAt.forward * Mathf.Min(LeadFollowDist,LeadFollowCap));
         newPos += IdealDistanceFromFollow * (cam.aspect > 1f ? 1f : PortraitDistanceMultiplier);

         if (TrackPlayerPosition) {
            // Lerp clamps t to 0..1, so with FollowSpeed at 1 or above this yields newPos
            // directly; the smoothing happens on NoShakePosition below.
            wantedPosition = Vector3.Lerp(transform.position, newPos, FollowSpeed);
         }

         if (FirstTarget) {
            FirstTarget = false;
            transform.position = wantedPosition;
         }
      }


      float deltaTime = Time.deltaTime;

      // Each frame covers deltaTime * FollowSpeed of the remaining gap, for example 0.016 * 10,
      // about 16 percent, at 60 frames per second.
      NoShakePosition = Vector3.Lerp(NoShakePosition, wantedPosition, deltaTime * FollowSpeed);
      transform.position = NoShakePosition;
      if (ShakeIntensity > 0f) {
         Vector3 camPos = NoShakePosition;
         // Offsets run only along the camera's own up and right axes, scaled by intensity times
         // ShakeScale; the shaken point is then eased toward at twice the follow rate.
         camPos += transform.up * (Generator.Range(-1, 1) * ShakeIntensity * ShakeScale);
         camPos += transform.right * (Generator.Range(-1, 1) * ShakeIntensity * ShakeScale);
         transform.position = Vector3.Lerp(NoShakePosition, camPos, deltaTime * FollowSpeed * 2);
         // Linear decay per second; the value can drop below zero, which the check above treats as
         // no shake.
         ShakeIntensity -= ShakeDecay * deltaTime;
      }
      lock (planes) {
         planes = GeometryUtility.CalculateFrustumPlanes(cam);
      }
      if (DebugPlanes) {
         DrawFrustum(planes);
      }
   }

   /// <summary>
   /// Ignores the lead distance and sets wanted, unshaken and actual positions together, so no
   /// easing follows; lookAt must be set.
   /// </summary>
   public void ForceSnap() {
      Vector3 newPos = lookAt.position;
      newPos += IdealDistanceFromFollow * (cam.aspect > 1f ? 1f : PortraitDistanceMultiplier);
      wantedPosition = newPos;
      NoShakePosition = newPos;
      transform.position = newPos;
   }

   public bool BoundsInPlanes(Bounds b) {
      lock (planes) {
         // Empty until the first LateUpdate fills it, so bounds count as not visible before then.
         if (planes.Length == 0) {
            return false;
         }
         return TestPlanesAABBInternalFast(planes, ref b) != TestPlanesResults.Outside;
      }
   }

   public enum TestPlanesResults {
      Inside, Intersect, Outside
   };

   public static TestPlanesResults TestPlanesAABBInternalFast(Plane[] planes, ref Bounds bounds) {
      Vector3 boundsMin = bounds.min;
      Vector3 boundsMax = bounds.max;
      return TestPlanesAABBInternalFast(planes, ref  boundsMin, ref boundsMax);
   }

   /// <summary>
   /// For each plane, takes the box corner furthest along the normal (held in min despite its
   /// name); if even that corner is behind the plane, the whole box is outside. Example: normal
   /// (1,0,0), distance 0, box x from -3 to -1 tests x = -1, and -1 &lt; 0 gives Outside. With
   /// testIntersection, the nearest corner (in max) at or behind a plane marks Intersect.
   /// </summary>
   public static TestPlanesResults TestPlanesAABBInternalFast(Plane[] planes, ref Vector3 boundsMin,
                                                              ref Vector3 boundsMax, bool testIntersection = false) {
      Vector3 min;
      Vector3 max;
      TestPlanesResults result = TestPlanesResults.Inside;

      for (int i = 0; i < planes.Length; ++i) {
         Vector3 normal = planes[i].normal;
         float distance = planes[i].distance;

         if (normal.x < 0f) {
            min.x = boundsMin.x;
            max.x = boundsMax.x;
         } else {
            min.x = boundsMax.x;
            max.x = boundsMin.x;
         }

         if (normal.y < 0f) {
            min.y = boundsMin.y;
            max.y = boundsMax.y;
         } else {
            min.y = boundsMax.y;
            max.y = boundsMin.y;
         }

         if (normal.z < 0f) {
            min.z = boundsMin.z;
            max.z = boundsMax.z;
         } else {
            min.z = boundsMax.z;
            max.z = boundsMin.z;
         }

         float distMin = normal.x * min.x + normal.y * min.y + normal.z * min.z;

         if (distMin + distance < 0f) {
            return TestPlanesResults.Outside;
         }
         if (testIntersection) {

            float distMax = normal.x * max.x + normal.y * max.y + normal.z * max.z;
            if (distMax + distance <= 0f) {
               result = TestPlanesResults.Intersect;
            }
         }
      }

      return result;
   }

   void DrawFrustum(Plane[] camPlanes) {
      Vector3[] near = new Vector3[4];
      Vector3[] far = new Vector3[4];
      // Unity returns planes as left, right, bottom, top, near, far; swapping 1 and 2 orders the
      // sides left, bottom, right, top, so each neighbouring pair meets at a frustum edge.
      Plane tmp = camPlanes[1];
      camPlanes[1] = camPlanes[2];
      camPlanes[2] = tmp;
      for (int i = 0; i < 4; i++) {
         near[i] = Plane3Intersect(camPlanes[4], camPlanes[i], camPlanes[(i + 1) % 4]); //near corners on the created projection matrix
         far[i] = Plane3Intersect(camPlanes[5], camPlanes[i], camPlanes[(i + 1) % 4]); //far corners on the created projection matrix
      }

      for (int i = 0; i < 4; i++) {
         Debug.DrawLine(near[i], near[(i + 1) % 4], Color.red, Time.deltaTime, true);
         Debug.DrawLine(far[i], far[(i + 1) % 4], Color.blue, Time.deltaTime, true);
         Debug.DrawLine(near[i], far[i], Color.green, Time.deltaTime, true);
      }
   }

   /// <summary>
   /// Solves n·x + d = 0 for all three planes at once; the denominator is zero when the three
   /// normals are coplanar.
   /// </summary>
   Vector3 Plane3Intersect(Plane p1, Plane p2, Plane p3) {
      //get the intersection point of 3 planes
      return ((-p1.distance * Vector3.Cross(p2.normal, p3.normal)) +
              (-p2.distance * Vector3.Cross(p3.normal, p1.normal)) +
              (-p3.distance * Vector3.Cross(p1.normal, p2.normal))) /
             (Vector3.Dot(p1.normal, Vector3.Cross(p2.normal, p3.normal)));
   }
}
