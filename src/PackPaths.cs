using System;

namespace FenviZa.Client
{
    /// <summary>
    /// The grammar of a relative path inside a pack or component: '/'-separated names, each
    /// one a safe file name (SafePath.IsSafeSegment), never rooted, never a drive, no
    /// backslash, no empty, "." or ".." segment.
    /// </summary>
    public static class PackPaths
    {
        public const int MaxLength = 180;

        /// <summary>null when the path is acceptable, otherwise the reason.</summary>
        public static string Check(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return "empty path";
            if (rel.Length > MaxLength) return "path too long";
            if (rel.IndexOf('\\') >= 0) return "backslash in path";
            if (rel[0] == '/') return "rooted path";
            if (rel.IndexOf(':') >= 0) return "':' in path";
            foreach (string seg in rel.Split('/'))
            {
                if (seg.Length == 0) return "empty segment";
                if (seg == "." || seg == "..") return "dot segment";
                if (!SafePath.IsSafeSegment(seg)) return "bad name";
            }
            return null;
        }
    }
}
