/*
 * Runs a reap script inside the sandbox to stop leftover kernel processes, and records how each
 * run went. SandboxReaper.ReapAsync checks the reason and then runs one reap at a time behind a
 * one-slot semaphore. Each reap checks the runtime, other kernel processes of this user and the
 * optional usability probe, then launches the script through Exec in a new probe work directory
 * that a finally block deletes. The script's last stdout line gives the found and killed counts,
 * and Finish stores the report under _gate, counting skips and consecutive unclean reaps.
 * KernelHomeLock is a separate non-blocking process-wide gate, and SandboxSetupDeps only carries
 * delegates and settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Reaps run one at a time; the outcome counters are read and written only under _gate, so the
    /// properties can be polled from any thread.
    /// </summary>
    public sealed class SandboxReaper
    {
        /// <summary>Image name of the codex sandbox driver.</summary>
        public const string KernelExeName = "codex.exe";

        /// <summary>
        /// The reason string is checked in full and is also passed to the script after "--why", so
        /// it is limited to 1 to 32 lowercase letters, digits, underscores or hyphens.
        /// </summary>
        public const string WhyRx = @"^[a-z0-9_-]{1,32}$";

        /// <summary>Upper bound for the counts read from the kernel's last stdout
        /// line.</summary>
        private const int MaxCount = 1000000;

        private readonly LocalPaths _paths;
        private readonly Func<ProofRuntime> _runtime;
        /// <summary>
        /// Counts consecutive unclean reaps and resets to 0 on a clean one. Skips, a missing
        /// runtime and a failed usability probe leave it unchanged, because they reach Finish with
        /// a null dirty flag.
        /// </summary>
        private int _dirty;
        private int _skipped;
        /// <summary>
        /// Replaced as a whole on every finished reap, including skipped and early-error ones. A
        /// cancelled reap leaves it as it was.
        /// </summary>
        private ReapReport _last;

        private readonly SemaphoreSlim _one = new SemaphoreSlim(1, 1);
        private readonly object _gate = new object();

        /// <summary>
        /// Internal and settable, so another runner can be swapped in. Its result is read for
        /// Cancelled, StartError, TimedOut, ExitCode and LastLine.
        /// </summary>
        internal Func<SandboxExecInput, CancellationToken, Task<SandboxRun>> Exec = SandboxExec.RunAsync;

        /// <summary>Image paths of the kernel executable's processes owned by
        /// this user.</summary>
        internal Func<IList<string>> ListOwnKernels = DefaultListOwnKernels;

        /// <param name="paths">Client work area.</param>
        public SandboxReaper(LocalPaths paths, Func<ProofRuntime> runtime)
        {
            // Both dependencies are required up front. The runtime factory is called again on
            // every reap rather than once here.
            if (paths == null) throw new ArgumentNullException("paths");
            if (runtime == null) throw new ArgumentNullException("runtime");
            _paths = paths;
            _runtime = runtime;
        }

        /// <summary>Probe whether the sandbox is usable; null skips the
        /// check.</summary>
        public Func<bool> SandboxUsable { get; set; }

        /// <summary>Reaps skipped because another instance of the kernel was
        /// running.</summary>
        public int SkippedCount { get { lock (_gate) { return _skipped; } } }

        /// <summary>Last reap outcome; null before the first reap.</summary>
        public ReapReport Last { get { lock (_gate) { return _last; } } }

        /// <summary>Two or more consecutive reaps were not clean.</summary>
        public bool Unclean { get { lock (_gate) { return _dirty >= 2; } } }

        /// <summary>Exactly one reap since the last clean one was not
        /// clean.</summary>
        public bool NeedsRetry { get { lock (_gate) { return _dirty == 1; } } }

        /// <summary>
        /// Default for ListOwnKernels: every process with the kernel image name that belongs to the
        /// current user.
        /// </summary>
        private static IList<string> DefaultListOwnKernels()
        {
            return OwnProcessPaths(KernelExeName);
        }

        /// <summary>
        /// This method is not async, so an invalid reason throws straight to the caller before any
        /// waiting starts. The returned task yields the number of processes the script reports as
        /// killed.
        /// </summary>
        public Task<int> ReapAsync(string why, CancellationToken ct)
        {
            if (why == null || !RpcArgs.FullMatch(WhyRx, why))
                throw new ArgumentException("SandboxReaper: why must match " + WhyRx);
            return ReapLockedAsync(why, ct);
        }

        private async Task<int> ReapLockedAsync(string why, CancellationToken ct)
        {
            // If cancellation happens while waiting, the wait throws before the try block, so
            // Release runs only for a slot that was actually taken.
            await _one.WaitAsync(ct).ConfigureAwait(false);
            try { return await ReapCoreAsync(why, ct).ConfigureAwait(false); }
            finally { _one.Release(); }
        }

        private async Task<int> ReapCoreAsync(string why, CancellationToken ct)
        {
            var rep = new ReapReport { Why = why };
            var sw = Stopwatch.StartNew();
            ProofRuntime rt;
            // An exception from the factory becomes a null runtime, which the Missing check below
            // reports as Error "runtime" without throwing.
            try { rt = _runtime(); }
            catch (Exception) { rt = null; }
            if (ProofRuntime.Missing(rt, false) != null)
            {
                rep.Error = "runtime";
                return Finish(rep, sw, null);
            }
            // A kernel of this user outside our kernel directory counts as another instance, and
            // the reap is skipped rather than risk touching its processes.
            if (OtherKernelRunning(rt))
            {
                rep.Skipped = true;
                Log.Write("sandbox-reaper: skipped ({0}): another instance of the build engine is running for this user", why);
                return Finish(rep, sw, null);
            }
            // Copied to a local so a concurrent set of the property cannot change the delegate
            // between the null check and the call. A throwing probe counts as not usable.
            var usable = SandboxUsable;
            if (usable != null)
            {
                bool u;
                try { u = usable(); }
                catch (Exception) { u = false; }
                if (!u)
                {
                    rep.Error = "sandbox";
                    return Finish(rep, sw, null);
                }
            }
            // Checked here so a cancelled reap stops before any work directory is created.
            ct.ThrowIfCancellationRequested();
            string work = null;
            try
            {
                _paths.EnsureLayout();
                work = _paths.NewProbeWork();
                SandboxRig.WriteConfig(_paths, work);
                var input = Input(rt, why, work);
                // Awaited inside the try, so the probe directory is deleted whether the run
                // finishes, throws or is cancelled.
                var run = await Exec(input, ct).ConfigureAwait(false);
                if (run == null) rep.Error = "start";
                else
                {
                    // A cancelled run is turned into an OperationCanceledException. The catch
                    // below rethrows it, so Finish is skipped and neither Last nor the counters
                    // change.
                    if (run.Cancelled) throw new OperationCanceledException(ct);
                    rep.ExitCode = run.ExitCode;
                    if (run.StartError != null) rep.Error = "start";
                    else if (run.TimedOut) rep.Error = "timeout";
                    else
                    {
                        int found, killed;
                        if (!ParseLastLine(run.LastLine, out found, out killed)) rep.Error = "output";
                        else
                        {
                            rep.Found = found;
                            rep.Killed = killed;
                            // A missing exit code becomes -1 and therefore "exit". Codes 0, 1 and
                            // 3 are accepted. For example, exit 2 with a valid last line still
                            // records Found and Killed but sets Error "exit".
                            int code = run.ExitCode.HasValue ? run.ExitCode.Value : -1;
                            if (code != 0 && code != 1 && code != 3) rep.Error = "exit";
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // Only the exception type name is logged. The reap is then counted as unclean
                // through Error.
                rep.Error = "error";
                Log.Warn("sandbox-reaper: failed ({0})", e.GetType().Name);
            }
            finally { SandboxRig.DeleteProbe(_paths, work); }
            // Not clean when an error occurred or a found kernel survived.
            bool dirty = rep.Error != null || rep.Found > rep.Killed;
            if (dirty) Log.Warn("sandbox-reaper: not clean ({0}): found {1}, killed {2}, {3}", why, rep.Found, rep.Killed, rep.Error ?? "ran");
            return Finish(rep, sw, dirty);
        }

        /// <summary>
        /// Builds the run request: the kernel executable runs Python in isolated mode with UTF-8
        /// mode and no bytecode writing, executes the reap script with the reason, and gets the
        /// probe directory as its working directory and the configured reap timeout in seconds.
        /// </summary>
        internal SandboxExecInput Input(ProofRuntime rt, string why, string cwd)
        {
            return new SandboxExecInput
            {
                KernelExe = rt.KernelExe,
                KernelHome = _paths.KernelHome,
                Profile = "wtm_local",
                Argv = new List<string> { rt.PythonExe, "-I", "-X", "utf8", "-B", rt.ReapScript, "--why", why },
                Cwd = cwd,
                TempDir = _paths.EnsureKTmpProbe(),
                Timeout = TimeSpan.FromSeconds(LocalConfig.ReapTimeoutS),
                JobId = null
            };
        }

        /// <summary>
        /// Measures the time, then publishes the report under the lock. A null dirty flag leaves
        /// _dirty unchanged, false resets it and true increments it. The return value is
        /// rep.Killed, which stays at its default when no counts were parsed.
        /// </summary>
        private int Finish(ReapReport rep, Stopwatch sw, bool? dirty)
        {
            rep.ElapsedMs = sw.ElapsedMilliseconds;
            lock (_gate)
            {
                _last = rep;
                if (rep.Skipped) _skipped++;
                if (dirty == true) _dirty++;
                else if (dirty == false) _dirty = 0;
            }
            return rep.Killed;
        }

        /// <summary>True while a kernel process of this user runs that is not
        /// our own kernel. Treated as busy when the process list cannot be
        /// read.</summary>
        private bool OtherKernelRunning(ProofRuntime rt)
        {
            // A failed or null process list counts as busy, so the reap is skipped. An empty list,
            // or one holding only our own kernel images, allows it.
            IList<string> imgs;
            try { imgs = ListOwnKernels(); }
            catch (Exception e) { Log.Warn("sandbox-reaper: process list failed ({0})", e.GetType().Name); return true; }
            if (imgs == null) return true;
            foreach (var im in imgs)
                if (!IsOurKernel(im, rt)) return true;
            return false;
        }

        /// <summary>Parses the reap script's last stdout line, a JSON object with
        /// the found and killed counts.</summary>
        internal static bool ParseLastLine(string line, out int found, out int killed)
        {
            // Outputs are zeroed first, so every false return leaves found and killed at 0.
            found = killed = 0;
            // Over-long lines are rejected before parsing, which keeps the parse bounded.
            if (string.IsNullOrEmpty(line) || line.Length > 256) return false;
            JsonObject o;
            object fv, kv;
            long f, k;
            try { o = StrictJson.ParseObject(line.Trim(), "reap"); }
            catch (FormatException) { return false; }
            if (!o.TryGetValue("found", out fv) || !o.TryGetValue("killed", out kv)) return false;
            if (!SandboxRig.ToLong(fv, out f) || !SandboxRig.ToLong(kv, out k)) return false;
            // Requires 0 ≤ killed ≤ found ≤ MaxCount, so both casts to int are safe. For example,
            // {"found":2,"killed":3} is rejected as "output".
            if (f < 0 || k < 0 || k > f || f > MaxCount) return false;
            found = (int)f;
            killed = (int)k;
            return true;
        }

        /// <summary>Is this image our kernel executable or inside our kernel
        /// directory?</summary>
        public static bool IsOurKernel(string imagePath, ProofRuntime rt)
        {
            // An image matches when it equals the kernel executable or lies below the kernel
            // directory. Both sides are normalized and compared without regard to case.
            if (rt == null) return false;
            string img = SandboxRig.Normalize(imagePath);
            if (img == null) return false;
            string exe = SandboxRig.Normalize(rt.KernelExe);
            string kernelDir = SandboxRig.Normalize(rt.KernelDir);
            if (exe != null && string.Equals(img, exe, StringComparison.OrdinalIgnoreCase)) return true;
            // The added backslash stops sibling prefixes from matching. For example, with kernel
            // directory C:\k the image C:\k2\a.exe does not match, but C:\k\bin\a.exe does.
            if (kernelDir != null && img.StartsWith(kernelDir + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Image paths of every process named <paramref name="exeName"/>
        /// (case-insensitive), owned by the current user.</summary>
        public static IList<string> OwnProcessPaths(string exeName)
        {
            if (String.IsNullOrEmpty(exeName)) throw new ArgumentException("exeName");
            var paths = new List<string>();
            SecurityIdentifier me;
            // The current user's SID, compared with each matching process's token user below.
            using (var wi = WindowsIdentity.GetCurrent()) me = wi.User;
            IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // A failed snapshot throws. OtherKernelRunning catches this and treats it as busy.
            if (snap == InvalidHandle || snap == IntPtr.Zero)
                throw new InvalidOperationException("SandboxReaper: process snapshot failed (" + Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            try
            {
                var e = new PROCESSENTRY32W();
                // The Toolhelp API requires dwSize to be set before the first call.
                e.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W));
                if (!Process32FirstW(snap, ref e)) return paths;
                do
                {
                    // szExeFile holds only the file name, so this filter is by name. The owner and
                    // the full path are checked afterwards.
                    if (!String.Equals(e.szExeFile, exeName, StringComparison.OrdinalIgnoreCase)) continue;
                    IntPtr ph = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, e.th32ProcessID);
                    if (ph == IntPtr.Zero) continue; // not ours / access denied
                    try
                    {
                        SecurityIdentifier owner = TokenOwner(ph);
                        // Processes whose owner cannot be read or differs from the current user
                        // are dropped.
                        if (owner == null || !owner.Equals(me)) continue;
                        var sb = new StringBuilder(1024);
                        uint len = (uint)sb.Capacity;
                        // On the call, len holds the buffer size in characters, and afterwards the
                        // length written. A failed query still adds an empty path, so the process
                        // is not silently ignored.
                        paths.Add(QueryFullProcessImageNameW(ph, 0, sb, ref len) ? sb.ToString(0, (int)len) : "");
                    }
                    finally { CloseHandle(ph); }
                } while (Process32NextW(snap, ref e));
            }
            finally { CloseHandle(snap); }
            return paths;
        }

        /// <summary>
        /// Returns the user SID from a process token, or null when the token cannot be opened, the
        /// size looks wrong or the SID is malformed.
        /// </summary>
        private static SecurityIdentifier TokenOwner(IntPtr process)
        {
            IntPtr token;
            if (!OpenProcessToken(process, TOKEN_QUERY, out token)) return null; // not ours / access denied
            try
            {
                int need;
                // The first call passes no buffer and is used only to learn the needed size. Sizes
                // outside 1 to 4096 bytes are refused.
                GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out need);
                if (need <= 0 || need > 4096) return null;
                IntPtr buf = Marshal.AllocHGlobal(need);
                IntPtr sidp;
                try
                {
                    if (!GetTokenInformation(token, TokenUser, buf, need, out need)) return null;
                    sidp = Marshal.ReadIntPtr(buf); // TOKEN_USER.User.Sid
                    // The SID pointer points into buf, so the SecurityIdentifier is built before
                    // the finally frees buf.
                    return new SecurityIdentifier(sidp);
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch (ArgumentException) { return null; } // malformed SID; not ours
            finally { CloseHandle(token); }
        }

        /// <summary>
        /// Sequential Unicode layout matching the Win32 PROCESSENTRY32W record. szExeFile is a
        /// fixed 260-character field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32W
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        private const uint TH32CS_SNAPPROCESS = 0x00000002;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
        private const uint TOKEN_QUERY = 0x0008;
        private const int TokenUser = 1;

        /// <summary>
        /// The Win32 INVALID_HANDLE_VALUE, which CreateToolhelp32Snapshot returns on failure.
        /// </summary>
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot", SetLastError = true)]
        static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref uint size);
        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr buffer, int length, out int needed);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
    }

    /// <summary>Process-wide gate on the kernel home: at most one holder at a
    /// time.</summary>
    public static class KernelHomeLock
    {
        /// <summary>
        /// Guards _holder. A non-null holder means the gate is taken.
        /// </summary>
        private static readonly object G = new object();

        /// <summary>Who holds, for diagnostics.</summary>
        private static string _holder;

        /// <summary>Non-blocking. Null: busy.</summary>
        public static IDisposable TryEnter(string who)
        {
            // The check and the claim happen under one lock, so two callers can never both get a
            // releaser. An empty name is stored as "?" so that a held gate is never null.
            lock (G)
            {
                if (_holder != null) return null;
                _holder = String.IsNullOrEmpty(who) ? "?" : who;
            }
            // The gate is released only through this object.
            return new Releaser();
        }

        public static string Holder { get { lock (G) { return _holder; } } }

        private sealed class Releaser : IDisposable
        {
            private int _done;
            public void Dispose()
            {
                // Only the first Dispose clears the holder. A repeated Dispose does nothing and
                // cannot free a gate that someone else has taken since.
                if (Interlocked.Exchange(ref _done, 1) != 0) return;
                lock (G) _holder = null;
            }
        }
    }

    /// <summary>
    /// Carries paths, settings and delegates for sandbox setup as public fields. It has no logic of
    /// its own.
    /// </summary>
    public sealed class SandboxSetupDeps
    {
        public LocalPaths Paths;
        public Func<IProgress<StoreProgress>, CancellationToken, Task<RuntimeInfo>> EnsureRuntime;
        public Func<string> KernelVersion;
        public Func<string, string> KernelExe;
        public Func<string, IList<string>> KernelPathPrepend;
        public Func<IList<string>, IDisposable> Preflight;
        public Func<string, string> CheckAuthenticode;
        public Func<CancellationToken, Task<ProofResult>> Prove;
        public Func<string, CancellationToken, Task<int>> Reap;
        public Func<bool> InForeground;
        public Func<Eligibility> Eligibility;
        public Func<bool> NoPromptMachine;
        public Func<bool> AclOk;
        public Func<IDisposable> AcquireKernelLock;
        public Action<string, object> Emit;
        public Func<DateTime> Now;
        public string ShellVersion;
        public KernelConfig Config;
        public Action AfterReady;
        public Func<IList<string>> ReadableProbe;
    }
}
