// Stand-in for the studio's MiniJSON_LBF: JSON text <-> Dictionary<string,object> / List<object> / string / int (long when it does not fit) / double / bool / null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace MiniJSON_LBF
{
    public static class Json
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Deserialize(string json)
        {
            object result = null;
            IEnumerator e = AsyncParser.BeginParse(json, o => result = o, float.PositiveInfinity);
            while (e.MoveNext()) { }
            return result;
        }

        public static string Serialize(object obj)
        {
            var sb = new StringBuilder();
            Write(sb, obj);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case IDictionary d:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry e in d)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Quote(sb, e.Key.ToString());
                        sb.Append(':');
                        Write(sb, e.Value);
                    }
                    sb.Append('}');
                    break;
                case IList l:
                    sb.Append('[');
                    for (int i = 0; i < l.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Write(sb, l[i]);
                    }
                    sb.Append(']');
                    break;
                case char c: Quote(sb, c.ToString()); break;
                case Enum en: sb.Append(Convert.ToInt64(en, Inv).ToString(Inv)); break;
                case float f: sb.Append(f.ToString("R", Inv)); break;
                case double or decimal: sb.Append(Convert.ToDouble(v, Inv).ToString("R", Inv)); break;
                case IConvertible ic when ic.GetTypeCode() >= TypeCode.SByte && ic.GetTypeCode() <= TypeCode.UInt64:
                    sb.Append(ic.ToString(Inv)); break;
                default: Quote(sb, v.ToString()); break;
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c >= 32 && c <= 126) sb.Append(c);
                        else sb.Append("\\u").Append(((int)c).ToString("x4"));
                        break;
                }
            }
            sb.Append('"');
        }

        // Parses without recursion, stopping every `budget` milliseconds to yield its progress (a float, 0..1).
        public class AsyncParser
        {
            readonly string s;
            int i;
            object result;

            AsyncParser(string s) { this.s = s; }

            public static IEnumerator BeginParse(string json, Action<object> onDone, float budget)
            {
                var p = new AsyncParser(json ?? string.Empty);
                IEnumerator<float> steps = p.Run(budget);
                while (true)
                {
                    float progress;
                    try
                    {
                        if (!steps.MoveNext()) break;
                        progress = steps.Current;
                    }
                    catch (Exception) { p.result = null; break; }
                    yield return progress;
                }
                onDone?.Invoke(p.result);
            }

            IEnumerator<float> Run(float budget)
            {
                var watch = Stopwatch.StartNew();
                var stack = new Stack<object>();
                var keys = new Stack<string>();
                string key = null;
                while (true)
                {
                    char c = Peek();
                    bool opened = false;
                    object v;
                    if (c == '{' || c == '[')
                    {
                        i++;
                        v = c == '{' ? new Dictionary<string, object>() : new List<object>();
                        if (Peek() == (c == '{' ? '}' : ']')) i++;
                        else
                        {
                            opened = true;
                            stack.Push(v);
                            keys.Push(key);
                            if (c == '{') key = Key();
                        }
                    }
                    else v = Scalar();
                    while (!opened)
                    {
                        if (stack.Count == 0) { result = v; yield break; }
                        object top = stack.Peek();
                        var list = top as List<object>;
                        if (list != null) list.Add(v);
                        else ((Dictionary<string, object>)top)[key] = v;
                        c = Peek();
                        i++;
                        if (c == ',')
                        {
                            if (list == null) key = Key();
                            break;
                        }
                        if (c != (list != null ? ']' : '}')) throw new FormatException("Unexpected '" + c + "' at " + (i - 1));
                        v = stack.Pop();
                        key = keys.Pop();
                    }
                    if (watch.Elapsed.TotalMilliseconds >= budget)
                    {
                        yield return (float)i / s.Length;
                        watch.Restart();
                    }
                }
            }

            char Peek()
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
                return s[i];
            }

            string Key()
            {
                string k = Str();
                if (Peek() != ':') throw new FormatException("Expected ':' at " + i);
                i++;
                return k;
            }

            string Str()
            {
                if (Peek() != '"') throw new FormatException("Expected '\"' at " + i);
                i++;
                var sb = new StringBuilder();
                while (true)
                {
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    c = s[i++];
                    switch (c)
                    {
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                        default: sb.Append(c); break;
                    }
                }
            }

            object Scalar()
            {
                char c = Peek();
                if (c == '"') return Str();
                int start = i;
                if (char.IsLetter(c))
                {
                    while (i < s.Length && char.IsLetter(s[i])) i++;
                    switch (s.Substring(start, i - start))
                    {
                        case "true": return true;
                        case "false": return false;
                        case "null": return null;
                    }
                    throw new FormatException("Bad literal at " + start);
                }
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                string n = s.Substring(start, i - start);
                if (n.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(n, NumberStyles.Integer, Inv, out long l)) return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                return double.Parse(n, NumberStyles.Float, Inv);
            }
        }
    }
}
