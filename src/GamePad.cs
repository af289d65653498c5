/*
 * Implements a floating on-screen joystick. A press places the Center graphic at the touch point,
 * drags turn the finger's offset into Velocity, and getMovement converts Velocity into a
 * horizontal world direction. Behaviour branches on GameMenu.ControlScheme: in scheme 0 the player
 * runs only once the finger leaves the pad's radius and stops when the drag ends, while other
 * schemes treat any drag as running and keep the last Velocity after release. PointerID holds -10
 * whenever no finger is down.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class GamePad : GameInput
{
    public GameObject FingerSprite, Center;
    public Vector2 Velocity = Vector2.zero;
    private Vector2 Max;
    private float MaxMag;
    private Canvas Parent;
    private bool IsRunning;
    private bool SmallUI = false;
    public int PointerID { get; private set; }
    private Vector3 OriginalBG, OriginalFinger;
    private bool DragValid = true;
    private float RatioR = 1;
    private Vector3 WantedCenterPosition = Vector3.zero;

    public bool isFingerDown
    {
        get { return PointerID != -10; }
    }
    /// <summary>
    /// Max is half of the Center rect's size, and MaxMag uses its x half as the pad radius. Drags
    /// stay invalid until BeginDrag runs.
    /// </summary>
    void Start()
    {
        Parent = GetComponentInParent<Canvas>();
        FingerSprite.transform.localPosition = Vector2.zero;
        Max = (Center.transform as RectTransform).sizeDelta;
        Max.x /= 2;
        Max.y /= 2;
        MaxMag = Max.x;
        OriginalBG = Center.transform.localScale;
        OriginalFinger = FingerSprite.transform.localScale;
        InvalidateDrag();
    }

    private void Update()
    {
        // RatioR moves toward 0.5 while SmallUI is set and back toward 1 otherwise, at two units
        // per second. The background scales by RatioR and the finger by its inverse.
        RatioR = Mathf.Clamp(RatioR + Time.deltaTime * (SmallUI ? -1 : 1) * 2, 0.5f, 1);
        Center.transform.localScale = OriginalBG * RatioR;
        FingerSprite.transform.localScale = OriginalFinger / RatioR;
        if (IsRunning)
        {
            NotificationBanner.CheckEvent("Move", 0f);
        }

        // In schemes 0 and 1 the pad slides toward WantedCenterPosition, which OnDrag moves when
        // the finger gets too far away.
        if (GameMenu.ControlScheme == 1 || GameMenu.ControlScheme == 0)
            Center.transform.localPosition = Vector3.Lerp(Center.transform.localPosition, WantedCenterPosition, Time.deltaTime * 10);
    }

    public override void ClearInput()
    {
        Velocity = Vector2.zero;
        IsRunning = false;
    }

    public override void OnBeginDrag(PointerEventData eventData)
    {
        BeginDrag(eventData);
    }

    public bool BeginDrag(PointerEventData eventData)
    {
        DragValid = true;
        FingerSprite.transform.localPosition = Vector2.zero;
        Center.transform.localPosition = LocalPoint(eventData.position);
        WantedCenterPosition = Center.transform.localPosition;
        Center.SetActive(true);
        SmallUI = true;
        return true;
    }

    private Vector3 LocalPoint(Vector2 ScreenPoint)
    {
        Vector2 result;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(transform as RectTransform, ScreenPoint, Parent.worldCamera, out result);
        return result;
    }

    public override void OnDrag(PointerEventData eventData)
    {
        if (!DragValid)
        {
            return;
        }

        // p is the finger's offset from the pad centre, in the pad's local space.
        Vector2 p = (Vector2)(LocalPoint(eventData.position) - Center.transform.localPosition);
        float magSqr = p.sqrMagnitude;
        IsRunning = GameMenu.ControlScheme == 0 ? magSqr > MaxMag * MaxMag : true;
        Vector3 preVelocity = Velocity;
        if (IsRunning)
        {
            SmallUI = true;
            // Ignores drag and uses angle
            Velocity = p.normalized;
            // Once the finger is more than twice the radius away, the target centre is pulled
            // along the drag direction by the excess. Example: a radius of 50 and an offset of 130
            // move it 30 units toward the finger. The finger graphic is then clamped to the pad's
            // edge.
            float l = MaxMag * 2;
            if (((Vector3)p).sqrMagnitude > l * l)
            {
                WantedCenterPosition = Center.transform.localPosition + ((Vector3)Velocity * (((Vector3)p).magnitude - l));
            }
            p.x = Max.x * Velocity.x;
            p.y = Max.y * Velocity.y;
        }
        else
        {
            // Drag positions
            Velocity.x = (p.x / Max.x);
            Velocity.y = (p.y / Max.y);
        }

        if (SmallUI)
            Velocity = p.normalized;

        // A zero offset gives a zero direction, so schemes 1 and 2 keep the previous velocity
        // instead of stopping.
        if (GameMenu.ControlScheme == 1 || GameMenu.ControlScheme == 2)
        {
            if (Velocity == Vector2.zero)
                Velocity = preVelocity;
        }

        FingerSprite.transform.localPosition = p;
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        InvalidateDrag();
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        PointerID = eventData.pointerId;
        if (Player.Local != null)
            Player.Local.Component.props.FingerDown = true;
        if (GameMenu.ControlScheme == 0)
            Velocity = Vector2.zero;
        // Pressing while already running calls Discharge on the local player.
        if (Player.Local != null && IsRunning)
            Player.Local.Discharge();
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        PointerID = -10;
    }

    /// <summary>
    /// Only scheme 0 clears movement here; the other schemes keep Velocity and IsRunning, so the
    /// player keeps moving after release.
    /// </summary>
    public void InvalidateDrag()
    {
        DragValid = false;
        if (GameMenu.ControlScheme == 0)
        {
            Velocity = Vector2.zero;
            IsRunning = false;
            SmallUI = false;
        }

        FingerSprite.transform.localPosition = Vector2.zero;
        PointerID = -10;
        if (Player.Local != null)
            Player.Local.Component.props.FingerDown = false;
        Center.SetActive(false);
    }

    public override Vector3 getMovement(Matrix4x4 ScreenToWorld)
    {
        // Scaling by the squared length makes the magnitude grow with the cube of the deflection.
        // A Velocity of length 0.5 gives 0.125 before the matrix is applied, and full deflection
        // keeps length 1. Zeroing y keeps movement horizontal.
        Vector3 p = ScreenToWorld.MultiplyVector(Velocity) * (Velocity).sqrMagnitude;
        p.y = 0;
        return p;
    }
}
