/*
 * Adjusts this RectTransform's margins and the CanvasScaler's width/height match when the device
 * orientation changes, but only on an iPhone player whose screen is exactly 2436x1125 pixels
 * (1125x2436 in portrait). It applies the current orientation on enable, then follows
 * DeviceChange's event until disabled.
 */
using UnityEngine;
using UnityEngine.UI;


public class iPhoneXFix : MonoBehaviour
{
    CanvasScaler cc;
    void Start()
    {
        cc = GetComponent<CanvasScaler>();
    }

    void OnEnable()
    {
        // OnEnable runs before Start, so cc may still be null here; NewOrientation fetches it
        // itself.
        NewOrientation(DeviceChange.orientation);
        DeviceChange.instance.OnOrientationChange += NewOrientation;
    }

    void OnDisable()
    {
        DeviceChange.instance.OnOrientationChange -= NewOrientation;
    }

    void NewOrientation(DeviceOrientation orient)
    {
        if (!gameObject) return;

        if (!cc) cc = GetComponent<CanvasScaler>();
        
        // Flat and unknown orientations fall back to the screen's orientation, cast to
        // DeviceOrientation by numeric value.
        if (orient == DeviceOrientation.FaceDown || orient == DeviceOrientation.FaceUp || orient == DeviceOrientation.Unknown)
            orient = (DeviceOrientation)Screen.orientation;

        RectTransform rt = gameObject.GetComponent<RectTransform>();
        if (!rt) return;

        if (orient == DeviceOrientation.LandscapeLeft)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer && Screen.width == 2436 && Screen.height == 1125)
            {
                // Insets 75 from the left and right and 20 from the bottom; a matchWidthOrHeight
                // of 0.726 leans toward matching height.
                rt.offsetMin = new Vector2(75, 20);
                rt.offsetMax = new Vector2(-75, 0);
                cc.matchWidthOrHeight = 0.726f;
            }
        }
        else if (orient == DeviceOrientation.LandscapeRight)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer && Screen.width == 2436 && Screen.height == 1125)
            {
                rt.offsetMin = new Vector2(75, 20);
                rt.offsetMax = new Vector2(-75, 0);
                cc.matchWidthOrHeight = 0.726f;
            }
        }
        else if (orient == DeviceOrientation.PortraitUpsideDown)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer && Screen.width == 1125 && Screen.height == 2436)
            {
                // Upside-down portrait keeps whatever offsets were set before and only switches to
                // matching width.
                cc.matchWidthOrHeight = 0f;
            }
        }
        else if (orient == DeviceOrientation.Portrait)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer && Screen.width == 1125 && Screen.height == 2436)
            {
                // Insets 10 from each side, 20 from the bottom and 45 from the top.
                rt.offsetMin = new Vector2(10, 20);
                rt.offsetMax = new Vector2(-10, -45);
                cc.matchWidthOrHeight = 0f;
            }
        }
        else
        {
            // Reached only for orientations other than these four. On other screen sizes, the four
            // branches above leave the offsets untouched.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
