// Stand-in for UnityEngine.RectTransformUtility: screen point to a rectangle's local point, as Unity computes it
// (a ray from the camera, or straight into the screen for an overlay canvas, hits the rectangle's plane).
namespace UnityEngine
{
    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float dist)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(dist));
            return true;
        }
    }
}
