// The host's typed commands: what a player sees on the canvas and does with it.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Parses a typed command line and drives the game's canvas with it: it lists texts and live
/// buttons, invokes a button by name or path suffix, presses an OnGUI button over a few frames,
/// simulates one pointer's touch, drag and release, and describes matching scene objects with
/// per-component details. Touch, Drag and Release share a static pointer event, pressed handler and
/// dragging flag, so drag and release act only on what the last touch pressed. Run returns an
/// unscaled-time deadline for the wait command and 0 for every other command.
/// </summary>
public static class Commands
{
    // Runs one command line; returns the game time until which the next command waits.
    public static float Run(string line)
    {
        // Splits into at most two parts, the command word and the rest as its argument: "touch 10
        // 20" gives "touch" and "10 20". A blank line has no parts and returns 0.
        var parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return 0;
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0].ToLowerInvariant())
        {
            // Invariant culture makes "1.5" parse the same in any locale; "wait 2" at unscaled
            // time 5 returns 7. A missing or non-numeric argument throws here.
            case "wait": return Time.unscaledTime + float.Parse(arg, CultureInfo.InvariantCulture);
            case "screen": Console.Write(Screen()); break;
            case "click": Console.WriteLine(Click(arg)); break;
            case "find": Console.Write(Find(arg)); break;
            case "gui": Console.WriteLine(Gui(arg)); break;
            case "touch": Console.WriteLine(Touch(Point(arg))); break;
            case "drag": Console.WriteLine(Drag(Point(arg))); break;
            case "release": Console.WriteLine(Release()); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("commands: wait SECONDS | screen | click NAME|PATH[#N] | touch X Y | drag X Y | release | gui LABEL | find NAME | quit"); break;
        }
        return 0;
    }

    /// <summary>
    /// Recurses up to the root, so a button under Canvas/Menu gives "Canvas/Menu/Button".
    /// </summary>
    public static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

    public static string Screen()
    {
        var sb = new StringBuilder();
        var cc = CanvasController.self;
        if (cc == null) return "no canvas\n";
        sb.AppendLine("scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        // The lambda's Unity bool test drops destroyed screens from the stack.
        sb.AppendLine("stack: " + string.Join(" > ", cc.screenStack.Where(t => t).Select(t => t.name)));
        // By default GetComponentsInChildren skips inactive objects, so only active texts and
        // buttons are listed. The else chain lists each component at most once.
        foreach (var c in cc.GetComponentsInChildren<Component>())
        {
            if (c is TMPro.TMP_Text tmp && !string.IsNullOrEmpty(tmp.text)) sb.AppendLine("  text   " + Path(c.transform) + ": " + tmp.text);
            else if (c is Text text && !string.IsNullOrEmpty(text.text)) sb.AppendLine("  text   " + Path(c.transform) + ": " + text.text);
            else if (c is Button b && b.enabled && b.interactable) sb.AppendLine("  button " + Path(c.transform));
        }
        return sb.ToString();
    }

    // Presses an OnGUI button by its label over the next frames; shows the labels drawn then.
    public static string Gui(string label)
    {
        GUI.PressedLabel = label;
        // Runs up to three frames and stops early once PressedLabel is cleared, which the next
        // line treats as the press having happened.
        for (int i = 0; i < 3 && GUI.PressedLabel != null; i++) Host.Frame();
        string shown = string.Join(" ", GUI.Shown);
        if (GUI.PressedLabel == null) return "pressed [" + label + "]; shown: " + shown;
        // Clears the label so no later frame presses it.
        GUI.PressedLabel = null;
        return "no OnGUI button " + label + "; shown: " + (shown.Length > 0 ? shown : "nothing");
    }

    public static string Click(string name)
    {
        var cc = CanvasController.self;
        // When the text after '#' is not a number, TryParse leaves nth at 0 and the name stays
        // whole. hash > 0 also keeps a leading '#' as part of the name.
        int nth = 0, hash = name.LastIndexOf('#');
        // "Play#1" becomes name "Play" with nth 1, the second match.
        if (hash > 0 && int.TryParse(name.Substring(hash + 1), out nth)) name = name.Substring(0, hash); // NAME#N: the Nth match
        // OrderBy is stable, so exact-name matches come first in hierarchy order, then path-suffix
        // matches. Skip(nth) counts in that order. EndsWith is a plain suffix test, so "lay" also
        // matches "Play".
        var button = cc == null ? null : cc.GetComponentsInChildren<Button>()
            .OrderBy(b => b.name == name ? 0 : 1).Where(b => b.enabled && b.interactable && (b.name == name || Path(b.transform).EndsWith(name))).Skip(nth).FirstOrDefault();
        if (button == null) return "no active button " + name;
        // Calls the listeners directly, with no pointer events or pressed visuals.
        button.onClick.Invoke();
        return "clicked " + Path(button.transform);
    }

    // A point on the canvas, in its units from its centre (x right, y up).
    static Vector2 Point(string arg)
    {
        // Fewer than two numbers throws on the next line; any extra numbers are ignored.
        var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Vector2(xy[0], xy[1]);
    }

    static PointerEventData pointer;
    static MonoBehaviour pressed;
    static bool dragging;

    // Presses the topmost active pointer handler under the point (the GamePad's GameInput in a run).
    public static string Touch(Vector2 at)
    {
        // A touch already held is released first, so its end-drag, up or click events fire before
        // the new down.
        if (pressed) Release();
        var cc = CanvasController.self;
        // LastOrDefault takes the last matching handler in hierarchy order. The point test passes
        // a null camera, and the hit is checked against the handler's own rect.
        pressed = cc == null ? null : cc.GetComponentsInChildren<MonoBehaviour>().LastOrDefault(m => m is IPointerDownHandler && m.isActiveAndEnabled &&
            m.transform is RectTransform rt && RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, at, null, out var local) && rt.rect.Contains(local));
        if (pressed == null) return "nothing to touch at " + at;
        // Drag mutates this same object, so position and delta carry from call to call.
        pointer = new PointerEventData(EventSystem.current) { pointerId = 0, position = at };
        dragging = false;
        ((IPointerDownHandler)pressed).OnPointerDown(pointer);
        return "touched " + Path(pressed.transform);
    }

    public static string Drag(Vector2 to)
    {
        if (!pressed) return "nothing touched";
        // Begin-drag fires only on the first drag after a touch.
        if (!dragging && pressed is IBeginDragHandler begin) begin.OnBeginDrag(pointer);
        dragging = true;
        // Touching (0,0) and dragging to (10,5) gives delta (10,5); a further drag to (10,15)
        // gives (0,10).
        pointer.delta = to - pointer.position;
        pointer.position = to;
        if (pressed is IDragHandler drag) drag.OnDrag(pointer);
        return "dragged to " + to;
    }

    // Ends the touch: a drag ends, the pointer goes up, and a touch that did not drag is a click.
    public static string Release()
    {
        if (!pressed) return "nothing touched";
        var target = pressed;
        // Clearing pressed before the handlers run ends the touch even if a handler throws.
        pressed = null;
        if (dragging && target is IEndDragHandler end) end.OnEndDrag(pointer);
        if (target is IPointerUpHandler up) up.OnPointerUp(pointer);
        // A click fires only when no drag happened since the touch.
        if (!dragging && target is IPointerClickHandler click) click.OnPointerClick(pointer);
        return "released " + Path(target.transform);
    }

    public static string Find(string name)
    {
        var sb = new StringBuilder();
        // Matches by exact name or path suffix, as Click does, and stops after twenty objects.
        foreach (var go in Engine.SceneObjects().Where(g => g.name == name || Path(g.transform).EndsWith(name)).Take(20))
            sb.AppendLine(Path(go.transform) + " pos " + go.transform.position + " active " + go.activeInHierarchy +
                " [" + string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name + Detail(c))) + "]");
        // No match at all gives the not-found line instead of empty output.
        return sb.Length == 0 ? "not found " + name + "\n" : sb.ToString();
    }

    // What a component shows beside its name: a sound's clip and play state, a safe-area inset, a timer's fill,
    // a destructible's health, a fractured object's attached chunks, a colour set's picked items, an image's tint,
    // an arena player's number, name, health and score, the arena's seed.
    static string Detail(Component c) => c switch
    {
        AudioSource a => "(clip " + (a.clip ? a.clip.name : "none") + (a.isPlaying ? ", playing" : "") + (a.mute ? ", muted" : "") + ")",
        RectTransform r when r.GetComponent<CanvasScaler>() != null => "(offsetMin " + r.offsetMin + ", offsetMax " + r.offsetMax + ")",
        CanvasScaler s => "(match " + s.matchWidthOrHeight.ToString(CultureInfo.InvariantCulture) + ")",
        Image i when i.fillAmount < 1f => "(fill " + i.fillAmount.ToString("0.00", CultureInfo.InvariantCulture) + ")",
        Image i when i.color != Color.white => "(colour " + (Color32)i.color + ")",
        NetworkPlayer n when n.props is DualClient.NetPlayerProps p => "(player " + p.PlayerID + " " + p.Name + (p.isLocal ? ", local" : ", remote") +
            ", health " + p.Health + ", score " + p.Score + (p.isDead ? ", dead" : "") + ")",
        ArenaGenerator g => "(seed " + g.seed.ToString("F0", CultureInfo.InvariantCulture) + ")",
        BuildingBase b => "(health " + b.Health + ")",
        FracturedObject f => "(chunks " + f.ListFracturedChunks.Count + ")",
        ComplexMeshColor m => "(" + string.Join(" ", m.dictionary.kvList.Select(kv => kv.CurrentlySelected?.FullName ?? "none")) + ")",
        AIBoss boss when boss.bossArea != null => "(" + (boss.isActivated ? "awake" : "asleep") + (boss.isDead ? ", dead" : "") + ")",
        AIBase ai => "(" + ai.myState + (ai.isDead ? ", dead" : "") + ")",
        AlertIcon icon => "(at " + ((RectTransform)icon.transform).anchoredPosition + (icon.isClosed ? ", closed" : "") + ")",
        Bullet b when b.enabled => "(flying)",
        _ => ""
    };
}
