// Stand-in for IMGUI (GUI): draws nothing; Button(label) is true once when the host has set PressedLabel to that label.
// Shown lists the labels drawn in the current frame so the host can list them.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUI
    {
        public static string PressedLabel;
        public static readonly List<string> Shown = new List<string>();
        static int shownFrame = -1;

        static void Show(string text)
        {
            if (shownFrame != Time.frameCount) { shownFrame = Time.frameCount; Shown.Clear(); }
            if (!string.IsNullOrEmpty(text)) Shown.Add(text);
        }

        public static void Box(Rect position, string text) { Show(text); }
        public static void Label(Rect position, string text) { Show(text); }

        public static bool Button(Rect position, string text)
        {
            Show("[" + text + "]");
            if (PressedLabel == null || PressedLabel != text) return false;
            PressedLabel = null;
            return true;
        }
    }
}
