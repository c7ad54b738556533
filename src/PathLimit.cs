using System;
using System.IO;

namespace FenviZa.Client
{
    // Windows file APIs refuse files past 259 characters and folders past 247 unless the
    // manifest opts in. Measure once, here, and name the limit when it is about to be hit.
    internal static class PathLimit
    {
        public const int MaxFile = 259; // MAX_PATH - 1 under classic Win32
        public const int MaxDir = 247;  // MAX_PATH - 12, the classic directory ceiling
        // ERROR_FILENAME_EXCED_RANGE. .NET only raises PathTooLongException for paths it checks
        // itself; any win32 layer underneath can still fail with the same condition in hand.
        private const int ERROR_FILENAME_EXCED_RANGE = 206;

        /// <summary>
        /// Inclusive bound, and null is refused: a 259-character file path passes, 260 does not.
        /// </summary>
        public static bool FileOk(string full)
        {
            return full != null && full.Length <= MaxFile;
        }

        public static bool DirOk(string full)
        {
            return full != null && full.Length <= MaxDir;
        }

        /// <summary>
        /// Returns rather than throws, so callers write "throw TooLong(...)". A null path means
        /// Windows already refused it and its length is unknown.
        /// </summary>
        public static BridgeError TooLong(string what, string full = null)
        {
            if (full == null) Log.Write("path: {0} was refused by Windows as too long (M1 supports files up to {1}, folders up to {2} characters)",
                what, MaxFile, MaxDir);
            else Log.Write("path: {0} is {1} characters, longer than M1 supports (files {2}, folders {3})",
                what, full.Length, MaxFile, MaxDir);
            return new BridgeError("path_too_long", null);
        }

        public static void RequireFile(string full, string what)
        {
            if (!FileOk(full)) throw TooLong(what, full);
        }

        public static void RequireDir(string full, string what)
        {
            if (!DirOk(full)) throw TooLong(what, full);
        }

        // True when an exception from the file system means "too long", for paths that are built
        // out of results rather than measured up front.
        public static bool IsTooLong(Exception e)
        {
            if (e is PathTooLongException) return true;
            IOException io = e as IOException;
            // An IOException's HResult carries the Win32 code in its low 16 bits, e.g. 0x800700CE
            // masks to 206.
            return io != null && (io.HResult & 0xFFFF) == ERROR_FILENAME_EXCED_RANGE;
        }
    }
}
