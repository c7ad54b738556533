/*
 * Drives one local job through its phases, such as preflight, running, paused, stalled, uploading
 * and the terminal ones. Each phase change goes to a KernelMapper, is saved in the job's
 * RunRecord, and is reported to the LocalService. Most public commands check the current phase on
 * the caller's thread and throw if it is wrong; they then queue their work through Post, so work
 * items run one at a time in the order they were posted. A separate cancellation source lets
 * cancel, cloud and switch commands stop the item in flight before their own item runs. Started
 * resolves once the run first reaches running or a terminal phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    internal sealed partial class LocalRunner
    {
        private readonly LocalService _svc;
        private readonly string _jobId;
        private readonly string _uid;
        private readonly RunRecord _rec;

        // Pause reason: "user" | "budget".
        private string _pausedFor;
        // Stalled presentation code (`local_crash`, `local_restart`).
        private string _stalledCode;
        // Applied interrupt hold window (unix ms).
        private long _holdUntil;
        // Whether delivery is offered; computed when entering stalled.
        private bool _canDeliver;

        /// <summary>
        /// Volatile because command methods and the Phase property read it from any thread, while
        /// SetPhase writes it.
        /// </summary>
        private volatile string _phase = "preflight";
        /// <summary>
        /// Replaced only by NewOp and cancelled only by CancelOp, and both do so while holding _g.
        /// </summary>
        private CancellationTokenSource _opCts = new CancellationTokenSource();
        // Run identity
        private string _runId;
        private string _threadId;
        private string _failReason;
        private KernelMapper _map;
        private LocalPackage _pkg;
        private LoopbackForwarder _fw;
        private InstalledPack _pack;
        private Expanded _env;
        private string _kernelVersion;
        private string _pyrtVersion;
        private string _game;
        private string _mode;
        private int _round;
        private long _issuedMs;    // admission time
        // Kernel process state
        private Kern _k;
        private int _gen;
        private TurnRef _turn;

        private int _turnCount;
        private IDisposable _homeLock;
        private IDisposable _packUse;
        private bool _agentsWritten;
        private bool _uploadOnly;
        private bool _idleFired;
        private bool _watchdogBusy;
        private bool _everBooted;
        private bool _suspicious;
        private bool _terminal;
        private long _lastNoteMs;

        private Timer _timer;
        private long _nextBeatMs;
        private bool _beating;
        private int _beatFailures;
        private volatile bool _gwOkQueued;
        private volatile bool _planQueued;
        private long _nextPlanMs;
        private bool _rejectedContent;
        private CheckResult _lastCheck;

        // Serialized worker
        private readonly object _q = new object();
        /// <summary>
        /// End of the worker chain. Each Post appends one continuation here, so items never overlap
        /// and run in the order they were posted.
        /// </summary>
        private Task _tail = Task.FromResult(0);
        // Guards _opCts.
        private readonly object _g = new object();

        /// <summary>
        /// Runs continuations asynchronously, so code awaiting Started does not run inline inside
        /// SetPhase.
        /// </summary>
        private readonly TaskCompletionSource<string> _started = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        private IList<string> _requires = new List<string>();
        /// <summary>
        /// -1 means not yet known; BudgetCanContinue treats a negative balance as unable to
        /// continue.
        /// </summary>
        private long _spentSeen = -1;
        private long _balance = -1;

        /// <summary>
        /// Used when the package sets no "resume_min_balance" limit, and compared directly with
        /// _balance.
        /// </summary>
        public const int ResumeMinBalanceDefault = 500000;
        public const string RouteLateNote = "r2.act.needs_tools_late";

        /// <summary>
        /// Builds a mapper with no package and begins it at round 0, so Snapshot works before
        /// StartAsync or Restore is called.
        /// </summary>
        public LocalRunner(LocalService svc, string jobId, string uid)
        {
            _svc = svc;
            _jobId = jobId;
            _uid = uid;
            _rec = RunRecord.Load(svc.Paths, jobId);
            _map = NewMapper(null, 0);
            _map.Begin(0, 0, NowMs(), 0, 0);
        }

        public string JobId { get { return _jobId; } }
        public string Uid { get { return _uid; } }
        public string Phase { get { return _phase; } }
        public bool Terminal { get { return LocalPhases.IsTerminal(_phase); } }
        public string RunId { get { return _runId; } }
        public KernelMapper Mapper { get { return _map; } }
        // Resolves with the first running or terminal phase.
        public Task<string> Started { get { return _started.Task; } }

        internal int KernelPid
        {
            get
            {
                // Reads _k into a local once, so a concurrent replacement cannot null it between
                // the check and the Pid read; returns 0 when there is no kernel or process.
                Kern k = _k;
                return k == null || k.Proc == null ? 0 : k.Proc.Pid;
            }
        }

        private static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        // ---------------- Serialized worker

        private Task<T> Post<T>(Func<Task<T>> f)
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_q)
            {
                // The step ignores the previous task's outcome, so one failed item does not stop
                // later ones; its exception goes only to its own tcs.
                Func<Task, Task> step = async delegate(Task _)
                {
                    try { tcs.TrySetResult(await f().ConfigureAwait(false)); }
                    catch (Exception e) { tcs.TrySetException(e); }
                };
                // Unwrap makes the new tail complete only when the async step has finished, not
                // when it has merely started, which keeps the items in strict sequence.
                _tail = _tail.ContinueWith(step, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            }
            return tcs.Task;
        }

        /// <summary>
        /// Queues work without awaiting its result; a failure is logged under the given label and
        /// never rethrown.
        /// </summary>
        private void Fire(string what, Func<Task<bool>> f)
        {
            Post(f).ContinueWith(delegate(Task<bool> t)
            {
                if (t.IsFaulted) Log.Warn("local-run: {0} failed ({1})", what, Inner(t.Exception));
            }, TaskScheduler.Default);
        }

        private static string Inner(AggregateException e)
        {
            Exception x = e == null ? null : e.InnerException;
            // Gives the inner exception's type name, adds the code for a BridgeError (for example
            // "BridgeError not_found"), and gives "?" when there is no inner exception.
            return x == null ? "?" : x.GetType().Name + (x is BridgeError ? " " + ((BridgeError)x).Code : "");
        }

        /// <summary>
        /// Same logging as Fire, but for a task that is already running; a null task is ignored.
        /// </summary>
        private static void Forget(Task t, string what)
        {
            if (t == null) return;
            t.ContinueWith(delegate(Task x)
            {
                if (x.IsFaulted) Log.Warn("local-run: {0} failed ({1})", what, Inner(x.Exception));
            }, TaskScheduler.Default);
        }

        // ---------------- Walls and sizing

        private CancellationToken NewOp()
        {
            CancellationToken t;
            lock (_g)
            {
                // Disposes the old source and installs a new one, so a CancelOp issued before this
                // point cannot cancel the new operation.
                try { _opCts.Dispose(); } catch (Exception) { }
                _opCts = new CancellationTokenSource();
                t = _opCts.Token;
            }
            return t;
        }

        // Cancels the current operation without ending the run.
        private void CancelOp()
        {
            // Cancelling a source that NewOp has already disposed is ignored.
            lock (_g) { try { _opCts.Cancel(); } catch (ObjectDisposedException) { } }
        }

        /// <summary>
        /// Falls back to the default when no package is loaded yet.
        /// </summary>
        private long LimitS(string key, int dflt) { LocalPackage p = _pkg; return p == null ? dflt : p.Limit(key, dflt); }

        // Clamped to the hold window and to the admission run cap (minus a grace).
        private long HoldUntilMs()
        {
            long now = NowMs();
            long h = now + LimitS("interrupt_hold_s", LocalConfig.InterruptHoldS) * 1000L;
            // Example: issued at 1,000,000 ms with run_max_s 3600 gives a cap of 1,000,000 + 3480
            // * 1000 = 4,480,000. With now 4,400,000 and a 300 s hold, h is 4,700,000, so the cap
            // wins. Without an admission time, only the hold applies.
            long cap = _issuedMs > 0 ? _issuedMs + (LimitS("run_max_s", LocalConfig.RunMaxS) - 120L) * 1000L : h;
            // If the cap has already passed, the result is clamped up to now rather than a time in
            // the past.
            return Math.Max(now, Math.Min(h, cap));
        }

        private int NoteMaxChars
        {
            // The package limit is clamped to 1 through 2000; for example, 0 gives 1 and 5000
            // gives 2000.
            get { return (int)Math.Max(1, Math.Min(2000, LimitS("note_max_chars", 2000))); }
        }

        // ---------------- Mapper

        private KernelMapper NewMapper(LocalPackage pkg, int seqBase)
        {
            // These paths and the package's scrub terms are passed to the Scrubber that the mapper
            // uses.
            ScrubPaths sp = new ScrubPaths();
            sp.Root = _svc.Paths.Root;
            sp.Job = _svc.Paths.Job(_jobId);
            sp.KernelHome = _svc.Paths.KernelHome;
            sp.Pack = _pack == null ? null : _pack.Dir;
            sp.RtKernel = _kernelVersion == null ? null : _svc.Paths.Runtime("kernel", _kernelVersion);
            try { sp.UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch (Exception) { }
            KernelMapperOptions o = new KernelMapperOptions();
            o.JobId = _jobId;
            o.Scrub = new Scrubber(sp, pkg == null ? null : pkg.ScrubTerms);
            o.JobRoot = sp.Job;
            o.KernelHome = sp.KernelHome;
            if (_pack != null && _pack.Runtime != null)
            {
                o.CheckNames = _pack.Runtime.ActivityCheck;
                o.PackageNames = _pack.Runtime.ActivityPackage;
            }
            o.Media = _svc.Media;
            o.Emit = delegate(string e, object d) { _svc.Emit(e, d); };
            KernelMapperHooks h = new KernelMapperHooks();
            // The Suspicious, SandboxBroken and SystemError hooks queue their handlers through
            // Fire, so they run after the current worker item rather than inside the mapper's
            // callback.
            h.Suspicious = delegate(string rule, string act) { Fire("suspicious", delegate { return OnSuspiciousAsync(rule); }); };
            h.SandboxBroken = delegate(int n) { Fire("sandbox_broken", OnSandboxBrokenAsync); };
            h.SystemError = delegate { Fire("system_error", OnSystemErrorAsync); };
            // Activity lines are appended directly, off the worker chain; write failures are
            // ignored.
            h.ActivityLine = delegate(string line) { try { _rec.AppendActivity(line); } catch (Exception) { } };
            o.Hooks = h;
            KernelMapper m = new KernelMapper(o);
            m.Start();
            return m;
        }

        // ---------------- Projection

        private bool BudgetCanContinue()
        {
            // Interlocked.Read reads the 64-bit balance atomically, since it may be updated on
            // another thread.
            long b = Interlocked.Read(ref _balance);
            return b >= 0 && b >= LimitS("resume_min_balance", ResumeMinBalanceDefault);
        }

        private void SetCanFor(string phase)
        {
            // A user pause can always be continued, but a budget pause only when the known balance
            // meets the minimum.
            bool pau = phase == "paused" && (_pausedFor == "user" || (_pausedFor == "budget" && BudgetCanContinue()));
            // Delivery is offered in paused or stalled only if _canDeliver is set, and that is
            // recomputed only on entering stalled.
            bool stl = (phase == "paused" || phase == "stalled") && _canDeliver;
            // Every non-terminal phase allows this flag except uploading.
            bool cl = phase != "uploading" && !LocalPhases.IsTerminal(phase);
            bool rs = phase == "preparing" || phase == "booting" || phase == "opening" || phase == "paused" || phase == "stalled";
            _map.SetCan(phase == "running", phase == "running", pau, stl, cl, phase == "stalled", rs);
        }

        private void SetPhase(string phase, string pausedFor, string stalled)
        {
            string old = _phase;
            // A null reason defaults to "user" for paused and to "local_crash" for stalled; both
            // fields are cleared in any other phase.
            _pausedFor = phase == "paused" ? (pausedFor == null ? "user" : pausedFor) : null;
            _stalledCode = phase == "stalled" ? (stalled == null ? "local_crash" : stalled) : null;
            if (phase == "stalled") _canDeliver = StalledCanDeliver();
            // The hold window exists only while paused and is reset to 0 otherwise.
            _holdUntil = phase == "paused" ? HoldUntilMs() : 0;
            _phase = phase;
            SetCanFor(phase);
            _map.SetPhase(phase, _pausedFor, _stalledCode, _holdUntil);
            // A failed save is logged and does not stop the phase change from going ahead.
            try
            {
                KernelRecord k = _rec.Kernel;
                k.Phase = phase;
                k.PhaseAt = NowMs();
                k.RunningMs = _map.RunningMs;
                _rec.Save();
            }
            catch (Exception e) { Log.Warn("local-run: kernel.json not saved ({0})", e.GetType().Name); }
            // STARTED resolves on the first running or terminal phase.
            if (phase == "running" || LocalPhases.IsTerminal(phase)) _started.TrySetResult(phase);
            // The service is told only about real changes, while the mapper and record are
            // refreshed even when the phase repeats.
            if (phase != old) _svc.OnPhase(this, phase);
        }

        private void SetPhase(string phase)
        {
            SetPhase(phase, null, null);
        }

        // The derived delivery projection; false when the plan fails.
        private bool StalledCanDeliver()
        {
            // A terminal run or rejected content rules out delivery before any plan is built.
            if (_terminal || _rejectedContent) return false;
            try { return NewDelivery().Plan().CanDeliver; }
            catch (Exception e) { Log.Warn("local-run: delivery plan failed ({0})", e.GetType().Name); return false; }
        }

        // A fresh run.status.snapshot.
        public Dictionary<string, object> Snapshot()
        {
            return _map.Snapshot();
        }

        // ---------------- Start

        public Task<string> StartAsync()
        {
            try
            {
                // Saves the uid and preflight before anything else, so the job's kernel record
                // exists even if the start flow fails early.
                KernelRecord k = _rec.Kernel;
                k.Uid = _uid;
                k.Phase = "preflight";
                k.PhaseAt = NowMs();
                _rec.Save();
            }
            catch (Exception e) { Log.Warn("local-run: kernel.json not saved ({0})", e.GetType().Name); }
            SetPhase("preflight");
            Fire("start", delegate { return StartFlowAsync(); });
            // The caller's task completes on the first running or terminal phase, not when
            // preflight finishes.
            return _started.Task;
        }

        // ---------------- Restore

        public void Restore(KernelRecord k)
        {
            _runId = k.RunId;
            _round = k.Round;
            _game = k.Game;
            _threadId = k.ThreadId;
            _kernelVersion = k.KernelVersion;
            _pyrtVersion = k.PyrtVersion;
            _turnCount = k.TurnCountOf(k.RunId);
            // Replaces the mapper so it starts from the saved round, turn count and running time;
            // if PhaseAt is missing, the current time is used.
            _map.Dispose();
            _map = NewMapper(null, 0);
            _map.Begin(_round, _turnCount, k.PhaseAt.HasValue ? k.PhaseAt.Value : NowMs(), k.RunningMs, 0);
            _map.SetLastCheckOk(k.LastCheckOk(k.RunId));
            // A restored run is always shown as stalled with local_restart before the restore flow
            // runs.
            SetPhase("stalled", null, "local_restart");
            Fire("restore", delegate { return RestoreFlowAsync(); });
        }

        // ---------------- Commands

        public Task<string> SteerAsync(string text)
        {
            string ph = _phase;
            // Steering a paused run becomes a continue, marked as coming from a steer.
            if (ph == "paused") return ContinueAsync(text, true);
            if (ph != "running") throw State(ph);
            return Post(delegate { return SteerWorkAsync(text); });
        }

        // -------- Interrupt
        public Task<string> InterruptAsync()
        {
            string ph = _phase;
            if (ph != "running") throw State(ph);
            return Post(async delegate
            {
                long until = HoldUntilMs();
                // Starts the interrupt operation, passing the current _gen, before saving the
                // marker and setting the hold; it is awaited last, so a marker save failure does
                // not block it.
                Task op = _k.Conn.OpAsync("interrupt", _gen, new Dictionary<string, object>());
                try { LocalGuards.MarkInterrupt(_rec, _round, _runId, until); }
                catch (Exception e) { Log.Warn("local-run: interrupt marker not saved ({0})", e.GetType().Name); }
                _map.SetHoldUntil(until);
                await op.ConfigureAwait(false);
                return "interrupting";
            });
        }

        // -------- Continue (PAUSED over a user or budget pause)
        public Task<string> ContinueAsync(string text, bool fromSteer)
        {
            string ph = _phase;
            // Only user and budget pauses can be continued.
            if (ph != "paused" || !(_pausedFor == "user" || _pausedFor == "budget")) throw State(ph);
            return Post(delegate { return ContinueWorkAsync(text, fromSteer); });
        }

        // -------- Deliver: from paused or stalled.
        public Task<string> DeliverAsync()
        {
            string ph = _phase;
            if (ph != "paused" && ph != "stalled") throw State(ph);
            return Post(delegate { return EnterUploading(null); });
        }

        // -------- Resume (from stalled)
        public Task<string> ResumeAsync()
        {
            string ph = _phase;
            if (ph != "stalled") throw State(ph);
            return Post(delegate
            {
                // Gives the resume flow a fresh token, so an earlier CancelOp does not affect it.
                CancellationToken ct = NewOp();
                return ResumeFlowAsync(ct);
            });
        }

        // -------- Cancel
        public Task<bool> CancelAsync()
        {
            // A run that is already terminal is reported as not_found.
            if (Terminal) throw new BridgeError("not_found", null);
            // Cancel the in-flight operation so the queued teardown runs.
            CancelOp();
            return Post(delegate { return RunCancelAsync(); });
        }

        public Task<string> CloudAsync()
        {
            string ph = _phase;
            if (LocalPhases.IsTerminal(ph)) throw new BridgeError("not_found", null);
            // A move to the cloud is refused while uploading or checking, and any other
            // non-terminal phase allows it.
            if (ph == "uploading" || ph == "checking") throw State(ph);
            CancelOp();
            return Post(delegate { return RunCloudAsync(); });
        }

        // ---------------- Lifecycle plumbing

        public void OnShellClosing()
        {
            if (Terminal) return;
            // Record the phase as stalled so a later open presents it.
            try
            {
                KernelRecord k = _rec.Kernel;
                k.Phase = "stalled";
                k.PhaseAt = NowMs();
                k.RunningMs = _map.RunningMs;
                _rec.Save();
            }
            catch (Exception e) { Log.Warn("local-run: kernel.json not saved at exit ({0})", e.GetType().Name); }
            // Cancel first, then stop the kernel, then scrub.
            CancelOp();
            Kern kern = _k;
            // Sets Expected before killing the kernel; kill failures are ignored so the rest of
            // the teardown still runs.
            if (kern != null) { kern.Expected = true; try { kern.Conn.Kill("shell_exit"); } catch (Exception) { } }
            try { _svc.Config.DeleteFakeLogin(_svc.Paths.KernelHome); } catch (Exception) { }
            LoopbackForwarder fwd = _fw;
            if (fwd != null) fwd.Dispose();
            StopTimer();
            ReleaseHolds();
            // Cleared last, after the timer is stopped and the holds are released.
            _map.KeepAlive = false;
        }

        public Task<bool> StopForSwitchAsync()
        {
            // Cancels the current item so the queued switch work does not wait for it to finish.
            CancelOp();
            return Post(delegate { return StopForSwitchWorkAsync(); });
        }

        // ---------------- Boot

        private static long FreeBytes(string path)
        {
            // Measures the drive that holds the full path; returns -1 if the path or drive cannot
            // be read.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Builds the start request; _pack must already be set.
        /// </summary>
        private Dictionary<string, object> StartBody()
        {
            Dictionary<string, object> body = new Dictionary<string, object>(StringComparer.Ordinal);
            body["pack_ref"] = _pack.PackRef;
            Dictionary<string, object> rt = new Dictionary<string, object>(StringComparer.Ordinal);
            rt["kernel"] = _kernelVersion;
            // pyrt is sent only when its version is known.
            if (_pyrtVersion != null) rt["pyrt"] = _pyrtVersion;
            body["runtime"] = rt;
            string tid = _rec.Kernel.ThreadId;
            // The thread is sent only when the recorded id is a canonical hyphenated GUID and the
            // sessions folder exists; otherwise it is sent as null.
            if (tid != null && RpcArgs.FullMatch("^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$", tid) && Directory.Exists(_svc.Paths.Sessions))
            {
                Dictionary<string, object> thread = new Dictionary<string, object>(StringComparer.Ordinal);
                thread["id"] = tid;
                body["thread"] = thread;
            }
            else body["thread"] = null;
            object build = null;
            IGamePrep prep = FenviZa.Client.Packs.GamePrep.For(_game, _svc.Ctx);
            if (prep != null)
            {
                // A game with no prep, or a prep that throws, sends a null game_build.
                try { build = prep.GameBuild(); }
                catch (Exception) { build = null; }
            }
            body["game_build"] = build;
            body["client"] = _svc.ClientInfo();
            return body;
        }

        private void EnsureForwarder()
        {
            // Creates the forwarder at most once; later calls return at once.
            if (_fw != null) return;
            LoopbackForwarder fwd = new LoopbackForwarder(_svc.ApiBase, _svc.Ctx.Version);
            fwd.Start();
            // The Renew handler is attached after Start.
            fwd.Renew += EnsureTokenAsync;
            _fw = fwd;
        }
    }
}
