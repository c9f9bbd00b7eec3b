using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlneVia
{
    /// <summary>
    /// Small JSON reader/writer: objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;,
    /// whole numbers long, other numbers double, plus string, bool and null.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>Returns null when the text is not one JSON object; never throws.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            try
            {
                // Empty input returns before any indexing. Truncated input such as {"a": runs past
                // the end inside the parse, and the catch turns that into null.
                if (string.IsNullOrEmpty(json)) return null;
                int i = 0;
                var value = ParseValue(json, ref i);
                SkipWhite(json, ref i);
                // Trailing text after the object makes the whole reply invalid.
                return i == json.Length ? value as Dictionary<string, object> : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Output has no whitespace. Keys are written in the dictionary's enumeration order.
        /// </summary>
        public static string Serialize(Dictionary<string, object> obj)
        {
            var sb = new StringBuilder();
            WriteValue(sb, obj);
            return sb.ToString();
        }

        // ── 读取 ──

        private static void SkipWhite(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object ParseValue(string s, ref int i)
        {
            SkipWhite(s, ref i);
            // At the end of the text this index throws, and ParseObject turns that into null.
            char c = s[i];
            if (c == '{') return ParseObjectBody(s, ref i);
            if (c == '[') return ParseArray(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            // Only the word's own characters are compared. In truex, the x is left for the caller,
            // whose next Expect or end check rejects it.
            if (Match(s, ref i, "true")) return true;
            if (Match(s, ref i, "false")) return false;
            if (Match(s, ref i, "null")) return null;
            return ParseNumber(s, ref i);
        }

        private static bool Match(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static void Expect(string s, ref int i, char c)
        {
            SkipWhite(s, ref i);
            if (s[i] != c) throw new FormatException("JSON: '" + c + "' expected at " + i);
            i++;
        }

        private static Dictionary<string, object> ParseObjectBody(string s, ref int i)
        {
            var result = new Dictionary<string, object>();
            Expect(s, ref i, '{');
            SkipWhite(s, ref i);
            if (s[i] == '}') { i++; return result; }
            while (true)
            {
                SkipWhite(s, ref i);
                // Keys must be quoted. Because of this, {"a":1,} fails here on the '}' and
                // trailing commas are rejected.
                string key = ParseString(s, ref i);
                Expect(s, ref i, ':');
                // With a duplicate key, the last value wins.
                result[key] = ParseValue(s, ref i);
                SkipWhite(s, ref i);
                if (s[i] == ',') { i++; continue; }
                Expect(s, ref i, '}');
                return result;
            }
        }

        private static List<object> ParseArray(string s, ref int i)
        {
            var result = new List<object>();
            Expect(s, ref i, '[');
            SkipWhite(s, ref i);
            if (s[i] == ']') { i++; return result; }
            while (true)
            {
                result.Add(ParseValue(s, ref i));
                SkipWhite(s, ref i);
                if (s[i] == ',') { i++; continue; }
                Expect(s, ref i, ']');
                return result;
            }
        }

        private static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (true)
            {
                // An unterminated string reads past the end and throws.
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // Exactly four hex digits are required. Fewer remaining characters make
                        // Substring throw.
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Any other escaped character is kept as itself, so \q yields q.
                    default: sb.Append(e); break; // \" \\ \/
                }
            }
        }

        private static object ParseNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string text = s.Substring(start, i - start);
            long l;
            // Integers that fit a long stay long. 1e3 and 9223372036854775808 do not, and become
            // the double values 1000 and 9.223372036854776E18.
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            // Throws on anything that is not a number, which makes ParseObject return null.
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // ── 写出 ──

        private static void WriteValue(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }
            // Strings are tested before IEnumerable because a string is enumerable and would
            // otherwise be written as an array of characters.
            if (value is string str) { WriteString(sb, str); return; }
            if (value is bool b) { sb.Append(b ? "true" : "false"); return; }
            // Dictionaries are tested before IEnumerable because they are enumerable too and would
            // otherwise become an array of entries.
            if (value is IDictionary dict)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    WriteValue(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            if (value is IEnumerable list)
            {
                sb.Append('[');
                bool first = true;
                foreach (var item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
                return;
            }
            // "R" writes a form that parses back to the same double, independent of culture.
            if (value is double d) { sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (value is float f) { sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (value.GetType().IsPrimitive || value is decimal)
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            // Anything else (dates, GUIDs …) is written as its text.
            WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
