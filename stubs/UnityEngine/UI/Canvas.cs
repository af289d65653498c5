// Stand-in for UnityEngine Canvas and CanvasGroup: inert, values kept.
namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        public Camera worldCamera;
        public static void ForceUpdateCanvases() { }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
    }
}
