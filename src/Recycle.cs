using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace FenviZa.Client
{
    // Recover writes are the one exception to "new file, never overwrite": they must be
    // undoable, so every displaced file goes to the recycle bin.
    //
    // WTM_CLIENT_TRASH_DIR (dev only): when set, batches go there instead -
    // SHFileOperation blocks on a dialog no smoke can answer, and mutating the real bin
    // would be untestable. Production never compiles the override in.
    public static class Recycle
    {
        public const string TrashDirVariable = "WTM_CLIENT_TRASH_DIR";

        // SHFileOperationW's two layouts: the struct is packed on 32-bit Windows and naturally
        // aligned on 64-bit, so each has its own struct and binding, chosen from the native
        // pointer size.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
        private static extern int SHFileOperation64(ref SHFILEOPSTRUCTW64 op);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
        private static extern int SHFileOperation32(ref SHFILEOPSTRUCTW32 op);

        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCTW32
        {
            public IntPtr hwnd;
            public UInt32 wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
            public UInt16 fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCTW64
        {
            public IntPtr hwnd;
            public UInt32 wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
            public UInt16 fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
        }

        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;
        private const ushort FOF_WANTNUKEWARNING = 0x4000;

        // MAX_PATH: the bin refuses anything longer without a \\?\ form.
        public const int MaxPathChars = 259;

        // Shell and Win32 codes for a path that is too long.
        private const int DE_PATHTOODEEP = 121;
        private const int DE_FILENAMETOOLONG = 129;
        private const int ERROR_FILENAME_EXCED_RANGE = 206;

        // Flags for the whole batch. FOF_ALLOWUNDO is why anything reaches the bin at all -
        // dropping it deletes outright.
        // 0x4454: FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_WANTNUKEWARNING
        public const ushort ShellFlags = 0x4454;

        /// <summary>Null: this build does not compile the override in.</summary>
        public static string TrashDir { get { return null; } }

        /// <summary>True when batches go to the dev trash directory instead of the bin.</summary>
        public static bool Redirected { get { return TrashDir != null; } }

        /// <summary>
        /// Move existing paths to the recycle bin (or the dev override). Returns how many
        /// were actually there. Missing paths are skipped - the caller already proved the
        /// source, and the bin is not a second oracle on it.
        /// </summary>
        public static int Send(IList<string> paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            List<string> full = new List<string>(paths.Count);
            // Every path is checked before anything moves, so one bad entry refuses the whole call
            // with nothing displaced.
            foreach (string p in paths) full.Add(Check(p));

            string trash;
            try { trash = TrashDir; }
            catch (InvalidOperationException) { throw Io("bad_trash_dir", 0); }

            // The batch folder is created lazily, only once a path actually exists.
            string batch = null;
            int moved = 0;
            foreach (string f in full)
            {
                if (!Exists(f)) continue; // already gone is success, not an error

                if (trash != null)
                {
                    if (batch == null) batch = NewBatch(trash);
                    MoveToTrash(f, batch);
                }
                else ShellDelete(f);
                // Counts only paths that existed, so the result can be below paths.Count; an empty
                // list returns 0.
                moved++;
            }
            return moved;
        }

        // Shared by every caller, so the rules cannot drift apart: only absolute drive or UNC
        // paths, no quote, angle bracket, pipe, wildcard or control characters, no stream
        // suffix, never a bare root, and at most MaxPathChars once made full. Relative and
        // drive-relative paths refuse before any existence check.
        private static string Check(string p)
        {
            if (string.IsNullOrEmpty(p)) throw Forbidden();
            foreach (char c in p)
            {
                switch (c)
                {
                    // Refused rather than escaped; none of these can appear in a Windows file
                    // name.
                    case '"': case '<': case '>': case '|': case '*': case '?': throw Forbidden();
                    default:
                        // Covers NUL, which would split pFrom's double-null-terminated list into
                        // extra entries.
                        if (c < 32) throw Forbidden();
                        break;
                }
            }
            // Reject before GetFullPath: device spaces and relative forms must not be
            // normalized away under the current directory.
            bool driveRooted = p.Length >= 3 && IsAsciiLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
            // Needs two separators and then a server name; the \\?\ and \\.\ device spaces and a
            // third leading separator all fail this.
            bool uncPath = p.Length >= 5 && IsSep(p[0]) && IsSep(p[1]) && p[2] != '?' && p[2] != '.' && !IsSep(p[2]);
            // Drive-relative "C:foo" and current-drive "\foo" are refused here.
            if (!driveRooted && !uncPath) throw Forbidden();
            // Searching from index 2 allows the drive colon but refuses "C:\a.txt:s".
            if (p.IndexOf(':', 2) >= 0) throw Forbidden(); // alternate data streams

            string full;
            // GetFullPath collapses "." and ".." segments, so "C:\a\.." becomes "C:\" and meets
            // the root check below.
            try { full = Path.GetFullPath(p); }
            catch (ArgumentException) { throw Forbidden(); }
            catch (NotSupportedException) { throw Forbidden(); }
            catch (PathTooLongException) { throw Forbidden(); }

            // Trailing separators go, except on a drive root.
            while (full.Length > 3 && (full.EndsWith("\\", StringComparison.Ordinal) || full.EndsWith("/", StringComparison.Ordinal)))
                full = full.Substring(0, full.Length - 1);
            // A path with no root, or the root itself, is never a disposal target.
            string root = Path.GetPathRoot(full);
            // Compared with separators trimmed and case ignored, so "c:\" and "\\srv\share" both
            // match their own root and are refused.
            if (string.IsNullOrEmpty(root) || string.Equals(root.TrimEnd('\\', '/'), full.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw Forbidden();
            // Measured after trimming, so the limit applies to the path actually handed on.
            if (full.Length > MaxPathChars) throw new BridgeError("path_too_long", null);
            return full;
        }

        // win32 disk roots only: never "\\?\" or "\\.\" spaces
        private static bool IsAsciiLetter(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        private static bool Exists(string f)
        {
            // GetAttributes answers for files and directories alike; other failures, such as
            // access denied, propagate.
            try { File.GetAttributes(f); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        private static bool IsSep(char c)
        {
            return c == '\\' || c == '/';
        }

        # region The real bin

        private static void ShellDelete(string f)
        {
            // pFrom is double-null-terminated; marshaling the string itself appends its
            // single null, so one more is added here. Only the layout matching native
            // pointer size is dispatched.
            bool aborted;
            int rc;
            // IntPtr.Size is 8 only in a 64-bit process, which uses the naturally aligned layout.
            if (IntPtr.Size == 8)
            {
                SHFILEOPSTRUCTW64 op = new SHFILEOPSTRUCTW64();
                op.wFunc = FO_DELETE;
                op.pFrom = f + "\0";
                op.fFlags = ShellFlags;
                rc = SHFileOperation64(ref op);
                aborted = op.fAnyOperationsAborted;
            }
            else
            {
                SHFILEOPSTRUCTW32 op = new SHFILEOPSTRUCTW32();
                op.wFunc = FO_DELETE;
                op.pFrom = f + "\0";
                op.fFlags = ShellFlags;
                rc = SHFileOperation32(ref op);
                aborted = op.fAnyOperationsAborted;
            }

            // The bin can still abort under FOF_NOCONFIRMATION (a policy refusal instead
            // of a dialog).
            if (aborted || rc == 0x75 || rc == 1223) throw new BridgeError("cancelled", null);
            if (rc == DE_PATHTOODEEP || rc == DE_FILENAMETOOLONG || rc == ERROR_FILENAME_EXCED_RANGE)
                throw Coded("path_too_long", rc);
            if (rc == 0x20 || rc == 0x21) throw Coded("in_use", rc);
            if (rc == 0x5 || rc == 0x78) throw Coded("no_permission", rc);
            // Any other nonzero code surfaces as io_error with the code attached.
            if (rc != 0) throw Io("shell", rc);

            // The shell can report success for an item that is still there.
            if (Exists(f)) throw Io("still_exists", 0);
        }

        #endregion

        # region The dev trash directory

        // Permanent on disk, unlike a real bin: the harness greps it. Each batch gets its own
        // folder so undelete knows what one recover displaced.
        private static string NewBatch(string trash)
        {
            // UTC to the millisecond plus 8 hex characters of a GUID, so batches made in the same
            // millisecond still get distinct folders.
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = SafePath.Under(trash, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void MoveToTrash(string f, string batch)
        {
            // The name inside the batch mirrors the original, and if two land on
            // the same name we never overwrite either one.
            string within = Path.GetFileName(f);
            // f has no trailing separator and is never a root, so the leaf is never empty.
            string dest = SafePath.Under(batch, within);
            int n = 2;
            // The suffix goes after the whole name: "a.txt", then "a.txt~2", "a.txt~3".
            while (Exists(dest)) { dest = SafePath.Under(batch, within + "~" + n); n++; }

            try
            {
                // GetAttributes, not IsDirectoryEmpty: a directory holding only subdirectories
                // is non-empty but is still a directory, and Directory.Move owns it.
                FileAttributes attrs = File.GetAttributes(f);
                bool isDir = (attrs & FileAttributes.Directory) != 0;
                // Roots compared case-insensitively; Directory.Move cannot cross volumes, so this
                // decides move versus copy.
                bool sameVolume = string.Equals(
                    Path.GetPathRoot(f), Path.GetPathRoot(dest), StringComparison.OrdinalIgnoreCase);

                if (sameVolume)
                {
                    if (isDir) Directory.Move(f, dest); else File.Move(f, dest);
                    return;
                }

                // Cross-volume move = copy + delete. A link or junction cannot cross that way:
                // it would copy as a regular directory and the delete would then remove the
                // target's contents.
                if ((attrs & FileAttributes.ReparsePoint) != 0) throw Io("cross_volume_link", 0);

                // The source is deleted only after its copy completes; a failed copy leaves the
                // original in place.
                if (isDir) { CopyTree(f, dest); Directory.Delete(f, true); }
                else { File.Copy(f, dest); File.Delete(f); }
            }
            catch (UnauthorizedAccessException) { throw new BridgeError("no_permission", null); }
            catch (IOException e)
            {
                // The low 16 bits of the HResult hold the Win32 code.
                int hr = e.HResult & 0xFFFF;
                if (hr == 0x20 || hr == 0x21) throw Coded("in_use", hr);
                if (e is PathTooLongException || hr == ERROR_FILENAME_EXCED_RANGE) throw Coded("path_too_long", hr);
                throw Io("move", hr);
            }
        }

        private static void CopyTree(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src))
            {
                // Checked at every depth. A refusal partway leaves a partial copy in the batch
                // while the source stays untouched.
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw Io("cross_volume_link", 0);
                CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
            }
            foreach (string f in Directory.GetFiles(src))
            {
                if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) throw Io("cross_volume_link", 0);
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
            }
        }

        #endregion

        private static BridgeError Forbidden()
        {
            return new BridgeError("forbidden_path", null);
        }

        private static BridgeError Coded(string code, int rc)
        {
            BridgeError e = new BridgeError(code, null);
            // The Data entries carry the detail beside the error code: "code" here, "code" and
            // "reason" for Io.
            e.Data["code"] = rc;
            return e;
        }

        private static BridgeError Io(string reason, int rc)
        {
            BridgeError e = new BridgeError("io_error", null);
            e.Data["reason"] = reason;
            e.Data["code"] = rc;
            return e;
        }
    }
}
