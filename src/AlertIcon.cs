/*
 * Shows pooled UI icons that track world points, all parented to one holder placed first under the
 * canvas controller. Claim reuses an icon from the list for its resource name or loads a new one,
 * then opens or hides it. LateUpdate projects the stored point through the main camera onto the
 * canvas and clamps it inside the edges. Close hides the icon, and Release returns it to its list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class AlertIcon : MonoBehaviour 
{

    // Statics
    private static RectTransform _canvasRect;
    public static Transform holder;
    private static Dictionary<string, List<AlertIcon>> pool = new Dictionary<string, List<AlertIcon>>();
    public static AlertIcon Claim(string lookup, Vector3 worldPos, bool open = true)
    {
        AlertIcon icon = null;
        if (holder == null)
        {
            holder = new GameObject("AMHolder").transform;
            holder.parent = CanvasController.self.transform;
            holder.localPosition = Vector3.zero;
            holder.localRotation = Quaternion.identity;
            holder.localScale = Vector3.one;
            holder.SetAsFirstSibling();
        }
        if (_canvasRect == null)
            _canvasRect = CanvasController.self.GetComponentInParent<Canvas>().transform as RectTransform;

        if (pool.ContainsKey(lookup) && pool[lookup].Count > 0)
        {
            // A destroyed first entry marks the whole list stale, so the list is emptied and a new
            // icon is loaded below.
            if (pool[lookup][0] == null)
            {
                pool[lookup].Clear();
            }
            else
            {
                // Takes the last pooled icon, turns it to the holder's rotation, then removes it
                // from the list.
                icon = pool[lookup][pool[lookup].Count - 1];
                Rampage_Tools.Reset(icon.transform);
                icon.transform.rotation = holder.rotation;
                icon.anim = icon.GetComponentInChildren<Animator>();
                pool[lookup].RemoveAt(pool[lookup].Count - 1);
            }
        }
        if (icon == null)
        {
            icon = (Instantiate(Resources.Load(baseResourcePath + lookup), holder) as GameObject).GetComponent<AlertIcon>();
            icon.transform.rotation = holder.rotation;
            icon.lookupID = lookup;
            if (icon.image == null)
                icon.image = icon.GetComponentInChildren<Image>();
        }

        icon.updateWorldPos(worldPos);
        // LateUpdate runs once here so the icon is placed before its first rendered frame.
        icon.LateUpdate();
        // isClosed is set to the opposite of the target state so the guard in Open or Close lets
        // it through. With open=true, isClosed is true and Open runs. With open=false,
        // Close(false, 0) hides the icon without pooling it.
        icon.isClosed = open;
        if (open)
            icon.Open();
        else
            icon.Close(false, 0);

        return icon;
    }
    
    // Animation Hashes
    private static int EnterHash = Animator.StringToHash("Enter");
    private static int ExitHash = Animator.StringToHash("Exit");

    private static string baseResourcePath = "UI/Widgets/";
    
    public bool isClosed { get; private set; }
    public float clampOffset = 5f;
    public Vector2 centerOffset = new Vector2(0, 0);
    public Animator anim;
    public float animIntroTime;
    public float animExitTime;
    private string lookupID;
    private Image image;

    private Vector3 pos;

    public void Open()
    {
        if (!isClosed)
            return;

        isClosed = false;
        gameObject.SetActive(true);
        if (anim)
        {
            anim.Rebind();
            anim.SetTrigger(EnterHash);
        }
    }

    /// <summary>
    /// An already-closed icon is pooled only when release is asked and it is not yet in its list,
    /// so one icon is never added twice this way.
    /// </summary>
    public void Close(bool release = true, float overrideDelay = -1)
    {
        if (isClosed)
        {
            if (release)
            {
                if (!pool.ContainsKey(lookupID) || !pool[lookupID].Contains(this))
                    Release();
            }
                
            return;
        }
        isClosed = true;
        if (gameObject.activeSelf)
        {
            // A positive delay hides and releases later through a coroutine, while zero or a
            // negative value hides at once. The exit trigger is set either way, and an inactive
            // object is only marked closed.
            if (overrideDelay > 0f)
            {
                StartCoroutine(DelayedClose(release, overrideDelay));
            }
            else
            {
                gameObject.SetActive(false);
                if (release)
                    Release();
            }
        }
        if (anim)
            anim.SetTrigger(ExitHash);
    }

    IEnumerator DelayedClose(bool release, float overrideDelay)
    {
        float delay = (overrideDelay == -1f) ? animExitTime : overrideDelay;
        if (delay > 0)
        {
            yield return new WaitForSeconds(delay);
        }
        gameObject.SetActive(false);
        if (release)
            Release();
    }
    /// <summary>
    /// Deactivates the icon and appends it to the list for lookupID, creating that list on first
    /// use. It does not check for an existing entry.
    /// </summary>
    public void Release()
    {
        gameObject.SetActive(false);
        if (!pool.ContainsKey(lookupID))
            pool.Add(lookupID, new List<AlertIcon>());
        
        pool[lookupID].Add(this);
    }
    public void updateWorldPos(Vector3 worldPos)
    {
        pos = worldPos;
    }

    void LateUpdate()
    {
        // Viewport coordinates run from 0 to 1 and become canvas units centred on the middle.
        // Example: a canvas of 800x600 and a viewport point of (0.75, 0.5) give (200, 0).
        Vector2 canvasSpacePos = Camera.main.WorldToViewportPoint(pos + Camera.main.transform.rotation * centerOffset);
        Vector2 worldObject_ScreenPosition = new Vector2(
        ((canvasSpacePos.x * _canvasRect.sizeDelta.x) - (_canvasRect.sizeDelta.x * 0.5f)),
        ((canvasSpacePos.y * _canvasRect.sizeDelta.y) - (_canvasRect.sizeDelta.y * 0.5f)));

        // Clamps onto edge of canvas
        if (clampOffset != -1f)
        {
            // Keeps the image fully on screen, clampOffset units from each edge. With a width of
            // 800, an offset of 5 and an image width of 40, x stays within ±375. A clampOffset of
            // -1 turns clamping off.
            worldObject_ScreenPosition = new Vector2(
                Mathf.Clamp(worldObject_ScreenPosition.x, -(_canvasRect.sizeDelta.x / 2f) + (clampOffset + (image.rectTransform.sizeDelta.x / 2f)), (_canvasRect.sizeDelta.x / 2f) - (clampOffset + (image.rectTransform.sizeDelta.x / 2f))), 
                Mathf.Clamp(worldObject_ScreenPosition.y, -(_canvasRect.sizeDelta.y / 2f) + (clampOffset + (image.rectTransform.sizeDelta.y / 2f)), (_canvasRect.sizeDelta.y / 2f) - (clampOffset + (image.rectTransform.sizeDelta.y / 2f))));
        }

        (transform as RectTransform).anchoredPosition = worldObject_ScreenPosition;
    }
}
