// Stand-in for UnityEngine.UI: graphics and controls keep their values (serialized, so Instantiate copies them);
// Button.onClick is a real event that the host invokes.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        [SerializeField] float m_FillAmount = 1f;
        public Sprite sprite;
        public int fillOrigin;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public partial class Text : MaskableGraphic
    {
        public string text = "";
    }

    public partial class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enabled CanvasGroup above counts here, whereas Unity stops climbing at a group
            // that has ignoreParentGroups set.
            foreach (var g in GetComponentsInParent<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [System.Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>
        /// Any pointer button triggers onClick here, because eventData is ignored; Unity's Button
        /// reacts only to the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }

    public partial class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public Vector2 velocity;
        public void StopMovement() { velocity = Vector2.zero; }
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }
}
