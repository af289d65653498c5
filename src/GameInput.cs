/*
 * A base input component that receives Unity drag, click and pointer events through empty virtual
 * handlers for subclasses to override. The static current field points at the last instance to run
 * Awake. Unless overridden, getMovement returns no movement and ClearInput does nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class GameInput : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
{
    public static GameInput current = null;

    public void Awake()
    {
        // Make sure we're the current UI input
        current = this;
    }

    public virtual void OnBeginDrag(PointerEventData eventData)
    {

    }
    public virtual void OnDrag(PointerEventData eventData)
    {

    }
    public virtual void OnEndDrag(PointerEventData eventData)
    {

    }
    public virtual void OnPointerClick(PointerEventData eventData)
    {

    }
    public virtual void OnPointerDown(PointerEventData eventData)
    {

    }
    public virtual void OnPointerUp(PointerEventData eventData)
    {

    }

    public virtual Vector3 getMovement(Matrix4x4 ScreenToWorld)
    {
        return Vector3.zero;
    }

    public virtual void ClearInput()
    {

    }
}
