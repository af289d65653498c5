/*
 * Keeps the UI's screen stack. Named screen prefabs are instantiated under this canvas in Awake,
 * and opening, overlaying, underlaying, popping up and closing all change screenStack and the
 * sibling order. Screens learn what happened through broadcast messages: Open with an
 * EasyDictionary when shown, OnLoseFocus when covered, Dispose when closed, and OnGainFocus for
 * the new top. The last entry of screenStack is the current screen and is drawn last. Get looks a
 * name up in the Awake table first and then among stacked popups by object name.
 */
using System.Collections.Generic;
using TorlaNex.Utilities.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CanvasController : MonoBehaviour
{
    /// <summary>
    /// Static name table filled in Awake. It is cleared each time a controller wakes, so it only
    /// covers the latest controller's Screens.
    /// </summary>
    static Dictionary<string, GameObject> Lookup = new Dictionary<string, GameObject>();
    public static CanvasController self;

    public string[] Screens = new string[0];
    public List<Transform> screenStack = new List<Transform>();

    /// <summary>
    /// Popups are not in Lookup, so they are found by matching their object name on the stack;
    /// OpenPopup sets that name to the prefab's name.
    /// </summary>
    public static GameObject Get(string Screen)
    {
        if (Lookup.ContainsKey(Screen))
            return Lookup[Screen];
        else if (self != null)
        {
            foreach (Transform t in self.screenStack)
            {
                if (t.name == Screen)
                    return t.gameObject;
            }
        }
        return null;
    }

    public static T GetComponent<T>(string Screen) where T : class
    {
        GameObject go = Get(Screen);
        if (!go)
            return null;

        return go.GetComponent<T>();
    }

    public void OpenScreen(string Name, EasyDictionary dict = null, bool replace = true)
    {
        var go = Get(Name);
        if (!go) return;
        OpenScreen(go.transform, dict, replace);
    }

    /// <summary>
    /// Open is broadcast and the screen is brought to the front before the stack checks, so
    /// reopening the current top screen runs Open again without changing the stack.
    /// </summary>
    public void OpenScreen(Transform rt, EasyDictionary dict = null, bool replace = true)
    {
        DC.Log("Opening Screen: " + rt.name, DC.Person.All, "UI");

        rt.gameObject.SetActive(true);
        rt.gameObject.BroadcastMessage("Open", dict == null ? new EasyDictionary() : dict, SendMessageOptions.DontRequireReceiver);
        rt.SetAsLastSibling();

        // Do NOT handle open operations on the same instance (Repeat instances can open)
        if (screenStack.Count > 0 && screenStack[screenStack.Count - 1] == rt)
            return;

        // Simply close the screen
        if (replace && screenStack.Count > 0)
        {
            // With replace, the old top is closed without an OnGainFocus broadcast; otherwise it
            // stays on the stack and only loses focus.
            CloseScreen(screenStack[screenStack.Count - 1], false);
        }
        else if (!replace && screenStack.Count > 0)
        {
            screenStack[screenStack.Count - 1].gameObject.BroadcastMessage("OnLoseFocus", SendMessageOptions.DontRequireReceiver);
        }

        // replacing a repeat instance at the top??
        // remove the original
        if (screenStack.Contains(rt))
            screenStack.Remove(rt);

        // Because any earlier copy was removed first, a screen that was already deeper in the
        // stack moves to the top instead of appearing twice.
        screenStack.Add(rt);
    }

    public void OverlayScreen(string Name, EasyDictionary dict = null)
    {
        var go = Get(Name);
        if (!go) return;
        OverlayScreen(go.transform, dict);
    }

    public void OverlayScreen(Transform rt, EasyDictionary dict = null)
    {
        OpenScreen(rt, dict, false);
    }

    public void UnderlayScreen(string Name, EasyDictionary dict = null)
    {
        var go = Get(Name);
        if (!go) return;
        UnderlayScreen(go.transform, dict);
    }

    /// <summary>
    /// Opens the screen as an overlay, then swaps the two top entries so the previous top becomes
    /// current again and is drawn in front. For example, stack [A, B] with C becomes [A, B, C] and
    /// then [A, C, B]. B was sent OnLoseFocus but is sent no OnGainFocus here.
    /// </summary>
    public void UnderlayScreen(Transform rt, EasyDictionary dict = null)
    {
        OpenScreen(rt, dict, false);

        if (screenStack.Count > 1)
        {
            Transform under = screenStack[screenStack.Count - 2];
            screenStack.RemoveAt(screenStack.Count - 2);
            screenStack.Add(under);
            under.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Each call instantiates a new copy of the prefab under the canvas, names it after the prefab
    /// so Get can find it, and overlays it.
    /// </summary>
    public void OpenPopup(string resource, EasyDictionary dict = null, string path = "UI/Screens/")
    {
        GameObject res = (GameObject)Resources.Load(path + resource);
        GameObject o = Instantiate(res, transform.position, transform.rotation, transform);
        o.name = res.name;

        OpenScreen(o.transform, dict, false);
    }

    public void CloseScreen(string Name, bool broadcast = true)
    {
        var go = Get(Name);
        if (!go) return;
        CloseScreen(go.transform, broadcast);
    }

    public void CloseScreen(Transform rt, bool broadcast = true)
    {
        DC.Log("Closing Screen: " + rt.name, DC.Person.All, "UI");

        rt.gameObject.SetActive(false);
        rt.gameObject.BroadcastMessage("Dispose", SendMessageOptions.DontRequireReceiver);
        screenStack.Remove(rt);

        // OnGainFocus goes to whichever screen is now on top, which is unchanged when the closed
        // screen was not the top.
        if (broadcast && screenStack.Count > 0)
            screenStack[screenStack.Count - 1].gameObject.BroadcastMessage("OnGainFocus", SendMessageOptions.DontRequireReceiver);
    }

    public void CloseCurrent(bool broadcast = true)
    {
        if (screenStack.Count == 0)
        {
            DC.Error("Called Closecurrent with no screens open. How'd we manage that? Returning here", DC.Person.All, "UI"); return;
        }

        CloseScreen(screenStack[screenStack.Count - 1], broadcast);
    }

    void Awake()
    {
        self = this;

        Rampage_Quality.Quality q = Rampage_Quality.CurrentQuality;

        // Each name in Screens is loaded from Resources UI/Screens; missing ones are skipped, and
        // a duplicate name would make Add throw.
        Lookup.Clear();
        for(int i = 0; i < Screens.Length; i++)
        {
            GameObject templ = Resources.Load<GameObject>("UI/Screens/" + Screens[i]);

            if (!templ) continue;

            templ = Instantiate(templ, transform);
            if (!templ) continue;
            Lookup.Add(Screens[i], templ);
        }

        // Init reaches the new screens while they are still active, before all of them are
        // switched off.
        BroadcastMessage("Init", SendMessageOptions.DontRequireReceiver);

        foreach (KeyValuePair<string, GameObject> kv in Lookup)
        {
            kv.Value.SetActive(false);
        }

        // The starting screen depends on the active scene's name, and other scenes open nothing.
        // These calls use replace false on an empty stack.
        if (SceneManager.GetActiveScene().name == "Main")
            OpenScreen("Loading", null, false);
        else if (SceneManager.GetActiveScene().name == "Arena")
            OpenScreen("Loading_Multiplayer", null, false);
        else if (SceneManager.GetActiveScene().name == "Splash")
            OpenScreen("Splash", null, false);
        else if (SceneManager.GetActiveScene().name == "OpenWorld")
            OpenScreen("Loading", null, false);
    }
}
