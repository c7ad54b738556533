using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FenviZa.Client
{
    // A directory walk that never follows a reparse point. Every entry is opened,
    // checked through its handle, and then operated on through that same handle.
    public static class SafeTree
    {
        /// <summary>
        /// MaxDepth counts folder levels below the walked folder, which is depth 0. MaxEntries
        /// counts every listed name across the whole walk. Exceeding either throws and stops the
        /// walk, and in Delete mode whatever was already marked stays deleted.
        /// </summary>
        public const int MaxDepth = 64;
        public const int MaxEntries = 200000;

        private const uint DELETE = 0x00010000;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint FILE_LIST_DIRECTORY = 0x1;
        private const uint FILE_READ_ATTRIBUTES = 0x80;
        private const uint FILE_WRITE_ATTRIBUTES = 0x100;
        private const uint FILE_SHARE_READ = 0x1;
        private const uint FILE_SHARE_WRITE = 0x2;
        private const uint FILE_SHARE_DELETE = 0x4;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const uint FILE_ATTRIBUTE_READONLY = 0x1;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;

        private const int FileBasicInfo = 0;
        private const int FileDispositionInfo = 4;
        private const int FileFullDirectoryInfo = 14;
        private const int FileFullDirectoryRestartInfo = 15;
        private const int FileDispositionInfoEx = 21;
        private const uint FILE_DISPOSITION_FLAG_DELETE = 0x1;
        private const uint FILE_DISPOSITION_FLAG_POSIX_SEMANTICS = 0x2;
        private const uint FILE_DISPOSITION_FLAG_IGNORE_READONLY_ATTRIBUTE = 0x10;

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_NO_MORE_FILES = 18;

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public uint CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks;
            public uint FileIndexHigh, FileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_BASIC_INFO
        {
            public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
            public uint FileAttributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_DISPOSITION_INFO
        {
            public byte DeleteFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_DISPOSITION_INFO_EX
        {
            public uint Flags;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetFileAttributesW")]
        private static extern uint GetFileAttributesW(string name);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandleEx")]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int cls, out FILE_BASIC_INFO info, uint size);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandleEx")]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int cls, IntPtr buffer, uint size);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
        private static extern bool SetFileInformationByHandle(SafeFileHandle h, int cls, ref FILE_BASIC_INFO info, uint size);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
        private static extern bool SetFileInformationByHandle(SafeFileHandle h, int cls, ref FILE_DISPOSITION_INFO info, uint size);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
        private static extern bool SetFileInformationByHandle(SafeFileHandle h, int cls, ref FILE_DISPOSITION_INFO_EX info, uint size);

        /// <summary>
        /// Delete removes everything, Size sums bytes, Files lists paths, and Links removes only
        /// reparse points.
        /// </summary>
        private enum Mode { Delete, Size, Files, Links }

        private sealed class Walk
        {
            public readonly Mode Mode;
            public string RootLong;
            public long Bytes;
            public int Entries;
            /// <summary>
            /// Entries that could not be opened, read or removed. Entries that vanished are not
            /// counted.
            /// </summary>
            public int Failures;
            public int Links;
            public readonly List<string> FileList = new List<string>();
            public Walk(Mode m) { Mode = m; }
        }

        // Deletes the folder and everything in it without following any reparse point.
        // Returns the bytes of the files removed; 0 for a missing folder.
        public static long Delete(string dir)
        {
            Walk w = new Walk(Mode.Delete);
            // Every handle the walk opened is closed by the time Root returns, and that is when a
            // classic delete disposition takes effect.
            Root(dir, w);
            // Where the root remains is checked after the walk, not inside it: Entry
            // swallows its own errors, so this is what tells "gone" from "some of it".
            if (w.RootLong != null && GetFileAttributesW(w.RootLong) != INVALID_FILE_ATTRIBUTES)
                throw new IOException(
                    "SafeTree.Delete: the folder is still there ("
                    + w.Failures + " entr" + (w.Failures == 1 ? "y" : "ies") + " could not be removed)");
            return w.Bytes;
        }

        // Total bytes of the real files below the folder; reparse points are not followed.
        public static long Size(string dir)
        {
            Walk w = new Walk(Mode.Size);
            Root(dir, w);
            return w.Bytes;
        }

        // Every real file below the folder, never reached through a reparse point.
        public static IEnumerable<string> Files(string dir)
        {
            Walk w = new Walk(Mode.Files);
            Root(dir, w);
            // Paths are returned without the \\?\ prefix.
            return w.FileList;
        }

        // Count of reparse points removed; their targets are never followed.
        public static int RemoveReparsePoints(string dir)
        {
            Walk w = new Walk(Mode.Links);
            Root(dir, w);
            return w.Links;
        }

        public static bool IsReparsePoint(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string full;
            try { full = Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            // GetFileAttributesW reports the last component's own attributes without following it.
            // A missing path gives INVALID_FILE_ATTRIBUTES and so false.
            uint attrs = GetFileAttributesW(LongPath(full));
            return attrs != INVALID_FILE_ATTRIBUTES && (attrs & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
        }

        // True when a reparse point is found at the path itself or at any ancestor up to
        // and including `root`, or when the path cannot be resolved. A path outside
        // `root` is counted as trouble too.
        public static bool AnyReparseUpTo(string path, string root)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return true;
            string full, rootFull;
            try
            {
                full = Path.GetFullPath(path).TrimEnd('\\', '/');
                rootFull = Path.GetFullPath(root).TrimEnd('\\', '/');
            }
            catch (ArgumentException) { return true; }
            catch (NotSupportedException) { return true; }
            catch (PathTooLongException) { return true; }

            // Unlike SafeRead, the root itself is accepted as the path.
            if (!string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(rootFull + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // With root "C:\M" and path "C:\M\a\b", the loop checks C:\M\a\b, then C:\M\a, then
            // C:\M, and stops. Nothing above the root is checked, and a component that does not
            // exist counts as no reparse point.
            string cur = full;
            while (true)
            {
                uint attrs = GetFileAttributesW(LongPath(cur));
                if (attrs != INVALID_FILE_ATTRIBUTES && (attrs & FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                    return true;
                if (cur.Length <= rootFull.Length) return false;
                int sep = cur.LastIndexOf('\\');
                if (sep < rootFull.Length) return false;
                cur = cur.Substring(0, sep);
            }
        }

        // Starts the walk at the folder. Throws on an empty path and on a drive root;
        // a missing folder is simply nothing to walk.
        private static void Root(string dir, Walk w)
        {
            if (string.IsNullOrEmpty(dir)) throw new ArgumentException("SafeTree: empty path");
            string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            // "C:\" and "C:" both arrive here as "C:" after trimming, and both are refused.
            if (full.Length <= 2 || (full.Length == 3 && full[1] == ':'))
                throw new ArgumentException("SafeTree: refusing a drive root");
            w.RootLong = LongPath(full);
            uint attrs = GetFileAttributesW(w.RootLong);
            if (attrs == INVALID_FILE_ATTRIBUTES) return;       // not there: a zero-byte success
            // These attributes are only a hint, and Entry decides from the handle. A root that is
            // itself a reparse point is removed in Delete and Links mode and contributes nothing
            // otherwise.
            Entry(w.RootLong, 0, attrs, w);
        }

        private static bool IsLink(uint attrs) { return (attrs & FILE_ATTRIBUTE_REPARSE_POINT) != 0; }
        private static bool IsRealDir(uint attrs) { return (attrs & FILE_ATTRIBUTE_DIRECTORY) != 0 && !IsLink(attrs); }
        /// <summary>
        /// In Delete mode every entry needs DELETE access. In Links mode only reparse points do.
        /// </summary>
        private static bool NeedsDelete(Walk w, uint attrs)
        {
            return w.Mode == Mode.Delete || (w.Mode == Mode.Links && IsLink(attrs));
        }

        private static SafeFileHandle Open(string longPath, bool asDir, bool withDelete)
        {
            uint access = FILE_READ_ATTRIBUTES | SYNCHRONIZE;
            if (asDir) access |= FILE_LIST_DIRECTORY;
            // FILE_WRITE_ATTRIBUTES comes with DELETE so MarkDeleted can clear the read-only bit
            // on the same handle.
            if (withDelete) access |= DELETE | FILE_WRITE_ATTRIBUTES;
            // A folder is opened without FILE_SHARE_DELETE, so nobody else can rename or delete it
            // while its handle is open. Every folder from the walked one down keeps its handle
            // open while its children are opened by path, so that path keeps naming the same
            // folders.
            uint share = FILE_SHARE_READ | FILE_SHARE_WRITE | (asDir ? 0u : FILE_SHARE_DELETE);
            // FILE_FLAG_OPEN_REPARSE_POINT opens a link itself, never its target.
            // FILE_FLAG_BACKUP_SEMANTICS is needed to open a folder at all.
            return CreateFileW(longPath, access, share, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
        }

        // Opens the entry and trusts only what its handle reports. When that differs from
        // the attributes it was found with, it is reopened once with the access that fits.
        private static void Entry(string longPath, int depth, uint hintAttrs, Walk w)
        {
            // The hint comes from a listing or from GetFileAttributesW and may be stale by now.
            bool asDir = IsRealDir(hintAttrs);
            bool withDelete = NeedsDelete(w, hintAttrs);
            SafeFileHandle h = Open(longPath, asDir, withDelete);
            try
            {
                BY_HANDLE_FILE_INFORMATION info = default(BY_HANDLE_FILE_INFORMATION);
                int tries = 0;
                while (true)
                {
                    if (h.IsInvalid)
                    {
                        int err = Marshal.GetLastWin32Error();
                        // An entry that is no longer there is not a failure.
                        if (err != ERROR_FILE_NOT_FOUND && err != ERROR_PATH_NOT_FOUND) w.Failures++;
                        return;
                    }
                    if (!GetFileInformationByHandle(h, out info)) { w.Failures++; return; }
                    bool isDir = IsRealDir(info.FileAttributes);
                    bool needs = NeedsDelete(w, info.FileAttributes);
                    // A handle with more access than needed is kept. Only missing DELETE access or
                    // the wrong folder/file kind forces a reopen.
                    if (isDir == asDir && (withDelete || !needs)) break;
                    // Only one reopen is tried. An entry that keeps changing kind counts as a
                    // failure rather than being chased.
                    if (tries > 0) { w.Failures++; return; }     // swapped and the retry disagreed
                    h.Dispose();
                    asDir = isDir; withDelete = needs;
                    h = Open(longPath, asDir, withDelete);
                    tries++;
                }

                // Links counts reparse points marked deleted, in Delete mode as well as Links
                // mode.
                if (IsLink(info.FileAttributes))
                {
                    // A reparse point is only ever removed itself, never followed, and
                    // never contributes bytes or files.
                    if (w.Mode == Mode.Delete || w.Mode == Mode.Links)
                    {
                        if (MarkDeleted(h, info.FileAttributes)) w.Links++;
                        else w.Failures++;
                    }
                    return;
                }

                // In Links mode a regular file only reaches this point when it is the walked path
                // itself, and it is left alone.
                if (!asDir)
                {
                    // The size comes from the same handle the disposition will be set on.
                    long len = ((long)info.FileSizeHigh << 32) | info.FileSizeLow;
                    if (w.Mode == Mode.Delete)
                    {
                        // Bytes are counted only once the disposition has been set.
                        if (MarkDeleted(h, info.FileAttributes)) w.Bytes += len;
                        else w.Failures++;
                    }
                    else if (w.Mode == Mode.Size) w.Bytes += len;
                    else if (w.Mode == Mode.Files) w.FileList.Add(ShortPath(longPath));
                    return;
                }

                // This folder's handle stays open during Children, which keeps the folder pinned
                // for its whole subtree.
                Children(h, longPath, depth, w);
                // A folder that still holds entries cannot be marked, so a child that could not be
                // removed makes its folder a failure as well.
                if (w.Mode == Mode.Delete && !MarkDeleted(h, info.FileAttributes)) w.Failures++;
            }
            finally { h.Dispose(); }
        }

        // The children are read from the directory handle, starting with a restart of the
        // enumeration, and each child is then handled as its own entry by its full path.
        // A folder is removed only after its children.
        private static void Children(SafeFileHandle dir, string longPath, int depth, Walk w)
        {
            List<Child> entries = new List<Child>();
            // One 64 KiB buffer is reused for every call, and the size passed below must match it.
            IntPtr buf = Marshal.AllocHGlobal(65536);
            try
            {
                // The first call uses the restart class, so the listing begins at the first entry
                // even if this handle was read before.
                bool restart = true;
                while (true)
                {
                    bool ok = GetFileInformationByHandleEx(dir,
                        restart ? FileFullDirectoryRestartInfo : FileFullDirectoryInfo,
                        buf, 65536);
                    restart = false;
                    if (!ok)
                    {
                        int e = Marshal.GetLastWin32Error();
                        // Both codes are treated as the end of the listing. Any other error counts
                        // one failure, and the children read so far are still handled.
                        if (e == ERROR_NO_MORE_FILES || e == ERROR_FILE_NOT_FOUND) break;
                        w.Failures++;
                        break;
                    }

                    int off = 0;
                    do
                    {
                        // FILE_FULL_DIR_INFO layout: NextEntryOffset at 0, EndOfFile at 40,
                        // FileAttributes at 56, FileNameLength in bytes at 60, FileName at 68. The
                        // name is not null-terminated, so bytes / 2 gives its length in
                        // characters.
                        int next = Marshal.ReadInt32(buf, off);
                        int nameBytes = Marshal.ReadInt32(buf, off + 60);
                        string name = Marshal.PtrToStringUni(IntPtr.Add(buf, off + 68), nameBytes / 2);
                        if (name != "." && name != "..")
                        {
                            // The limit trips while this folder is still being listed, before any
                            // of its children is handled.
                            if (++w.Entries > MaxEntries)
                                throw new SafeTreeLimitException("SafeTree: more than " + MaxEntries + " entries");
                            entries.Add(new Child
                            {
                                Name = name,
                                Attributes = (uint)Marshal.ReadInt32(buf, off + 56),
                                EndOfFile = Marshal.ReadInt64(buf, off + 40)
                            });
                        }
                        // A NextEntryOffset of 0 marks the last record in this buffer, and the
                        // outer loop then fetches the next chunk.
                        if (next <= 0) break;
                        off += next;
                    } while (off + 68 <= 65536);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }

            // All records are read before any child is handled, so nothing is removed while this
            // folder is still being enumerated.
            foreach (Child c in entries)
            {
                string childLong = longPath + "\\" + c.Name;
                // These attributes only choose the route. Entry rechecks them through its own
                // handle.
                bool isLink = (c.Attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
                bool isDir = (c.Attributes & FILE_ATTRIBUTE_DIRECTORY) != 0;

                if (isLink)
                {
                    // Links are never descended, so the depth limit applies only to folders.
                    if (w.Mode == Mode.Delete || w.Mode == Mode.Links) Entry(childLong, depth + 1, c.Attributes, w);
                    continue;                                 // never followed for size/list
                }
                if (!isDir)
                {
                    // Size and files both need only what a find record already gave us; neither
                    // has anything to remove, so no child handle is opened for them at all.
                    if (w.Mode == Mode.Links) continue;
                    if (w.Mode == Mode.Size) w.Bytes += c.EndOfFile;
                    else if (w.Mode == Mode.Files) w.FileList.Add(ShortPath(childLong));
                    else Entry(childLong, depth + 1, c.Attributes, w);
                    continue;
                }
                // The walked folder is depth 0, so a folder 64 levels down is still walked and one
                // at 65 throws.
                if (depth + 1 > MaxDepth)
                    throw new SafeTreeLimitException("SafeTree: deeper than " + MaxDepth + " levels");
                Entry(childLong, depth + 1, c.Attributes, w);
            }
        }

        // Preferred: a posix-semantics disposition that ignores the read-only bit. When the
        // system refuses that class, the read-only bit is cleared and the classic
        // disposition is set instead.
        private static bool MarkDeleted(SafeFileHandle h, uint attrs)
        {
            // POSIX semantics removes the name at once, even while other handles stay open, so the
            // parent can be removed right after. IGNORE_READONLY removes read-only entries without
            // touching their attributes.
            FILE_DISPOSITION_INFO_EX ex = new FILE_DISPOSITION_INFO_EX
            {
                Flags = FILE_DISPOSITION_FLAG_DELETE
                      | FILE_DISPOSITION_FLAG_POSIX_SEMANTICS
                      | FILE_DISPOSITION_FLAG_IGNORE_READONLY_ATTRIBUTE
            };
            if (SetFileInformationByHandle(h, FileDispositionInfoEx, ref ex,
                (uint)Marshal.SizeOf(typeof(FILE_DISPOSITION_INFO_EX)))) return true;

            // The classic disposition is refused on a read-only entry, so the bit is cleared
            // first. The result of clearing is not checked, and the disposition's own result
            // decides.
            if ((attrs & FILE_ATTRIBUTE_READONLY) != 0)
            {
                FILE_BASIC_INFO basic;
                if (GetFileInformationByHandleEx(h, FileBasicInfo, out basic,
                    (uint)Marshal.SizeOf(typeof(FILE_BASIC_INFO))))
                {
                    uint cleared = basic.FileAttributes & ~FILE_ATTRIBUTE_READONLY;
                    // In FILE_BASIC_INFO a zero time or zero attribute field means "leave
                    // unchanged". The times therefore stay as they are, and NORMAL is written when
                    // no other attribute remains.
                    FILE_BASIC_INFO clearRO = new FILE_BASIC_INFO
                    {
                        FileAttributes = cleared == 0 ? FILE_ATTRIBUTE_NORMAL : cleared
                    };
                    SetFileInformationByHandle(h, FileBasicInfo, ref clearRO,
                        (uint)Marshal.SizeOf(typeof(FILE_BASIC_INFO)));
                }
            }
            FILE_DISPOSITION_INFO disp = new FILE_DISPOSITION_INFO { DeleteFile = 1 };
            return SetFileInformationByHandle(h, FileDispositionInfo, ref disp,
                (uint)Marshal.SizeOf(typeof(FILE_DISPOSITION_INFO)));
        }

        // The \\?\ form of a full path, which is not limited to MAX_PATH.
        internal static string LongPath(string full)
        {
            // "C:\a" becomes "\\?\C:\a" and "\\srv\sh\a" becomes "\\?\UNC\srv\sh\a". The \\?\ form
            // skips path normalization, so the input must already be a full path.
            if (full.StartsWith("\\\\?\\", StringComparison.Ordinal)) return full;
            if (full.StartsWith("\\\\", StringComparison.Ordinal)) return "\\\\?\\UNC\\" + full.Substring(2);
            return "\\\\?\\" + full;
        }

        /// <summary>
        /// The inverse of LongPath for its two prefixes. Any other string is returned unchanged.
        /// </summary>
        private static string ShortPath(string longPath)
        {
            if (longPath.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal)) return "\\\\" + longPath.Substring(8);
            if (longPath.StartsWith("\\\\?\\", StringComparison.Ordinal)) return longPath.Substring(4);
            return longPath;
        }

        /// <summary>
        /// One listing record, copied out before the buffer is reused.
        /// </summary>
        private sealed class Child
        {
            public string Name;
            public uint Attributes;
            public long EndOfFile;
        }
    }

    // Thrown when a walk exceeds SafeTree's entry or depth limit. It derives from
    // IOException so that callers catching I/O errors catch it too.
    public sealed class SafeTreeLimitException : IOException
    {
        public SafeTreeLimitException(string message) : base(message) { }
    }
}
