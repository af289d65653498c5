// Stand-in for UnityEngine Canvas and CanvasGroup: inert, values kept.
namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
