/*
 * Holds the settings of one accepted mod rule for a game as plain public fields, plus three
 * helpers: IsProtected and AcceptsImport compare a value against ProtectedNames or ImportExts
 * without case, and ExtOf turns a "*.ext" glob into its extension.
 */
using System;

namespace FenviZa.Client.Mods {
    // One accepted mod rule.
    internal sealed class ModRule {
        public string Game;            // closed id
        /// <summary>
        /// These three arrays start empty rather than null.
        /// </summary>
        public string[] SkipDirNames = new string[0];
        public string[] SkipPackageIdPrefixes = new string[0];
        public string[] ProtectedNames = new string[0];
        public string UploadExt;
        public string[] ImportExts;
        public ListKind List;
        public string Match;
        public string Marker;          // root marker file
        public int Depth;
        public bool CombinedCountsAsOne;
        public string NameFrom;
        public string TypeKey;         // constant type key
        public string TypeKeyIfJsonFile;
        public string TypeKeyIfJsonKey;
        public string TypeKeyThen;
        public string TypeKeyElse;
        public string PackageIdFrom;
        public bool IsProtected(string firstSegment) {
            // A null or empty segment is never protected.
            if (string.IsNullOrEmpty(firstSegment)) return false;
            foreach (string p in ProtectedNames) if (string.Equals(p, firstSegment, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public string AlsoFilesMatch;
        public string AlsoFilesNameFrom;
        public string AlsoFilesTypeKey;
        public string RegistryExtraTypeKey;
        public DeleteScope Delete;
        public string DeleteScopeText;
        public bool AcceptsImport(string ext) {
            // Null or empty input is rejected; otherwise the match is exact apart from case, e.g.
            // ".ZIP" matches an entry ".zip".
            if (string.IsNullOrEmpty(ext)) return false;
            foreach (string e in ImportExts) if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        // The rule's ext glob: "*.jar" → ".jar"; anything else → null.
        public static string ExtOf(string glob) {
            // Only the leading "*" is dropped, so "*.tar.gz" gives ".tar.gz"; null, "*" and "jar"
            // give null.
            if (glob == null || !glob.StartsWith("*.", StringComparison.Ordinal)) return null;
            return glob.Substring(1);
        }
    }
}
