using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Prepares this machine for local builds and keeps machine.json true: the eligibility gate,
    /// the runtime set, the kernel's signature, the kernel's own sandbox setup (its elevated
    /// first run creates the sandbox accounts; the user authorizes it), the read grants, the
    /// proof and a reap. It is also the one place a SandboxCall becomes a SandboxExecInput.
    /// </summary>
    public sealed class SandboxSetup
    {
        /// <summary>The kernel's own setup waits on a UAC prompt: the user gets this long.</summary>
        public static readonly TimeSpan AuthorizeTimeout = TimeSpan.FromMinutes(5);

        /// <summary>States the eligibility gate writes; a passing gate lifts them again.</summary>
        private static readonly string[] GateStates = { "no_space", "needs_admin", "elevated", "unsupported" };

        private readonly SandboxSetupDeps _d;
        private volatile bool _authorizing;
        private volatile MachineInfo _current;

        public SandboxSetup(SandboxSetupDeps d)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (d.Paths == null) throw new ArgumentException("SandboxSetupDeps.Paths");
            _d = d;
        }

        /// <summary>True while the kernel's elevated setup runs (a UAC prompt may be up).</summary>
        public bool Authorizing { get { return _authorizing; } }

        /// <summary>The last answer of a prepare or check; "preparing" while a prepare runs.
        /// Null before the first.</summary>
        public MachineInfo Current { get { return _current; } }

        // ------------------------------------------------------------------ statics

        /// <summary>The kernel version the cached index names for a current pack, when its
        /// folder is on disk; null otherwise. Never throws.</summary>
        public static string InstalledKernelVersion(ComponentStore store, LocalPaths paths)
        {
            if (store == null || paths == null) return null;
            try
            {
                IndexDoc doc = store.Index.Cached();
                if (doc == null) return null;
                foreach (var pack in doc.Packs)
                {
                    if (pack.State != "current") continue;
                    foreach (var req in pack.Requires)
                    {
                        if (!req.StartsWith("kernel@", StringComparison.Ordinal)) continue;
                        var v = req.Substring(7);
                        if (Directory.Exists(paths.Runtime("kernel", v))) return v;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        /// <summary>True when the foreground window belongs to this process, so a UAC prompt
        /// the setup raises is the answer to the user's own click. False when unknown.</summary>
        public static bool ForegroundIsOurs()
        {
            try
            {
                IntPtr w = GetForegroundWindow();
                if (w == IntPtr.Zero) return false;
                uint pid;
                GetWindowThreadProcessId(w, out pid);
                using (var me = System.Diagnostics.Process.GetCurrentProcess())
                    return pid != 0 && pid == (uint)me.Id;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The "local" event that carries the machine: {kind:"machine", machine}.</summary>
        public static Dictionary<string, object> MachineEvent(MachineInfo mi)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["kind"] = "machine";
            d["machine"] = mi == null ? null : mi.ToBridge();
            return d;
        }

        // ------------------------------------------------------------------ prepare

        /// <summary>
        /// Runs the whole preparation and records the outcome in machine.json. Without
        /// authorize (and on a machine that prompts), missing sandbox accounts stop at
        /// needs_setup: the page asks the user first. Throws local_busy while the kernel home is
        /// held.
        /// </summary>
        public async Task<MachineInfo> PrepareAsync(bool authorize, CancellationToken ct)
        {
            IDisposable held = AcquireLock();
            try
            {
                SetCurrent(new MachineInfo { State = "preparing" }, true);
                MachineInfo r;
                try { r = await PrepareCoreAsync(authorize, ct).ConfigureAwait(false); }
                catch (Exception)
                {
                    // A failed prepare never leaves "preparing" behind.
                    SetCurrent(Stored(), true);
                    throw;
                }
                SetCurrent(r, true);
                if (r.State == "ready" && _d.AfterReady != null)
                {
                    try { _d.AfterReady(); }
                    catch (Exception e) { Log.Warn("sandbox-setup: after-ready step failed ({0})", e.GetType().Name); }
                }
                return r;
            }
            finally { held.Dispose(); }
        }

        private async Task<MachineInfo> PrepareCoreAsync(bool authorize, CancellationToken ct)
        {
            var gate = Gate();
            if (gate != null) return gate;
            MachineRecord r = Machine.LoadOrNew(_d.Paths);

            if (_d.EnsureRuntime != null)
            {
                RuntimeInfo rt = await _d.EnsureRuntime(null, ct).ConfigureAwait(false);
                if (rt == null || rt.State != "ready") return Record(r, "failed", "runtime");
            }
            string ver = KernelVersion();
            if (ver == null) return Record(r, "failed", "runtime");
            if (_d.CheckAuthenticode != null)
            {
                string bad = _d.CheckAuthenticode(ver);
                if (bad != null)
                {
                    Log.Warn("sandbox-setup: the kernel's signature was refused ({0})", bad);
                    return Record(r, "blocked", "authenticode");
                }
            }

            IList<SandboxAccountState> states = SandboxAccounts.Current.Query();
            if (!AllPresent(states))
            {
                bool silent = _d.NoPromptMachine != null && Safe(_d.NoPromptMachine);
                if (!authorize && !silent) return Record(r, r.EverReady ? "reset" : "needs_setup", null);
                if (!silent && _d.InForeground != null && !Safe(_d.InForeground))
                {
                    Log.Write("sandbox-setup: not in the foreground; the setup waits for the user");
                    return Record(r, r.EverReady ? "reset" : "needs_setup", null);
                }
                SandboxRun run;
                _authorizing = true;
                try { run = await AuthorizeAsync(ver, ct).ConfigureAwait(false); }
                finally { _authorizing = false; }
                states = SandboxAccounts.Current.Query();
                if (!AllPresent(states))
                {
                    // ERROR_CANCELLED (1223) is the UAC prompt's "No".
                    string tail = run == null ? null : run.StderrTail;
                    if (run != null && run.TimedOut) return Record(r, "timeout", null);
                    if (tail != null && tail.IndexOf("1223", StringComparison.Ordinal) >= 0) return Record(r, "declined", null);
                    Log.Warn("sandbox-setup: the sandbox accounts are still missing (exit {0}, {1})",
                        run == null || !run.ExitCode.HasValue ? "none" : run.ExitCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        run == null ? "no run" : run.StartError ?? "ran");
                    return Record(r, "failed", "setup");
                }
            }
            long now = NowMs();
            Machine.RecordAccounts(r, states, now);
            // Saved now: the proof's and the reaper's gate read the accounts from machine.json.
            SaveInfo(r);

            bool aclOk = _d.AclOk != null && Safe(_d.AclOk);
            string grant = SandboxReadGrant.Apply(_d.Paths);
            Log.Write("sandbox-setup: read grants {0}", grant);

            if (_d.Prove != null) r.Proof = await _d.Prove(ct).ConfigureAwait(false);
            if (_d.Reap != null)
            {
                try { await _d.Reap("prepare", ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Warn("sandbox-setup: reap failed ({0})", e.GetType().Name); }
            }

            r.KernelVersion = ver;
            r.SetupAt = NowMs();
            r.Hardened = aclOk;
            return Record(r, "ready", null);
        }

        /// <summary>The kernel's first sandboxed run: with the accounts missing it runs its
        /// own elevated setup, which is what the user authorized.</summary>
        private async Task<SandboxRun> AuthorizeAsync(string ver, CancellationToken ct)
        {
            IList<string> argv = _d.ReadableProbe == null ? null : _d.ReadableProbe();
            if (argv == null || argv.Count == 0)
                argv = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"), "/d", "/c", "exit", "0" };
            string work = null;
            try
            {
                _d.Paths.EnsureLayout();
                work = _d.Paths.NewProbeWork();
                SandboxRig.WriteConfig(_d.Paths, work);
                var call = new SandboxCall { Argv = new List<string>(argv), Cwd = work, Timeout = AuthorizeTimeout };
                return await RunCoreAsync(call, ver, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Log.Warn("sandbox-setup: the kernel's setup did not run ({0})", e is BridgeError ? ((BridgeError)e).Code : e.GetType().Name);
                return null;
            }
            finally { SandboxRig.DeleteProbe(_d.Paths, work); }
        }

        // ------------------------------------------------------------------ check

        /// <summary>
        /// Re-reads the machine: the gate, the kernel build, its signature and the sandbox
        /// accounts against machine.json. With prove, a stale proof is run again; with publish,
        /// the answer goes out as a "local" event. Throws local_busy while the kernel home is held.
        /// </summary>
        public async Task<MachineInfo> CheckAsync(bool prove, bool publish, CancellationToken ct)
        {
            IDisposable held = AcquireLock();
            try
            {
                var info = await CheckCoreAsync(prove, ct).ConfigureAwait(false);
                SetCurrent(info, publish);
                return info;
            }
            finally { held.Dispose(); }
        }

        private async Task<MachineInfo> CheckCoreAsync(bool prove, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var gate = Gate();
            if (gate != null) return gate;
            MachineRecord r = Machine.LoadOrNew(_d.Paths);
            bool setUp = r.State == "ready" || (r.SetupAt.HasValue && Array.IndexOf(GateStates, r.State) >= 0);
            if (!setUp)
            {
                // Nothing was prepared (or it was reset): only the check time changes.
                if (Array.IndexOf(GateStates, r.State) >= 0) r.State = "needs_setup";
                r.CheckedAt = NowMs();
                return SaveInfo(r);
            }
            string ver = KernelVersion();
            if (ver == null) return Record(r, "needs_setup", "runtime");
            if (r.KernelVersion != null && !string.Equals(r.KernelVersion, ver, StringComparison.Ordinal))
                return Record(r, "upgrade", null);
            if (_d.CheckAuthenticode != null && _d.CheckAuthenticode(ver) != null) return Record(r, "blocked", "authenticode");
            string why;
            if (!Machine.SandboxAccountsOk(r, SandboxAccounts.Current.Query(), out why))
            {
                Log.Warn("sandbox-setup: the sandbox accounts {0}", why);
                return Machine.Info(Machine.MarkReset(_d.Paths, false, NowMs()));
            }
            if (r.KernelVersion == null) r.KernelVersion = ver;
            r.Hardened = _d.AclOk != null && Safe(_d.AclOk);
            if (prove && _d.Prove != null && Machine.ProofStale(r.Proof, ver, NowMs()))
                r.Proof = await _d.Prove(ct).ConfigureAwait(false);
            return Record(r, "ready", null);
        }

        // ------------------------------------------------------------------ running

        /// <summary>
        /// Runs one call in the sandbox of a ready machine. A wtm_local call that carries an Env
        /// runs under a config written from it; otherwise the caller has written the kernel
        /// config. This holds the runtime (Preflight) and fills the kernel paths.
        /// local_unavailable {reason} when the machine is not ready or its accounts changed
        /// (then machine.json is marked reset), local_runtime when the kernel is missing.
        /// </summary>
        public async Task<SandboxRun> RunInSandboxAsync(SandboxCall call, CancellationToken ct)
        {
            if (call == null) throw new ArgumentNullException("call");
            MachineRecord rec = Machine.Load(_d.Paths);
            if (rec == null || rec.State != "ready")
                throw BridgeError.With("local_unavailable", "reason", rec == null ? "needs_setup" : rec.State);
            string why;
            if (!Machine.SandboxAccountsOk(rec, SandboxAccounts.Current.Query(), out why))
            {
                var m = Machine.MarkReset(_d.Paths, false, NowMs());
                SetCurrent(Machine.Info(m), true);
                throw BridgeError.With("local_unavailable", "reason", "reset");
            }
            string ver = KernelVersion();
            if (ver == null) throw BridgeError.With("local_runtime", "why", "missing");
            if (call.Env != null && call.Profile == SandboxExec.ProfileLocal) SandboxRig.WriteConfig(_d.Paths, call.Env);
            return await RunCoreAsync(call, ver, ct).ConfigureAwait(false);
        }

        /// <summary>The one adapter from SandboxCall to SandboxExecInput.</summary>
        private async Task<SandboxRun> RunCoreAsync(SandboxCall call, string ver, CancellationToken ct)
        {
            var requires = new List<string>();
            if (call.Requires != null)
                foreach (string q in call.Requires) if (q != null && !requires.Contains(q)) requires.Add(q);
            if (!requires.Contains("kernel@" + ver)) requires.Add("kernel@" + ver);
            IDisposable hold = _d.Preflight == null ? null : _d.Preflight(requires);
            try
            {
                var input = new SandboxExecInput();
                input.KernelExe = _d.KernelExe(ver);
                input.KernelHome = _d.Paths.KernelHome;
                input.Profile = call.Profile;
                input.Argv = call.Argv == null ? new List<string>() : new List<string>(call.Argv);
                input.Cwd = call.Cwd;
                input.TempDir = call.JobId != null ? _d.Paths.EnsureKTmp(call.JobId) : _d.Paths.EnsureKTmpProbe();
                var pre = new List<string>();
                if (_d.KernelPathPrepend != null)
                {
                    var kp = _d.KernelPathPrepend(ver);
                    if (kp != null) pre.AddRange(kp);
                }
                if (call.Env != null && call.Env.PathPrepend != null) pre.AddRange(call.Env.PathPrepend);
                input.PathPrepend = pre;
                input.Env = call.Env == null || call.Env.Env == null
                    ? new List<KeyValuePair<string, string>>() : new List<KeyValuePair<string, string>>(call.Env.Env);
                input.Timeout = call.Timeout;
                input.OnStdoutLine = call.OnStdoutLine;
                input.JobId = call.JobId;
                return await SandboxExec.RunAsync(input, ct).ConfigureAwait(false);
            }
            finally { if (hold != null) hold.Dispose(); }
        }

        // ------------------------------------------------------------------ helpers

        private IDisposable AcquireLock()
        {
            IDisposable held = _d.AcquireKernelLock == null ? KernelHomeLock.TryEnter("prepare") : _d.AcquireKernelLock();
            if (held == null) throw new BridgeError("local_busy", null);
            return held;
        }

        /// <summary>The eligibility gate's refusal, recorded where machine.json can be written;
        /// null on a pass.</summary>
        private MachineInfo Gate()
        {
            Eligibility e = _d.Eligibility == null ? Machine.Check(_d.Paths) : _d.Eligibility();
            if (e == null || e.Ok) return null;
            try { return Record(Machine.LoadOrNew(_d.Paths), e.State, e.Detail); }
            catch (Exception ex)
            {
                Log.Warn("sandbox-setup: machine.json not updated ({0})", ex.GetType().Name);
                return new MachineInfo { State = e.State, Detail = e.Detail, CheckedAt = NowMs() };
            }
        }

        /// <summary>Sets state and detail (a detail outside MachineInfo.Details is dropped),
        /// stamps the check and saves; a state other than ready clears the hardened flag.</summary>
        private MachineInfo Record(MachineRecord r, string state, string detail)
        {
            r.State = state;
            r.Detail = detail != null && Array.IndexOf(MachineInfo.Details, detail) >= 0 ? detail : null;
            r.CheckedAt = NowMs();
            if (state != "ready") r.Hardened = false;
            return SaveInfo(r);
        }

        private MachineInfo SaveInfo(MachineRecord r)
        {
            try { Machine.Save(_d.Paths, r); }
            catch (Exception e) { Log.Warn("sandbox-setup: could not save machine.json ({0})", e.GetType().Name); }
            return Machine.Info(r);
        }

        private MachineInfo Stored()
        {
            try { return Machine.Info(Machine.Load(_d.Paths)); }
            catch (Exception) { return Machine.Info(null); }
        }

        private void SetCurrent(MachineInfo mi, bool publish)
        {
            _current = mi;
            if (!publish || _d.Emit == null) return;
            try { _d.Emit("local", MachineEvent(mi)); }
            catch (Exception e) { Log.Warn("sandbox-setup: machine event not sent ({0})", e.GetType().Name); }
        }

        private string KernelVersion()
        {
            try { return _d.KernelVersion == null ? null : _d.KernelVersion(); }
            catch (Exception) { return null; }
        }

        private static bool AllPresent(IList<SandboxAccountState> states)
        {
            if (states == null || states.Count == 0) return false;
            foreach (var s in states) if (s == null || !s.Exists || s.Rc != 0) return false;
            return true;
        }

        private static bool Safe(Func<bool> f)
        {
            try { return f(); } catch (Exception) { return false; }
        }

        private long NowMs()
        {
            return Machine.NowMs(_d.Now == null ? DateTime.UtcNow : _d.Now());
        }
    }
}
