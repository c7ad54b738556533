using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FenviZa.Client
{
    // Filesystem and identity primitives of the engine, lifted from the mod side: _norm/_same_path/_walk/
    // _final_path/_is_reparse_point (install_game.py), __normalize_dir / __same_path (index.py).
    //
    // Windows is case-insensitive, and several of these checks are load-bearing on that fact, so they all
    // go through one canonical spelling. Paths never carry the \\?\ prefix the OS sometimes wraps them in.
    internal static class GameFs
    {
        public const int MaxPath = 520;   // MAX_PATH (259) + 1, + slack (_MAX_PATH)

        private const uint FILE_READ_ATTRIBUTES = 0x00000080;
        private const uint FILE_SHARE_ALL = 0x00000001 | 0x00000002 | 0x00000004;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;   // needed to open a directory
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;
        private const int ERROR_HANDLE_DISK_FULL = 39;
        private const int ERROR_DISK_FULL = 112;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFileW(
            string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFinalPathNameByHandleW")]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder buf, uint len, uint flags);

        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        // index.py __normalize_dir: GetFullPathNameW only, no disk access, so a vanished path still normalises.
        public static string NormalizeDir(string path)
        {
            return SteamLibraries.NormalizeRoot(path);
        }

        // A drive root: subtree rules exclude these even though they"re otherwise plain directories.
        public static bool IsRoot(string full)
        {
            if (string.IsNullOrEmpty(full)) return false;
            try
            {
                var root = Path.GetPathRoot(full);
                if (string.IsNullOrEmpty(root)) return false;
                // Both sides drop trailing backslashes, so "C:\" matches its root "C:". A UNC root
                // like \\server\share counts too, and a relative path gives false.
                return string.Equals(root.TrimEnd('\\'), full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
        }

        // true when descendants=false this is case-insensitive equality (_same_path)
        public static bool SameOrUnder(string a, string b, bool descendants)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Compares text only: "..", forward slashes and short names aren't resolved, so both
            // paths must already be normalised.
            var na = a.TrimEnd('\\'); var nb = b.TrimEnd('\\');
            if (string.Equals(na, nb, StringComparison.OrdinalIgnoreCase)) return true;
            // The appended separator keeps C:\ab from counting as under C:\a.
            return descendants && na.StartsWith(nb + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // A link pointing at a protected name isn't the real thing; comparing where every path really
        // lands defeats that. Returns null rather than lie when the OS won't say - the caller decides
        // what "couldn't check" means (_final_path).
        public static string FinalPath(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            try
            {
                // Read-attributes access with every share mode avoids conflicts with handles
                // others already hold.
                using (var h = CreateFileW(dir, FILE_READ_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero,
                                           OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;
                    var sb = new StringBuilder(1024);
                    // Flags 0 asks for the normalised name with a drive letter. When the buffer is
                    // short, the call returns the needed length including the terminator, hence
                    // one retry at n + 1.
                    var n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                    if (n == 0) return null;
                    if (n >= sb.Capacity)
                    {
                        sb = new StringBuilder((int)n + 1);
                        n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                        // A path that grew between the two calls gives null rather than a
                        // truncated name.
                        if (n == 0 || n >= sb.Capacity) return null;
                    }
                    var p = sb.ToString();
                    // \\?\UNC\server\share becomes \\server\share, with the 8-char prefix swapped
                    // for \\. \\?\C:\x becomes C:\x.
                    if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) p = @"\\" + p.Substring(8);
                    else if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p.Substring(4);
                    return NormalizeDir(p);
                }
            }
            catch (Exception) { return null; }
        }

        public static bool IsReparsePoint(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return false; }   // a path we can"t even stat can"t be claimed (_is_reparse_point)
        }

        public static bool Exists(string path)
        {
            try { return File.Exists(path) || Directory.Exists(path); }
            catch (Exception) { return false; }
        }

        // Every file under dir, by relative path, walked link by link and never followed.
        // sawReparse is true if ANY entry - at any depth - was a reparse point (_walk).
        public static List<string> WalkFiles(string dir, out bool sawReparse)
        {
            sawReparse = false;
            var files = new List<string>();
            var stack = new Stack<string>(); stack.Push("");
            while (stack.Count > 0)
            {
                var rel = stack.Pop();
                var abs = rel.Length == 0 ? dir : Path.Combine(dir, rel);
                // Enumeration and attribute errors aren't caught here; they propagate to the
                // caller, e.g. for Map.
                foreach (var e in Directory.EnumerateFileSystemEntries(abs))
                {
                    var name = Path.GetFileName(e);
                    var relChild = rel.Length == 0 ? name : rel + "\\" + name;
                    var attr = File.GetAttributes(e);
                    // A reparse entry is neither listed nor descended into, so a link can't pull
                    // outside files into the walk.
                    if ((attr & FileAttributes.ReparsePoint) != 0) { sawReparse = true; continue; }
                    if ((attr & FileAttributes.Directory) != 0) stack.Push(relChild);
                    else files.Add(relChild);
                }
            }
            // Sorting makes the result independent of the depth-first stack order and of
            // enumeration order.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        public static string Sha256File(string path)
        {
            // Others may read or delete the file while it is hashed, but not write to it.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }

        public static string Sha1Hex(string text)
        {
            // Null hashes the same as an empty string.
            using (var sha = SHA1.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, culture-independent: the 32 bytes of SHA-256 give
            // 64 chars.
            foreach (var x in b) sb.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string Rand8()
        {
            // 4 random bytes give 8 hex chars.
            var b = new byte[4];
            // The shared generator is locked so concurrent callers never use it at once.
            lock (Rng) Rng.GetBytes(b);
            return Hex(b);   // name matches mod side {rand8}
        }

        /// <summary>
        /// "N" gives 32 hex digits with no hyphens.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N"); }
        // Unambiguous UTC, always "+00:00". Never pass "yyyy-MM-dd HH:mm:ss" across the tool boundary:
        // Python reads it as LOCAL time and is wrong by the UTC offset.
        public static string IsoNow() { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "+00:00"; }
        /// <summary>
        /// Milliseconds since the Unix epoch, truncated by the cast.
        /// </summary>
        public static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        /// <summary>
        /// E.g. HRESULT 0x80070020 keeps its low word 0x20, which is 32, ERROR_SHARING_VIOLATION.
        /// </summary>
        private static int Win32Code(Exception e)
        {
            // HResult's low word is the Win32 code for the exceptions we catch below.
            return Marshal.GetHRForException(e) & 0xFFFF;
        }

        // busyMeansInUse: when true, access denied maps to in_use as well. That"s the right answer when
        // a mod ALREADY exists - you can"t replace a live file over it either way - and only there. A drive
        // that denies every write isn"t "in use", it"s a permission problem.
        public static BridgeError Map(Exception e, bool busyMeansInUse = false)
        {
            // An already-mapped error passes through unchanged, so mapping twice keeps its code.
            if (e is BridgeError be) return be;
            if (e is OperationCanceledException) return new BridgeError("cancelled");
            // Checked before the Win32 codes so an overlong path is reported as such and not as a
            // generic code.
            if (PathLimit.IsTooLong(e)) return PathLimit.TooLong("a path in the game folder");

            int code = Win32Code(e);
            if (code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION) return new BridgeError("in_use");
            if (e is UnauthorizedAccessException || code == ERROR_ACCESS_DENIED)
                return new BridgeError(busyMeansInUse ? "in_use" : "no_permission");
            // Disk full returns before the log below, so it is the one io_error case left
            // unlogged.
            if (code == ERROR_DISK_FULL || code == ERROR_HANDLE_DISK_FULL) return new BridgeError("io_error");

            // Never surface the message in the error or the log - it can carry a path.
            Log.Warn("games: file system error {0} (0x{1:x})", e.GetType().Name, code);
            return new BridgeError("io_error");
        }

        // Best-effort removal of anything this helper wrote. Never throws: a folder that won"t go is
        // logged, and a stray ".<id>.wtm-new-<rand>" is harmless to the mod (install_game.py
        // `_rmtree`).
        public static void TryDeleteFile(string path) { try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } } catch (Exception) { } }

        public static void TryDeleteTree(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                if (IsReparsePoint(dir)) { Directory.Delete(dir, false); return; }   // drop the link, never the target
                // Plain files are reset to Normal first, since File.Delete refuses a read-only
                // file.
                foreach (var e in Directory.EnumerateFileSystemEntries(dir))
                {
                    var attr = File.GetAttributes(e);
                    if ((attr & FileAttributes.ReparsePoint) != 0)
                    {
                        // Links inside the tree are removed non-recursively, so nothing they point
                        // at is touched.
                        if ((attr & FileAttributes.Directory) != 0) Directory.Delete(e, false); else File.Delete(e);
                    }
                    else if ((attr & FileAttributes.Directory) != 0) TryDeleteTree(e);
                    else { File.SetAttributes(e, FileAttributes.Normal); File.Delete(e); }
                }
                // This non-recursive delete fails if any child survived. The first failure ends
                // this folder's loop, and whatever was already removed stays removed.
                Directory.Delete(dir, false);
            }
            catch (Exception e) { Log.Warn("games: could not remove a temporary folder: {0}", e.GetType().Name); }
        }

        public static void TryDelete(string path)
        {
            // A directory link also passes Directory.Exists, and TryDeleteTree then removes only
            // the link.
            if (Directory.Exists(path)) TryDeleteTree(path); else TryDeleteFile(path);
        }
    }
}
