using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Cleans up build folders the host could not remove. The symlink-free paths are handed to
    /// <c>cmd.exe</c>, which removes them under the restricted token, with the kernel config rewritten
    /// so the removal is allowed. After 5 tries a path is dropped.
    ///
    /// Nothing here blocks a foreground operation: the Delete path gives the sandbox one bounded
    /// attempt and, when that does not finish, records the folder for the background pass; the
    /// background pass never waits for a busy sandbox. Recording never overwrites an older sighting
    /// of the same folder with a newer one — the oldest survives.
    /// </summary>
    public sealed class SandboxJanitor
    {
        private readonly SandboxJanitorDeps _d;
        private readonly LocalPaths _p;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
            IntPtr sa, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h,
            out BY_HANDLE_FILE_INFORMATION info);
        /// <summary>
        /// The native call fills this struct, so the field order and widths must match
        /// BY_HANDLE_FILE_INFORMATION. Each FILETIME is split into its low and high words.
        /// </summary>
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint Attributes;
            public uint CreationLow, CreationHigh;
            public uint AccessLow, AccessHigh;
            public uint WriteLow, WriteHigh;
            public uint VolumeSerialNumber;
            public uint SizeHigh, SizeLow;
            public uint NumberOfLinks;
            public uint IndexHigh, IndexLow;
        }
        private const uint FILE_READ_ATTRIBUTES = 0x80;
        /// <summary>
        /// The share mode allows read, write and delete together (0x1 | 0x2 | 0x4), so the open
        /// does not conflict with other handles.
        /// </summary>
        private const uint FILE_SHARE_ALL = 0x07;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        /// <summary>The holder name the clean-up passes use when they try to take the sandbox lock;
        /// a busy sandbox is skipped instead of waited for.</summary>

        public const string LockHolder = "prepare-clean";

        /// <summary>Where the pending list lives, under the local data folder: the paths of folders
        /// left for a later clean-up.</summary>
        public const string PendingFileName = "clean-pending.json";

        /// <summary>The wire format of the pending list; an unknown format reads as empty.</summary>
        public const int PendingVersion = 2;

        /// <summary>An upper bound on the entries kept, so the file cannot grow without limit.</summary>
        public const int MaxPending = 256;

        /// <summary>How many clean-up attempts a path gets before it is dropped; a path the task is
        /// using again or that is gone leaves the list without the attempt.</summary>
        public const int MaxTries = 5;

        /// <summary>The sandbox gets this long per command: enough for a large tree, short enough that
        /// a stuck agent cannot hold the sandbox lock for long.</summary>
        public static readonly TimeSpan RunTimeout = TimeSpan.FromSeconds(120);

        /// <summary>How long the foreground Delete waits for its bounded sandbox attempt before the
        /// folder is recorded for background clean-up instead.</summary>
        public static readonly TimeSpan DeleteBudget = TimeSpan.FromSeconds(180);

        /// <summary>The largest pending list that is read.</summary>
        private const int MaxFileBytes = 1 << 20;

        public SandboxJanitor(SandboxJanitorDeps d)
        {
            if (d == null) throw new ArgumentNullException("d");
            // The Paths value is required because every path check is made against its root.
            if (d.Paths == null) throw new ArgumentException("SandboxJanitorDeps.Paths is required");
            _d = d;
            _p = d.Paths;
        }

        /// <summary>How many sandbox commands the last Delete or pending pass ran, and how many target
        /// folders were gone after their command.</summary>
        public int LastRuns { get; private set; }

        public int LastRemoved { get; private set; }

        /// <summary>A staging name the agent creates for a session pack or its probe record.</summary>
        private const string StagingRx =
            "^[0-9]{1,12}-p?[0-9a-f]{7,8}\\.new-[0-9a-f]{8}$";
        /// <summary>The folder the shell creates before it sends a probe command.</summary>
        private const string ProbeRx = "^_probe-[0-9a-f]{8}$";
        /// <summary>A run's folder name — 32 lower hex.</summary>
        private const string JobIdRx = "^[0-9a-f]{32}$";
        /// <summary>A folder identity of a pending entry — the form ObjectId returns.</summary>
        private const string IdRx = "^[0-9a-f]{8}-[0-9a-f]{16}$";
        /// <summary>The only characters allowed in a path handed to cmd.exe: none of them has a special
        /// meaning on its command line (no quote, percent, ^, &amp;, |, &lt;, &gt;, space, tab or
        /// parenthesis).</summary>
        private const string CmdSafeRx =
            @"^[A-Za-z0-9._\\\-]{1,600}$";

        /// <summary>The target folders under a path that may be cleaned in the sandbox, each
        /// re-checked with symlink-free walks: a job's writable areas, a probe folder, a
        /// game-data staging folder, or the parent of such staging folders. Anything else ⇒
        /// empty.</summary>
        public static IList<string> Targets(LocalPaths p, string dir)
        {
            var res = new List<string>();
            if (p == null || string.IsNullOrEmpty(dir)) return res;
            var seg = Segments(p, dir);
            // The root itself, or a bare "work" or "gamedata", has fewer than two segments and
            // yields nothing.
            if (seg == null || seg.Length < 2) return res;
            try
            {
                if (Eq(seg[0], "work"))
                {
                    // A bare job folder expands to each of its writable areas; a three-segment
                    // path selects just the one area.
                    if (seg.Length == 2 && RpcArgs.FullMatch(JobIdRx, seg[1]))
                    {
                        foreach (string area in TaskRoot.WritableAreas)
                            AddTarget(p, res, "work", seg[1], area);
                    }
                    else if (seg.Length == 3 && RpcArgs.FullMatch(JobIdRx, seg[1]) && IsWritableArea(seg[2]))
                        AddTarget(p, res, "work", seg[1], seg[2]);
                    else if (seg.Length == 2 && RpcArgs.FullMatch(ProbeRx, seg[1]))
                        AddTarget(p, res, "work", seg[1]);
                }
                else if (Eq(seg[0], "gamedata") && Array.IndexOf(RpcArgs.Games, seg[1]) >= 0)
                {
                    if (seg.Length == 3 && RpcArgs.FullMatch(StagingRx, seg[2]))
                        AddTarget(p, res, "gamedata", seg[1], seg[2]);
                    else if (seg.Length == 2)
                    {
                        // The parent of staging folders; only folders whose *name* is a
                        // well-formed staging name are targets.
                        string parent = SafePath.Under(p.GameDataRoot, seg[1]);
                        // The parent is checked for links before it is enumerated, so a linked
                        // folder is never walked.
                        if (Directory.Exists(parent) && !SafeTree.AnyReparseUpTo(parent, p.Root))
                            foreach (string d in Directory.EnumerateDirectories(parent))
                            {
                                string leaf = Path.GetFileName(d);
                                if (RpcArgs.FullMatch(StagingRx, leaf))
                                    AddTarget(p, res, "gamedata", seg[1], leaf);
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("sandbox-clean: targets not computed ({0})", ex.GetType().Name);
                // On any failure, no targets are returned, never a partial list.
                res.Clear();
            }
            return res;
        }

        /// <summary>True when <paramref name="path"/> has the exact shape of a single target
        /// (pending entries are re-checked against it, so a hand-edited list cannot widen anything).</summary>
        public static bool IsTargetShape(LocalPaths p, string path)
        {
            if (p == null || string.IsNullOrEmpty(path)) return false;
            var seg = Segments(p, path);
            if (seg == null) return false;
            // Only single-folder shapes are accepted here. A bare job folder or game folder, which
            // Targets would expand, is not accepted.
            if (seg.Length == 3 && Eq(seg[0], "work") && RpcArgs.FullMatch(JobIdRx, seg[1])
                    && IsWritableArea(seg[2]))
                return true;
            if (seg.Length == 2 && Eq(seg[0], "work") && RpcArgs.FullMatch(ProbeRx, seg[1]))
                return true;
            if (seg.Length == 3 && Eq(seg[0], "gamedata") && Array.IndexOf(RpcArgs.Games, seg[1]) >= 0
                    && RpcArgs.FullMatch(StagingRx, seg[2]))
                return true;
            return false;
        }

        private static bool IsWritableArea(string name)
        {
            foreach (string a in TaskRoot.WritableAreas)
                if (string.Equals(a, name, StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool Eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // The segments below the task root of an absolute path, or null when the path is outside it
        // or contains an unsafe segment.
        private static string[] Segments(LocalPaths p, string dir)
        {
            string full = SandboxRig.Normalize(dir);
            if (full == null) return null;
            string root = p.Root.TrimEnd(Path.DirectorySeparatorChar);
            // The root is trimmed and a separator appended, so a sibling such as C:\Tasks2 does
            // not match a root C:\Tasks.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return null;
            string rest = full.Substring(root.Length + 1);
            if (rest.Length == 0) return null;
            var seg = rest.Split(Path.DirectorySeparatorChar);
            foreach (string s in seg)
                if (!SafePath.IsSafeSegment(s) || s == "." || s == "..") return null;
            return seg;
        }

        private static string JobOf(LocalPaths p, string path)
        {
            var seg = Segments(p, path);
            if (seg == null || seg.Length != 3 || !Eq(seg[0], "work") || !RpcArgs.FullMatch(JobIdRx, seg[1]))
                return null;
            return seg[1];
        }

        /// <summary>Adds one existing, reparse-free path under the task root (re-checked here).</summary>
        private static void AddTarget(LocalPaths p, List<string> res, params string[] parts)
        {
            string full = SafePath.Under(p.Root, parts);
            // A folder already in the list is compared case-insensitively and added only once.
            if (!Directory.Exists(full) || SafeTree.AnyReparseUpTo(full, p.Root))
                return;
            foreach (string existing in res)
                if (Eq(existing, full)) return;
            res.Add(full);
        }

        /// <summary>The path the sandbox command is given for a target, relative to the probe folder
        /// two levels below the task root; null when that cannot be an argument.</summary>
        private static string RelativeForCmd(LocalPaths p, string target)
        {
            string root = p.Root.TrimEnd(Path.DirectorySeparatorChar);
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return null;
            // The prefix climbs from the probe folder (work\_probe-xxxxxxxx, two levels below the
            // root) back to the root, because cmd runs with the probe as its working folder. For
            // example, root C:\T and target C:\T\work\<id>\<area> give ..\..\work\<id>\<area>.
            string rel = @"..\..\" + target.Substring(root.Length + 1);
            // Only the part below the root is checked, so a root containing spaces or other
            // special characters does not matter; a target whose own segments fail the pattern
            // gets no sandbox command.
            if (!RpcArgs.FullMatch(CmdSafeRx, rel)) return null;
            return rel;
        }

        /// <summary>A stable identity of a directory, "{volume serial:8 lower hex}-{volume-local file
        /// index:16 lower hex}" — it tells a path that was removed and created again from the one that
        /// was recorded. Null when the identity cannot be read, or the path is not a plain directory.</summary>
        internal static string ObjectId(string dir)
        {
            try
            {
                string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
                // BACKUP_SEMANTICS is required to open a directory handle at all.
                // OPEN_REPARSE_POINT opens a link itself rather than its target, so a link reports
                // its own attributes and is rejected below.
                using (SafeFileHandle h = CreateFileW(SafeTree.LongPath(full), FILE_READ_ATTRIBUTES,
                    FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
                    FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;
                    BY_HANDLE_FILE_INFORMATION info;
                    if (!GetFileInformationByHandle(h, out info))
                        return null;
                    if ((info.Attributes & FILE_ATTRIBUTE_DIRECTORY) == 0 ||
                        (info.Attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                        return null;
                    // IndexHigh then IndexLow, each as 8 hex digits, form the 16-digit file index.
                    // For example, serial 1a2b3c4d with index high 1 and low 2f gives
                    // "1a2b3c4d-000000010000002f", the form IdRx accepts.
                    return info.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + "-" +
                           info.IndexHigh.ToString("x8", CultureInfo.InvariantCulture) +
                           info.IndexLow.ToString("x8", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Removes <paramref name="dir"/> (a probe, a staging folder, or a job / game-data
        /// folder under the task root). Returns true when it is gone. When it is left behind and
        /// <paramref name="record"/> is set, the folder is recorded for the background clean-up.</summary>
        public bool Delete(string dir, bool record)
        {
            return Delete(dir, record, CancellationToken.None);
        }

        /// <summary>As <see cref="Delete(string,bool)"/>, but the sandbox attempt can be cancelled;
        /// the caller's cancellation is rethrown.</summary>
        public bool Delete(string dir, bool record, CancellationToken ct)
        {
            if (UserDelete(dir)) return true;  // a plain removal usually suffices; no sandbox work
            var leftSandbox = new List<string>();
            foreach (string target in Targets(_p, dir))
            {
                // A path rejected here is not sent to the sandbox, but it can still be recorded
                // below; the background pass rejects it again for the same reason.
                if (RelativeForCmd(_p, target) == null)
                    Log.Warn("sandbox-clean: a folder path is not safe for the command line; not cleaned in the sandbox");
                else if (!Contains(leftSandbox, target))
                    leftSandbox.Add(target);
            }
            if (leftSandbox.Count > 0)
            {
                if (!UsableNow())
                    Log.Write("sandbox-clean: the sandbox is not usable now; a folder is kept");
                else
                {
                    // No waiting at all: a busy sandbox keeps the folder instead.
                    IDisposable busy = TryLock();
                    if (busy == null)
                        Log.Write("sandbox-clean: the sandbox is busy; a folder is kept");
                    else
                    {
                        try
                        {
                            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                // The budget covers the whole pass, while RunTimeout covers each
                                // command. With three slow targets at 120 s each, 360 s would be
                                // needed, so the 180 s budget stops the pass during the second
                                // command.
                                cts.CancelAfter(Budget());
                                try
                                {
                                    // This blocks the calling thread. The awaits inside the pass
                                    // use ConfigureAwait(false), so their continuations do not
                                    // need the caller's context.
                                    SandboxPassAsync(leftSandbox, false, cts.Token).GetAwaiter().GetResult();
                                }
                                catch (OperationCanceledException)
                                {
                                    // The budget expired: the folder stays for a later clean-up.
                                    // The caller's own cancellation is not swallowed.
                                    if (ct.IsCancellationRequested) throw;
                                    Log.Warn("sandbox-clean: the clean-up in the sandbox took longer than {0} s; stopped",
                                        (int)Budget().TotalSeconds);
                                }
                            }
                        }
                        finally { busy.Dispose(); }
                    }
                }
            }
            // A second plain removal clears whatever the sandbox command left that the user
            // account can remove.
            if (UserDelete(dir)) return true;
            // A folder is recorded only when it is still present after both removals.
            if (record) RecordPending(_p, dir);
            return false;
        }

        private static TimeSpan Budget()
        {
            return DeleteBudget;
        }

        /// <summary>A removal in the user's own account; true when nothing is left afterwards.</summary>
        private static bool UserDelete(string dir)
        {
            // A removal error is not reported as such; the result depends only on whether anything
            // remains.
            try { SafeTree.Delete(dir); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException)
            {
                // A path that cannot be handled normally: say whether anything is left.
                return !Exists(dir);
            }
            return !Exists(dir);
        }

        /// <summary>Whether the sandbox can run a command now: a runner is set, the kernel is installed,
        /// and the machine record and sandbox accounts are in order.</summary>
        private bool UsableNow()
        {
            if (_d.Run == null) return false;
            try
            {
                if (_d.KernelInstalled != null && !_d.KernelInstalled()) return false;
                // A Usable override replaces the machine-record and account checks entirely.
                if (_d.Usable != null) return _d.Usable();
                MachineRecord m = Machine.Load(_p);
                if (m == null || m.State != "ready") return false;
                string why;
                // The "no_record" reason counts as not usable even when the check itself passes.
                return Machine.SandboxAccountsOk(m, SandboxAccounts.Current.Query(), out why) && why != "no_record";
            }
            catch (Exception)
            {
                // Any failure while checking reads as not usable, so the folder is kept.
                return false;
            }
        }

        /// <summary>Runs one <c>cmd.exe</c> removal per existing target under the restricted token,
        /// inside a fresh probe folder, then removes the probe folder and reaps leftover processes.
        /// Returns the targets whose command ran. In background mode the pass stops when a local build
        /// or an authorization starts.</summary>
        private async Task<List<string>> SandboxPassAsync(List<string> targets, bool background, CancellationToken ct)
        {
            var ran = new List<string>();
            string probe = null;
            int removed = 0;
            OperationCanceledException stopped = null;
            try
            {
                probe = _p.NewProbeWork();
                // The config is written for all targets before the first command, including
                // targets that are already gone.
                WriteConfig(probe, targets);
                string cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                foreach (string target in targets)
                {
                    ct.ThrowIfCancellationRequested();
                    if (background && BusyNow())
                    {
                        Log.Write("sandbox-clean: a local build or an authorization started; the rest is kept for later");
                        break;
                    }
                    // A target that has already vanished gets no command and is not reported as
                    // run.
                    if (!Exists(target)) continue;
                    // The relative path passed CmdSafeRx, so it needs no quoting.
                    var call = new SandboxCall
                    {
                        Profile = "wtm_local",
                        Argv = new List<string>
                        {
                            cmd, "/d", "/c", "rd", "/s", "/q", RelativeForCmd(_p, target)
                        },
                        Cwd = probe,
                        Timeout = RunTimeout,
                        JobId = null
                    };
                    SandboxRun r = await _d.Run(call, ct).ConfigureAwait(false);
                    // The target is added before the result is checked, so a command that failed
                    // to start still counts as run; in the background pass that costs the entry
                    // one try.
                    ran.Add(target);
                    if (r == null || r.StartError != null)
                    {
                        Log.Warn("sandbox-clean: the clean-up command did not start ({0})", r == null ? "?" : r.StartError);
                        // After a start failure, the remaining targets are not attempted in this
                        // pass.
                        break;
                    }
                    // A cancelled run becomes a cancellation, which is rethrown only after the
                    // counters and the probe folder are handled.
                    if (r.Cancelled) throw new OperationCanceledException(ct);
                    if (r.TimedOut)
                        Log.Warn("sandbox-clean: the clean-up command timed out");
                    if (!Exists(target)) removed++;
                }
            }
            catch (OperationCanceledException ex)
            {
                // Raised at the end, after the counters are set and the probe folder is removed.
                stopped = ex;
            }
            catch (BridgeError ex)
            {
                Log.Write("sandbox-clean: the sandbox is not usable now ({0}); folders kept for later", ex.Code);
            }
            catch (Exception ex)
            {
                Log.Warn("sandbox-clean: the clean-up in the sandbox failed ({0})", ex.GetType().Name);
            }
            // The counters are set even when the pass failed or was cancelled.
            LastRuns = ran.Count;
            LastRemoved = removed;
            if (probe != null)
                try { _p.DeleteProbeWork(probe); } catch (Exception) { }
            // A command that ran may have left processes behind; they are reaped.
            if (ran.Count > 0 && _d.Reap != null)
            {
                // Reaping ignores the caller's token, so processes are still reaped after a
                // cancellation.
                try { await _d.Reap("clean", CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { Log.Warn("sandbox-clean: leftover processes not cleaned ({0})", ex.GetType().Name); }
            }
            Log.Write("sandbox-clean: ran {0} command(s) in the sandbox; {1} of {2} folder(s) gone afterwards",
                (object)ran.Count, (object)removed, (object)targets.Count);
            if (stopped != null) throw stopped;
            return ran;
        }

        /// <summary>Writes the kernel config for a removal pass: the probe folder and the targets are
        /// writable, the deny entries apply, and the catalog is omitted while it does not exist. The
        /// denies written are merged into the record of denies applied.</summary>
        private void WriteConfig(string probe, List<string> targets)
        {
            var ki = new KernelConfigInput
            {
                KernelHome = _p.KernelHome,
                Model = "wtm-std", Effort = "low", Summary = "none",
                Port = SandboxRig.Port,
                Env = new Expanded()
            };
            ki.Env.SandboxWrite.Add(probe);
            foreach (string t in targets) ki.Env.SandboxWrite.Add(t);
            ki.Deny = _p.DenyEntries();
            ki.ExtraDeny = _p.ExtraDenyEntries();
            // The catalog is omitted only while the file does not exist.
            ki.OmitCatalog = !File.Exists(_p.CatalogFile);
            KernelConfig kc = _d.Config ?? new KernelConfig();
            kc.WriteConfig(_p.KernelHome, kc.Render(ki));
            var applied = new List<string>(ki.Deny);
            applied.AddRange(ki.ExtraDeny);
            // The config is already written at this point; a failed merge is only logged.
            try { DenyApplied.Merge(_p, applied); }
            catch (Exception ex) { Log.Warn("sandbox-clean: deny-applied.json not updated ({0})", ex.GetType().Name); }
        }

        private sealed class PendingItem
        {
            public string Path;
            public long At;       // Unix milliseconds when first recorded (kept on later sightings)
            public int Tries;     // background attempts so far
            public string Id;     // the folder's identity at recording (<see cref="ObjectId"/>)
        }

        private sealed class Tally
        {
            public int Waiting;       // entries whose run is in use; kept for later
            public bool Busy;         // a local build or an authorization started; later runs stopped
            public bool NotUsable;    // the sandbox was not usable before a removal
            public readonly List<PendingItem> Dropped = new List<PendingItem>();
            public readonly List<PendingItem> Tried = new List<PendingItem>();
        }

        /// <summary>Guards every read-modify-write of the pending list.</summary>
        private static readonly object FileGate = new object();
        /// <summary>UTF-8 without a byte-order mark.</summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>Background clean-up of recorded paths. The sandbox lock is tried once without
        /// waiting; a busy sandbox or a running local build leaves the paths recorded for later. The
        /// list is re-read and rewritten under its lock; the work in between never holds it.</summary>
        /// <returns>Roughly how many folders were gone by the end.</returns>
        public async Task<int> RetryPendingAsync(string why, CancellationToken ct)
        {
            int before;
            // The count is taken under the gate, so an empty list returns before any busy check or
            // lock.
            lock (FileGate) before = LoadPending(_p).Count;
            if (before == 0) return 0;
            if (BusyNow())
            {
                Log.Write("sandbox-clean: a local build or an authorization is in progress; {0} pending folder(s) kept for later",
                    (object)before);
                return 0;
            }
            // A failure to take the lock reads as null, the same as busy.
            IDisposable sandbox = TryLock();
            if (sandbox == null)
            {
                Log.Write("sandbox-clean: the sandbox is busy; {0} pending folder(s) kept for later", (object)before);
                return 0;
            }
            var tally = new Tally();
            Exception stopped = null;
            int gone = 0, kept = 0, dropped = 0, gaveUp = 0;
            try
            {
                try
                {
                    await RetryLockedAsync(tally, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    stopped = ex;
                }
                catch (Exception ex)
                {
                    Log.Warn("sandbox-clean: the pending clean-up failed ({0})", ex.GetType().Name);
                }
                try
                {
                    // Apply runs even after a cancellation or a failed pass, so the tries and
                    // drops from the work already done are saved. It re-reads the list under the
                    // lock, so entries recorded during the pass are kept.
                    lock (FileGate) Apply(tally, out gone, out kept, out dropped, out gaveUp);
                }
                catch (Exception ex)
                {
                    Log.Warn("sandbox-clean: the pending list could not be rewritten ({0})", ex.GetType().Name);
                }
            }
            finally { sandbox.Dispose(); }
            Log.Write("sandbox-clean: pending clean-up ({0}): {1} removed, {2} left, {3} dropped, {4} given up",
                Word(why), gone, kept, dropped, gaveUp);
            if (gaveUp > 0)
                Log.Warn("sandbox-clean: {0} folder(s) could not be removed even inside the sandbox; they stay on disk", gaveUp);
            // A cancellation is rethrown only after the list is rewritten and the lock released.
            if (stopped != null) throw stopped;
            return gone;
        }

        /// <summary>One pass over the pending list: each entry is judged first; the live ones get a
        /// plain removal, and what is left runs in the sandbox unless a build started or the sandbox
        /// is not usable. Emptied parent folders are removed at the end.</summary>
        private async Task RetryLockedAsync(Tally t, CancellationToken ct)
        {
            if (BusyNow())
            {
                t.Busy = true;
                Log.Write("sandbox-clean: a local build or an authorization started; the pending folders are kept for later");
                return;
            }
            List<PendingItem> all;
            lock (FileGate) all = LoadPending(_p);
            var live = new List<PendingItem>();
            foreach (PendingItem item in all)
            {
                // Missing entries are not judged here; Apply counts them as gone.
                if (!Exists(item.Path)) continue;
                string up = Judge(item);
                if (up == null) live.Add(item);
                else if (up == "in_use") t.Waiting++;
                else { t.Dropped.Add(item); Log.Write("sandbox-clean: a pending folder is not cleaned ({0}); dropped from the list", up); }
            }
            if (live.Count == 0) return;
            var user = new List<PendingItem>();
            foreach (PendingItem item in live)
            {
                ct.ThrowIfCancellationRequested();
                if (BusyNow()) { t.Busy = true; break; }
                // Only entries a plain removal could not clear go on to the sandbox.
                if (!UserDelete(item.Path)) user.Add(item);
            }
            if (user.Count > 0 && !t.Busy)
            {
                var targets = new List<string>();
                foreach (PendingItem item in user)
                {
                    // Targets must still return exactly this path: it exists and has no reparse
                    // point up to the root. Entries that fail here are not sent to the sandbox, so
                    // they are not charged a try.
                    if (Targets(_p, item.Path).Count == 1 && RelativeForCmd(_p, item.Path) != null)
                        targets.Add(item.Path);
                }
                // A local build may have started while the targets were being worked out.
                if (BusyNow()) t.Busy = true;
                else if (targets.Count > 0)
                {
                    // Unusable leaves every remaining entry as it is, with no try charged.
                    if (!UsableNow())
                    {
                        t.NotUsable = true;
                        Log.Write("sandbox-clean: the sandbox is not usable now; {0} pending folder(s) kept as they are", (object)user.Count);
                    }
                    else
                    {
                        // Only entries whose command ran are charged a try. A plain removal
                        // follows, because the sandbox may have cleared only the parts the user
                        // could not remove.
                        List<string> ran = await SandboxPassAsync(targets, true, ct).ConfigureAwait(false);
                        foreach (PendingItem item in user)
                            if (Contains(ran, item.Path)) { t.Tried.Add(item); UserDelete(item.Path); }
                    }
                }
            }
            // Entries removed by either the plain or the sandbox removal may leave their parent
            // empty.
            foreach (PendingItem item in live)
                if (!Exists(item.Path)) RemoveContainerIfEmpty(item.Path);
        }

        /// <summary>Why a pending entry must not be cleaned now, or null when it may be.</summary>
        private string Judge(PendingItem it)
        {
            if (!IsTargetShape(_p, it.Path)) return "shape";
            if (Targets(_p, it.Path).Count != 1) return "link";
            string id = ObjectId(it.Path);
            // A path that exists but is no longer a plain directory has no identity and is also
            // treated as replaced, which drops it.
            if (id == null || !string.Equals(id, it.Id, StringComparison.Ordinal)) return "replaced";
            // Only a writable area of a job (three segments) has a job. Probe and game-data
            // entries skip the in-use and reuse checks.
            string job = JobOf(_p, it.Path);
            if (job != null)
            {
                // A job in use keeps its entry without charging a try; the later checks are not
                // reached.
                if (InUseJob(job)) return "in_use";
                if (RanSince(job, it.At)) return "reused";
            }
            return null;
        }

        // True when the run's kernel record was updated after the entry was recorded; an unreadable
        // record counts as a run.
        private bool RanSince(string job, long at)
        {
            try
            {
                // With no private folder for the job, nothing can have run there, so the entry
                // stays eligible.
                if (!Directory.Exists(_p.JobPrivate(job))) return false;
                KernelRecord k = RunRecord.Load(_p, job).Kernel;
                return k != null && k.UpdatedAt.HasValue && k.UpdatedAt.Value > at;
            }
            catch (Exception)
            {
                // An unreadable record is treated as a run, so the entry is dropped ("reused")
                // rather than risk removing files of a new run.
                return true;
            }
        }

        private bool InUseJob(string job)
        {
            if (_d.InUse == null) return false;
            try { return _d.InUse(job); }
            catch (Exception) { return true; }
        }

        private bool BusyNow()
        {
            if (_d.Busy == null) return false;
            try { return _d.Busy(); }
            catch (Exception) { return true; }
        }

        private IDisposable TryLock()
        {
            try
            {
                return _d.AcquireLock != null ? _d.AcquireLock() : KernelHomeLock.TryEnter(LockHolder);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Removes the parent of a cleaned target when it is empty: a run's folder that is not in use,
        // or a game's data folder, re-checked shape-wise and reparse-free from the root down.
        private void RemoveContainerIfEmpty(string target)
        {
            try
            {
                string parent = Path.GetDirectoryName(target);
                var seg = parent == null ? null : Segments(_p, parent);
                // A probe target's parent is "work" alone (one segment), so it is never removed
                // here.
                if (seg == null || seg.Length != 2) return;
                bool isJob = Eq(seg[0], "work") && RpcArgs.FullMatch(JobIdRx, seg[1]);
                bool isGame = Eq(seg[0], "gamedata") && Array.IndexOf(RpcArgs.Games, seg[1]) >= 0;
                if (!isJob && !isGame) return;
                if (isJob && InUseJob(seg[1])) return;
                if (!Directory.Exists(parent) || SafeTree.AnyReparseUpTo(parent, _p.Root)) return;
                // Directory.Delete without recursion throws IOException for a non-empty folder;
                // that exception is caught below.
                Directory.Delete(parent);  // non-recursive: only an empty folder goes
            }
            catch (IOException) { }            // still holds content, or is busy
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
        }

        /// <summary>Rewrites the list from this pass's judgements and counters.</summary>
        private void Apply(Tally t, out int gone, out int kept, out int dropped, out int gaveUp)
        {
            gone = kept = dropped = gaveUp = 0;
            List<PendingItem> all = LoadPending(_p);
            var keep = new List<PendingItem>();
            foreach (PendingItem item in all)
            {
                // This also counts entries that were already gone before the pass began, which is
                // why the returned total is approximate.
                if (!Exists(item.Path)) { gone++; continue; }
                // A match needs both path and identity, so a folder recorded again under a new
                // identity during the pass is not affected by this pass's verdict.
                if (Has(t.Dropped, item)) { dropped++; continue; }
                if (Has(t.Tried, item))
                {
                    item.Tries++;
                    // For example, an entry at 4 tries that is tried again reaches 5 and is given
                    // up, leaving the list while the folder stays on disk.
                    if (item.Tries >= MaxTries) { gaveUp++; continue; }
                }
                keep.Add(item);
            }
            // The kept count includes entries still waiting for an in-use job and entries that
            // were not tried.
            kept = keep.Count;
            SavePending(_p, keep);
        }

        private static bool Has(List<PendingItem> l, PendingItem it)
        {
            foreach (PendingItem b in l)
                if (Eq(b.Path, it.Path) && string.Equals(b.Id, it.Id, StringComparison.Ordinal)) return true;
            return false;
        }

        // The reason word for the run log; anything unexpected is shown as "?".
        private static string Word(string why)
        {
            if (why == null || !RpcArgs.FullMatch("^[a-z0-9_-]{1,32}$", why)) return "?";
            return why;
        }

        private static bool Contains(List<string> l, string s)
        {
            foreach (string a in l)
                if (Eq(a, s)) return true;
            return false;
        }

        private static bool Exists(string p)
        {
            return !string.IsNullOrEmpty(p) &&
                   (Directory.Exists(p) || File.Exists(p) || SafeTree.IsReparsePoint(p));
        }

        /// <summary>The paths currently pending removal, as filtered for use (shape, no links).</summary>
        public static IList<string> Pending(LocalPaths p)
        {
            if (p == null) throw new ArgumentNullException("p");
            var res = new List<string>();
            lock (FileGate)
                foreach (PendingItem item in LoadPending(p)) res.Add(item.Path);
            return res;
        }

        /// <summary>Records the targets under <paramref name="dir"/> for background clean-up; a
        /// re-sighting of the same folder keeps the oldest record time. Only target shapes under the
        /// task root are recorded, and never more than <see cref="MaxPending"/> entries. Returns true
        /// if anything pending is now recorded.</summary>
        public static bool RecordPending(LocalPaths p, string dir)
        {
            if (p == null || string.IsNullOrEmpty(dir)) return false;
            string norm = SandboxRig.Normalize(dir);
            if (norm == null) return false;
            IList<string> targets = Targets(p, norm);
            if (targets.Count == 0) return false;
            int added = 0, sightings = 0;
            lock (FileGate)
            {
                List<PendingItem> all = LoadPending(p);
                foreach (string t in targets)
                {
                    // A target that is not a plain directory, or whose identity cannot be read, is
                    // skipped.
                    string id = ObjectId(t);
                    if (id == null) continue;
                    PendingItem existing = null;
                    foreach (PendingItem i in all)
                        if (Eq(i.Path, t)) { existing = i; break; }
                    // Same path and same identity is the same folder, so its first-recorded time
                    // and try count stay untouched.
                    if (existing != null && string.Equals(existing.Id, id, StringComparison.Ordinal))
                    {
                        sightings++;  // a second sighting of the same folder keeps its record time
                        continue;
                    }
                    // The old entry is removed before the capacity check, so a replacement reuses
                    // its slot even in a full list. The new entry starts with a new time and zero
                    // tries.
                    if (existing != null) all.Remove(existing);  // a same-named folder replaced by another
                    // Recording stops at the first folder that does not fit; any remaining targets
                    // of this call are not recorded.
                    if (all.Count >= MaxPending)
                    {
                        Log.Warn("sandbox-clean: the pending list is full ({0}); a folder was not recorded", (object)MaxPending);
                        break;
                    }
                    all.Add(new PendingItem { Path = t, At = SandboxRig.UnixMs(DateTime.UtcNow), Id = id });
                    added++;
                }
                if (added > 0)
                {
                    try { SavePending(p, all); }
                    catch (Exception ex)
                    {
                        Log.Warn("sandbox-clean: the pending list could not be written ({0})", ex.GetType().Name);
                        // A failed write returns false even when some targets were only
                        // re-sightings.
                        return false;
                    }
                }
            }
            if (added > 0)
                Log.Write("sandbox-clean: {0} folder(s) with sandbox leftovers kept for a later clean-up", (object)added);
            // True also when every target was already recorded, even though nothing was written.
            return added + sightings > 0;
        }

        /// <summary>Drops every pending entry under a run's folder — a new run is starting there, so a
        /// later background pass must not remove its files. Returns how many were dropped.</summary>
        public static int ForgetJob(LocalPaths p, string jobId)
        {
            if (p == null || jobId == null || !RpcArgs.FullMatch(JobIdRx, jobId)) return 0;
            try
            {
                int n;
                lock (FileGate)
                {
                    List<PendingItem> all = LoadPending(p);
                    // JobOf matches only three-segment work paths, so probe folders and game-data
                    // entries are never dropped here.
                    n = all.RemoveAll(it => string.Equals(JobOf(p, it.Path), jobId, StringComparison.OrdinalIgnoreCase));
                    if (n > 0)
                    {
                        SavePending(p, all);
                        Log.Write("sandbox-clean: {0} pending folder(s) of a task that runs again were dropped", (object)n);
                    }
                }
                return n;
            }
            catch (Exception ex)
            {
                Log.Warn("sandbox-clean: the pending list could not be updated ({0})", ex.GetType().Name);
                return 0;
            }
        }

        /// <summary>The file itself, read a bounded way and validated defensively: a broken, oversized,
        /// or wrongly-shaped file is treated as empty, and entries that are not target shapes or are
        /// duplicates are dropped.</summary>
        private static List<PendingItem> LoadPending(LocalPaths p)
        {
            var res = new List<PendingItem>();
            string file = PendingFile(p);
            try
            {
                if (!File.Exists(file)) return res;
                // A link anywhere from the local data folder down to the file makes the whole list
                // read as empty.
                if (SafeTree.AnyReparseUpTo(file, p.Local))
                {
                    Log.Warn("sandbox-clean: the pending list is not a plain file (ignored)");
                    return res;
                }
                // The size is checked before reading so an oversized file is never loaded. It is
                // checked again after reading because the file can change in between.
                long n = new FileInfo(file).Length;
                if (n == 0) return res;
                if (n > MaxFileBytes)
                {
                    Log.Warn("sandbox-clean: the pending list is too large (ignored)");
                    return res;
                }
                byte[] all = File.ReadAllBytes(file);
                if (all.Length == 0 || all.Length > MaxFileBytes)
                {
                    Log.Warn("sandbox-clean: the pending list is too large (ignored)");
                    return res;
                }
                JsonObject root = StrictJson.ParseObject(StrictJson.DecodeUtf8(all), PendingFileName);
                object ver, items;
                long v;
                var list = root.TryGetValue("items", out items) ? items as System.Collections.IList : null;
                // The root must hold exactly "v" and "items". A list longer than MaxPending
                // rejects the whole file rather than truncating it.
                if (root.Count != 2 || !root.TryGetValue("v", out ver) ||
                    !SandboxRig.ToLong(ver, out v) || v != PendingVersion || list == null ||
                    list.Count > MaxPending)
                {
                    Log.Warn("sandbox-clean: the pending list is not in the expected form (ignored)");
                    return res;
                }
                int bad = 0;
                foreach (object row in list)
                {
                    PendingItem item = ParseItem(p, row as System.Collections.Generic.IDictionary<string, object>);
                    bool duplicate = false;
                    // Duplicates are compared case-insensitively; the first occurrence wins.
                    if (item != null) foreach (PendingItem i in res) if (Eq(i.Path, item.Path)) { duplicate = true; break; }
                    if (item == null || duplicate) { bad++; continue; }
                    res.Add(item);
                }
                if (bad > 0)
                    Log.Warn("sandbox-clean: {0} entr(ies) of the pending list are not folders the shell itself would clean; dropped", (object)bad);
            }
            catch (FormatException)
            {
                Log.Warn("sandbox-clean: the pending list is not valid JSON (ignored)");
                res.Clear();
            }
            catch (IOException ex)
            {
                Log.Warn("sandbox-clean: the pending list could not be read ({0})", ex.GetType().Name);
                res.Clear();
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Warn("sandbox-clean: the pending list could not be read ({0})", ex.GetType().Name);
                res.Clear();
            }
            return res;
        }

        private static PendingItem ParseItem(LocalPaths p, System.Collections.Generic.IDictionary<string, object> d)
        {
            // Exactly four keys are required; an extra or missing key drops the entry.
            if (d == null || d.Count != 4) return null;
            object pathO, atO, triesO, idO;
            if (!d.TryGetValue("path", out pathO) || !d.TryGetValue("at", out atO) ||
                !d.TryGetValue("tries", out triesO) || !d.TryGetValue("id", out idO)) return null;
            string path = pathO as string, norm = path == null ? null : SandboxRig.Normalize(path);
            // The stored path must already be in normalized form (compared case-insensitively). A
            // differently spelled path is rejected, not rewritten.
            if (norm == null || !string.Equals(norm, path, StringComparison.OrdinalIgnoreCase) || !IsTargetShape(p, norm))
                return null;
            long at;
            if (!SandboxRig.ToLong(atO, out at) || at <= 0) return null;
            long tries;
            // Tries must fall in 0 to MaxTries - 1, since an entry that reaches MaxTries is never
            // written; this also makes the int cast below lossless.
            if (!SandboxRig.ToLong(triesO, out tries) || tries < 0 || tries >= MaxTries) return null;
            string id = idO as string;
            if (id == null || !RpcArgs.FullMatch(IdRx, id)) return null;
            return new PendingItem { Path = norm, At = at, Tries = (int)tries, Id = id };
        }

        /// <summary>Writes the list through <see cref="AtomicFile"/>; an empty list deletes the file.</summary>
        private static void SavePending(LocalPaths p, List<PendingItem> items)
        {
            string file = PendingFile(p);
            if (items.Count == 0)
            {
                // An empty list is stored as no file at all; LoadPending reads a missing file as
                // empty.
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception) { /* leaves a stale, harmless list */ }
                return;
            }
            var arr = new List<object>();
            foreach (PendingItem i in items)
            {
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                o["path"] = i.Path;
                o["at"] = i.At;
                o["tries"] = i.Tries;
                o["id"] = i.Id;
                arr.Add(o);
            }
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            root["v"] = PendingVersion;
            root["items"] = arr.ToArray();
            // The file is written as UTF-8 without a byte-order mark and ends with a newline.
            byte[] b = Utf8.GetBytes(SandboxRig.Json().Serialize(root) + "\n");
            AtomicFile.WriteAllBytes(file, b);
        }

        private static string PendingFile(LocalPaths p)
        {
            return SafePath.Under(p.Local, PendingFileName);
        }
    }
}
