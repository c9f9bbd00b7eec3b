using System.Text;

namespace Rhino.Inside.AutoCAD.Interop
{
    /// <summary>
    /// Codecs for AutoCAD text contents: DBText control codes (%%d, %%c, %%p ...) to MText
    /// contents, MText formatting codes to plain text, and the inline font name of an MText.
    /// </summary>
    public static class TextContentCodecs
    {
        // A paragraph break (\P) becomes a Windows line break, the same form MText.Text and Rhino's
        // PlainText use.
        private const string NewLine = "\r\n";

        /// <summary>
        /// DBText string → MText contents. %%d, %%c, %%p, %%% and %%nnn become their characters,
        /// %%u and %%o toggle MText underline (\L \l) and overline (\O \o). A literal backslash or
        /// brace is escaped, because MText reads them as codes.
        /// For example "50%%d" gives "50°" and "a\b" gives "a\\b".
        /// </summary>
        public static string ConvertDbTextStringToMText(string? dbText)
        {
            string text = dbText ?? string.Empty;
            var sb = new StringBuilder(text.Length + 8);
            bool underline = false, overline = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '%' && i + 2 < text.Length && text[i + 1] == '%')
                {
                    char code = char.ToLowerInvariant(text[i + 2]);
                    if (code == 'u' || code == 'o')
                    {
                        // Each toggle switches on at its first use and off at the next.
                        bool on = code == 'u' ? (underline = !underline) : (overline = !overline);
                        char mtextCode = code == 'u' ? 'l' : 'o';
                        sb.Append('\\').Append(on ? char.ToUpperInvariant(mtextCode) : mtextCode);
                        i += 2;
                        continue;
                    }
                    if (TryDecodePercentCode(text, i, out char decoded, out int length))
                    {
                        AppendMTextLiteral(sb, decoded);
                        i += length - 1;
                        continue;
                    }
                }
                AppendMTextLiteral(sb, text[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// MText contents → (plain text, rich text). The plain form drops every formatting code
        /// (\f \H \W \Q \T \A \C \c \p …; \L \O \K toggles, {} groups), turns \P into a line break,
        /// \~ into a no-break space, \\ \{ \} into the characters, \U+XXXX into its character and a
        /// stack \Sa^b; into a/b. The rich form is the contents as given, formatting codes kept.
        /// </summary>
        public static (string plain, string rich) ConvertMTextContent(string? contents)
        {
            string s = contents ?? string.Empty;
            var plain = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                char ch = s[i];
                if (ch == '{' || ch == '}') { i++; continue; }
                if (ch == '%' && TryDecodePercentCode(s, i, out char decoded, out int length))
                {
                    plain.Append(decoded);
                    i += length;
                    continue;
                }
                if (ch != '\\' || i + 1 >= s.Length)
                {
                    plain.Append(ch);
                    i++;
                    continue;
                }

                char code = s[i + 1];
                i += 2;
                switch (code)
                {
                    case 'P':
                    case 'N':
                        plain.Append(NewLine);
                        break;
                    case '~':
                        plain.Append('\u00A0');
                        break;
                    case '\\':
                    case '{':
                    case '}':
                        plain.Append(code);
                        break;
                    case 'L':
                    case 'l':
                    case 'K':
                    case 'k':
                    case 'O':
                    case 'o':
                        break;
                    case 'f':
                    case 'F':
                    case 'H':
                    case 'W':
                    case 'Q':
                    case 'T':
                    case 'A':
                    case 'C':
                    case 'c':
                    case 'p':
                        ReadArgument(s, ref i);
                        break;
                    case 'S':
                        plain.Append(DecodeStack(ReadArgument(s, ref i)));
                        break;
                    case 'U' when TryParseUnicode(s, i, out char unicode):
                        plain.Append(unicode);
                        i += 5;
                        break;
                    default:
                        // An unknown code is shown as written.
                        plain.Append('\\').Append(code);
                        break;
                }
            }
            return (plain.ToString(), s);
        }

        /// <summary>
        /// Doubles every backslash, so Rhino's PlainText shows it instead of reading an escape.
        /// </summary>
        public static string EscapeBackslashes(string? text)
        {
            return (text ?? string.Empty).Replace("\\", "\\\\");
        }

        /// <summary>
        /// The face name of the first inline font code (\f or \F) of MText contents, or null.
        /// For example "\fArial|b0|i0|c0|p34;Text" gives "Arial" and "\Ftxt.shx;" gives "txt".
        /// </summary>
        public static string? TryExtractInlineFont(string? contents)
        {
            string s = contents ?? string.Empty;
            int i = 0;
            while (i < s.Length - 1)
            {
                if (s[i] != '\\') { i++; continue; }
                char code = s[i + 1];
                i += 2;
                // Other codes, escaped backslashes included, are skipped as a pair, so "\\f" is
                // not read as a font code.
                if (code != 'f' && code != 'F')
                    continue;
                string face = FaceName(ReadArgument(s, ref i), code == 'F');
                return face.Length == 0 ? null : face;
            }
            return null;
        }

        /// <summary>
        /// Plain text → MText contents: backslashes and braces are escaped and line breaks become
        /// \P.
        /// </summary>
        internal static string ConvertPlainTextToMText(string? text)
        {
            var sb = new StringBuilder();
            foreach (char ch in text ?? string.Empty)
                AppendMTextLiteral(sb, ch);
            return sb.ToString();
        }

        private static void AppendMTextLiteral(StringBuilder sb, char ch)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\\\"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\n': sb.Append("\\P"); break;
                // \r is dropped so that a \r\n pair becomes a single \P.
                case '\r': break;
                default: sb.Append(ch); break;
            }
        }

