using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FenviZa.Client
{
    // Opens a file that has to lie below a root. Once the file is open, the path its handle
    // resolves to must be the root's resolved path plus the part below the root. Otherwise
    // the file is refused.
    //
    // Reparse points, folders and files with more than one hard link are refused as well.
    public static class SafeRead
    {
        public const string WhyOutside = "outside"; // not a file inside the root
        public const string WhyMissing = "missing"; // not there - not suspicious
        public const string WhyBusy = "busy";       // locked - not suspicious, retry
        public const string WhyIo = "io";           // an I/O error - not suspicious
        public const string WhyLink = "link";       // last component is a reparse point
        public const string WhyNotFile = "not_file";// a file system directory
        public const string WhyHardLink = "hardlink";// more than one name for the inode
        public const string WhyMoved = "moved";     // the path the handle is bound to is not .NET's

        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_READ_ATTRIBUTES = 0x80;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint FILE_SHARE_DELETE = 0x00000004;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        private const uint FILE_NAME_NORMALIZED = 0x0;
        /// <summary>
        /// With VOLUME_NAME_DOS the final path comes back with a drive letter or in UNC form, the
        /// same shape Path.GetFullPath gives, so the two can be compared as strings.
        /// </summary>
        private const uint VOLUME_NAME_DOS = 0x0;

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public uint CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks;
            public uint FileIndexHigh, FileIndexLow;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetFinalPathNameByHandleW")]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder buf, uint len, uint flags);

        public static FileStream OpenRead(string path, string root)
        {
            // Only FILE_SHARE_READ is granted, so while the stream is open nobody else can open
            // the file for writing, renaming or deleting.
            SafeFileHandle h = OpenChecked(path, root, GENERIC_READ | SYNCHRONIZE, FILE_SHARE_READ, FILE_FLAG_SEQUENTIAL_SCAN);
            // The stream owns the handle from here on. The handle is disposed here only when the
            // stream cannot be built.
            try { return new FileStream(h, FileAccess.Read, 65536, false); }
            catch { h.Dispose(); throw; }
        }

        // The handle's own notion of when its file was last written. It is the
        // same inode the open bound, so this is not a second path reply.
        public static DateTime? LastWriteUtc(FileStream fs)
        {
            if (fs == null) return null;
            try
            {
                BY_HANDLE_FILE_INFORMATION info;
                if (!GetFileInformationByHandle(fs.SafeFileHandle, out info)) return null;
                // FILETIME counts 100-ns ticks since 1601. A zero means no time was recorded and
                // is reported as null.
                long ft = ((long)info.WriteHigh << 32) | info.WriteLow;
                return ft > 0 ? DateTime.FromFileTimeUtc(ft) : (DateTime?)null;
            }
            catch (Exception) { return null; }
        }

        // null when the file passes every check, otherwise the reason it was refused.
        // The file can still change before the caller opens it.
        public static string Probe(string path, string root)
        {
            try
            {
                // Attribute-only access with full sharing, so a probe never reads data and never
                // blocks other users of the file.
                using (SafeFileHandle h = OpenChecked(path, root,
                    FILE_READ_ATTRIBUTES | SYNCHRONIZE, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, 0))
                { }
                return null;
            }
            catch (SafeReadException e)
            {
                return e.Why;
            }
            catch (Exception)
            {
                return WhyIo;
            }
        }

        private static SafeFileHandle OpenChecked(string path, string root, uint access, uint share, uint extraFlags)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) throw Refuse(WhyOutside, "empty path");

            string full, rootFull;
            try
            {
                full = Path.GetFullPath(path).TrimEnd('\\', '/');
                rootFull = Path.GetFullPath(root).TrimEnd('\\', '/');
            }
            catch (Exception) { throw Refuse(WhyOutside, "not a usable path"); }

            // Drive roots are refused: "C:\" trims to "C:", which has length 2. At least one
            // character must follow "root\". With root "C:\Mods", "C:\Mods\a" passes, but
            // "C:\Mods" and "C:\Modsx\a" do not.
            if (rootFull.Length < 3 || full.Length <= rootFull.Length + 1
                || !full.StartsWith(rootFull + "\\", StringComparison.OrdinalIgnoreCase))
            {
                throw Refuse(WhyOutside, "not below the root");
            }

            // The part below the root; the root is opened and resolved on its own so that
            // the file's final path can be compared against it.
            // LongPath also sidesteps CreateFile's 260-character limit.
            string rel = full.Substring(rootFull.Length);

            // rel keeps its leading separator: "C:\Mods\a\b.txt" under "C:\Mods" gives "\a\b.txt",
            // so rootWas + rel is a whole path.
            string rootWas;
            // The root is opened without FILE_FLAG_OPEN_REPARSE_POINT, so a root that is itself a
            // link resolves to its target. Only the components below the root have to match.
            using (SafeFileHandle rh = CreateFileW(SafeTree.LongPath(rootFull), FILE_READ_ATTRIBUTES | SYNCHRONIZE,
                FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (rh.IsInvalid) throw Refuse(OpenWhy(Marshal.GetLastWin32Error()), "the root cannot be opened");
                rootWas = FinalPath(rh);
                if (rootWas == null) throw Refuse(WhyIo, "the root has no final path");
            }

            // FILE_FLAG_OPEN_REPARSE_POINT opens a link itself rather than its target, so the
            // attribute check sees it. FILE_FLAG_BACKUP_SEMANTICS lets a folder open, so it is
            // refused as not_file instead of failing the open.
            SafeFileHandle h = CreateFileW(SafeTree.LongPath(full), access,
                share, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT | extraFlags, IntPtr.Zero);
            // The error code is read before Dispose, which could overwrite it.
            if (h.IsInvalid) { int e = Marshal.GetLastWin32Error(); h.Dispose(); throw Refuse(OpenWhy(e), "the file cannot be opened"); }

            // The caller gets the handle only on success. Every refusal disposes it in the
            // finally.
            bool ok = false;
            try
            {
                BY_HANDLE_FILE_INFORMATION info;
                if (!GetFileInformationByHandle(h, out info)) throw Refuse(WhyIo, "no file information");
                if ((info.FileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0) throw Refuse(WhyLink, "a reparse point");
                if ((info.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0) throw Refuse(WhyNotFile, "a folder");
                // More than one link means the same data is also reachable under another name,
                // which may lie outside the root.
                if (info.NumberOfLinks != 1) throw Refuse(WhyHardLink, "more than one hard link");

                // What the path has come to mean while we were opening it
                string now = FinalPath(h);
                // A link in any folder between the root and the file changes the final path and
                // fails here. The path must also be spelled as the file system stores it, because
                // an 8.3 short name resolves to the long name and is refused as moved.
                if (now == null || !string.Equals(now, rootWas + rel, StringComparison.OrdinalIgnoreCase))
                    throw Refuse(WhyMoved, "the file resolves somewhere else");

                ok = true;
                return h;
            }
            finally { if (!ok) h.Dispose(); }
        }

        private static string OpenWhy(int err)
        {
            // Only missing and locked files get their own codes. Every other open error is "io".
            if (err == ERROR_FILE_NOT_FOUND || err == ERROR_PATH_NOT_FOUND) return WhyMissing;
            if (err == ERROR_SHARING_VIOLATION || err == ERROR_LOCK_VIOLATION) return WhyBusy;
            return WhyIo;
        }

        // The path the kernel bound this handle to, without the \\?\ prefix, in the form
        // Path.GetFullPath leaves a path.
        private static string FinalPath(SafeFileHandle h)
        {
            StringBuilder sb = new StringBuilder(512);
            uint n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED | VOLUME_NAME_DOS);
            if (n == 0) return null;
            // When the buffer is too small the call returns the size it needs, including the
            // terminating null. Otherwise it returns the length without the null, hence ">=". A
            // size above 32768 exceeds any extended-length path plus its null.
            if (n >= (uint)sb.Capacity)
            {
                // The buffer was too small; retry with room for the reported length.
                if (n > 32768) return null;
                sb = new StringBuilder((int)n + 1);
                n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED | VOLUME_NAME_DOS);
                // The path can grow between the two calls. If the second buffer is still too
                // small, this gives null.
                if (n == 0 || n >= (uint)sb.Capacity) return null;
            }
            string p = sb.ToString(0, (int)n);
            // "\\?\UNC\srv\share\x" becomes "\\srv\share\x" and "\\?\C:\x" becomes "C:\x".
            if (p.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal)) p = "\\\\" + p.Substring(8);
            else if (p.StartsWith("\\\\?\\", StringComparison.Ordinal)) p = p.Substring(4);
            // A trailing backslash is trimmed just as it is for rootFull, so a volume root "C:\"
            // yields "C:".
            return p.TrimEnd('\\');
        }

        private static SafeReadException Refuse(string why, string message)
        {
            return new SafeReadException(why, "SafeRead: " + message + " (" + why + ")");
        }
    }
}
