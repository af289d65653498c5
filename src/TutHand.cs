/*
 * Tutorial pointer widget. Create loads the tap or drag prefab by type, places it under the given
 * parent, and opens or closes it; Open and Close toggle the object and keep isOpen in step with
 * it.
 */
using UnityEngine;

public class TutHand : MonoBehaviour
{
    public static string BasicResourcePath = "UI/Widgets/TutHand";
    public static string DragResourcePath = "UI/Widgets/TutHandDrag";


    RectTransform rt;
    /// <summary>
    /// Looks up the RectTransform on first use and caches it.
    /// </summary>
    public RectTransform rectTransform
    {
        get
        {
            if (rt == null) rt = GetComponent<RectTransform>();
            return rt;
        }
    }

    public bool isOpen = false;

    public static TutHand Create(RectTransform parent, int type = 0, bool open = true)
    {
        string res = string.Empty;
        // Type 1 picks the drag prefab; 0 and any other value use the basic one.
        switch (type)
        {
            case 0: res = BasicResourcePath; break;
            case 1: res = DragResourcePath; break;
            default: res = BasicResourcePath; break;
        }

        TutHand resTuter = Instantiate(Resources.Load<GameObject>(res), parent).GetComponent<TutHand>();
        if (open)
        {
            resTuter.Open();
        } else
        {
            resTuter.Close();
        }
        return resTuter;
    }

    public void Open()
    {
        gameObject.SetActive(true);
        isOpen = true;
    }

    public void Close()
    {
        gameObject.SetActive(false);
        isOpen = false;
    }
}
