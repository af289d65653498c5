/*
 * Where localized text comes from; CleanString makes free text safe to store or send as one line
 * of plain text: control characters become spaces, runs of spaces collapse, ends are trimmed.
 */
using System.Text;

namespace Localization.Source
{
    public class LocalizationSource
    {
        public static string CleanString(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                char o = char.IsControl(c) || char.IsWhiteSpace(c) ? ' ' : c;
                if (o == ' ' && (sb.Length == 0 || sb[sb.Length - 1] == ' ')) continue;
                sb.Append(o);
            }
            return sb.ToString().TrimEnd();
        }
    }
}
