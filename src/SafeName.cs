using System;

namespace FenviZa.Client
{
    public static class SafeName
    {
        // Win32 MAX_PATH is 260, so names stay well under that.
        public const int MaxLength = 120;

        // Characters Windows refuses in a name, on top of the control characters; ':' is
        // included, since a drive name or a stream suffix would smuggle through it.
        private const string BadChars = "<>:\"/\\|?*";

        // Reduces a name to its last path segment and refuses rather than rewrites: null when
        // the leaf is empty, too long, carries a forbidden or control character, ends in a dot
        // or a space, or is a reserved device name. Pure string work, no filesystem.
        // `requiredExt` is the dotted type the caller promises its source is, e.g.
        // ".vbaproject.bin"; the name must end with it and have at least one character before
        // it. null or empty keeps the extension rule off.
        public static string Clean(string name, string requiredExt)
        {
            if (string.IsNullOrEmpty(name)) return null;

            // Either separator counts, so "a/b\c.txt" reduces to "c.txt"; a trailing separator
            // leaves an empty leaf, which is refused.
            int sep = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
            string leaf = sep >= 0 ? name.Substring(sep + 1) : name;

            if (leaf.Length == 0 || leaf.Length > MaxLength) return null;

            foreach (char c in leaf)
            {
                // Also refuses 127-159, DEL and the C1 control characters.
                if (c <= 31 || (c >= 127 && c <= 159) || BadChars.IndexOf(c) >= 0) return null;
            }
            // Windows strips trailing dots and spaces, so such a name would not be the one
            // that gets written.
            char last = leaf[leaf.Length - 1];
            if (last == '.' || last == ' ') return null;

            if (SafePath.IsReserved(leaf)) return null;

            // Ordinal over ASCII only, no culture tables, and the length guard is the point: a bare
            // ".exe" carries the suffix but names nothing.
            if (!string.IsNullOrEmpty(requiredExt))
            {
                // "x.vbaproject.bin" passes; ".vbaproject.bin" alone fails the length guard.
                if (leaf.Length <= requiredExt.Length || !EndsWithAsciiIgnoreCase(leaf, requiredExt)) return null;
            }

            return leaf;
        }

        // StringComparison.OrdinalIgnoreCase without the culture: only A-Z fold to a-z.
        private static bool EndsWithAsciiIgnoreCase(string s, string suffix)
        {
            int offset = s.Length - suffix.Length;
            if (offset < 0) return false;
            for (int i = 0; i < suffix.Length; i++)
            {
                if (AsciiLower(s[offset + i]) != AsciiLower(suffix[i])) return false;
            }
            return true;
        }

        private static char AsciiLower(char c)
        {
            // Only A-Z shift by 32; every other character, non-ASCII included, compares as it is.
            return (c >= 'A' && c <= 'Z') ? (char)(c + 32) : c;
        }
    }
}
