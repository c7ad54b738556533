/*
 * Coordinates local builds on this machine by gating every start, prepare, recheck and clean-up on
 * the saved mode preference, the signed-in account and whether the sandbox profile is already in
 * use. Runners live in a per-job dictionary with one active slot, both guarded by `_gate`;
 * starting a job and switching accounts are also serialized under `_switch`, which is always taken
 * before `_gate`. Phase callbacks from the runner drive a single worker thread that holds or
 * releases the keep-awake request, and the end of a run kicks the janitor's pending deletions. An
 * owner marker on disk decides, at each login, whether to resume a half-done job or wipe the
 * previous account's data. On dispose, the static `Machine` hooks installed by the constructor are
 * restored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// The Auto ("本机") module. Owns the runner (at most one local task at a time), the janitor, the
    /// owner marker and the awake assertion; composes the prove-out pieces; exposes the core the bridge
    /// actions and the tray use.
    /// </summary>
    internal sealed class LocalService : IDisposable
    {
        /// <summary>
        /// Dependency bag; the constructor fills its `Eligibility`, `KernelVersion` and `KernelExe`
        /// defaults, so later code calls them without null checks.
        /// </summary>
        private readonly LocalServiceDeps _d;

        /// <summary>Guards _active and _runners.</summary>
        private readonly object _gate = new object();

        /// <summary>Serializes StartAsync and the account switch.</summary>
        private readonly object _switch = new object();
        /// <summary>
        /// Every runner created in this session, keyed by job id, including finished ones until a
        /// clean-up or account switch removes them; `Runner` and `Live` look jobs up here.
        /// </summary>
        private readonly Dictionary<string, LocalRunner> _runners = new Dictionary<string, LocalRunner>(StringComparer.Ordinal);
        /// <summary>
        /// At most one runner whose job is not terminal; a terminal runner may stay here and is
        /// then treated as idle by `Busy` and `StartAsync`.
        /// </summary>
        private LocalRunner _active;
        /// <summary>
        /// Account id last written to owner.json; compared at each login to tell a returning
        /// account from a new one.
        /// </summary>
        private string _owner;
        /// <summary>
        /// Set by `Dispose` after the final release; once set, `Awake` and `KickPendingClean` do
        /// nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>The serialized SetThreadExecutionState worker; requests arrive over an ordered queue.</summary>
        private readonly Thread _awakeThread;
        /// <summary>
        /// Each item pairs the wanted state (on or off) with an event the worker sets once the
        /// request is handled, so callers can wait for their own request.
        /// </summary>
        private readonly BlockingCollection<KeyValuePair<bool, ManualResetEventSlim>> _awakeQ
            = new BlockingCollection<KeyValuePair<bool, ManualResetEventSlim>>();
        /// <summary>
        /// Read and written only on the worker thread, so repeated requests for the same state do
        /// not call the OS again.
        /// </summary>
        private bool _awake;
        /// <summary>
        /// Replaceable seam for the native call; only the awake worker thread invokes it.
        /// `SetThreadExecutionState` acts on the calling thread, which is why one dedicated thread
        /// issues every call.
        /// </summary>
        internal static Func<uint, uint> SetExecutionState = f => SetThreadExecutionState(f);
        [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
        public const uint EsContinuous = 0x80000000;
        public const uint EsSystemRequired = 0x00000001;

        /// <summary>
        /// The `Machine` hooks found before this instance installed its own; `Dispose` puts them
        /// back.
        /// </summary>
        private readonly Func<bool> _prevHardened;
        private readonly Func<string> _prevNeedsRun;
        /// <summary>
        /// Delegates installed into `Machine`; `Dispose` keeps them so it restores the previous
        /// hooks only if these are still the installed ones.
        /// </summary>
        private Func<bool> _myHardened;
        private Func<string> _myNeedsRun;

        private readonly SandboxJanitor _janitor;
        /// <summary>
        /// 0 when no background pending-clean task is running, 1 while one is; changed only through
        /// `Interlocked`.
        /// </summary>
        private int _cleanKick;

        public LocalService(LocalServiceDeps d)
        {
            // Eight dependencies are mandatory. `Reap`, `Reaper`, `Proof`, `Uploader`, `Media`,
            // `ClientInfo` and `LocalBuildEnabled` may be null, and the members that use them
            // check for it.
            if (d == null) throw new ArgumentNullException("d");
            if (d.Ctx == null || d.Paths == null || d.Api == null || d.Store == null
                || d.Index == null || d.Setup == null || d.Root == null || d.Config == null)
                throw new ArgumentException("LocalServiceDeps: Ctx, Paths, Api, Store, Index, Setup, Root and Config are required");
            _d = d;
            if (_d.Eligibility == null) _d.Eligibility = () => Machine.Check(d.Paths);
            if (_d.KernelVersion == null) _d.KernelVersion = () => SandboxSetup.InstalledKernelVersion(d.Store, d.Paths);
            if (_d.KernelExe == null) _d.KernelExe = v => KernelExeFor(d.Store, v);

            // Saves the current static hooks before any overwrite, so `Dispose` can undo the swap.
            _prevHardened = Machine.HardenedSource;
            _prevNeedsRun = Machine.ProofNeedsRunSource;
            if (d.Proof != null)
            {
                var proof = d.Proof;
                _myHardened = () => proof.Hardened();
                // The hook reports null when no proof run is needed, otherwise the reason, with
                // "none" when the proof gives no reason.
                _myNeedsRun = () => { string r; return proof.NeedsRun(out r) ? (r ?? "none") : null; };
                Machine.HardenedSource = _myHardened;
                Machine.ProofNeedsRunSource = _myNeedsRun;
                try
                {
                    // Proof state persisted in machine.json is restored at start-up; a missing or
                    // unreadable file only logs a warning and leaves the proof as constructed.
                    var m = Machine.Load(d.Paths);
                    if (m != null && m.Proof != null) proof.Restore(m.Proof);
                }
                catch (Exception ex) { Log.Warn("local: machine.json proof not restored ({0})", ex.GetType().Name); }
            }
            // Lets the component store ask whether a build is running; `Dispose` clears it again.
            d.Store.BuildRunning = () => Busy != null;

            // The janitor's callbacks all reach back into this service, so reaping, in-use checks
            // and busy checks see the same active-job state as the bridge.
            var jd = new SandboxJanitorDeps();
            jd.Paths = d.Paths;
            jd.Run = d.Setup.RunInSandboxAsync;
            jd.Config = d.Config;
            jd.Reap = (why, ct) => ReapAsync(why);
            // A job folder counts as in use only while it belongs to the active, non-terminal job.
            jd.InUse = jobId => string.Equals(Busy, jobId, StringComparison.Ordinal);
            jd.KernelInstalled = () => KernelVersion() != null;
            jd.Busy = () => Busy != null || _d.Setup.Authorizing;
            _janitor = new SandboxJanitor(jd);
            d.Root.Janitor = _janitor;

            // The owner is read once here; after that `_owner` changes only in
            // `OnUserChangedLocked`.
            _owner = ReadOwner();
            // Background thread, so a pending queue never keeps the process alive; it runs until
            // `Dispose` completes the queue.
            _awakeThread = new Thread(AwakeLoop) { IsBackground = true, Name = "wtm-local-awake" };
            _awakeThread.Start();
        }

        /// <summary>The kernel exe the local build drives. A dev-harness seam overrides the installed one (only asked of a dev build).</summary>
        public static string KernelExeFor(ComponentStore store, string ver)
        {
            // A non-null value from the environment seam wins outright; otherwise the path is
            // bin\codex.exe under the store's runtime folder for kernel version `ver`.
            var o = DevEnv.Get("WTM_CLIENT_KERNEL_EXE");
            return o != null ? o : SafePath.Under(store.RuntimeDir("kernel", ver), "bin", "codex.exe");
        }

        public LocalPaths Paths { get { return _d.Paths; } }
        public LocalApi Api { get { return _d.Api; } }
        public ComponentStore Store { get { return _d.Store; } }
        public SignedIndex Index { get { return _d.Index; } }
        public SandboxSetup Setup { get { return _d.Setup; } }
        public TaskRoot Root { get { return _d.Root; } }
        public IResultUploader Uploader { get { return _d.Uploader; } }
        public SandboxJanitor Janitor { get { return _janitor; } }
        public IMediaCache Media { get { return _d.Media; } }
        public KernelConfig Config { get { return _d.Config; } }
        public ShellContext Ctx { get { return _d.Ctx; } }
        public string ApiBase { get { return _d.ApiBase; } }

        /// <summary>
        /// These forward to the dependency delegates, which the constructor guarantees are set.
        /// </summary>
        public Eligibility Eligibility() { return _d.Eligibility(); }
        public string KernelVersion() { return _d.KernelVersion(); }
        public string KernelExe(string v) { return _d.KernelExe(v); }

        public void Emit(string e, object d)
        {
            // Event delivery failures are logged by exception type and swallowed, so a UI problem
            // never aborts a run or a clean-up.
            try { _d.Ctx.Emit(e, d); }
            catch (Exception ex) { Log.Warn("local: event not sent ({0})", ex.GetType().Name); }
        }

        /// <summary>The active job, or null (cloud, or a finished one not yet cleared).</summary>
        public string Busy
        {
            get
            {
                lock (_gate)
                {
                    // Example: a runner that has reached a terminal phase still sits in `_active`
                    // but yields null, so the machine counts as free.
                    return _active != null && !_active.Terminal ? _active.JobId : null;
                }
            }
        }

        /// <summary>
        /// The machine, for the UI. While preparing this is the check's own object; otherwise it is the
        /// stored record, so a second window sees the persisted state the moment that check finished.
        /// </summary>
        public MachineInfo CurrentMachine()
        {
            // Only "preparing" returns the in-memory object; any other state is re-read from disk
            // each call.
            var held = _d.Setup.Current;
            if (held != null && held.State == "preparing") return held;
            // If loading fails, the held object is preferred; with none, `Machine.Info(null)`
            // supplies the default description.
            try { return Machine.Info(Machine.Load(_d.Paths)); }
            catch (Exception) { return held ?? Machine.Info(null); }
        }

        public void PublishMachine(MachineInfo mi)
        {
            if (mi == null) return;
            // Every machine event carries the current busy job id, or null, so the UI learns both
            // states from one message.
            var ev = SandboxSetup.MachineEvent(mi);
            ev["busy"] = Busy;
            Emit("local", ev);
        }

        /// <summary>The "client" object the server receives.</summary>
        public IDictionary<string, object> ClientInfo()
        {
            // Order of preference: an injected provider, then the proof's own info, then a fixed
            // "not hardened, no proof" object. A throwing proof falls through to the fixed object.
            if (_d.ClientInfo != null) return _d.ClientInfo();
            if (_d.Proof != null) { try { return _d.Proof.ClientInfo(); } catch (Exception ex) { Log.Warn("local: proof client info failed ({0})", ex.GetType().Name); } }
            var c = new Dictionary<string, object>(StringComparer.Ordinal);
            c["hardened"] = false;
            c["proof"] = null;
            return c;
        }

        /// <summary>
        /// Only meaningful when the built-in reaper is in use; an injected `Reap` delegate makes
        /// this false.
        /// </summary>
        public bool ReapNeedsRetry { get { return _d.Reaper != null && _d.Reap == null && _d.Reaper.NeedsRetry; } }

        /// <summary>
        /// Reaps leftover sandbox processes. Returns 0 when there is no reaper or the reap failed.
        /// Never lets an exception escape.
        /// </summary>
        public async Task<int> ReapAsync(string why)
        {
            // An injected `Reap` delegate takes precedence over the reaper object.
            var fn = _d.Reap;
            if (fn == null && _d.Reaper != null) fn = _d.Reaper.ReapAsync;
            if (fn == null) return 0;
            try { return await fn(why, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex)
            {
                Log.Warn("local: clean-up of leftover sandbox processes failed ({0})", ex.GetType().Name);
                return 0;
            }
        }

        // ------------------------------ settings ------------------------------

        private sealed class Prefs { public string Mode = "auto"; public bool OfferDismissed; public bool FirstLiveShown; }

        /// <summary>
        /// Any missing, unreadable or malformed file yields the defaults: mode "auto" and both
        /// flags false.
        /// </summary>
        private Prefs LoadPrefs()
        {
            var p = new Prefs();
            try
            {
                var text = AtomicFile.ReadAllText(_d.Paths.PrefsFile);
                if (text == null) return p;
                var d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) return p;
                object v;
                // Only "auto" and "off" are accepted; any other stored value leaves the mode at
                // "auto".
                if (d.TryGetValue("mode", out v)) { if (v as string == "auto" || v as string == "off") p.Mode = (string)v; }
                if (d.TryGetValue("offerDismissed", out v) && v is bool) p.OfferDismissed = (bool)v;
                if (d.TryGetValue("firstLiveShown", out v) && v is bool) p.FirstLiveShown = (bool)v;
            }
            catch (Exception ex) { Log.Warn("local: prefs.json unreadable ({0})", ex.GetType().Name); }
            return p;
        }

        /// <summary>
        /// Writes the full record with format field v=1; unlike loading, failures here propagate to
        /// the caller.
        /// </summary>
        private void SavePrefs(Prefs p)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["v"] = 1; d["mode"] = p.Mode; d["offerDismissed"] = p.OfferDismissed; d["firstLiveShown"] = p.FirstLiveShown;
            // Holding `_gate` keeps two saves from interleaving on the same file.
            lock (_gate)
            {
                Directory.CreateDirectory(_d.Paths.Local);
                AtomicFile.WriteAllText(_d.Paths.PrefsFile, new JavaScriptSerializer().Serialize(d));
            }
        }

        /// <summary>
        /// Read from disk on every access, so a change made from another window is seen at once.
        /// </summary>
        public string Pref { get { return LoadPrefs().Mode; } }

        private static BridgeError Disabled() { return new BridgeError("local_disabled", null); }
        private static BridgeError BusyErr() { return new BridgeError("local_busy", null); }

        private void RequireOn()
        {
            // Guard at the top of each entry point that would start work; only an explicit "off"
            // refuses.
            if (LoadPrefs().Mode == "off") throw Disabled();
        }

        public void SetPref(string mode)
        {
            // Rejects any mode other than the two known ones before touching the file.
            if (mode != "auto" && mode != "off") throw BridgeError.BadArgs("mode");
            var p = LoadPrefs();
            p.Mode = mode;
            SavePrefs(p);
        }

        public void DismissOffer(string what)
        {
            var p = LoadPrefs();
            // Marking the live notice as shown is allowed even when local mode is off; dismissing
            // any other offer requires it on.
            if (what == "live") p.FirstLiveShown = true;
            else
            {
                if (p.Mode == "off") throw Disabled();
                p.OfferDismissed = true;
            }
            SavePrefs(p);
        }

        /// <summary>The whole local picture in one go, for the UI's first paint.</summary>
        public Dictionary<string, object> Status()
        {
            var p = LoadPrefs();
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            bool enabled = false;
            // A throwing `LocalBuildEnabled` or proof check reports false instead of failing the
            // whole status call.
            try { enabled = _d.LocalBuildEnabled != null && _d.LocalBuildEnabled(); } catch (Exception) { }
            d["enabled"] = enabled;
            d["pref"] = p.Mode;
            bool hardened = false;
            try { hardened = _d.Proof != null && _d.Proof.Hardened(); } catch (Exception) { }
            d["hardened"] = hardened;
            d["offerDismissed"] = p.OfferDismissed;
            d["firstLiveShown"] = p.FirstLiveShown;
            var mi = CurrentMachine();
            d["machine"] = mi.ToBridge();
            d["runtime"] = _d.Store.RuntimeStatus().ToBridge();
            d["busy"] = Busy;
            return d;
        }

        /// <summary>True while anything is using the sandbox profile - a check, an authorize, or a job.</summary>
        private bool SandboxBusy()
        {
            // Checked in this order: an active job, an authorize in progress, then any holder of
            // the kernel-home lock (such as a machine check).
            if (Busy != null) return true;
            if (_d.Setup.Authorizing) return true;
            return KernelHomeLock.Holder != null;
        }

        // --------------------------------- prepare --------------------------------

        public async Task<MachineInfo> PrepareAsync(bool authorize, CancellationToken ct)
        {
            RequireOn();
            // Checked before eligibility, so a busy sandbox reports "local_busy" even on an
            // ineligible machine.
            if (SandboxBusy()) throw BusyErr();
            var e = _d.Eligibility();
            if (e != null && !e.Ok)
            {
                // Persist the terminal reason first, so a second window sees the same answer instead
                // of a stale "preparing" left behind.
                try
                {
                    var m = Machine.LoadOrNew(_d.Paths);
                    m.State = e.State;
                    m.Detail = e.Detail;
                    // Save failures are ignored; the eligibility error below is still thrown.
                    Machine.Save(_d.Paths, m);
                }
                catch (Exception) { }
                try { PublishMachine(CurrentMachine()); } catch (Exception) { }
                throw e.ToError();
            }
            var r = await _d.Setup.PrepareAsync(authorize, ct).ConfigureAwait(false);
            // A machine that has just become ready is a moment when the sandbox is free, so
            // deferred deletions are retried.
            if (r != null && r.State == "ready") KickPendingClean("prepare");
            return r;
        }

        public async Task<MachineInfo> RecheckAsync(CancellationToken ct)
        {
            RequireOn();
            if (SandboxBusy()) throw BusyErr();
            // Same on/busy guards as `PrepareAsync`, but no eligibility pre-check and no clean-up
            // kick.
            return await _d.Setup.CheckAsync(true, true, ct).ConfigureAwait(false);
        }

        // ---------------------------------- runs ----------------------------------

        public Task<string> StartAsync(string jobId)
        {
            RequireOn();
            // Read once, outside the locks; the new runner is bound to this account id.
            var uid = _d.Ctx.UserId;
            if (uid == null) throw new BridgeError("not_signed_in", null);
            LocalRunner r;
            // `_switch` is taken before `_gate`, the same order `OnUserChanged` uses, so a start
            // cannot interleave with an account switch.
            lock (_switch)
            {
                lock (_gate)
                {
                    if (_active != null && !_active.Terminal)
                    {
                        // Asking again for the job that is already running reports its phase
                        // ("local_state") instead of "local_busy".
                        if (_active.JobId == jobId) throw State(_active.Phase);
                        throw BusyErr();
                    }
                    var home = KernelHomeLock.Holder;
                    // A kernel-home holder whose name starts with "prepare-" does not block a
                    // start; any other holder, or an authorize, does.
                    if (_d.Setup.Authorizing || (home != null && !home.StartsWith("prepare-", StringComparison.Ordinal))) throw BusyErr();
                    var m = CurrentMachine();
                    if (m == null || m.State != "ready")
                    {
                        var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                        // Example: state "preparing" gives reason "needs_setup"; state "blocked"
                        // gives "blocked" unchanged; a null machine gives "needs_setup".
                        obj["reason"] = m == null ? "needs_setup" : (m.State == "preparing" ? "needs_setup" : m.State);
                        throw new BridgeError("local_unavailable", obj);
                    }
                    r = new LocalRunner(this, jobId, uid);
                    // Replaces any earlier runner kept for the same job id.
                    _runners[jobId] = r;
                    _active = r;
                }
            }
            // Published after leaving the locks, so the busy field in the event already shows this
            // job.
            PublishMachine(CurrentMachine());
            return r.StartAsync();
        }

        private static BridgeError State(string phase)
        {
            var obj = new Dictionary<string, object>(StringComparer.Ordinal);
            obj["phase"] = phase;
            return new BridgeError("local_state", obj);
        }

        public LocalRunner Runner(string jobId)
        {
            var uid = _d.Ctx.UserId;
            lock (_gate)
            {
                LocalRunner r;
                // A runner belonging to a different account, or any lookup while signed out, is
                // reported as "not_found" rather than revealing it.
                if (uid != null && _runners.TryGetValue(jobId, out r) && r.Uid == uid) return r;
            }
            throw new BridgeError("not_found", null);
        }

        /// <summary>Snapshot for localLiveGet - from whichever runner the job has.</summary>
        public Dictionary<string, object> Live(string jobId)
        {
            var uid = _d.Ctx.UserId;
            LocalRunner r = null;
            lock (_gate)
            {
                if (uid != null) _runners.TryGetValue(jobId, out r);
            }
            // An in-memory runner for this account wins; otherwise the snapshot is rebuilt from
            // the job's saved record.
            if (r != null && r.Uid == uid) return r.Snapshot();
            // Not in memory: rebuild from the record, so a relaunched UI can still show it.
            if (uid == null) throw new BridgeError("not_found", null);
            KernelRecord k = null;
            // The private folder is checked first so a job id with no folder becomes "not_found"
            // without attempting a load.
            try { if (Directory.Exists(_d.Paths.JobPrivate(jobId))) k = RunRecord.Load(_d.Paths, jobId).Kernel; }
            catch (Exception) { }
            if (k == null || k.Uid != uid || k.Phase == null) throw new BridgeError("not_found", null);
            // Throwaway mapper whose emit callback drops every event; it exists only to shape the
            // record into the same snapshot format the live runner produces.
            var mapper = new KernelMapper(new KernelMapperOptions { JobId = jobId, Emit = (e, d) => { } });
            using (mapper)
            {
                mapper.Begin(k.Round, k.TurnCountOf(k.RunId), k.PhaseAt.HasValue ? k.PhaseAt.Value : 0L, k.RunningMs, 0);
                // A non-terminal recorded phase is shown as "stalled" with reason "local_restart",
                // since no process is driving it; a terminal phase is shown as stored.
                mapper.SetPhase(LocalPhases.IsTerminal(k.Phase) ? k.Phase : "stalled",
                    null, LocalPhases.IsTerminal(k.Phase) ? null : "local_restart", 0L);
                mapper.SetLastCheckOk(k.LastCheckOk(k.RunId));
                return mapper.Snapshot();
            }
        }

        // ------------------------- runner callbacks -------------------------

        /// <summary>
        /// Awake only while a turn is running, and released across a pause, a stall or the end of the
        /// job, so a left-open dialog does not keep the machine up.
        /// </summary>
        public void OnPhase(LocalRunner r, string phase)
        {
            // "booting" acquires the awake request; "paused", "stalled" and any terminal phase
            // release it; other phases leave it as it is.
            if (phase == "booting") Awake(true);
            else if (phase == "paused" || phase == "stalled" || LocalPhases.IsTerminal(phase)) Awake(false);
        }

        public void OnRunnerEnded(LocalRunner r)
        {
            // Releases the awake request even if the runner never reported a terminal phase.
            Awake(false);
            try { PublishMachine(CurrentMachine()); } catch (Exception) { }
            KickPendingClean("build");
        }

        public void KickPendingClean(string why)
        {
            // Skipped after dispose, and when the janitor has nothing pending or the pending list
            // cannot be read.
            if (_disposed) return;
            try
            {
                if (SandboxJanitor.Pending(_d.Paths).Count == 0) return;
            }
            catch (Exception) { return; }
            // At most one background retry runs at a time; a kick arriving while one runs is
            // dropped, not queued.
            if (Interlocked.CompareExchange(ref _cleanKick, 1, 0) != 0) return;
            Task.Run(async () =>
            {
                try
                {
                    // Busy is re-checked inside the task; if a job or authorize started meanwhile,
                    // nothing is deleted, and a later kick retries.
                    if (Busy == null && !_d.Setup.Authorizing)
                        await _janitor.RetryPendingAsync(why, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) { Log.Warn("local: pending clean-up failed ({0})", ex.GetType().Name); }
                finally { Interlocked.Exchange(ref _cleanKick, 0); }
            });
        }

        private void Awake(bool on)
        {
            // The queue is the only path to the OS call, keeping requests in arrival order; the
            // caller then waits for its own request to be applied.
            if (_disposed) return;
            // Keep the set strictly ordered and ahead of shutdown.
            var gate = new ManualResetEventSlim(false);
            try { _awakeQ.Add(new KeyValuePair<bool, ManualResetEventSlim>(on, gate)); }
            catch (InvalidOperationException) { return; }
            // Waits at most 2 seconds; on timeout the caller continues and the worker still
            // applies the request later.
            gate.Wait(2000);
        }

        private void AwakeLoop()
        {
            try
            {
                // Blocks until an item arrives; the loop ends once `CompleteAdding` is called and
                // the queue is drained.
                foreach (var job in _awakeQ.GetConsumingEnumerable())
                {
                    var on = job.Key;
                    try
                    {
                        // ES_CONTINUOUS with ES_SYSTEM_REQUIRED keeps the system from sleeping
                        // until changed; ES_CONTINUOUS alone clears that request for this thread.
                        if (on && !_awake) { SetExecutionState(EsContinuous | EsSystemRequired); _awake = true; }
                        else if (!on && _awake) { SetExecutionState(EsContinuous); _awake = false; }
                    }
                    catch (Exception ex) { Log.Warn("local: SetThreadExecutionState failed ({0})", ex.GetType().Name); }
                    // Signalled even when the native call threw, so a waiting caller is never held
                    // for the full timeout by a failure.
                    job.Value.Set();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// On the new account's own login (and only then): register a kept half-done local job as a held
        /// "stalled" one instead of silently starting it. When there are several, only the
        /// newest is kept; the others are marked failed.
        /// </summary>
        public void RegisterHalfDone()
        {
            var uid = _d.Ctx.UserId;
            // Does nothing while signed out.
            if (uid == null) return;
            var cand = new List<KernelRecord>();
            try
            {
                if (!Directory.Exists(_d.Paths.JobsRoot)) return;
                foreach (var dir in Directory.EnumerateDirectories(_d.Paths.JobsRoot))
                {
                    var id = Path.GetFileName(dir);
                    // Only folders named as 32 lowercase hex characters are considered; reparse
                    // points and jobs already held in memory are skipped.
                    if (!RpcArgs.FullMatch(@"^[0-9a-f]{32}$", id) || SafeTree.IsReparsePoint(dir)) continue;
                    lock (_gate) { if (_runners.ContainsKey(id)) continue; }
                    var k = RunRecord.Load(_d.Paths, id).Kernel;
                    // Candidates must belong to this account, have a non-terminal phase, and have
                    // a run id.
                    if (k.Uid != uid || k.Phase == null || LocalPhases.IsTerminal(k.Phase) || k.RunId == null) continue;
                    cand.Add(k);
                }
            }
            catch (Exception ex) { Log.Warn("local: scanning half-done jobs failed ({0})", ex.GetType().Name); return; }
            if (cand.Count == 0) return;
            // Sorted newest first by `UpdatedAt`; a record without it counts as 0 and sorts last.
            cand.Sort((a, b) => (b.UpdatedAt.HasValue ? b.UpdatedAt.Value : 0L).CompareTo(a.UpdatedAt.HasValue ? a.UpdatedAt.Value : 0L));
            for (int i = 1; i < cand.Count; i++)
            {
                // Every candidate after the first is marked failed on disk; a save failure leaves
                // that record untouched.
                try { var extra = RunRecord.Load(_d.Paths, cand[i].JobId); extra.Kernel.Phase = "failed"; extra.Save(); }
                catch (Exception) { }
            }
            var newest = cand[0];
            LocalRunner r;
            lock (_gate)
            {
                // With another non-terminal job active, nothing is registered.
                if (_active != null && !_active.Terminal) return;   // one machine, one kernel
                r = new LocalRunner(this, newest.JobId, uid);
                _runners[newest.JobId] = r;
                _active = r;
            }
            Log.Write("local: a half-done local job was registered as stalled (restart)");
            // `Restore` runs outside the lock after the runner is already the active one.
            r.Restore(newest);
            PublishMachine(CurrentMachine());
        }

        // ----------------------- owner marker & sign-out / switch -----------------------

        private string OwnerFile { get { return SafePath.Under(_d.Paths.Local, "owner.json"); } }

        private string ReadOwner()
        {
            try
            {
                var text = AtomicFile.ReadAllText(OwnerFile);
                if (text == null) return null;
                var d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                object v;
                // Returns null for a missing or unreadable file or for a non-string uid, which is
                // then treated as "no owner".
                return d != null && d.TryGetValue("uid", out v) ? v as string : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Failures are only logged, so `_owner` in memory and the file on disk can differ until
        /// the next successful write.
        /// </summary>
        private void WriteOwner(string uid)
        {
            try
            {
                Directory.CreateDirectory(_d.Paths.Local);
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                d["v"] = 1; d["uid"] = uid;
                AtomicFile.WriteAllText(OwnerFile, new JavaScriptSerializer().Serialize(d));
            }
            catch (Exception ex) { Log.Warn("local: owner.json not written ({0})", ex.GetType().Name); }
        }

        public void OnUserChanged(string uid)
        {
            // Holding `_switch` for the whole switch keeps `StartAsync` from creating a runner
            // while data is being stopped or cleaned.
            lock (_switch) OnUserChangedLocked(uid);
        }

        private void OnUserChangedLocked(string uid)
        {
            // Access control on the root is reapplied at every user change; failures are ignored.
            try { AclGuard.ProtectAll(_d.Paths.Root); } catch (Exception) { }
            var owned = _owner;
            // The same account signing in again only revives its half-done job; nothing is stopped
            // or deleted.
            if (uid != null && string.Equals(owned, uid, StringComparison.Ordinal))
            {
                RegisterHalfDone();
                return;
            }
            // Computed before the runner is stopped, so the wipe decision reflects the state as
            // found.
            bool hasData = owned != null || Directory.Exists(_d.Paths.JobsRoot) || Directory.Exists(_d.Paths.Sessions);
            LocalRunner runner;
            lock (_gate) runner = _active != null && !_active.Terminal ? _active : null;
            if (runner != null)
            {
                // Waits at most 30 seconds for the stop; after that, the switch goes on
                // regardless.
                try { runner.StopForSwitchAsync().Wait(TimeSpan.FromSeconds(30)); }
                catch (Exception ex) { Log.Warn("local: stopping the local job for the account switch failed ({0})", ex.GetType().Name); }
            }
            lock (_gate)
            {
                _runners.Clear();
                _active = null;
            }
            Awake(false);
            // On sign-out, data and owner are left untouched. Example: A signs out and A signs
            // back in; `_owner` is still A, so the early branch above runs and the half-done job
            // is revived.
            if (uid == null) { Log.Write("local: signed out; the local records are kept until another account signs in"); return; }
            // `_owner` is set only after the old data is gone, so a crash mid-wipe leaves the
            // previous owner on record.
            if (hasData) CleanAccountData();
            _owner = uid;
            WriteOwner(uid);
        }

        /// <summary>Old account -> new account: clean the user-data tree.</summary>
        private void CleanAccountData()
        {
            var p = _d.Paths;
            // Whole trees for sessions, generated images and job records; under the work root,
            // only entries named as 32 lowercase hex characters are removed.
            string[] dirs = { p.Sessions, p.GeneratedImages, p.JobsRoot };
            foreach (var dir in dirs) DeleteTree(dir);
            try
            {
                if (Directory.Exists(p.WorkRoot))
                    foreach (var dir in Directory.EnumerateFileSystemEntries(p.WorkRoot))
                    {
                        var id = Path.GetFileName(dir);
                        if (RpcArgs.FullMatch(@"^[0-9a-f]{32}$", id)) DeleteTree(dir);
                    }
            }
            catch (Exception ex) { Log.Warn("local: cleaning task folders failed ({0})", ex.GetType().Name); }
            Log.Write("local: the previous account's local records were removed");
            // Anything `DeleteTree` could not remove was queued for the janitor; this kick retries
            // it.
            KickPendingClean("account");
        }

        private long DeleteTree(string dir)
        {
            try
            {
                // A reparse point is handed to `SafeTree.Delete` before the existence check; a
                // plain missing folder counts as 0 bytes removed.
                if (SafeTree.IsReparsePoint(dir)) return SafeTree.Delete(dir);
                if (!Directory.Exists(dir)) return 0;
                return SafeTree.Delete(dir);
            }
            catch (Exception ex)
            {
                bool queued = false;
                // A failed deletion is recorded for the janitor to retry later; a warning is
                // logged only when even the recording failed. Returns 0 in both cases.
                try { queued = SandboxJanitor.RecordPending(_d.Paths, dir); } catch (Exception) { }
                if (!queued) Log.Warn("local: could not delete a folder ({0})", ex.GetType().Name);
                return 0;
            }
        }

        // ------------------------------- clean-up -------------------------------

        public Dictionary<string, object> Usage()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            long total = 0;
            // Each category is sized on its own; one failing lookup counts as 0 without affecting
            // the rest. "total" is the sum of these five.
            string[] keys = { "runtime", "packs", "gamedata", "work", "records" };
            foreach (var k in keys)
            {
                long sz = 0;
                try { sz = _d.Paths.SizeOf(k); } catch (Exception) { }
                d[k] = sz;
                total += sz;
            }
            d["total"] = total;
            return d;
        }

        /// <summary>
        /// "work" = old task folders only (no sandbox needed); "all" = instead the kernel runtime, every game
        /// pack and its game data, plus the work tree and the export area - and it needs the sandbox not
        /// to be in use, because a running process would hold exactly those files. Returns bytes freed.
        /// </summary>
        public Task<long> CleanAsync(string what)
        {
            if (what != "work" && what != "all") throw BridgeError.BadArgs("what");
            // Checked synchronously so the caller gets "local_busy" at once, and again inside the
            // task because a job may have started in between.
            if (SandboxBusy()) throw BusyErr();
            return Task.Run(() =>
            {
                if (SandboxBusy()) throw BusyErr();
                long before = TotalSize();
                var p = _d.Paths;
                // Cut-off for "work": now minus 7 days, i.e. 604,800,000 ms.
                var cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 7L * 24 * 3600 * 1000;
                // Ids of non-terminal runners; their work and record folders survive both modes.
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                lock (_gate)
                {
                    foreach (var kv in _runners) if (!kv.Value.Terminal) keep.Add(kv.Key);
                }
                bool refused = false;
                if (what == "all")
                {
                    // Work and game-data folders are emptied both before and after the runtime and
                    // packs are removed.
                    DeleteChildren(p.WorkRoot, keep, null);
                    DeleteChildren(p.GameDataRoot, null, null);
                    RetryPendingNow();
                    try { _d.Store.RemoveRuntime(); }
                    catch (Exception ex) { if (IsBusy(ex)) refused = true; Log.Warn("local: removing components failed ({0})", ex is BridgeError ? ((BridgeError)ex).Code : ex.GetType().Name); }
                    foreach (var g in RpcArgs.Games)
                    {
                        try { _d.Store.RemovePack(g); }
                        catch (Exception ex) { if (IsBusy(ex)) refused = true; Log.Warn("local: removing a game pack failed ({0})", ex is BridgeError ? ((BridgeError)ex).Code : ex.GetType().Name); }
                    }
                    DeleteChildren(p.GameDataRoot, null, null);
                    DeleteTree(p.Sessions);
                    DeleteTree(p.GeneratedImages);
                    DeleteChildren(p.WorkRoot, keep, null);
                    DeleteChildren(p.JobsRoot, keep, null);
                    DeleteChildren(p.DownloadDir, null, null);
                    try { DenyApplied.RevokeAll(p); } catch (Exception ex) { Log.Warn("local: revoking targeted denies failed ({0})", ex.GetType().Name); }
                    // Terminal runners are forgotten, since their records were just deleted.
                    lock (_gate)
                    {
                        var dead = new List<string>();
                        foreach (var kv in _runners) if (kv.Value.Terminal) dead.Add(kv.Key);
                        foreach (var id in dead) _runners.Remove(id);
                    }
                }
                else
                {
                    var old = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        if (Directory.Exists(p.WorkRoot))
                            foreach (var d in Directory.EnumerateDirectories(p.WorkRoot)) AddIfOld(Path.GetFileName(d), cutoff, keep, old);
                        if (Directory.Exists(p.JobsRoot))
                            foreach (var d in Directory.EnumerateDirectories(p.JobsRoot)) AddIfOld(Path.GetFileName(d), cutoff, keep, old);
                    }
                    catch (Exception ex) { Log.Warn("local: listing task folders failed ({0})", ex.GetType().Name); }
                    // Both the public job folder and the private record folder are removed for
                    // each old id, and the runner is forgotten.
                    foreach (var id in old)
                    {
                        DeleteTree(p.Job(id));
                        DeleteTree(p.JobPrivate(id));
                        lock (_gate) _runners.Remove(id);
                    }
                    try { _d.Store.Evict(); }
                    catch (Exception ex) { Log.Warn("local: evicting old components failed ({0})", ex.GetType().Name); }
                    // Downloads are only removed once more than 24 hours old.
                    DeleteChildren(p.DownloadDir, null, DateTime.UtcNow.AddHours(-24));
                    RetryPendingNow();
                }
                long after = TotalSize();
                if (refused)
                {
                    Log.Warn("local: the clean-up finished, but some components could not be removed because they were in use", new object[0]);
                    // Thrown after the sizes are measured, so the caller sees "local_busy" instead
                    // of a byte count even though the other deletions took effect.
                    throw BusyErr();
                }
                // Clamped at zero. Example: 500 bytes before and 520 after (something grew
                // meanwhile) returns 0, not −20.
                return Math.Max(0L, before - after);
            });
        }

        private static bool IsBusy(Exception ex)
        {
            var be = ex as BridgeError;
            return be != null && be.Code == "local_busy";
        }

        private void RetryPendingNow()
        {
            try
            {
                // Blocks the clean-up task until the janitor's retry completes.
                _janitor.RetryPendingAsync("clean", CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex) { Log.Warn("local: pending clean-up failed ({0})", ex.GetType().Name); }
        }

        private void AddIfOld(string id, long cutoff, HashSet<string> keep, HashSet<string> old)
        {
            // Ignores non-job names and kept ids.
            if (id == null || !RpcArgs.FullMatch(@"^[0-9a-f]{32}$", id) || keep.Contains(id)) return;
            KernelRecord k = null;
            try { k = RunRecord.Load(_d.Paths, id).Kernel; } catch (Exception) { }
            long at = k != null && k.UpdatedAt.HasValue ? k.UpdatedAt.Value : 0;
            // A job with no readable record or no phase counts as finished.
            bool terminal = k == null || k.Phase == null || LocalPhases.IsTerminal(k.Phase);
            if (at == 0)
            {
                // Without a recorded update time, the job folder's last write time is used; if
                // that fails, `at` stays 0.
                try { at = new DateTimeOffset(Directory.GetLastWriteTimeUtc(_d.Paths.Job(id))).ToUnixTimeMilliseconds(); }
                catch (Exception) { at = 0; }
            }
            // Example: a terminal job last updated 8 days ago is added. A record-less folder whose
            // time cannot be read has `at` = 0, which is below the cut-off, so it is added too.
            if (terminal && at < cutoff) old.Add(id);
        }

        /// <summary>Delete the items directly under dir, except kept names and (when wanted) anything newer than the cut-off.</summary>
        private void DeleteChildren(string dir, HashSet<string> keep, DateTime? olderThan)
        {
            try
            {
                // A missing directory, or one that is itself a reparse point, is left alone.
                if (!Directory.Exists(dir) || SafeTree.IsReparsePoint(dir)) return;
                foreach (var p in Directory.EnumerateFileSystemEntries(dir))
                {
                    var n = Path.GetFileName(p);
                    if (keep != null && keep.Contains(n)) continue;
                    if (olderThan != null)
                    {
                        DateTime mt;
                        // With a cut-off set, an entry whose time cannot be read is skipped; one
                        // newer than the cut-off is kept.
                        try { mt = File.GetLastWriteTimeUtc(p); } catch (Exception) { continue; }
                        if (mt > olderThan.Value) continue;
                    }
                    // Plain files are deleted directly and failures are ignored; directories and
                    // reparse points go through `DeleteTree`, which queues failures for the
                    // janitor.
                    if (File.Exists(p) && !SafeTree.IsReparsePoint(p)) { try { File.Delete(p); continue; } catch (Exception) { continue; } }
                    DeleteTree(p);
                }
            }
            catch (Exception ex) { Log.Warn("local: cleaning a folder failed ({0})", ex.GetType().Name); }
        }

        private long TotalSize() { try { return _d.Paths.SizeOf("total"); } catch (Exception) { return 0; } }

        // -------------------------- close & dispose --------------------------

        /// <summary>
        /// Returns false when the closing is refused (a build is running and the user did not confirm
        /// losing it).
        /// </summary>
        public static bool ConfirmClose(ShellHost host, bool userClosing)
        {
            LocalService svc = null;
            // With no shell host or no local module, closing is always allowed.
            try { var m = host == null ? null : host.TryGet<LocalModule>(); svc = m == null ? null : m.Service; } catch (Exception) { svc = null; }
            if (svc == null) return true;
            // Confirmation is asked only when the user is closing and a job is busy; a missing
            // confirmer or a failed prompt counts as "no".
            if (userClosing && svc.Busy != null)
            {
                bool ok = false;
                try
                {
                    var c = host.Confirm;
                    ok = c != null && c.Ask("local_close", new List<string>());
                }
                catch (Exception ex) { Log.Warn("local: close confirmation failed ({0})", ex.GetType().Name); ok = false; }
                if (!ok) { Log.Write("local: closing cancelled, a local build is running"); return false; }
            }
            // Runs on every allowed close, busy or not.
            svc.OnShellClosing();
            return true;
        }

        /// <summary>Stop the run and release the awake assertion. Safe to call more than once.</summary>
        public void OnShellClosing()
        {
            LocalRunner r;
            // Read under the lock, but stopped outside it, so the runner's own callbacks can take
            // `_gate`.
            lock (_gate) r = _active;
            if (r != null && !r.Terminal)
            {
                try { r.OnShellClosing(); }
                catch (Exception ex) { Log.Warn("local: closing the local job failed ({0})", ex.GetType().Name); }
            }
            // Released even when no runner is active.
            Awake(false);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Called before `_disposed` is set, so its release request is still queued and applied
            // by the worker.
            OnShellClosing();
            _disposed = true;
            // Completing the queue ends the worker loop; the join waits at most 2 seconds.
            try { _awakeQ.CompleteAdding(); } catch (Exception) { }
            try { _awakeThread.Join(2000); } catch (Exception) { }
            // Each hook is restored only if it is still this instance's, so a hook installed later
            // by someone else is left alone.
            if (Machine.HardenedSource == _myHardened) Machine.HardenedSource = _prevHardened;
            if (Machine.ProofNeedsRunSource == _myNeedsRun) Machine.ProofNeedsRunSource = _prevNeedsRun;
            try { _d.Store.BuildRunning = null; } catch (Exception) { }
        }

        /// <summary>
        /// Same codes as `CloudErrors` plus "local_other_device", "local_limit", "no_credit" and
        /// "local_unavailable".
        /// </summary>
        public static readonly HashSet<string> ResumeErrors = new HashSet<string>(StringComparer.Ordinal)
        {
            "bad_state", "local_run_mismatch", "local_other_device", "local_limit", "no_credit",
            "local_unavailable", "maintenance", "client_too_old", "unauthorized", "token_expired",
            "token_revoked", "account_disabled", "rate_limited", "internal",
        };

        public static readonly HashSet<string> CloudErrors = new HashSet<string>(StringComparer.Ordinal)
        {
            "bad_state", "local_run_mismatch", "maintenance", "client_too_old", "unauthorized", "token_expired",
            "token_revoked", "account_disabled", "rate_limited", "internal",
        };
    }
}
