using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace FenviZa.Client
{
    // Connection-profile housekeeping for the --shot capture path, split out of
    // ShotRunner so the pure decisions are unit-testable.
    //
    // A run that ends early can leave its isolated WebView2 profile folder
    // behind in %TEMP%; CleanStale sweeps such leftovers.
    internal static class ShotProfiles
    {
        // Folder-name prefix; NewPath stamps the owning pid into the name.
        public const string Prefix = "FenviZaClient-shot-";

        /// <summary>
        /// Folders younger than this are kept whatever their pid says, so a run that is still
        /// starting up never has its profile swept.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Optional decimal pid, then the 32 lowercase hex digits of Guid "N" format, such as
        /// "FenviZaClient-shot-4120-" followed by 32 hex digits. Ten digits can exceed int, so
        /// ParseName range-checks them.
        /// </summary>
        private static readonly Regex NameRx = new Regex(
            "^" + Regex.Escape(Prefix) + "(?:([0-9]{1,10})-)?([0-9a-f]{32})$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The pid in the name lets CleanStale skip folders whose owning process is still running.
        /// </summary>
        public static string NewPath(string tempDir)
        {
            return Path.Combine(tempDir,
                Prefix + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N"));
        }

        // Bare 32-hex names carry no pid and parse with pid -1; malformed names are rejected.
        public static bool ParseName(string name, out int pid)
        {
            pid = -1;
            if (name == null) return false;
            Match m = NameRx.Match(name);
            if (!m.Success) return false;
            if (m.Groups[1].Success)
            {
                // Parsed as long because up to ten digits such as 9999999999 overflow int. Zero
                // and values above int.MaxValue reject the whole name.
                long v;
                if (!long.TryParse(m.Groups[1].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out v) || v <= 0 || v > int.MaxValue)
                    return false;
                pid = (int) v;
            }
            return true;
        }

        /// <summary>
        /// Returns true whenever liveness cannot be determined, so doubt always keeps the folder. A
        /// reused pid now held by a differently named program counts as dead.
        /// </summary>
        public static bool ShellAlive(int pid)
        {
            Process p = null;
            try
            {
                p = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return false; // no such process
            }
            catch (Exception)
            {
                return true;  // cannot tell, keep the folder
            }

            try
            {
                if (p.HasExited) return false;
                return string.Equals(p.ProcessName, "FenviZaClient",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return true;  // process gone mid-check, fail safe
            }
            finally
            {
                p.Dispose();
            }
        }

        /// <summary>
        /// Returns the number of folders removed. It is 0 for a null or empty tempDir, a null
        /// alive, or a failed listing. A failure on one folder is swallowed so the sweep continues.
        /// </summary>
        public static int CleanStale(string tempDir, DateTime nowUtc, Func<int, bool> alive)
        {
            if (string.IsNullOrEmpty(tempDir) || alive == null) return 0;

            string[] dirs;
            try
            {
                dirs = Directory.GetDirectories(tempDir, Prefix + "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception) { return 0; }

            int removed = 0;
            foreach (string dir in dirs)
            {
                try
                {
                    int pid;
                    // The "*" wildcard is looser than NameRx, so each name is checked again before
                    // anything is deleted.
                    if (!ParseName(Path.GetFileName(dir), out pid)) continue;

                    DirectoryInfo info = new DirectoryInfo(dir);
                    // Junctions and symlinks are never deleted through, so the sweep cannot reach
                    // outside the temp folder.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                    // Whichever is later, so a recently touched folder counts as fresh.
                    DateTime last = info.CreationTimeUtc > info.LastWriteTimeUtc
                        ? info.CreationTimeUtc : info.LastWriteTimeUtc;
                    // For example, created 09:00, written 09:08, now 09:17 gives 9 minutes, so the
                    // folder is kept.
                    if (nowUtc - last <= MaxAge) continue;
                    // A bare name parses with pid -1 and skips the liveness check, so age alone
                    // decides.
                    if (pid > 0 && alive(pid)) continue;

                    // Each deletion is best-effort: the WebView2 control inside
                    // the owning process may still hold part of the tree open.
                    if (DeleteTree(dir)) removed++;
                }
                catch (Exception) { }
            }
            return removed;
        }

        // Off the UI thread: even a bounded sweep must not sit in the startup
        // path. Best-effort; returns the thread so callers can join it.
        public static Thread StartCleanup()
        {
            Thread t = new Thread(delegate()
            {
                try
                {
                    int n = CleanStale(Path.GetTempPath(), DateTime.UtcNow, ShellAlive);
                    if (n > 0)
                        Log.Write("start: removed {0} leftover shot profile folder(s) older than {1} minutes",
                            n, (int) MaxAge.TotalMinutes);
                }
                catch (Exception) { }
            });
            // Background, so if the join in ShotRunner times out this thread does not keep the
            // process alive.
            t.IsBackground = true;
            t.Name = "shot-profile-cleanup";
            t.Start();
            return t;
        }

        // ---- explicit child enumeration ----------------------------------
        //
        // Direct children of a process with a given image name, taken from a
        // toolhelp process snapshot.

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        private const uint TH32CS_SNAPPROCESS = 0x00000002;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32W
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// Only direct children are listed, not grandchildren. The list is empty if the snapshot
        /// cannot be taken.
        /// </summary>
        public static List<int> ChildProcesses(int parentPid, string exeName)
        {
            List<int> kids = new List<int>();
            IntPtr snap;
            // Without kernel32's toolhelp (no Windows), no snapshot can be taken either.
            try { snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return kids; }
            // CreateToolhelp32Snapshot signals failure with INVALID_HANDLE_VALUE, which is -1.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return kids;
            try
            {
                PROCESSENTRY32W e = new PROCESSENTRY32W();
                // dwSize must be set before Process32FirstW, or the native call fails.
                e.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W));
                if (!Process32FirstW(snap, ref e)) return kids;
                do
                {
                    // An entry that names itself as its own parent is not counted as a child.
                    if ((int)e.th32ParentProcessID == parentPid
                        && (int)e.th32ProcessID != parentPid
                        && string.Equals(e.szExeFile, exeName, StringComparison.OrdinalIgnoreCase))
                        kids.Add((int)e.th32ProcessID);
                }
                while (Process32NextW(snap, ref e));
            }
            finally
            {
                CloseHandle(snap);
            }
            return kids;
        }

        // ---- helpers ------------------------------------------------------

        private static bool DeleteTree(string dir)
        {
            try
            {
                string[] items = Directory.GetFileSystemEntries(dir);
                foreach (string item in items)
                {
                    FileAttributes attrs = File.GetAttributes(item);
                    // A link is removed as an entry on its own, so its target's contents are left
                    // alone.
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                    {
                        // Unlink only, never follow.
                        if ((attrs & FileAttributes.Directory) != 0)
                            Directory.Delete(item, false);
                        else
                            File.Delete(item);
                        continue;
                    }
                    if ((attrs & FileAttributes.Directory) != 0)
                    {
                        // Stops at the first failure and leaves the rest of the tree in place.
                        if (!DeleteTree(item)) return false;
                    }
                    else
                    {
                        // File.Delete throws on read-only files, so the flag is cleared first.
                        if ((attrs & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(item, attrs & ~FileAttributes.ReadOnly);
                        File.Delete(item); // locked file: throws, caller counts a failure
                    }
                }
                // A non-recursive delete succeeds only once every entry above is gone.
                Directory.Delete(dir, false);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