        /// <summary>
        /// Decodes a %% control code at index i: %%d (°), %%c (⌀), %%p (±), %%% (%) and %%nnn
        /// (the character with decimal code nnn, one to three digits). Letters are case-blind.
        /// </summary>
        private static bool TryDecodePercentCode(string s, int i, out char decoded, out int length)
        {
            decoded = '\0';
            length = 0;
            if (i + 2 >= s.Length || s[i] != '%' || s[i + 1] != '%')
                return false;

            switch (char.ToLowerInvariant(s[i + 2]))
            {
                case 'd': decoded = '\u00B0'; length = 3; return true;
                case 'c': decoded = '\u2300'; length = 3; return true;
                case 'p': decoded = '\u00B1'; length = 3; return true;
                case '%': decoded = '%'; length = 3; return true;
            }

            int value = 0, digits = 0;
            while (digits < 3 && i + 2 + digits < s.Length && char.IsDigit(s[i + 2 + digits]))
            {
                value = value * 10 + (s[i + 2 + digits] - '0');
                digits++;
            }
            if (digits == 0 || value == 0)
                return false;
            decoded = (char)value;
            length = 2 + digits;
            return true;
        }

        /// <summary>
        /// Reads a code's argument from index i up to the closing ';' (or the end) and moves i past
        /// it. Escaped pairs inside the argument are kept as written.
        /// </summary>
        private static string ReadArgument(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && s[i] != ';')
                i += s[i] == '\\' ? 2 : 1;
            if (i > s.Length)
                i = s.Length;
            string arg = s.Substring(start, i - start);
            if (i < s.Length)
                i++;
            return arg;
        }

        /// <summary>
        /// "a^b", "a/b" and "a#b" become "a/b"; with one side empty (super- or subscript) only the
        /// other side is kept.
        /// </summary>
        private static string DecodeStack(string arg)
        {
            var top = new StringBuilder();
            var bottom = new StringBuilder();
            var part = top;
            for (int i = 0; i < arg.Length; i++)
            {
                char ch = arg[i];
                if (ch == '\\' && i + 1 < arg.Length) { part.Append(arg[++i]); continue; }
                if (part == top && (ch == '^' || ch == '/' || ch == '#')) { part = bottom; continue; }
                part.Append(ch);
            }
            if (top.Length == 0 || bottom.Length == 0)
                return top.ToString() + bottom;
            return top + "/" + bottom;
        }

        private static bool TryParseUnicode(string s, int i, out char unicode)
        {
            unicode = '\0';
            if (i + 5 > s.Length || s[i] != '+')
                return false;
            if (!int.TryParse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out int value))
                return false;
            unicode = (char)value;
            return true;
        }

        /// <summary>
        /// The face of a font argument "Arial|b1|i0|c0|p34": the part before '|'. For \F (font
        /// files) the part before ',' and without a .shx/.ttf extension.
        /// </summary>
        private static string FaceName(string arg, bool fontFile)
        {
            string name = arg;
            int bar = name.IndexOf('|');
            if (bar >= 0)
                name = name.Substring(0, bar);
            if (fontFile)
            {
                int comma = name.IndexOf(',');
                if (comma >= 0)
                    name = name.Substring(0, comma);
            }
            name = name.Trim();
            if (name.EndsWith(".shx", System.StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".ttf", System.StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            return name;
        }
    }
}
