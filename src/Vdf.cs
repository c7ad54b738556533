/*
 * Reads Valve KeyValues text into nested dictionaries with case-insensitive keys, whose values are
 * strings or further dictionaries. Parse applies size limits and turns any FormatException into
 * null. ParseObject reads key/value pairs, recursing on '{'. It shares one cursor, passed by ref,
 * with Next, the tokenizer. Next returns 0 at the end of the text, the brace character for '{' or
 * '}', and 'S' for a string token delivered in tok.
 */
using System.Collections.Generic;
using System.Text;

namespace FenviZa.Client
{
    // Minimal Valve Data Format (Steam's KeyValues) reader. Only what libraryfolders.vdf needs.
    internal static class Vdf
    {
        /// <summary>
        /// The top level is depth 0, so more than 16 nested braces makes the whole parse return
        /// null.
        /// </summary>
        private const int MaxDepth = 16;  // mod-side: _MAX_DEPTH

        // Returns case-insensitive keys -> { string | Dictionary<string,object> }, or null if unparseable.
        public static Dictionary<string, object> Parse(string text)
        {
            // Empty text or text over 1,048,576 characters is rejected without scanning.
            if (string.IsNullOrEmpty(text) || text.Length > 1024 * 1024) return null;
            var pos = 0;
            try { return ParseObject(text, ref pos, 0, false); }
            catch (System.FormatException) { return null; }
        }

        // braced=false reads until EOF; true requires the closing '}'.
        private static Dictionary<string, object> ParseObject(string s, ref int pos, int depth, bool braced)
        {
            if (depth > MaxDepth) throw new System.FormatException("too deep");
            var d = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                string key;
                var t = Next(s, ref pos, out key);
                // The top level ends cleanly at end of text; a nested object must see its '}'
                // first.
                if (t == 0) { if (braced) throw new System.FormatException("missing }"); return d; }
                if (t == '}') { if (!braced) throw new System.FormatException("stray }"); return d; }
                // Keys must be string tokens; a '{' in key position is malformed.
                if (t == '{') throw new System.FormatException("key expected");
                string val;
                var t2 = Next(s, ref pos, out val);
                object v;
                if (t2 == '{') v = ParseObject(s, ref pos, depth + 1, true);
                else if (t2 == 'S') v = val;
                else throw new System.FormatException("value expected");
                // Keys compare without case, so "a" "1" followed by "A" "2" keeps a = "1"; the
                // later value is still parsed, then dropped.
                if (!d.ContainsKey(key)) d[key] = v;   // first occurrence wins (mod's left.setdefault)
            }
        }

        private static int Next(string s, ref int pos, out string tok)
        {
            tok = null;
            while (pos < s.Length)
            {
                char c = s[pos];
                // A byte-order mark counts as whitespace, so it is skipped anywhere between
                // tokens.
                if (c == '\uFEFF' || char.IsWhiteSpace(c)) { pos++; continue; }
                // A // comment runs to the newline, which the whitespace branch then skips.
                if (c == '/' && pos + 1 < s.Length && s[pos + 1] == '/')
                {
                    while (pos < s.Length && s[pos] != '\n') pos++;
                    continue;
                }
                break;
            }
            if (pos >= s.Length) return 0;
            char ch = s[pos];
            // The brace is returned as its character code, which ParseObject compares with '{' and
            // '}'.
            if (ch == '{' || ch == '}') { pos++; return ch; }

            var sb = new StringBuilder();
            if (ch == '"')
            {
                pos++;
                while (true)
                {
                    if (pos >= s.Length) throw new System.FormatException("unterminated string");
                    char c = s[pos++];
                    if (c == '"') break;
                    // \n and \t become control characters; any other escaped character is kept as
                    // itself, so \" and \\ give a quote and a backslash.
                    if (c == '\\' && pos < s.Length)
                    {
                        char e = s[pos++];
                        if (e == 'n') sb.Append('\n');
                        else if (e == 't') sb.Append('\t');
                        else sb.Append(e);
                    }
                    else
                    {
                        sb.Append(c);
                        // Caps a token at 4096 characters.
                        if (sb.Length > 4096) throw new System.FormatException("token too long");
                    }
                }
            }
            else
            {
                // An unquoted token stops at whitespace, a brace or a quote, leaving that
                // character for the next call.
                while (pos < s.Length)
                {
                    char c = s[pos];
                    if (char.IsWhiteSpace(c) || c == '{' || c == '}' || c == '"') break;
                    sb.Append(c); pos++;
                    if (sb.Length > 4096) throw new System.FormatException("token too long");
                }
            }
            tok = sb.ToString();
            // A quoted "" still returns 'S', with an empty tok.
            return 'S';
        }
    }
}
