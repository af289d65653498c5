// The host's typed commands: what a player sees on the canvas and does with it.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public static class Commands
{
    // Runs one command line; returns the game time until which the next command waits.
    public static float Run(string line)
    {
        var parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return 0;
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0].ToLowerInvariant())
        {
            case "wait": return Time.time + float.Parse(arg, CultureInfo.InvariantCulture);
            case "screen": Console.Write(Screen()); break;
            case "click": Console.WriteLine(Click(arg)); break;
            case "find": Console.Write(Find(arg)); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("commands: wait SECONDS | screen | click NAME|PATH | find NAME | quit"); break;
        }
        return 0;
    }

    public static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

    public static string Screen()
    {
        var sb = new StringBuilder();
        var cc = CanvasController.self;
        if (cc == null) return "no canvas\n";
        sb.AppendLine("scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        sb.AppendLine("stack: " + string.Join(" > ", cc.screenStack.Where(t => t).Select(t => t.name)));
        foreach (var c in cc.GetComponentsInChildren<Component>())
        {
            if (c is TMPro.TMP_Text tmp && !string.IsNullOrEmpty(tmp.text)) sb.AppendLine("  text   " + Path(c.transform) + ": " + tmp.text);
            else if (c is Text text && !string.IsNullOrEmpty(text.text)) sb.AppendLine("  text   " + Path(c.transform) + ": " + text.text);
            else if (c is Button b && b.interactable) sb.AppendLine("  button " + Path(c.transform));
        }
        return sb.ToString();
    }

    public static string Click(string name)
    {
        var cc = CanvasController.self;
        var button = cc == null ? null : cc.GetComponentsInChildren<Button>()
            .OrderBy(b => b.name == name ? 0 : 1).FirstOrDefault(b => b.name == name || Path(b.transform).EndsWith(name));
        if (button == null) return "no active button " + name;
        button.onClick.Invoke();
        return "clicked " + Path(button.transform);
    }

    public static string Find(string name)
    {
        var sb = new StringBuilder();
        foreach (var go in Engine.SceneObjects().Where(g => g.name == name || Path(g.transform).EndsWith(name)).Take(20))
            sb.AppendLine(Path(go.transform) + " pos " + go.transform.position + " active " + go.activeInHierarchy +
                " [" + string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name + Detail(c))) + "]");
        return sb.Length == 0 ? "not found " + name + "\n" : sb.ToString();
    }

    // What a component shows beside its name: a sound's clip and play state, a safe-area inset.
    static string Detail(Component c) => c switch
    {
        AudioSource a => "(clip " + (a.clip ? a.clip.name : "none") + (a.isPlaying ? ", playing" : "") + (a.mute ? ", muted" : "") + ")",
        RectTransform r when r.offsetMin != Vector2.zero || r.offsetMax != Vector2.zero => "(offsetMin " + r.offsetMin + ", offsetMax " + r.offsetMax + ")",
        CanvasScaler s => "(match " + s.matchWidthOrHeight.ToString(CultureInfo.InvariantCulture) + ")",
        _ => ""
    };
}
