// Local runner: on-device turn event mapper.
//
// Consumes kernel notifications (KernelNote) and produces the public wire
// shape: every emit is named "local" and carries {jobId, kind:"live", live,
// activity}, with full:true when the receiver must reseed.
//
// Commands, output, paths and diffs all pass through Scrubber before they
// are kept or sent.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Local
{
    /// <summary>Turns Codex app-server notifications into the local event surface.</summary>
    public sealed class KernelMapper : IDisposable
    {
        /// <summary>
        /// Name passed to the emit callback as the first argument. EmitNow is the only place that
        /// calls the callback.
        /// </summary>
        public const string EventName = "local";
        /// <summary>
        /// Upper bound on the UTF-8 byte size of one serialized event. Fit measures the whole
        /// payload against it and drops the oldest activity rows behind an "r2.act.more" marker
        /// until the payload fits.
        /// </summary>
        public const int MaxEventBytes = 524288;
        /// <summary>
        /// Rows per non-snapshot emit. A full emit sends the newest 50 visible rows. A delta sends
        /// the 50 dirty rows with the lowest seq, and rows left over stay dirty for a later emit.
        /// </summary>
        public const int EventActivityMax = 50; // rows sent in one event
        /// <summary>
        /// The headline scans in LiveRows also look back at most this many rows from the newest.
        /// </summary>
        public const int SnapshotActivityMax = 200; // a snapshot carries at most this many
        /// <summary>
        /// AddAct removes the oldest row once the list grows past this. It also records that row's
        /// item ids in _trimmedIds so late notifications for them are dropped.
        /// </summary>
        public const int KeepActivityMax = 1000; // the in-memory timeline behind it
        /// <summary>
        /// OnAgentDelta stops appending once a message buffer holds this many characters. Note text
        /// is scrubbed with twice this limit.
        /// </summary>
        public const int AgentTextMax = 8192; // one agent message, kept in full for note-taking
        /// <summary>
        /// TailScrub keeps at most this many characters of scrubbed output. The same limit bounds
        /// how far it looks for the end of a partial first line.
        /// </summary>
        public const int OutputTailMax = 4096;
        /// <summary>
        /// AppendRaw lets the raw buffer grow to twice this before cutting it back to the newest
        /// RawOutputKeep characters, so the cut happens at most once per RawOutputKeep appended
        /// characters rather than on every delta. For example, 32769 buffered characters are cut to
        /// the last 16384.
        /// </summary>
        public const int RawOutputKeep = 16384; // raw output kept while a command runs
        public const int CommandMax = 2000;
        /// <summary>
        /// SetChanges gathers raw diffs up to twice this length. The combined text is then scrubbed
        /// and cut to DiffMax.
        /// </summary>
        public const int DiffMax = 16384;
        /// <summary>
        /// The limits from here to QueryMax are passed as maximum lengths to Scrubber.Text or
        /// Scrubber.Truncate: note row text, quoted headline, each plan step, plan entries kept,
        /// file rows per edit, names, search terms and user text.
        /// </summary>
        public const int NoteTextMax = 400;
        public const int HeadlineTextMax = 140;
        public const int PlanTextMax = 120;
        public const int PlanMax = 20;
        public const int FilesMax = 50;
        public const int NameMax = 260;
        public const int QueryMax = 40;
        public const int UserTextMax = 2000;
        /// <summary>
        /// A finished step keeps driving the headline for this long after SeenEnd. The same delay
        /// pushes back the point from which the "thinking long" quiet time is measured.
        /// </summary>
        public const int RecentStepMs = 5000;
        /// <summary>
        /// Tick releases a held second read this long after that read has ended, even if no third
        /// read has come.
        /// </summary>
        public const int ReadHoldMs = 3000;
        /// <summary>
        /// Number of sandbox-failure commands in one turn needed before the SandboxBroken hook
        /// fires. It fires once per turn.
        /// </summary>
        public const int SandboxBrokenLimit = 2;
        /// <summary>
        /// Compared by ordinal StartsWith against the aggregated output of a failed command with
        /// exit -1 and no duration.
        /// </summary>
        public const string SandboxBrokenPrefix = "Failed to create unified exec process:";
        /// <summary>
        /// Timer due time and period. Every firing goes through SafeTick into Tick.
        /// </summary>
        public const int TickMs = 50;

        /// <summary>
        /// Single lock for all mutable state. Every public entry point takes it. Hook calls and the
        /// image file checks run after it is released.
        /// </summary>
        private readonly object _gate = new object();

        private readonly string _jobId;
        private readonly Scrubber _scrub;
        /// <summary>
        /// Python script names that make Classify report a check step. Empty names are skipped when
        /// the mapper is built.
        /// </summary>
        private readonly List<string> _check = new List<string>();
        /// <summary>
        /// Script names that make Classify report a package step. They are tested only after the
        /// check names.
        /// </summary>
        private readonly List<string> _package = new List<string>();
        /// <summary>
        /// Trailing separators are trimmed so RelPath can test for the root followed by exactly one
        /// backslash.
        /// </summary>
        private readonly string _jobRoot;
        /// <summary>
        /// Full path of generated_images under the kernel home. When no home is given, or
        /// GetFullPath throws, it stays null and CheckImage fails every drawing with "no_root".
        /// </summary>
        private readonly string _imagesRoot;
        private readonly IMediaCache _media;
        /// <summary>
        /// Receives (EventName, payload) while _gate is held. Its exceptions are caught and counted
        /// in EmitNow.
        /// </summary>
        private readonly Action<string, object> _emit;
        /// <summary>
        /// Milliseconds since the Unix epoch. The constructor defaults it to the UTC wall clock.
        /// </summary>
        private readonly Func<long> _clock;
        private readonly KernelMapperHooks _hooks;
        /// <summary>
        /// Used both to size payloads in Fit and to build the JSON strings that change detection
        /// compares. MaxJsonLength is lifted so large payloads serialize before Fit measures them.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

        /// <summary>
        /// Set only by Start and cleared by Dispose.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Once set, every entry point returns early and FinishImage discards its result.
        /// </summary>
        private bool _disposed;

        // Periodic liveness emits while nothing else changes; on by default.
        public bool KeepAlive { get; set; }

        // Live: identity of the current turn.
        private int _round;
        private int _turn;
        /// <summary>
        /// Reported as startedAt. The constructor sets it to the clock and Begin overwrites it.
        /// </summary>
        private long _startedAt;
        private long _runBase; // active time before the phase baseline (resume restart)
        private long _runAcc; // active time already banked from closed phases
        private long _phase_since; // clock at the last phase change

        // Live: phase and hold point.
        private string _phase = "preflight";
        /// <summary>
        /// Non-null only while the phase is "paused". SetPhase rewrites it on every call.
        /// </summary>
        private string _pausedFor;
        /// <summary>
        /// Non-null only while the phase is "stalled". BuildLive wraps it as {code}.
        /// </summary>
        private string _stalled;
        /// <summary>
        /// Shown in the headline only during pre phases. It is cleared when SetPhase moves to a
        /// phase outside PrePhases.
        /// </summary>
        private string _prepStage;
        /// <summary>
        /// Milliseconds timestamp, or -1 for none. BuildLive sends null for any non-positive value.
        /// </summary>
        private long _holdUntil = -1;

        // Live: the seven can-flags, set as a whole by SetCan().
        private readonly bool[] _can = new bool[CanKeys.Length]; // steer,interrupt,continue,deliver,cancel,resume,cloud
        /// <summary>
        /// -1 means unknown, which BuildLive sends as null.
        /// </summary>
        private long _spent = -1;

        // Live: plan, stat, flags, status.
        private List<PlanItem> _plan;
        /// <summary>
        /// Distinct files touched by successful edits, counted across the mapper's whole life
        /// through _filesSeen.
        /// </summary>
        private int _sFiles;
        /// <summary>
        /// Added and removed line totals. OnTurnDiff may overwrite the current turn's share of
        /// these.
        /// </summary>
        private int _sAdded;
        private int _sRemoved;
        /// <summary>
        /// Images staged by FinishImage and commands started by NewCommand, suspicious ones
        /// included.
        /// </summary>
        private int _sImages;
        private int _sCommands;
        /// <summary>
        /// Drives the "r2.live.retrying" headline. Sent on every emit.
        /// </summary>
        private bool _retrying;

        // Live outcome of the last check command.
        private bool _checkSet;
        private bool _checkRan;
        private bool _checkOk;
        private int _checkN;
        private int _lastCheckOk = -1; // -1 unknown, 0 failed, 1 passed

        // Live upload progress.
        private bool _uploadSet;
        /// <summary>
        /// Upload progress in whatever units the caller uses. The headline turns it into a
        /// percentage.
        /// </summary>
        private long _upSent;
        private long _upTotal;

        // Live: the last one-line note and when it became the headline.
        private string _noteText;
        /// <summary>
        /// Starts far in the past so now - _noteAt reads as long ago, while adding the hold time or
        /// subtracting from now cannot overflow a long.
        /// </summary>
        private long _noteAt = long.MinValue / 4;

        // Timeline (ascending seq) and its collapsing. Held rows live only
        // inside _streak; they are the newest one or two rows, so they never
        // survive past the trimmer.
        private readonly List<Act> _acts = new List<Act>();
        /// <summary>
        /// Item id to row. After merging, every member id points at the merged row.
        /// </summary>
        private readonly Dictionary<string, Act> _byItem = new Dictionary<string, Act>(StringComparer.Ordinal);
        /// <summary>
        /// Rows changed since they were last emitted. Dirty never adds held or gone rows.
        /// </summary>
        private readonly HashSet<Act> _dirtyActs = new HashSet<Act>();
        private readonly List<Act> _streak = new List<Act>(); // currently held rows, oldest first
        /// <summary>
        /// Last assigned seq. NewAct pre-increments it, so real row ids start at "a1" and "a0"
        /// stays free for the trim marker. Begin can only raise it.
        /// </summary>
        private int _seq;

        // Aggregation.
        private readonly Dictionary<string, MsgBuf> _msgs = new Dictionary<string, MsgBuf>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive set of relative paths already counted in the files stat.
        /// </summary>
        private readonly HashSet<string> _filesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _trimmedIds = new HashSet<string>(StringComparer.Ordinal); // step ids already dropped from the timeline

        // Turn counters. The per-turn bases let a reconciled turn/diff replace
        // the per-file sum instead of stacking on top of it.
        private int _turnBaseAdded;
        private int _turnBaseRemoved;
        /// <summary>
        /// Time of the last step start or end. LiveRows adds RecentStepMs to it when deciding
        /// whether the loop has been quiet.
        /// </summary>
        private long _lastStepChange = long.MinValue / 4;
        private long _lastFlagOff = long.MinValue / 4; // retrying / image-pending turned off: not quiet yet
        /// <summary>
        /// The last headline computed in a running phase. Stalled and terminal phases repeat a copy
        /// of it.
        /// </summary>
        private Dictionary<string, object> _lastHeadline;

        // Event bookkeeping.
        private bool _needFull = true;
        /// <summary>
        /// Set by LiveChanged. Cleared by an emit, or by a skipped emit whose live change reached
        /// no wire value.
        /// </summary>
        private bool _liveDirty = true;
        /// <summary>
        /// Bumped on every row or live change. Push compares it before and after dispatch to decide
        /// whether to try an emit.
        /// </summary>
        private int _ver;
        /// <summary>
        /// Starts far in the past so the first emit is never throttled.
        /// </summary>
        private long _lastEmitAt = long.MinValue / 4;
        private readonly Dictionary<string, string> _sent = new Dictionary<string, string>(StringComparer.Ordinal); // JSON of the last emitted live values
        /// <summary>
        /// Counts emits handed to the callback, including sends that then threw.
        /// </summary>
        private int _events;

        private List<Action> _after = new List<Action>(); // hook calls deferred past the lock
        /// <summary>
        /// Token counters from tokenUsage updates, read only through KernelUsage and never sent in
        /// live events.
        /// </summary>
        private readonly Dictionary<string, long> _usage = new Dictionary<string, long>(StringComparer.Ordinal);

        // The current turn's id and the last completed turn's outcome; read under _gate.
        private string _turnId;
        /// <summary>
        /// Validated by SafeId, so it is null when the id is missing or malformed.
        /// </summary>
        private string _lastTurnStatus;
        /// <summary>
        /// Error key from the last turn/completed. The separate _lastErrorKey comes from
        /// non-retrying error notifications.
        /// </summary>
        private string _lastTurnErrorKey;
        private string _lastErrorKey;

        // Weak signals: sandbox_broken streak + suspicious count.
        private int _sbTurn;
        private int _suspicious;
        /// <summary>
        /// Counts mapping exceptions caught in Push and emit callbacks that threw.
        /// </summary>
        private int _errors;
        private bool _sbFired;

        /// <summary>
        /// Keyed by method name, or "other" for names that fail MethodRx. Once 64 keys exist, new
        /// names are counted under "other".
        /// </summary>
        private readonly Dictionary<string, int> _dropped = new Dictionary<string, int>(StringComparer.Ordinal);

        public KernelMapper(KernelMapperOptions o)
        {
            // The job id must be exactly 32 lowercase hex characters, and an emit callback is
            // required. Everything else has a default.
            if (o == null) throw new ArgumentNullException("o");
            if (o.JobId == null || !JobIdRx.IsMatch(o.JobId)) throw new ArgumentException("JobId");
            if (o.Emit == null) throw new ArgumentException("Emit");
            _jobId = o.JobId;
            // Null options fall back to Scrubber.Default and to an empty hooks object, so later
            // code never checks them for null.
            _scrub = o.Scrub ?? Scrubber.Default;
            _emit = o.Emit;
            _media = o.Media;
            _hooks = o.Hooks ?? new KernelMapperHooks();
            _clock = o.Clock ?? delegate { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); };
            // Empty or null names are skipped so InList never matches them.
            if (o.CheckNames != null)
                foreach (string c in o.CheckNames) if (!string.IsNullOrEmpty(c)) _check.Add(c);
            if (o.PackageNames != null)
                foreach (string c in o.PackageNames) if (!string.IsNullOrEmpty(c)) _package.Add(c);
            _jobRoot = string.IsNullOrEmpty(o.JobRoot) ? null : o.JobRoot.TrimEnd('\\', '/');
            if (!string.IsNullOrEmpty(o.KernelHome))
            {
                // GetFullPath gives CheckImage a normalized root to compare against. A path it
                // rejects leaves _imagesRoot null.
                try { _imagesRoot = Path.GetFullPath(Path.Combine(o.KernelHome, "generated_images")).TrimEnd('\\', '/'); }
                catch { _imagesRoot = null; }
            }
            // Both the start time and the phase baseline begin at construction. Begin replaces
            // them when the turn driver supplies real values.
            long now = _clock();
            _startedAt = now;
            _phase_since = now;
            KeepAlive = true;
        }

        // ------------------------------------------------------------------
        // Timer. Drives Tick every TickMs.
        // ------------------------------------------------------------------

        public void Start()
        {
            // Idempotent, and a no-op after Dispose. The first callback fires one TickMs later on
            // a thread-pool thread.
            lock (_gate)
            {
                if (_disposed || _timer != null) return;
                _timer = new Timer(delegate { SafeTick(); }, null, TickMs, TickMs);
            }
        }

        /// <summary>
        /// The timer is disposed outside the lock. A callback already in flight can still reach
        /// Tick, which sees _disposed and returns.
        /// </summary>
        public void Dispose()
        {
            Timer t;
            lock (_gate)
            {
                _disposed = true;
                t = _timer;
                _timer = null;
            }
            if (t != null) t.Dispose();
        }

        // ------------------------------------------------------------------
        // Turn driver API. These carry whole-object decisions only.
        // ------------------------------------------------------------------

        /// <summary>Sets round, turn and the running-time baseline and forces a full emit. Activity ids continue above activitySeqBase.</summary>
        public void Begin(int round, int turn, long startedAtMs, long runningMsBase, int activitySeqBase)
        {
            // Round, turn and times are clamped at zero, and banked run time restarts at the given
            // base. For example, base 60000 followed by 2000 ms in a run phase reports runningMs
            // 62000.
            List<Action> after;
            lock (_gate)
            {
                long now = _clock();
                _round = Math.Max(0, round);
                _turn = Math.Max(0, turn);
                _startedAt = Math.Max(0L, startedAtMs);
                _runBase = Math.Max(0L, runningMsBase);
                _runAcc = 0L;
                _phase_since = now;
                // Only raises the counter, so new row ids stay above every id the receiver already
                // holds.
                if (activitySeqBase > _seq) _seq = activitySeqBase;
                _needFull = true;
                LiveChanged();
                // Throttled like any other emit. If one went out less than EventThrottleMs ago,
                // _needFull stays true and Tick sends the full later.
                MaybeEmit(false); // the full the SPA reseeds its cursor from
                after = TakeAfter();
            }
            // Queued hook calls run after the lock is released, so hook code never runs while
            // _gate is held.
            RunAfter(after);
        }

        public void SetPhase(string phase, string pausedFor, string stalledCode, long holdUntilMs)
        {
            // Validation happens before the lock, so a bad argument throws without touching state.
            // A paused phase defaults pausedFor to "user", and a stalled phase defaults its code
            // to "local_crash".
            if (phase == null || Array.IndexOf(LocalPhases.All, phase) < 0) throw new ArgumentException("phase");
            string pf = null;
            string sc = null;
            if (phase == "paused")
            {
                pf = pausedFor ?? "user";
                if (Array.IndexOf(PausedFor, pf) < 0) throw new ArgumentException("pausedFor");
            }
            if (phase == "stalled")
            {
                sc = stalledCode ?? "local_crash";
                if (Array.IndexOf(StalledCodes, sc) < 0) throw new ArgumentException("stalledCode");
            }
            List<Action> after;
            lock (_gate)
            {
                long now = _clock();
                // Run time is banked only on a real phase change. For example, running since 1000
                // and paused at 4000 adds 3000 to _runAcc.
                bool changed = phase != _phase;
                if (changed)
                {
                    if (InRunPhase(_phase)) _runAcc += Math.Max(0L, now - _phase_since);
                    _phase_since = now;
                    _phase = phase;
                    if (Array.IndexOf(PrePhases, phase) < 0) _prepStage = null;
                }
                // pausedFor, stalled and the hold point are rewritten on every call, so moving
                // from paused to running clears all three.
                _pausedFor = pf;
                _stalled = sc;
                _holdUntil = (phase == "paused" && holdUntilMs > 0) ? holdUntilMs : -1;
                LiveChanged();
                // A changed phase emits at once, bypassing the throttle. A call that keeps the
                // phase only goes through MaybeEmit's throttle.
                MaybeEmit(changed); // phase changes are part of the interface: no throttle
                after = TakeAfter();
            }
            RunAfter(after);
        }

        public void SetPhase(string phase) { SetPhase(phase, null, null, 0); }

        /// <summary>The hold point of an interrupt under way; the pause that follows sets its own.</summary>
        public void SetHoldUntil(long holdUntilMs)
        {
            // A non-positive value clears the hold point. No phase is checked, so BuildLive shows
            // any positive value until it is cleared.
            Mutate(delegate { long v = holdUntilMs > 0 ? holdUntilMs : -1; bool changed = v != _holdUntil; _holdUntil = v; return changed; });
        }

        public void SetCan(bool steer, bool interrupt, bool cont, bool deliver, bool cancel, bool resume, bool cloud)
        {
            // One driver call carries the whole picker object.
            bool[] v = { steer, interrupt, cont, deliver, cancel, resume, cloud };
            // Flags are compared one by one, so only a call that changes at least one flag marks
            // the live state dirty.
            Mutate(delegate
            {
                bool changed = false;
                for (int i = 0; i < _can.Length; i++)
                    if (_can[i] != v[i]) { _can[i] = v[i]; changed = true; }
                return changed;
            });
        }

        public void SetCheck(bool ran, bool ok, int n)
        {
            Mutate(delegate
            {
                // The first call always counts as a change, because check is null until then. A
                // negative n is stored as 0.
                bool changed = !_checkSet || _checkRan != ran || _checkOk != ok || _checkN != Math.Max(0, n);
                _checkSet = true;
                _checkRan = ran;
                _checkOk = ok;
                _checkN = Math.Max(0, n);
                return changed;
            });
        }

        public void ClearCheck()
        {
            // Sets check back to null in the next emit.
            Mutate(delegate { bool changed = _checkSet; _checkSet = false; return changed; });
        }

        public void SetLastCheckOk(bool? ok)
        {
            // Maps null to -1, false to 0 and true to 1. BuildLive leaves the lastCheckOk key out
            // entirely while it is -1.
            int next = ok.HasValue ? (ok.Value ? 1 : 0) : -1;
            Mutate(delegate { bool changed = next != _lastCheckOk; _lastCheckOk = next; return changed; });
        }

        public void SetUpload(long sent, long total)
        {
            Mutate(delegate
            {
                // Negative values are clamped to 0. The first call always counts as a change.
                long s = Math.Max(0L, sent);
                long t = Math.Max(0L, total);
                bool changed = !_uploadSet || _upSent != s || _upTotal != t;
                _uploadSet = true;
                _upSent = s;
                _upTotal = t;
                return changed;
            });
        }

        public void ClearUpload()
        {
            Mutate(delegate { bool changed = _uploadSet; _uploadSet = false; return changed; });
        }

        public void SetSpentTokens(long tokens)
        {
            // Any negative count becomes -1, which is sent as null.
            Mutate(delegate { long v = tokens < 0 ? -1L : tokens; bool changed = v != _spent; _spent = v; return changed; });
        }

        public void SetPreparingGame(string stage)
        {
            // A stage must be 1 to 16 lowercase letters or underscores, or null for the plain
            // "preparing" headline.
            if (stage != null && !StageRx.IsMatch(stage)) throw new ArgumentException("stage");
            Mutate(delegate { bool changed = stage != _prepStage; _prepStage = stage; return changed; });
        }

        /// <summary>The player's message, as a user row in the timeline.</summary>
        public string AddUser(string text)
        {
            string id = null;
            Mutate(delegate
            {
                // A user row is finished at creation, with status ok and zero duration.
                // BreakStreak releases held reads first, so a read pair never spans a player
                // message.
                Act a = NewAct("user", "user", "ok", "r2.act.user");
                a.PText = _scrub.Text(text ?? "", UserTextMax);
                a.EndedAt = a.At;
                a.Ms = 0;
                BreakStreak();
                AddAct(a);
                id = "a" + a.Seq;
                return true;
            });
            return id;
        }

        /// <summary>A fixed synthetic row (r2.local.fallback.*, r2.local.reset.*), with no params. The caller never supplies display text.</summary>
        public string AddNote(string key)
        {
            // Keys must match NoteKeyRx. "r2.act.more" is refused because Fit uses that key for
            // its trim marker.
            if (key == null || !NoteKeyRx.IsMatch(key) || key == "r2.act.more") throw new ArgumentException("key");
            string id = null;
            Mutate(delegate
            {
                Act a = NewAct("sys", "note", "ok", key);
                a.EndedAt = a.At;
                a.Ms = 0;
                BreakStreak();
                AddAct(a);
                id = "a" + a.Seq;
                return true;
            });
            return id;
        }

        // ------------------------------------------------------------------
        // Mapping.
        // ------------------------------------------------------------------

        public void Push(KernelNote n)
        {
            // A null note or method is ignored without being counted as dropped.
            if (n == null || n.Method == null) return;
            ImageJob image = null;
            List<Action> after;
            int ticket;
            lock (_gate)
            {
                if (_disposed) return;
                try
                {
                    // Only a dispatch that changed a row or live value triggers MaybeEmit.
                    // Throttled changes wait for Tick.
                    ticket = _ver;
                    image = Dispatch(n);
                    if (_ver != ticket) MaybeEmit(false);
                }
                catch (Exception ex)
                {
                    // A mapping exception is counted and logged by type and method name only.
                    // Whatever state changed before the throw is kept.
                    _errors++;
                    Log.Warn("mapper: {0} while mapping {1}", ex.GetType().Name, SafeMethod(n.Method));
                }
                after = TakeAfter();
            }
            // The file checks and media staging run after the lock is released. FinishImage then
            // takes the lock again to apply the result.
            if (image != null) FinishImage(image); // anything slow runs with the lock released
            RunAfter(after);
        }

        public void Flush()
        {
            List<Action> after;
            lock (_gate)
            {
                if (_disposed) return;
                // Held reads become visible and pending rows go out regardless of the throttle.
                // The streak itself stays, so a later read can still join it.
                ReleaseHeld();
                if (HasPending()) EmitNow(_clock(), false);
                after = TakeAfter();
            }
            RunAfter(after);
        }

        public void Tick()
        {
            List<Action> after;
            lock (_gate)
            {
                if (_disposed) return;
                long now = _clock();
                // A held read whose step ended ReadHoldMs ago turns visible on its own.
                if (_streak.Count == 2 && _streak[1].Held && !_streak[1].Running && _streak[1].SeenEnd >= 0 && now - _streak[1].SeenEnd >= ReadHoldMs)
                {
                    Act r = _streak[1];
                    r.Held = false;
                    Dirty(r);
                    _streak.Clear();
                    _streak.Add(r);
                }

                // The headline has no notification of its own: "recently" aging out
                // is a value that changes with the clock.
                string hs = Ser(ComputeHeadline(now));
                string old;
                if (!_sent.TryGetValue("headline", out old) || old != hs) LiveChanged();

                // Pending changes go out once the throttle has passed. Otherwise, in a
                // non-terminal phase, a keep-alive is sent after LiveKeepAliveS seconds with
                // allowEmpty, so it goes out even when only runningMs moved.
                if (HasPending() && now - _lastEmitAt >= LocalConfig.EventThrottleMs) EmitNow(now, false);
                else if (KeepAlive && !LocalPhases.IsTerminal(_phase) && now - _lastEmitAt >= LocalConfig.LiveKeepAliveS * 1000L)
                    EmitNow(now, true); // a quiet loop is indistinguishable from a stuck one: prove liveness
                after = TakeAfter();
            }
            RunAfter(after);
        }

        // ------------------------------------------------------------------
        // Snapshot: a full live event with the newest visible rows.
        // ------------------------------------------------------------------

        public Dictionary<string, object> Snapshot()
        {
            // Builds a full payload for the caller without emitting. _sent, the dirty set and
            // _needFull are left as they are, though ToDict may rebuild command output.
            lock (_gate)
            {
                long now = _clock();
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["jobId"] = _jobId;
                d["kind"] = "live";
                d["full"] = true;
                d["live"] = BuildLive(now);
                List<Act> vis = Visible();
                // With 250 visible rows, start is 51. Rows 51 to 249 make 199 entries, and Fit
                // prepends a marker counting 51, for 200 in all.
                int start = vis.Count > SnapshotActivityMax ? vis.Count - SnapshotActivityMax + 1 : 0;
                List<Dictionary<string, object>> dicts = new List<Dictionary<string, object>>();
                for (int i = start; i < vis.Count; i++) dicts.Add(ToDict(vis[i]));
                Fit(d, dicts, start, now, true); // keepEmpty: a legal full snapshot always carries the key
                return d;
            }
        }

        /// <summary>The current headline.</summary>
        public Dictionary<string, object> HeadlineNow() { lock (_gate) return ComputeHeadline(_clock()); }
        /// <summary>
        /// Each accessor takes _gate, so it can be read from any thread.
        /// </summary>
        public string Phase { get { lock (_gate) return _phase; } }
        public int Turn { get { lock (_gate) return _turn; } }
        public string TurnId { get { lock (_gate) return _turnId; } }

        /// <summary>turn/completed's turn.status: completed, interrupted, failed,
        /// or inProgress. Never logged as free text.</summary>
        public string LastTurnStatus { get { lock (_gate) return _lastTurnStatus; } }

        /// <summary>Status.codexErrorInfo as a safe key (for example
        /// usage_limit_exceeded); null when there was no error object.</summary>
        public string LastTurnErrorKey { get { lock (_gate) return _lastTurnErrorKey; } }

        public string LastErrorKey { get { lock (_gate) return _lastErrorKey; } }
        public int SandboxBrokenInTurn { get { lock (_gate) return _sbTurn; } }
        public int SuspiciousCount { get { lock (_gate) return _suspicious; } }
        public int Errors { get { lock (_gate) return _errors; } }
        public int EventsEmitted { get { lock (_gate) return _events; } }
        public int ActivitySeq { get { lock (_gate) return _seq; } }
        /// <summary>
        /// Computed at read time, so it includes the current open run phase.
        /// </summary>
        public long RunningMs { get { lock (_gate) return RunMs(_clock()); } }

        /// <summary>Token totals: input, cached, output and reasoning (the thread's totals),
        /// total.totalTokens, total.cacheWriteInputTokens, last.*, and modelContextWindow.</summary>
        public Dictionary<string, long> KernelUsage { get { lock (_gate) return new Dictionary<string, long>(_usage); } }

        /// <summary>Notifications dropped by method name, for diagnostics.</summary>
        public Dictionary<string, int> DroppedCounts { get { lock (_gate) return new Dictionary<string, int>(_dropped); } }

        // ------------------------------------------------------------------
        // Notification dispatch
        // ------------------------------------------------------------------

        private ImageJob Dispatch(KernelNote n)
        {
            // Oversize notifications are rebuilt by FromFlat. Only turn, item, error, status and
            // setup methods use that rebuilt form. The delta, patch, diff, plan and usage methods
            // are counted as dropped instead.
            string m = n.Method;
            IDictionary<string, object> p = n.Oversize ? FromFlat(n.Params) : n.Params;
            switch (m)
            {
                case "turn/started": OnTurnStarted(p); return null;
                case "turn/completed": OnTurnCompleted(p); return null;
                case "item/started": return OnItem(p, false);
                case "item/completed": return OnItem(p, true);
                case "item/agentMessage/delta": if (!n.Oversize) OnAgentDelta(p); else Drop(m); return null;
                case "item/commandExecution/outputDelta": if (!n.Oversize) OnOutputDelta(p); else Drop(m); return null;
                case "item/fileChange/patchUpdated": if (!n.Oversize) OnPatchUpdated(p); else Drop(m); return null;
                case "turn/diff/updated": if (!n.Oversize) OnTurnDiff(p); else Drop(m); return null;
                case "turn/plan/updated": if (!n.Oversize) OnPlan(p); else Drop(m); return null;
                case "thread/tokenUsage/updated": if (!n.Oversize) OnUsage(p); else Drop(m); return null;
                case "error": OnError(p); return null;
                case "thread/status/changed": OnThreadStatus(p); return null;
                case "windowsSandbox/setupCompleted": OnSetupCompleted(p); return null;
                // Unknown methods are only counted. They never change state.
                default: Drop(m); return null;
            }
        }

        // An oversize notification arrives flattened; rebuild the few keys the
        // mapper reads from it.
        private static IDictionary<string, object> FromFlat(IDictionary<string, object> flat)
        {
            // The rebuilt object carries only item type, status, savedPath and id, plus thread and
            // turn ids and turn status. Handlers that read other keys, such as command text or
            // output, find nothing.
            Dictionary<string, object> o = new Dictionary<string, object>();
            if (flat == null) return o;
            Dictionary<string, object> item = new Dictionary<string, object>();
            string idS = KJson.Str(KJson.At(flat, "id"));
            if (idS == null) idS = KJson.Str(KJson.At(flat, "itemId"));
            item["type"] = KJson.Str(KJson.At(flat, "type"));
            item["status"] = KJson.Str(KJson.At(flat, "status"));
            item["savedPath"] = KJson.Str(KJson.At(flat, "savedPath"));
            item["id"] = idS;
            o["item"] = item;
            o["itemId"] = idS;
            o["threadId"] = KJson.Str(KJson.At(flat, "threadId"));
            o["turnId"] = KJson.Str(KJson.At(flat, "turnId"));
            Dictionary<string, object> turn = new Dictionary<string, object>();
            // The turn id falls back to the item id when no turnId was flattened.
            turn["id"] = (string)o["turnId"] ?? idS;
            turn["status"] = item["status"];
            o["turn"] = turn;
            return o;
        }

        private void Drop(string what)
        {
            // Names that fail MethodRx are counted under "other", which keeps odd strings out of
            // the diagnostics keys.
            string key = what != null && MethodRx.IsMatch(what) ? what : "other";
            if (!_dropped.ContainsKey(key) && _dropped.Count >= 64) key = "other"; // bound anything reached through Oversize
            int c; _dropped.TryGetValue(key, out c); _dropped[key] = c + 1;
        }

        private static string SafeMethod(string m) { return m != null && MethodRx.IsMatch(m) ? m : "other"; }

        // ------------------------------------------------------------------
        // turn / command / file / image / view
        // ------------------------------------------------------------------

        private void OnTurnStarted(IDictionary<string, object> p)
        {
            // Every turn/started adds one to the turn counter, on top of whatever Begin set. The
            // sandbox streak, the line-count baselines and the retry flag restart with each turn.
            _turn++;
            _turnId = SafeId(KJson.Str(KJson.At(p, "turn", "id")));
            _sbTurn = 0;
            _sbFired = false;
            _turnBaseAdded = _sAdded;
            _turnBaseRemoved = _sRemoved;
            SetRetrying(false);
            LiveChanged();
        }

        private void OnTurnCompleted(IDictionary<string, object> p)
        {
            string st = KJson.Str(KJson.At(p, "turn", "status"));
            // A status that is not a short word is stored as "other", never as raw text.
            _lastTurnStatus = st == null ? null : (WordRx.IsMatch(st) ? st : "other");
            object te = KJson.At(p, "turn", "error", "codexErrorInfo");
            // Null when the turn carried no error object. When an error is present but its info
            // does not yield a key, "other" is stored.
            _lastTurnErrorKey = KJson.At(p, "turn", "error") == null ? null : (ErrKey(te) ?? "other");
            bool done = st == "completed";
            long now = _clock();
            // Closes every row still running, held rows included. Merged rows mark running members
            // ok on a completed turn and stopped otherwise.
            foreach (Act a in _acts)
            {
                if (a.Gone || !a.Running) continue;
                if (a.Members != null)
                {
                    List<string> ids = new List<string>(a.Members.Keys);
                    foreach (string id in ids)
                        if (a.Members[id] == "running") a.Members[id] = done ? "ok" : "stopped";
                    MergedStatus(a, now);
                }
                else
                {
                    // A drawing still running when a turn completes becomes failed, because no
                    // image arrived. Rows stopped by the suspicious rule keep their status.
                    if (!a.Stopped) a.Status = a.Origin == "draw" && done ? "failed" : (done ? "ok" : "stopped");
                    if (a.Origin == "draw" && a.Status == "failed") a.Key = "r2.act.draw_failed";
                    End(a, now, -1);
                }
                Dirty(a);
            }
            // Open message buffers are finalized as notes, so a message cut off by the turn end
            // still gets its sentence.
            foreach (KeyValuePair<string, MsgBuf> kv in _msgs) FinishNote(kv.Value, kv.Value.Text.ToString(), true);
            _msgs.Clear();
            BreakStreak();
            SetRetrying(false);
            LiveChanged();
        }

        private ImageJob OnItem(IDictionary<string, object> p, bool completed)
        {
            IDictionary<string, object> item = KJson.Obj(KJson.At(p, "item"));
            // A notification without an item object is counted under its own method name.
            if (item == null) { Drop(completed ? "item/completed" : "item/started"); return null; }
            string type = KJson.Str(KJson.At(item, "type"));
            string id = SafeId(KJson.Str(KJson.At(item, "id")));
            // The timeline already dropped this step: do not attach late items
            // to discarded rows.
            if (id != null && _trimmedIds.Contains(id)) { Drop("item:trimmed"); return null; }
            // Any recognized item type clears the retry flag, because work is visibly moving
            // again.
            if (type == "commandExecution") { SetRetrying(false); OnCommand(item, id, completed); return null; }
            if (type == "fileChange") { SetRetrying(false); OnFileChange(item, id, completed); return null; }
            if (type == "imageGeneration") { SetRetrying(false); return OnImage(item, id, completed); }
            if (type == "imageView") { SetRetrying(false); OnView(id, completed); return null; }
            if (type == "agentMessage") { SetRetrying(false); OnAgentItem(item, id, completed); return null; }
            Drop("item:" + (type ?? "none"));
            return null;
        }

        private void OnCommand(IDictionary<string, object> item, string id, bool completed)
        {
            Act a = Find(id);
            // A completed item seen without its started notification first creates the row, then
            // completes it in the same call.
            if (a == null) a = NewCommand(id, KJson.Str(KJson.At(item, "command")), KJson.Arr(KJson.At(item, "commandActions")));
            if (completed) CompleteCommand(a, id, item);
        }

        private Act NewCommand(string id, string command, IList actions)
        {
            // The script is unwrapped from the shell envelope when possible, and its paths are
            // scrubbed before classification.
            string script = UnwrapShell(command) ?? command ?? "";
            string scrubbed = _scrub.Path(script);
            CommandKind ck = Classify(scrubbed, actions, _check, _package, _scrub);
            List<string> texts = new List<string>();
            texts.Add(command ?? "");
            texts.Add(script);
            if (actions != null)
                foreach (object ca in actions)
                {
                    string[] keys = { "command", "path", "name", "query" };
                    foreach (string key in keys)
                    {
                        string v = KJson.Str(KJson.At(ca, key));
                        if (v != null) texts.Add(v);
                    }
                }
            // Suspicious rules see the raw command, the unwrapped script, and each action's
            // command, path, name and query.
            string rule = SuspiciousRules.Match(_scrub, texts);
            Act a = NewAct("cmd", ck.Kind, "running", ck.Key);
            a.ItemId = id;
            a.LatestItem = id;
            a.Running = true;
            a.Command = _scrub.Text(script, CommandMax);
            if (ck.Name != null) a.PName = NonEmpty(_scrub.Text(ck.Name, NameMax));
            if (ck.Q != null) a.PQ = NonEmpty(_scrub.Text(ck.Q, QueryMax));
            // Counted for every command, suspicious ones included.
            _sCommands++;
            LiveChanged();
            _lastStepChange = a.At;
            if (id != null) _byItem[id] = a;

            // r2.act.suspicious: the row replaces Classify's work.
            if (rule != null)
            {
                // The row is finished at creation with the matched rule name as its name.
                // Classify's query is discarded, and the hook call waits until the lock is
                // released.
                a.Key = "r2.act.suspicious";
                a.PName = rule;
                a.PQ = null;
                a.Status = "stopped";
                a.Stopped = true;
                _suspicious++;
                string actId = "a" + a.Seq;
                Action<string, string> h = _hooks.Suspicious;
                if (h != null) _after.Add(delegate { h(rule, actId); });
                BreakStreak();
                AddAct(a);
                return a;
            }

            // Only plain read rows can merge into a streak. Lists, searches, runs and image views
            // each break it.
            a.Mergeable = a.Kind == "read" && (a.Key == "r2.act.read" || a.Key == "r2.act.read_pack" || a.Key == "r2.act.read_mod");
            if (a.Mergeable) MergeOrAdd(a);
            else { BreakStreak(); AddAct(a); }
            return a;
        }

        private void CompleteCommand(Act a, string id, IDictionary<string, object> item)
        {
            long now = _clock();
            string status = KJson.Str(KJson.At(item, "status"));
            long? exit = KJson.Long(KJson.At(item, "exitCode"));
            long? dur = KJson.Long(KJson.At(item, "durationMs"));
            string agg = KJson.Str(KJson.At(item, "aggregatedOutput"));
            // The sandbox-failure signature is: status failed, exit -1, duration missing or 0, and
            // output starting with the prefix. For example, the first match makes _sbTurn 1, the
            // second makes it 2 and fires the hook with 2, and a third only counts.
            if (status == "failed" && exit.HasValue && exit.Value == -1 && (!dur.HasValue || dur.Value == 0)
                && agg != null && agg.StartsWith(SandboxBrokenPrefix, StringComparison.Ordinal))
            {
                _sbTurn++;
                if (_sbTurn >= SandboxBrokenLimit && !_sbFired)
                {
                    _sbFired = true;
                    int n = _sbTurn;
                    Action<int> h = _hooks.SandboxBroken;
                    if (h != null) _after.Add(delegate { h(n); });
                }
            }
            string ms = MapStatus(status, exit);
            // A late in-progress status returns before any row, status or timing is touched.
            if (ms == "running") return; // inProgress arriving after completion: ignore
            if (a.Members != null)
            {
                // For a merged row, only the matching member's status changes. Output and exit
                // follow only the member the row currently shows, and MergedStatus recomputes the
                // totals.
                if (id != null && a.Members.ContainsKey(id)) a.Members[id] = ms;
                if (id == a.LatestItem) SetCommandResult(a, exit, agg);
                MergedStatus(a, now);
                Dirty(a);
                return;
            }
            else
            {
                // A suspicious row keeps its stopped status. A non-negative durationMs from the
                // item becomes the row's duration.
                if (!a.Stopped) a.Status = ms;
                SetCommandResult(a, exit, agg);
                End(a, now, dur.HasValue && dur.Value >= 0 ? dur.Value : -1);
            }
            _lastStepChange = now;
            Dirty(a);
        }

        private static void SetCommandResult(Act a, long? exit, string agg)
        {
            // Exit codes outside the int range are ignored, and the row then shows no exit.
            if (exit.HasValue && exit.Value >= int.MinValue && exit.Value <= int.MaxValue) { a.HasExit = true; a.Exit = (int)exit.Value; }
            if (agg != null)
            {
                // Aggregated output replaces any deltas already buffered, starting a fresh buffer.
                a.RawOut = new StringBuilder();
                a.RawCut = false;
                AppendRaw(a, agg);
                a.OutDirty = true;
            }
        }

        private void OnOutputDelta(IDictionary<string, object> p)
        {
            string id = SafeId(KJson.Str(KJson.At(p, "itemId")));
            string delta = KJson.Str(KJson.At(p, "delta"));
            Act a = Find(id);
            // Deltas for unknown items, or without text, are counted as dropped.
            if (a == null || delta == null) { Drop("item/commandExecution/outputDelta"); return; }
            if (a.Members != null && id != a.LatestItem) return; // merged: output stays the step the model last asked about
            if (a.RawOut == null) a.RawOut = new StringBuilder();
            AppendRaw(a, delta);
            // Only marks the output stale. ToDict rebuilds the visible tail once per emit.
            a.OutDirty = true; // full rebuild at serialize time, never per delta
            Dirty(a);
        }

        private static void AppendRaw(Act a, string s)
        {
            a.RawOut.Append(s);
            if (a.RawOut.Length > RawOutputKeep * 2)
            {
                // Keeps the newest RawOutputKeep characters and marks the buffer as cut, so
                // TailScrub knows its start is mid-stream.
                a.RawOut.Remove(0, a.RawOut.Length - RawOutputKeep);
                a.RawCut = true;
            }
        }

        private static string MapStatus(string status, long? exit)
        {
            // The listed status words map directly. For example, completed with exit 2 is failed,
            // while a null or unknown status falls back to the exit code: none or 0 is ok.
            switch (status)
            {
                case "inProgress": case "in_progress": case "running": return "running";
                case "completed": return (exit.HasValue && exit.Value != 0) ? "failed" : "ok";
                case "failed": case "declined": case "error": case "rejected": return "failed";
                case "interrupted": case "cancelled": case "canceled": case "aborted": return "stopped";
            }
            return (exit.HasValue && exit.Value != 0) ? "failed" : "ok";
        }

        // ---- collapsing holding ----

        private void MergeOrAdd(Act a)
        {
            // An empty streak adds the read visibly and starts a new streak. A merged first row
            // absorbs the read without adding a row. With one row in the streak, the read is added
            // but held, so it is not emitted.
            if (_streak.Count == 0) { AddAct(a); _streak.Add(a); return; }
            Act first = _streak[0];
            if (first.Members != null) { Absorb(first, a); return; }
            if (_streak.Count == 1) { a.Held = true; AddAct(a); _streak.Add(a); return; }

            // First one is held and a second same-label read arrived: the pair exists. Create it.
            Act second = _streak[1];
            // A third read arrives: the visible first row turns into a merged row. Its own status
            // is recorded under its item id, or "x" plus seq when it has none.
            first.Members = new Dictionary<string, string>(StringComparer.Ordinal);
            first.Members[first.ItemId ?? ("x" + first.Seq)] = first.Running ? "running" : StatusWord(first.Status);
            Absorb(first, second);
            // The held second row is absorbed and removed from the timeline and the dirty set. The
            // new read is absorbed without ever being added, so its seq never appears as an id.
            second.Gone = true;
            _acts.Remove(second);
            _dirtyActs.Remove(second);
            Absorb(first, a);
            _streak.RemoveAt(1);
        }

        private void Absorb(Act m, Act x)
        {
            string mid = x.ItemId ?? ("x" + x.Seq);
            // Every member id is pointed at the merged row, so later completions and output deltas
            // find it.
            m.Members[mid] = x.Running ? "running" : StatusWord(x.Status);
            if (x.ItemId != null) _byItem[x.ItemId] = m;
            // Turning visible: this is the moment the row changes shape.
            m.Key = "r2.act.read_n";
            m.PName = null;
            m.PN = m.Members.Count;
            m.LatestItem = x.ItemId;
            m.Command = x.Command;
            m.RawOut = x.RawOut;
            m.RawCut = x.RawCut;
            m.Output = x.Output; // x already tailed its own output when it was held
            m.OutDirty = x.RawOut != null;
            m.HasExit = x.HasExit;
            m.Exit = x.Exit;
            MergedStatus(m, _clock());
            Dirty(m);
        }

        /// <summary>
        /// Anything other than failed or stopped reads as ok. Callers pass running separately.
        /// </summary>
        private static string StatusWord(string s) { return s == "failed" ? "failed" : (s == "stopped" ? "stopped" : "ok"); }

        private void MergedStatus(Act m, long now)
        {
            bool anyRun = false, anyBad = false, anyStopped = false;
            foreach (KeyValuePair<string, string> kv in m.Members)
            {
                // Precedence is running, then failed, then stopped, then ok. For example, members
                // {ok, failed, stopped} give failed.
                if (kv.Value == "running") anyRun = true;
                else if (kv.Value == "failed") anyBad = true;
                else if (kv.Value == "stopped") anyStopped = true;
            }
            m.Running = anyRun;
            m.Status = anyRun ? "running" : (anyBad ? "failed" : (anyStopped ? "stopped" : "ok"));
            if (anyRun) { m.EndedAt = -1; m.Ms = -1; m.SeenEnd = -1; }
            else { m.EndedAt = now; m.SeenEnd = now; m.Ms = Math.Max(0L, now - m.At); _lastStepChange = now; }
        }

        // text, file, or anything that is not a read ends the streak
        private void BreakStreak()
        {
            // Held rows become visible before the streak is forgotten, so no read is lost.
            ReleaseHeld();
            _streak.Clear();
        }

        // Held rows in the streak turn visible.
        private void ReleaseHeld()
        {
            // Clears Held and queues the row, which is its first time on the wire.
            foreach (Act a in _streak)
                if (a.Held) { a.Held = false; Dirty(a); }
        }

        // ---- edit ----

        private void OnFileChange(IDictionary<string, object> item, string id, bool completed)
        {
            // A row is created on the first notification for the item. Its file changes are
            // re-read on every notification, and it completes only once.
            Act a = Find(id);
            if (a == null)
            {
                a = NewAct("edit", "edit", "running", "r2.act.edit");
                a.ItemId = id;
                a.Running = true;
                if (id != null) _byItem[id] = a;
                _lastStepChange = a.At;
                BreakStreak();
                AddAct(a);
            }
            IList changes = KJson.Arr(KJson.At(item, "changes"));
            if (changes != null) SetChanges(a, changes);
            if (completed && a.Running)
            {
                string st = KJson.Str(KJson.At(item, "status"));
                // Failed, declined or rejected become failed, interrupted becomes stopped, and any
                // other status counts as ok.
                string ms = (st == "failed" || st == "declined" || st == "rejected") ? "failed" : (st == "interrupted" ? "stopped" : "ok");
                a.Status = ms;
                long now = _clock();
                End(a, now, -1);
                _lastStepChange = now;
                // Only successful edits feed the stats. A path counts toward files once per
                // mapper, while its line counts add up on every edit.
                if (ms == "ok" && a.Files != null)
                {
                    foreach (FileRow f in a.Files)
                    {
                        if (_filesSeen.Add(f.Path)) _sFiles++;
                        _sAdded += f.Added;
                        _sRemoved += f.Removed;
                    }
                    LiveChanged();
                }
            }
            Dirty(a);
        }

        private void OnPatchUpdated(IDictionary<string, object> p)
        {
            string id = SafeId(KJson.Str(KJson.At(p, "itemId")));
            IList changes = KJson.Arr(KJson.At(p, "changes"));
            Act a = Find(id);
            // Patch updates only refresh an existing edit row. They never create one.
            if (a == null || a.Origin != "edit" || changes == null) { Drop("item/fileChange/patchUpdated"); return; }
            SetChanges(a, changes);
            Dirty(a);
        }

        // Turns a changes array into the displayed rows and the scrubbed
        // combined diff.
        private void SetChanges(Act a, IList changes)
        {
            List<FileRow> rows = new List<FileRow>();
            StringBuilder diffs = new StringBuilder();
            int n = 0;
            string onlyPath = null;
            string onlyOp = null;
            foreach (object ch in changes)
            {
                // Entries that are not objects are skipped and do not count toward n.
                if (KJson.Obj(ch) == null) continue;
                n++;
                string path = KJson.Str(KJson.At(ch, "path"));
                string kind = KJson.Str(KJson.At(ch, "kind"));
                // kind can be a string or an object that carries it under "type". Anything other
                // than add or delete is treated as an update.
                if (kind == null) kind = KJson.Str(KJson.At(ch, "kind", "type"));
                string diff = KJson.Str(KJson.At(ch, "diff"));
                string op = kind == "add" ? "add" : (kind == "delete" ? "delete" : "update");
                int add, rem;
                CountLines(diff, op, out add, out rem);
                // Rows stop at FilesMax, but n keeps counting every change, so edit_n can exceed
                // the number of rows shown.
                if (rows.Count < FilesMax)
                {
                    FileRow r = new FileRow();
                    r.Path = RelPath(path);
                    r.Op = op;
                    r.Added = add;
                    r.Removed = rem;
                    rows.Add(r);
                }
                // The first change's last path segment names a single-file row.
                if (onlyPath == null)
                {
                    onlyPath = LastSegment(path);
                    onlyOp = op;
                }
                // Raw diffs are gathered up to twice DiffMax, with each piece cut to that size.
                // The combined text is then scrubbed and cut to DiffMax.
                if (diff != null && diffs.Length < DiffMax * 2)
                {
                    if (diffs.Length > 0) diffs.Append('\n');
                    diffs.Append(diff.Length > DiffMax * 2 ? diff.Substring(0, DiffMax * 2) : diff);
                }
            }
            a.Files = rows;
            a.Diff = diffs.Length > 0 ? _scrub.Text(diffs.ToString(), DiffMax) : null;
            // One change gives an add, delete or edit row named after the file. A PN of -1 means
            // no n param. Three changes give edit_n with n=3.
            if (n == 1)
            {
                a.Key = onlyOp == "add" ? "r2.act.add" : (onlyOp == "delete" ? "r2.act.delete" : "r2.act.edit");
                a.PName = NonEmpty(_scrub.Text(onlyPath ?? "", NameMax)) ?? "file";
                a.PN = -1;
            }
            else
            {
                a.Key = "r2.act.edit_n";
                a.PName = null;
                a.PN = n;
            }
        }

        private static bool LooksUnified(string d)
        {
            // Recognizes a unified diff by a hunk header, a "--- " or "diff --git" start, or a
            // "+++ " line.
            return d != null && (d.StartsWith("@@", StringComparison.Ordinal) || d.IndexOf("\n@@", StringComparison.Ordinal) >= 0
                || d.StartsWith("--- ", StringComparison.Ordinal) || d.StartsWith("diff --git", StringComparison.Ordinal)
                || d.IndexOf("\n+++ ", StringComparison.Ordinal) >= 0);
        }

        // Line counts for one change. A unified diff keeps its own markers and
        // hunk headers; anything else is a whole file - an add's content, a
        // full-rewrite update's new text, a delete's old text - counted as lines.
        private static void CountLines(string d, string op, out int added, out int removed)
        {
            // In non-unified text, every line counts. For example, "a\nb" and "a\nb\n" are both 2
            // lines, added for an add and removed for a delete. A non-unified update counts
            // nothing.
            added = 0;
            removed = 0;
            if (string.IsNullOrEmpty(d)) return;
            if (LooksUnified(d)) { CountUnified(d, out added, out removed); return; }
            int lines = 0;
            for (int i = 0; i < d.Length; i++) if (d[i] == '\n') lines++;
            if (d.Length > 0 && d[d.Length - 1] != '\n') lines++;
            if (op == "add") added = lines;
            else if (op == "delete") removed = lines;
        }

        private static void CountUnified(string d, out int added, out int removed)
        {
            added = 0;
            removed = 0;
            int start = 0;
            // Scans line by line. Lines starting with "+++" or "---" are file headers and are not
            // counted. For example, "@@ -1 +1 @@\n-a\n+b" gives 1 added and 1 removed.
            while (start < d.Length)
            {
                int nl = d.IndexOf('\n', start);
                int end = nl < 0 ? d.Length : nl;
                if (end > start)
                {
                    char c = d[start];
                    bool header = end - start >= 3 && (string.CompareOrdinal(d, start, "+++", 0, 3) == 0 || string.CompareOrdinal(d, start, "---", 0, 3) == 0);
                    if (!header)
                    {
                        if (c == '+') added++;
                        else if (c == '-') removed++;
                    }
                }
                if (nl < 0) break;
                start = nl + 1;
            }
        }

        // Reconciles the per-file add/remove sum with the cumulative turn.diff.
        private void OnTurnDiff(IDictionary<string, object> p)
        {
            string diff = KJson.Str(KJson.At(p, "diff"));
            // Null or non-unified diffs are ignored, and the per-file sums stand.
            if (!LooksUnified(diff)) return;
            int add, rem;
            CountUnified(diff, out add, out rem);
            // The turn diff replaces this turn's per-file sum rather than adding to it. For
            // example, base 10 with per-file edits bringing _sAdded to 15, then a turn diff
            // counting 7 lines, sets _sAdded to 17.
            int addT = _turnBaseAdded + add;
            int remT = _turnBaseRemoved + rem;
            if (addT != _sAdded || remT != _sRemoved)
            {
                _sAdded = addT;
                _sRemoved = remT;
                LiveChanged();
            }
        }

        private string RelPath(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Separators are normalized to backslashes before comparison. Under the job root the
            // path becomes relative with forward slashes, and a relative path gets "workspace/".
            // For example, root C:\jobs\x and "C:/jobs/x/src/a.cs" give "src/a.cs".
            string p = raw.Replace('/', '\\');
            string outPath;
            if (_jobRoot != null && p.StartsWith(_jobRoot + "\\", StringComparison.OrdinalIgnoreCase))
                outPath = p.Substring(_jobRoot.Length + 1).Replace('\\', '/');
            else if (!IsRooted(p))
                outPath = "workspace/" + p.TrimStart('\\').Replace('\\', '/');
            else
                outPath = _scrub.Path(raw); // outside the job: never the whole local path
            return _scrub.Text(outPath, NameMax);
        }

        /// <summary>
        /// A path is rooted when it starts with a separator or with a letter and a colon.
        /// </summary>
        private static bool IsRooted(string p) { return p.Length > 0 && (p[0] == '\\' || p[0] == '/' || (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))); }

        // ---- image ----

        private ImageJob OnImage(IDictionary<string, object> item, string id, bool completed)
        {
            Act a = Find(id);
            if (a == null)
            {
                // The row is created on first sight. Marking the live state dirty lets the
                // headline switch to drawing.
                a = NewAct("draw", "draw", "running", "r2.act.draw");
                a.ItemId = id;
                a.Running = true;
                if (id != null) _byItem[id] = a;
                BreakStreak();
                AddAct(a);
                LiveChanged(); // the drawing headline
            }
            // Only the first completion of a still-running row is processed.
            if (!completed || !a.Running) return null;
            string st = KJson.Str(KJson.At(item, "status"));
            string saved = KJson.Str(KJson.At(item, "savedPath"));
            // A missing saved path, or a failed, declined or interrupted status, ends the row at
            // once. Interrupted becomes stopped and the rest become failed.
            if (saved == null || st == "failed" || st == "declined" || st == "interrupted")
            {
                FailDraw(a, st == "interrupted" ? "stopped" : "failed");
                return null;
            }
            ImageJob j = new ImageJob();
            j.Act = a;
            // The cache name uses the item id, or "x" plus seq when there is none.
            j.ItemId = id ?? ("x" + a.Seq);
            j.Path = saved;
            return j;
        }

        private void FailDraw(Act a, string status)
        {
            long now = _clock();
            a.Status = status;
            if (status == "failed") a.Key = "r2.act.draw_failed";
            End(a, now, -1);
            // Marks when the drawing flag turned off, which restarts the quiet timer for "thinking
            // long".
            _lastFlagOff = now;
            LiveChanged();
            Dirty(a);
        }

        // Slow part of a drawing: checking the server's file, then staging it.
        // On any failure the row fails and the live draw flag clears; a file
        // that does not turn up must fail rather than spin.
        private void FinishImage(ImageJob job)
        {
            string g;
            string failure = CheckImage(job.Path, out g);
            MediaRef media = null;
            if (failure == null)
            {
                if (_media == null) failure = "no_media";
                else
                {
                    // Put runs without the lock. Any exception, or a result without a valid cache
                    // src and positive size, fails the drawing.
                    try { media = _media.Put(_jobId, "live-" + job.ItemId, g); }
                    catch (Exception ex)
                    {
                        failure = "put";
                        Log.Warn("mapper: image not staged ({0})", ex.GetType().Name);
                    }
                    if (failure == null && (media == null || media.Src == null || !CacheSrcRx.IsMatch(media.Src) || media.W < 1 || media.H < 1))
                        failure = "ref";
                }
            }

            List<Action> after;
            lock (_gate)
            {
                if (_disposed) return;
                Act a = job.Act;
                // The result is applied only if the row still exists and is still running. If a
                // turn/completed closed it meanwhile, the row already shows failed and this result
                // is discarded.
                if (!a.Gone && a.Running)
                {
                    if (failure == null)
                    {
                        long now = _clock();
                        a.Status = "ok";
                        a.ImgSrc = media.Src;
                        a.ImgW = media.W;
                        a.ImgH = media.H;
                        End(a, now, -1);
                        _lastFlagOff = now;
                        _sImages++;
                        LiveChanged();
                        Dirty(a);
                        // A finished image emits at once, bypassing the throttle. A failure goes
                        // through the throttled path.
                        EmitNow(now, false);
                    }
                    else
                    {
                        FailDraw(a, "failed");
                        MaybeEmit(false);
                    }
                }
                after = TakeAfter();
            }
            RunAfter(after);
        }

        // Checks that the saved image lies under the images root, is a real
        // file and a PNG of bounded size.
        private string CheckImage(string saved, out string full)
        {
            full = null;
            // The checks run in order: inside the root, no reparse point up to the root, existing
            // file, not itself a reparse point, a byte limit, PNG header and size limits. Any
            // exception becomes "path".
            if (_imagesRoot == null) return "no_root";
            try
            {
                full = Path.GetFullPath(saved).TrimEnd('\\', '/');
                // Requiring the root plus a separator rejects both the root itself and sibling
                // folders whose names start with the same text.
                if (!full.StartsWith(_imagesRoot + "\\", StringComparison.OrdinalIgnoreCase)) return "outside";
                if (SafeTree.AnyReparseUpTo(full, _imagesRoot)) return "reparse";
                FileInfo fi = new FileInfo(full);
                if (!fi.Exists) return "missing";
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) return "reparse";
                if (fi.Length > 8388608L) return "too_big";
                PngInfo head = PngInfo.ReadFile(full);
                if (head == null) return "not_png";
                if (!head.Fits(8192L, 16700000L)) return "too_large";
                return null;
            }
            catch { return "path"; }
        }

        // ---- view (the model looking at an image) ----

        private void OnView(string id, bool completed)
        {
            Act a = Find(id);
            if (a == null)
            {
                // An image view is kind read with origin view. It counts as a step for the
                // headline but never enters a read streak.
                a = NewAct("view", "read", "running", "r2.act.view_image");
                a.ItemId = id;
                a.Running = true;
                if (id != null) _byItem[id] = a;
                _lastStepChange = a.At;
                BreakStreak();
                AddAct(a);
            }
            if (completed && a.Running)
            {
                long now = _clock();
                a.Status = "ok";
                End(a, now, -1);
                _lastStepChange = now;
                Dirty(a);
            }
        }

        // ---- note ----

        private void OnAgentDelta(IDictionary<string, object> p)
        {
            // A missing or malformed id shares the "_" buffer. A null delta is counted as dropped.
            string id = SafeId(KJson.Str(KJson.At(p, "itemId"))) ?? "_";
            string delta = KJson.Str(KJson.At(p, "delta"));
            if (delta == null) { Drop("item/agentMessage/delta"); return; }
            SetRetrying(false);
            MsgBuf b = Msg(id);
            // Text past AgentTextMax is truncated, and later deltas add nothing more.
            if (b.Text.Length < AgentTextMax)
            {
                int room = AgentTextMax - b.Text.Length;
                b.Text.Append(delta.Length > room ? Scrubber.Truncate(delta, room) : delta);
            }
            // A note row is created once the first sentence is complete. Until then the whole
            // buffer is scrubbed again on every delta, and afterwards deltas only add text.
            if (b.Note == null)
            {
                string fs = FirstSentence(_scrub.Text(b.Text.ToString(), AgentTextMax * 2), false);
                if (!string.IsNullOrEmpty(fs)) MakeNote(b, fs);
            }
        }

        private void OnAgentItem(IDictionary<string, object> item, string id, bool completed)
        {
            string key = id ?? "_";
            MsgBuf b = Msg(key);
            // item/started only ensures a buffer exists. On completion, the item's full text is
            // preferred over the gathered deltas, and the buffer is dropped afterwards.
            if (!completed) return;
            string full = KJson.Str(KJson.At(item, "text"));
            if (full == null) full = b.Text.ToString();
            FinishNote(b, Scrubber.Truncate(full, AgentTextMax), true);
            _msgs.Remove(key);
        }

        private MsgBuf Msg(string id)
        {
            MsgBuf b;
            if (_msgs.TryGetValue(id, out b)) return b;
            // At 16 buffers, entries are removed in dictionary enumeration order until fewer than
            // 8 remain. 16 buffers drop to 7, then the new one makes 8.
            if (_msgs.Count >= 16)
            {
                List<string> snap = new List<string>(_msgs.Keys);
                foreach (string k in snap) { _msgs.Remove(k); if (_msgs.Count < 8) break; }
            }
            b = new MsgBuf();
            _msgs[id] = b;
            return b;
        }

        private void FinishNote(MsgBuf b, string full, bool final)
        {
            // final=true lets a trailing period or unterminated text count as the sentence. If no
            // sentence is found, the whole trimmed text is used.
            string scrubbed = _scrub.Text(full ?? "", AgentTextMax * 2);
            string fs = FirstSentence(scrubbed, final);
            if (string.IsNullOrEmpty(fs)) fs = scrubbed.Trim();
            if (fs.Length == 0) return;

            if (b.Note == null)
            {
                MakeNote(b, fs);
                return;
            }
            // Refine the existing row.
            string np = Scrubber.Truncate(fs, NoteTextMax);
            // The note row is touched only when its text changes. The headline quote is refreshed
            // either way, which restarts its hold time.
            if (b.Note.PText != np)
            {
                b.Note.PText = np;
                Dirty(b.Note);
            }
            _noteAt = _clock();
            _noteText = Scrubber.Truncate(fs, HeadlineTextMax);
            LiveChanged();
        }

        private void MakeNote(MsgBuf b, string fs)
        {
            // A note row is finished at creation, breaks the read streak and becomes the headline
            // quote.
            Act a = NewAct("note", "note", "ok", "r2.act.note");
            a.PText = Scrubber.Truncate(fs, NoteTextMax);
            a.EndedAt = a.At;
            a.Ms = 0;
            BreakStreak();
            AddAct(a);
            b.Note = a;
            _noteAt = a.At;
            _noteText = Scrubber.Truncate(fs, HeadlineTextMax);
            LiveChanged();
        }

        // First sentence: ASCII or fullwidth terminators, a line break, or "." followed by whitespace (or the end, when final).
        internal static string FirstSentence(string s, bool final)
        {
            if (s == null) return null;
            string t = s.TrimStart();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // A line break ends the sentence unless nothing comes before it. For example,
                // "Title\nBody" gives "Title".
                if (c == '\n')
                {
                    string head = t.Substring(0, i).Trim();
                    if (head.Length > 0) return head;
                    continue;
                }
                if (c == '。' || c == '！' || c == '？' || c == '；' || c == '!' || c == '?' || c == '…') return t.Substring(0, i + 1).Trim();
                // A period counts only before whitespace, or at the very end when final. For
                // example, "Done. Next" gives "Done.", while "v1.2 is out" gives null unless
                // final, and then the whole text.
                if (c == '.' && ((i + 1 < t.Length && char.IsWhiteSpace(t[i + 1])) || (final && i + 1 == t.Length))) return t.Substring(0, i + 1).Trim();
            }
            if (!final) return null;
            string rest = t.Trim();
            return rest.Length > 0 ? rest : null;
        }

        // ---- plan ----

        private void OnPlan(IDictionary<string, object> p)
        {
            // A missing plan array is counted as dropped. Steps with no text are skipped and do
            // not count toward PlanMax.
            IList steps = KJson.Arr(KJson.At(p, "plan"));
            if (steps == null) { Drop("turn/plan/updated"); return; }
            List<PlanItem> fresh = new List<PlanItem>();
            foreach (object s in steps)
            {
                if (fresh.Count >= PlanMax) break;
                string text = NonEmpty(_scrub.Text(KJson.Str(KJson.At(s, "step")) ?? "", PlanTextMax));
                if (text == null) continue;
                string st = KJson.Str(KJson.At(s, "status"));
                PlanItem pi = new PlanItem();
                pi.Text = text;
                // completed or done become done, in-progress spellings become doing, and anything
                // else is pending.
                pi.Status = (st == "completed" || st == "done") ? "done" : ((st == "inProgress" || st == "in_progress" || st == "doing") ? "doing" : "pending");
                fresh.Add(pi);
            }
            _plan = fresh;
            LiveChanged();
        }

        // ---- usage ----

        private void OnUsage(IDictionary<string, object> p)
        {
            string[] scopes = { "total", "last" };
            foreach (string scope in scopes)
            {
                string[] keys = { "totalTokens", "inputTokens", "cachedInputTokens", "cacheWriteInputTokens", "outputTokens", "reasoningOutputTokens" };
                // The thread totals the turn record reads go under its names.
                string[] names = { null, "input", "cached", null, "output", "reasoning" };
                foreach (string k in keys)
                {
                    // total values go under short names: total.inputTokens 1200 is stored as
                    // "input". totalTokens and cacheWriteInputTokens keep dotted names, as do
                    // every "last" value. Missing or negative values leave the old entry.
                    long? v = KJson.Long(KJson.At(p, "tokenUsage", scope, k));
                    string name = scope == "total" ? names[Array.IndexOf(keys, k)] : null;
                    if (v.HasValue && v.Value >= 0) _usage[name ?? scope + "." + k] = v.Value;
                }
            }
            long? win = KJson.Long(KJson.At(p, "tokenUsage", "modelContextWindow"));
            if (win.HasValue && win.Value >= 0) _usage["modelContextWindow"] = win.Value;
        }

        // ---- error ----

        private void OnError(IDictionary<string, object> p)
        {
            bool retry = KJson.Bool(KJson.At(p, "willRetry"), false);
            // A retrying error only turns the retry headline on and records no key. The next item,
            // delta or turn boundary clears it.
            if (retry) { SetRetrying(true); return; }
            object info = KJson.At(p, "error", "codexErrorInfo");
            // A non-retrying error with no usable info is stored as "other".
            _lastErrorKey = ErrKey(info) ?? "other";
        }

        private void OnThreadStatus(IDictionary<string, object> p)
        {
            // Only a systemError status fires the hook, and the call waits until the lock is
            // released.
            if (KJson.Str(KJson.At(p, "status", "type")) != "systemError") return;
            Action h = _hooks.SystemError;
            if (h != null) _after.Add(delegate { h(); });
        }

        private void OnSetupCompleted(IDictionary<string, object> p)
        {
            // success defaults to false when absent. The declined flag comes from searching the
            // error value for 1223.
            bool ok = KJson.Bool(KJson.At(p, "success"), false);
            bool declined = Contains1223(KJson.At(p, "error"), 0);
            Action<bool, bool> h = _hooks.SetupCompleted;
            if (h != null) _after.Add(delegate { h(ok, declined); });
        }

        // A declined sandbox setup leaves code 1223 somewhere inside setupCompleted.error, shape unspecified.
        private static bool Contains1223(object v, int depth)
        {
            // Searches at most four levels deep. Strings match by substring, objects and lists are
            // searched member by member, and numbers match by equality.
            if (v == null || depth > 4) return false;
            string s = KJson.Str(v);
            if (s != null) return s.IndexOf("1223", StringComparison.Ordinal) >= 0;
            IDictionary<string, object> d = KJson.Obj(v);
            if (d != null) { foreach (KeyValuePair<string, object> kv in d) if (Contains1223(kv.Value, depth + 1)) return true; return false; }
            IList l = KJson.Arr(v);
            if (l != null) { foreach (object x in l) if (Contains1223(x, depth + 1)) return true; }
            long? n = KJson.Long(v);
            return n.HasValue && n.Value == 1223;
        }

        // codexErrorInfo is a string or an externally tagged object ("httpConnectionFailed" with statusCode).
        private static string ErrKey(object info)
        {
            if (info == null) return null;
            string s = KJson.Str(info);
            if (s != null) return WordRx.IsMatch(s) ? s : "other";
            IDictionary<string, object> d = KJson.Obj(info);
            // For a tagged object, the first key in enumeration order names the error;
            // {"httpConnectionFailed": {...}} gives "httpConnectionFailed". An empty object or a
            // non-word key gives "other".
            if (d != null) foreach (KeyValuePair<string, object> kv in d) return WordRx.IsMatch(kv.Key) ? kv.Key : "other";
            return "other";
        }

        // ---- retry note ----

        private void SetRetrying(bool on)
        {
            // Setting the same value does nothing. Turning the flag off records _lastFlagOff, so
            // the quiet timer starts fresh.
            if (_retrying == on) return;
            _retrying = on;
            if (!on) _lastFlagOff = _clock();
            LiveChanged();
        }

        // ------------------------------------------------------------------
        // Holding and trimming
        // ------------------------------------------------------------------

        private Act NewAct(string origin, string kind, string status, string key)
        {
            Act a = new Act();
            // Pre-increment makes the first seq 1. At comes from the clock, even for rows that are
            // later absorbed.
            a.Seq = ++_seq;
            a.Origin = origin;
            a.Kind = kind;
            a.Status = status;
            a.Key = key;
            a.At = _clock();
            return a;
        }

        private void AddAct(Act a)
        {
            _acts.Add(a);
            Dirty(a);
            // Past KeepActivityMax, the oldest row is marked Gone and removed from the dirty set
            // and the streak. Its item ids are unmapped and remembered, so late notifications for
            // it are dropped.
            if (_acts.Count > KeepActivityMax)
            {
                Act old = _acts[0];
                _acts.RemoveAt(0);
                old.Gone = true;
                _dirtyActs.Remove(old);
                _streak.Remove(old);
                List<string> ids = new List<string>();
                if (old.ItemId != null) ids.Add(old.ItemId);
                if (old.Members != null) ids.AddRange(old.Members.Keys);
                foreach (string idn in ids)
                {
                    Act known;
                    // A mapping is removed only if it still points at this row.
                    if (_byItem.TryGetValue(idn, out known) && object.ReferenceEquals(known, old)) _byItem.Remove(idn);
                    // The remembered set is cleared wholesale at 8000 ids, which keeps its size
                    // bounded.
                    if (_trimmedIds.Count >= 8000) _trimmedIds.Clear();
                    _trimmedIds.Add(idn);
                }
            }
        }

        private void Dirty(Act a)
        {
            _ver++;
            // Held and gone rows still bump the version but are not queued. A held row reaches the
            // wire only once it is released.
            if (!a.Held && !a.Gone) _dirtyActs.Add(a);
        }

        private void LiveChanged() { _liveDirty = true; _ver++; }

        private Act Find(string id)
        {
            if (id == null) return null;
            Act a;
            // Returns null for a null id, an unknown id or a gone row, which makes callers create
            // a row or drop the notification.
            if (!_byItem.TryGetValue(id, out a) || a.Gone) return null;
            return a;
        }

        private static void End(Act a, long now, long ms)
        {
            a.Running = false;
            a.EndedAt = now;
            a.SeenEnd = now;
            // An explicit duration of zero or more is used as given. Otherwise the time since At
            // is used.
            a.Ms = ms >= 0 ? ms : Math.Max(0L, now - a.At);
        }

        private List<Act> Visible()
        {
            List<Act> v = new List<Act>(_acts.Count);
            foreach (Act a in _acts) if (!a.Held && !a.Gone) v.Add(a);
            return v;
        }

        private static string SafeId(string id)
        {
            // Ids must be 1 to 128 characters of letters, digits or ._:- characters. A rejected id
            // becomes null, so each such notification creates a fresh row.
            return id != null && ItemIdRx.IsMatch(id) ? id : null;
        }

        private static string NonEmpty(string s) { return string.IsNullOrEmpty(s) || s.Trim().Length == 0 ? null : s; }

        // Last path segment; trailing separators ignored, a "$env:" prefix
        // dropped, an empty name or "." becomes "workspace".
        private static string LastSegment(string p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            // Quotes and trailing separators are removed first. For example, "C:\a\b\" gives "b",
            // "'$env:TEMP'" gives "TEMP", "." gives "workspace", and an empty string gives null.
            string t = p.Trim().Trim('"', '\'');
            string u = t.TrimEnd('\\', '/');
            int i = u.LastIndexOfAny(new char[] { '\\', '/' });
            string r = i >= 0 ? u.Substring(i + 1) : u;
            if (r.StartsWith("$env:", StringComparison.OrdinalIgnoreCase)) r = r.Substring(5);
            if (r.Length == 0 || r == ".") r = "workspace";
            return r;
        }

        // ------------------------------------------------------------------
        // Serialization
        // ------------------------------------------------------------------

        private Dictionary<string, object> ToDict(Act a)
        {
            if (a.OutDirty && a.RawOut != null)
            {
                // Rebuilt from everything the command sent so far, so a trim at the
                // start of the buffer can never leave a half outputDelta.
                a.Output = TailScrub(a.RawOut, a.RawCut);
                a.OutDirty = false;
            }
            Dictionary<string, object> d = new Dictionary<string, object>();
            // The id is "a" plus seq, formatted invariantly. Only params that are set are written,
            // and -1 times and counts are left out.
            d["id"] = "a" + a.Seq.ToString(CultureInfo.InvariantCulture);
            d["kind"] = a.Kind;
            d["status"] = a.Status;
            d["key"] = a.Key;
            Dictionary<string, object> p = new Dictionary<string, object>();
            if (a.PName != null) p["name"] = a.PName;
            if (a.PN >= 0) p["n"] = (int)Math.Min(a.PN, int.MaxValue);
            if (a.PQ != null) p["q"] = a.PQ;
            if (a.PText != null) p["text"] = a.PText;
            if (p.Count > 0) d["params"] = p;
            d["at"] = a.At;
            if (a.EndedAt >= 0) d["endedAt"] = a.EndedAt;
            if (a.Ms >= 0) d["ms"] = a.Ms;
            // detail and image appear only when they have content, keeping rows without output or
            // files small.
            Dictionary<string, object> det = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(a.Command)) det["command"] = a.Command;
            if (!string.IsNullOrEmpty(a.Output)) det["output"] = a.Output;
            if (a.HasExit) det["exit"] = a.Exit;
            if (a.Files != null && a.Files.Count > 0)
            {
                List<object> fs = new List<object>();
                foreach (FileRow r in a.Files)
                {
                    Dictionary<string, object> fr = new Dictionary<string, object>();
                    fr["path"] = r.Path;
                    fr["op"] = r.Op;
                    fr["added"] = r.Added;
                    fr["removed"] = r.Removed;
                    fs.Add(fr);
                }
                det["files"] = fs;
            }
            if (!string.IsNullOrEmpty(a.Diff)) det["diff"] = a.Diff;
            if (det.Count > 0) d["detail"] = det;
            if (a.ImgSrc != null)
            {
                Dictionary<string, object> im = new Dictionary<string, object>();
                im["src"] = a.ImgSrc;
                im["w"] = a.ImgW;
                im["h"] = a.ImgH;
                d["image"] = im;
            }
            return d;
        }

        // The scrubbed tail of a command's output. A cut buffer starts mid-line,
        // so the partial first unit is dropped.
        private string TailScrub(StringBuilder raw, bool cut)
        {
            string s = raw.ToString();
            bool byCmd = cut;
            // The raw buffer may hold up to twice RawOutputKeep. Only the newest RawOutputKeep
            // characters are used, and then the start is treated as cut.
            if (s.Length > RawOutputKeep)
            {
                s = s.Substring(s.Length - RawOutputKeep);
                byCmd = true;
            }
            if (byCmd)
            {
                // A trim starts mid-string: never show that partial first unit.
                int nl = s.IndexOf('\n');
                // The partial first line is dropped when a line break appears within OutputTailMax
                // characters. Failing that, text up to the first whitespace in that range is
                // dropped. Failing both, nothing is shown.
                if (nl >= 0 && nl < OutputTailMax) s = s.Substring(nl + 1);
                else
                {
                    int ws = -1;
                    for (int i = 0; i < s.Length && i < OutputTailMax; i++)
                        if (char.IsWhiteSpace(s[i])) { ws = i; break; }
                    s = ws >= 0 ? s.Substring(ws + 1) : "";
                }
            }
            // The final cut is applied to already scrubbed text. A leading low surrogate is
            // removed so the tail never starts inside a surrogate pair.
            string clean = _scrub.Text(s, int.MaxValue);
            if (clean.Length > OutputTailMax)
            {
                clean = clean.Substring(clean.Length - OutputTailMax);
                if (clean.Length > 0 && char.IsLowSurrogate(clean[0])) clean = clean.Substring(1);
            }
            return clean;
        }

        private static bool InRunPhase(string ph) { return Array.IndexOf(RunPhases, ph) >= 0; }

        private long RunMs(long now)
        {
            // For example, base 60000, 5000 banked and 2000 in the current run phase give 67000.
            // Outside run phases, the open span adds nothing.
            long ms = _runBase + _runAcc + (InRunPhase(_phase) ? Math.Max(0L, now - _phase_since) : 0L);
            return Math.Max(0L, ms);
        }

        private Dictionary<string, object> BuildLive(long now)
        {
            // Every key is always present, with null where there is no value. The one exception is
            // lastCheckOk, which appears only once known. This lets a full seed every key and a
            // delta compare them key by key.
            Dictionary<string, object> lv = new Dictionary<string, object>();
            lv["phase"] = _phase;
            lv["round"] = _round;
            lv["turn"] = _turn;
            lv["startedAt"] = _startedAt;
            lv["runningMs"] = RunMs(now);
            lv["holdUntil"] = _holdUntil > 0 ? (object)_holdUntil : null;
            lv["headline"] = ComputeHeadline(now);
            if (_plan == null) lv["plan"] = null;
            else
            {
                List<object> pl = new List<object>();
                foreach (PlanItem pi in _plan)
                {
                    Dictionary<string, object> o = new Dictionary<string, object>();
                    o["text"] = pi.Text;
                    o["status"] = pi.Status;
                    pl.Add(o);
                }
                lv["plan"] = pl;
            }
            Dictionary<string, object> st = new Dictionary<string, object>();
            st["files"] = _sFiles;
            st["added"] = Math.Max(0, _sAdded);
            st["removed"] = Math.Max(0, _sRemoved);
            st["images"] = _sImages;
            st["commands"] = _sCommands;
            lv["stat"] = st;
            Dictionary<string, object> can = new Dictionary<string, object>();
            for (int i = 0; i < CanKeys.Length; i++) can[CanKeys[i]] = _can[i];
            lv["can"] = can;
            lv["retrying"] = _retrying; // always, every emit
            if (_stalled == null) lv["stalled"] = null;
            else { Dictionary<string, object> s = new Dictionary<string, object>(); s["code"] = _stalled; lv["stalled"] = s; }
            lv["pausedFor"] = _pausedFor; // null is the key, when not paused
            if (!_checkSet) lv["check"] = null;
            else
            {
                Dictionary<string, object> c = new Dictionary<string, object>();
                c["ran"] = _checkRan;
                c["ok"] = _checkOk;
                c["n"] = _checkN;
                lv["check"] = c;
            }
            if (!_uploadSet) lv["upload"] = null;
            else
            {
                Dictionary<string, object> u = new Dictionary<string, object>();
                u["sent"] = _upSent;
                u["total"] = _upTotal;
                lv["upload"] = u;
            }
            lv["spentTokens"] = _spent >= 0 ? (object)_spent : null;
            if (_lastCheckOk >= 0) lv["lastCheckOk"] = (_lastCheckOk == 1);
            return lv;
        }

        private static Dictionary<string, object> HKey(string key)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["key"] = key;
            return d;
        }

        private static Dictionary<string, object> HKey(string key, string pk, object pv)
        {
            Dictionary<string, object> d = HKey(key);
            Dictionary<string, object> p = new Dictionary<string, object>();
            p[pk] = pv;
            d["params"] = p;
            return d;
        }

        // The headline by phase; while running it comes from the timeline.
        private Dictionary<string, object> ComputeHeadline(long now)
        {
            // starting_turn is in both PrePhases and RunPhases. It shows the preparing headline
            // while run time accrues.
            string ph = _phase;
            if (Array.IndexOf(PrePhases, ph) >= 0)
            {
                if (_prepStage == null) return HKey("r2.live.preparing");
                return HKey("r2.live.preparing_game", "stage", _prepStage);
            }
            if (ph == "checking") return HKey("r2.live.self_check");
            if (ph == "uploading")
            {
                // The percentage is clamped to 0-100 and is 0 without a positive total. For
                // example, sent 512 of 2048 gives 25.
                long pct = _uploadSet && _upTotal > 0 ? Math.Min(100L, Math.Max(0L, _upSent * 100L / _upTotal)) : 0L;
                return HKey("r2.live.uploading", "pct", (int)pct);
            }
            if (ph == "interrupting") return HKey("r2.live.interrupting");
            if (ph == "paused") return HKey("r2.live.paused");
            // Stalled and terminal phases repeat a copy of the last running headline, or thinking
            // if there never was one.
            if (ph == "stalled" || LocalPhases.IsTerminal(ph))
            {
                if (_lastHeadline == null) return HKey("r2.live.thinking");
                return new Dictionary<string, object>(_lastHeadline);
            }
            // running
            Dictionary<string, object> k = LiveRows(now);
            _lastHeadline = k;
            return k;
        }

        private Dictionary<string, object> LiveRows(long now)
        {
            // Order of precedence: retrying, a running drawing among the newest rows, a note quote
            // within its hold time, a running step, a step ended within RecentStepMs, and finally
            // thinking. A note quote has text but no key.
            if (_retrying) return HKey("r2.live.retrying");
            for (int i = _acts.Count - 1; i >= 0 && i >= _acts.Count - SnapshotActivityMax; i--)
            {
                Act a = _acts[i];
                if (!a.Gone && a.Origin == "draw" && a.Running) return HKey("r2.live.drawing");
            }
            if (_noteText != null && _noteText.Length > 0 && now - _noteAt < LocalConfig.HeadlineHoldS * 1000L)
            {
                Dictionary<string, object> quote = new Dictionary<string, object>();
                quote["text"] = _noteText;
                return quote;
            }
            Act run = null;
            Act rec = null;
            // Scans from the newest row, held ones included. The first running step wins outright.
            // Otherwise the step with the latest end within RecentStepMs is picked.
            for (int i = _acts.Count - 1; i >= 0 && i >= _acts.Count - SnapshotActivityMax; i--)
            {
                Act a = _acts[i];
                if (a.Gone || !StepKind(a)) continue;
                if (a.Running) { run = a; break; }
                if (a.SeenEnd >= 0 && now - a.SeenEnd < RecentStepMs && (rec == null || a.SeenEnd > rec.SeenEnd)) rec = a;
            }
            Act pick = run != null ? run : rec;
            if (pick != null) return HKey(StepHeadlineKey(pick));
            // No running or recent step: thinking, or thinking long once everything has been quiet long enough.
            long quiet = Math.Max(Math.Max(_phase_since, _noteAt + LocalConfig.HeadlineHoldS * 1000L), Math.Max(_lastStepChange + RecentStepMs, _lastFlagOff));
            return HKey(now - quiet > LocalConfig.HeadlineQuietS * 1000L ? "r2.live.thinking_long" : "r2.live.thinking");
        }

        private static bool StepKind(Act a)
        {
            switch (a.Kind)
            {
                case "read": case "list": case "search": case "check": case "package": case "edit": case "run":
                    // Drawings and note, user or system rows never drive a step headline. Image
                    // views, being kind read, do.
                    return a.Origin != "note" && a.Origin != "user" && a.Origin != "sys";
            }
            return false;
        }

        private static string StepHeadlineKey(Act a)
        {
            switch (a.Kind)
            {
                case "read": return a.Key == "r2.act.read_mod" ? "r2.live.reading_mod" : "r2.live.reading";
                case "list": case "search": return "r2.live.reading";
                case "check": return "r2.live.checking";
                case "package": return "r2.live.packaging";
                case "edit": return "r2.live.writing";
                default: return "r2.live.running";
            }
        }

        private bool HasPending()
        {
            // True when a full is owed, live values changed, or rows are queued.
            return _needFull || _liveDirty || _dirtyActs.Count > 0;
        }

        private void MaybeEmit(bool force)
        {
            if (_disposed) return;
            long now = _clock();
            // force bypasses both the throttle and the pending check. EmitNow can still skip a
            // non-full emit that carries nothing but runningMs.
            if (force) { EmitNow(now, false); return; }
            if (!HasPending()) return;
            if (now - _lastEmitAt >= LocalConfig.EventThrottleMs) EmitNow(now, false);
        }

        /// <summary>Apply a mutation, then run the ordinary live path. Telemetry-only setters use this so lookup/upload/spent changes never depend on some later unrelated emit.</summary>
        private void Mutate(Func<bool> change)
        {
            List<Action> after;
            lock (_gate)
            {
                if (_disposed) return;
                // The change runs under the lock and reports whether anything moved. Only then are
                // the live state marked dirty and the throttled emit tried.
                if (change()) { LiveChanged(); MaybeEmit(false); }
                after = TakeAfter();
            }
            RunAfter(after);
        }

        /// <summary>Build the payload, commit the sent-state, then send it. A failed send is counted and logged.</summary>
        private void EmitNow(long now, bool allowEmpty)
        {
            // A full sends every live key and the newest visible rows. A delta sends only keys
            // whose JSON differs from the last sent value, plus dirty rows.
            bool full = _needFull; // reseed: the SPA rebases its cursor on a full

            // The current value of every live key and its JSON form, for change detection.
            Dictionary<string, object> curLive = BuildLive(now);
            Dictionary<string, string> curSer = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> kv in curLive) curSer[kv.Key] = Ser(kv.Value);

            Dictionary<string, object> d = new Dictionary<string, object>();
            d["jobId"] = _jobId;
            d["kind"] = "live";
            List<string> liveNames = new List<string>();
            if (full)
            {
                d["full"] = true;
                d["live"] = curLive;
                liveNames.AddRange(curLive.Keys);
            }
            else
            {
                Dictionary<string, object> lv = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> kv in curLive)
                {
                    string old;
                    if (!_sent.TryGetValue(kv.Key, out old) || old != curSer[kv.Key]) { lv[kv.Key] = kv.Value; liveNames.Add(kv.Key); }
                }
                if (lv.Count > 0) d["live"] = lv;
            }

            List<Act> pick;
            if (full)
            {
                List<Act> all = Visible();
                // A full takes the newest EventActivityMax visible rows. A delta takes dirty rows
                // in seq order, keeping the first EventActivityMax.
                pick = all.GetRange(Math.Max(0, all.Count - EventActivityMax), Math.Min(EventActivityMax, all.Count));
            }
            else
            {
                pick = new List<Act>();
                foreach (Act a in _dirtyActs) if (!a.Held && !a.Gone) pick.Add(a);
                pick.Sort(delegate(Act x, Act y) { return x.Seq.CompareTo(y.Seq); });
                if (pick.Count > EventActivityMax) pick = pick.GetRange(0, EventActivityMax);
            }
            List<Dictionary<string, object>> dicts = new List<Dictionary<string, object>>();
            foreach (Act a in pick) dicts.Add(ToDict(a));

            // An emit that would carry only runningMs and no rows is skipped unless forced.
            bool keepPeriod = false;
            // runningMs changes on every tick. Without this check, every tick would turn into an
            // event.
            foreach (string nm in liveNames) if (nm != "runningMs") { keepPeriod = true; break; }
            if (!full && dicts.Count == 0 && !keepPeriod && !allowEmpty)
            {
                // The skipped emit leaves _sent unchanged, so the new runningMs goes out with the
                // next real emit.
                _liveDirty = false; // a live change that reached no wire value
                return;
            }
            Fit(d, dicts, 0, now, false);

            // Committed: the sent-state and the cleared dirty set reflect exactly
            // what this emit carries, so whatever was not included stays pending.
            foreach (string nm in liveNames) _sent[nm] = curSer[nm];
            if (full) _dirtyActs.Clear();
            else foreach (Act a in pick) _dirtyActs.Remove(a);
            _liveDirty = false;
            _needFull = false;
            _lastEmitAt = now;
            _events++;
            // Every activity row, full emits included, as one progress line each.
            Action<string> lineHook = _hooks.ActivityLine;
            if (lineHook != null)
            {
                object av;
                if (d.TryGetValue("activity", out av))
                {
                    List<string> lines = new List<string>();
                    // Each row except the a0 marker becomes one JSON line. The lines are handed to
                    // the hook after the lock is released.
                    foreach (object row in (IList)av)
                    {
                        Dictionary<string, object> rd = row as Dictionary<string, object>;
                        if (rd == null || rd["id"] as string != "a0") lines.Add(Ser(row)); // a0 is the trim marker: timeline metadata, not a step
                    }
                    _after.Add(delegate { foreach (string ln in lines) lineHook(ln); });
                }
            }
            try { _emit(EventName, d); }
            catch (Exception ex) { _errors++; Log.Warn("mapper: emit failed ({0})", ex.GetType().Name); } // the timeline is ephemeral; never let a transport error kill the mapper
        }

        // Enforce MaxEventBytes by UTF-8 byte size, never by count: the oldest
        // rows give way to an "r2.act.more" marker until the payload fits.
        private void Fit(Dictionary<string, object> d, List<Dictionary<string, object>> dicts, int before, long now, bool keepEmpty)
        {
            // Each pass rebuilds the list with a marker counting before + drop trimmed rows, then
            // measures it. The marker's time is the first kept row's, or now when no row is kept.
            int drop = 0;
            while (true)
            {
                List<object> list = new List<object>();
                int trimmed = before + drop;
                if (trimmed > 0)
                {
                    Dictionary<string, object> mark = new Dictionary<string, object>();
                    mark["id"] = "a0";
                    mark["kind"] = "note";
                    mark["status"] = "ok";
                    mark["key"] = "r2.act.more";
                    Dictionary<string, object> p = new Dictionary<string, object>();
                    p["n"] = trimmed;
                    mark["params"] = p;
                    mark["at"] = dicts.Count > drop ? dicts[drop]["at"] : (object)now;
                    list.Add(mark);
                }
                for (int i = drop; i < dicts.Count; i++) list.Add(dicts[i]);
                if (list.Count > 0 || keepEmpty) d["activity"] = list; else d.Remove("activity");
                int bytes = Encoding.UTF8.GetByteCount(Ser(d));
                if (bytes <= MaxEventBytes) return;
                // Not even the marker fits; a full emit still needs the key. An
                // oversize message must not loop here - send an honest empty
                // activity instead.
                if (drop >= dicts.Count)
                {
                    if (keepEmpty) d["activity"] = new List<object>();
                    else d.Remove("activity");
                    return;
                }
                // Row sizes are summed, plus one byte each for the separating comma, until they
                // cover the excess, and at least one row is dropped per pass. For example, an
                // excess of 75712 with 40000-byte rows drops two rows before measuring again.
                int excess = bytes - MaxEventBytes;
                int accum = 0;
                int k = 0;
                for (int i = drop; i < dicts.Count && accum < excess; i++)
                {
                    accum += Encoding.UTF8.GetByteCount(Ser(dicts[i])) + 1;
                    k++;
                }
                drop += Math.Max(1, k);
                if (drop > dicts.Count) drop = dicts.Count;
            }
        }

        private string Ser(object o) { return _json.Serialize(o); }

        private List<Action> TakeAfter()
        {
            // Swaps in a fresh list, so hooks queued while these run wait for the next call.
            // Returns null when nothing is queued.
            if (_after.Count == 0) return null;
            List<Action> l = _after;
            _after = new List<Action>();
            return l;
        }

        private static void RunAfter(List<Action> after)
        {
            if (after == null) return;
            foreach (Action a in after)
            {
                // Each hook is isolated, so one failing hook is logged and the rest still run.
                try { a(); }
                catch (Exception ex) { Log.Warn("mapper: hook failed ({0})", ex.GetType().Name); }
            }
        }

        private void SafeTick()
        {
            // An exception escaping a timer callback would otherwise be unhandled on a thread-pool
            // thread.
            try { Tick(); } catch (Exception ex) { Log.Warn("mapper: tick failed ({0})", ex.GetType().Name); }
        }

        // ==================================================================
        // Command classification: unwrap the PowerShell envelope, then parse
        // the script statement by statement.
        // ==================================================================

        /// <summary>Strips the outer powershell -Command wrapper from a raw command string, giving the script the model actually wrote.</summary>
        public static string UnwrapShell(string command)
        {
            if (string.IsNullOrEmpty(command)) return null;
            // Returns null when the text is not a powershell or pwsh -Command/-c call, and the
            // caller then uses the raw command. Single-quoted spans lose their quotes.
            // Double-quoted spans lose their quotes and backslash escapes.
            Match m = ShellRx.Match(command);
            if (!m.Success) return null;
            string b = m.Groups[1].Value;
            StringBuilder o = new StringBuilder(b.Length);
            int p = 0, n = b.Length;
            while (p < n)
            {
                char c = b[p];
                if (c == '\'')
                {
                    int q = b.IndexOf('\'', p + 1);
                    // An unterminated single quote copies the rest of the text as is.
                    if (q < 0) { o.Append(b, p + 1, n - p - 1); break; }
                    o.Append(b, p + 1, q - p - 1); p = q + 1;
                }
                else if (c == '"')
                {
                    p++;
                    while (p < n && b[p] != '"')
                    {
                        if (b[p] == '\\' && p + 1 < n && (b[p + 1] == '"' || b[p + 1] == '\\' || b[p + 1] == '$' || b[p + 1] == '`' || b[p + 1] == '\n'))
                        { o.Append(b[p + 1]); p += 2; continue; }
                        o.Append(b[p]); p++;
                    }
                    p++;
                }
                else { o.Append(c); p++; }
            }
            return o.ToString();
        }

        /// <summary>
        /// Verb sets compare case-insensitively, so Get-Content and get-content match alike.
        /// </summary>
        private static HashSet<string> Set(params string[] items) { return new HashSet<string>(items, StringComparer.OrdinalIgnoreCase); }

        public static CommandKind Classify(string script, IList actions, IList<string> checkNames, IList<string> packageNames) { return Classify(script, actions, checkNames, packageNames, null); }

        public static CommandKind Classify(string script, IList actions, IList<string> checkNames, IList<string> packageNames, Scrubber scrub)
        {
            // Statements are analyzed in order with shared variables, so an assignment made
            // earlier resolves a path used later.
            Dictionary<string, string> vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<Stmt> stmts = new List<Stmt>();
            foreach (string piece in Split(script ?? ""))
            {
                Stmt s = Analyze(piece, vars, 0);
                if (s != null) stmts.Add(s);
            }

            // Precedence: check script, package script, the first command action's type, python
            // running a .py file, any other python or unrecognized command, and finally weighted
            // read, list, search and test counts.
            foreach (Stmt s in stmts)
                if (s.Cls == "py" && s.Py != null && InList(checkNames, s.Py))
                    return K("check", "r2.act.check", null, null, "python runs " + s.Py + " (activity.check)");
            foreach (Stmt s in stmts)
                if (s.Cls == "py" && s.Py != null && InList(packageNames, s.Py))
                    return K("package", "r2.act.package", null, null, "python runs " + s.Py + " (activity.package)");

            // Only the first command action is consulted.
            object act0 = actions != null && actions.Count > 0 ? actions[0] : null;
            string atype = KJson.Str(KJson.At(act0, "type"));
            if (atype == "read")
            {
                string path = KJson.Str(KJson.At(act0, "path")) ?? "";
                if (scrub != null) path = scrub.Path(path);
                string name = KJson.Str(KJson.At(act0, "name")) ?? LastSegment(path);
                // The scrubbed path decides the key. Upload paths give read_mod, skill paths give
                // read_pack, and the rest give plain read. The action's own name wins over the
                // last path segment.
                string key = UploadRx.IsMatch(path) ? "r2.act.read_mod" : (SkillRx.IsMatch(path) ? "r2.act.read_pack" : "r2.act.read");
                return K("read", key, name, null, "commandActions[0].type = read");
            }
            if (atype == "listFiles")
            {
                string path = KJson.Str(KJson.At(act0, "path")) ?? ".";
                if (scrub != null) path = scrub.Path(path);
                return K("list", "r2.act.list", LastSegment(path), null, "commandActions[0].type = listFiles");
            }
            if (atype == "search") return K("search", "r2.act.search", null, FirstAlternative(KJson.Str(KJson.At(act0, "query")) ?? ""), "commandActions[0].type = search");

            // A .py file that is neither a check nor a package gives run_tool, named after the
            // script.
            foreach (Stmt s in stmts) if (s.Cls == "py" && s.Py != null) return K("run", "r2.act.run_tool", s.Py, null, "python runs " + s.Py);
            // Inline or module python, or any unrecognized verb, gives a generic run row. The verb
            // is shortened in the reason text.
            foreach (Stmt s in stmts) if (s.Cls == "py" || s.Cls == "other") return K("run", "r2.act.run", null, null, s.Cls == "py" ? "inline / module python" : "command " + Short(s.Verb));

            int rd = 0, ls = 0, sr = 0, ts = 0;
            string term = null;
            foreach (Stmt s in stmts)
            {
                // Each statement weighs as many as its paths, at least 1. For example,
                // "Get-Content a.txt; rg foo src lib" gives read 1 and search 2, so it becomes
                // search "foo".
                int w = Math.Max(1, s.Paths.Count);
                if (s.Cls == "read") rd += w;
                else if (s.Cls == "list") ls += w;
                else if (s.Cls == "search") { sr += w; if (term == null && !string.IsNullOrEmpty(s.Term)) term = s.Term; }
                else if (s.Cls == "test") ts += w;
            }
            // A script of only neutral statements is treated as a generic run.
            if (rd + ls + sr + ts == 0) return K("run", "r2.act.run", null, null, "no recognisable command");

            bool onlyTests = (rd + ls + sr == 0); // a lone Test-Path still counts as a read signal, never a standalone verb
            // When there is nothing but Test-Path, its weight counts as reads, and its paths
            // become the read paths.
            if (onlyTests) rd = ts;
            // Search wins only with a term and strictly more weight than reads and lists together.
            // Lists win only with strictly more weight than reads.
            if (term != null && sr > rd + ls) return K("search", "r2.act.search", null, FirstAlternative(term), "rg / Select-String dominate (" + sr + " vs " + (rd + ls) + ")");
            if (ls > rd)
            {
                foreach (Stmt s in stmts)
                    if (s.Cls == "list")
                        return K("list", "r2.act.list", LastSegment(s.Paths.Count > 0 ? s.Paths[0] : "."), null, "listing dominates (" + ls + " vs " + rd + ")");
            }
            List<string> reads = new List<string>();
            foreach (Stmt s in stmts) if (s.Cls == "read" || (onlyTests && s.Cls == "test")) reads.AddRange(s.Paths);
            // Without read paths, the search and list paths are used. An upload path is preferred
            // over a skill path, and the default name is the first path's last segment or
            // "workspace".
            if (reads.Count == 0) foreach (Stmt s in stmts) if (s.Cls == "search" || s.Cls == "list") reads.AddRange(s.Paths);

            foreach (string p in reads)
            {
                if (UploadRx.IsMatch(p)) return K("read", "r2.act.read_mod", LastSegment(p), null, "reads under WTM_JOB\\upload");
            }
            foreach (string p in reads)
            {
                if (SkillRx.IsMatch(p)) return K("read", "r2.act.read_pack", LastSegment(p), null, "reads under WTM_SKILL");
            }
            return K("read", "r2.act.read", reads.Count > 0 ? LastSegment(reads[0]) : "workspace", null, "read-only commands");
        }

        private static CommandKind K(string kind, string key, string name, string q, string why)
        { return new CommandKind { Kind = kind, Key = key, Name = name, Q = q, Why = why }; }

        private static bool InList(IList<string> names, string name)
        {
            if (names == null || name == null) return false;
            // Names compare case-insensitively, and a null list or name never matches.
            foreach (string n in names) if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string Short(string s) { return s == null ? "?" : (s.Length <= QueryMax ? s : s.Substring(0, QueryMax)); }

        // The first top-level alternative of a regex is the most legible.
        private static string FirstAlternative(string term)
        {
            if (term == null) return null;
            string t = term;
            // For example, "(?i)\bfoo|bar" loses the inline option, keeps "\bfoo" before the bar,
            // and drops the leading \b, giving "foo". A leading bar is not cut, and an empty
            // result falls back to the whole trimmed term.
            t = Regex.Replace(t, @"^\(\?[a-zA-Z]+\)", ""); // inline RegexOptions: not meaningful here
            int bar = t.IndexOf('|');
            if (bar > 0) t = t.Substring(0, bar);
            t = t.Trim().TrimStart('^').TrimEnd('$');
            if (t.StartsWith(@"\b", StringComparison.Ordinal)) t = t.Substring(2);
            if (t.Length == 0) t = term.Trim();
            return t.Length > 0 ? t : null;
        }

        private static List<string> Split(string script)
        {
            // Here-strings are replaced with a quoted placeholder so their body lines do not
            // split. Line breaks, semicolons, pipes and braces split statements outside quotes and
            // parentheses. "gc a.txt | sls x" gives two statements.
            string s = HereRx.Replace(script, "'<here>'");
            List<string> parts = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool qs = false, dq = false;
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Inside single quotes, a doubled quote is a literal quote. Inside double quotes,
                // a backtick escapes the next character and a doubled quote is literal.
                if (qs) { cur.Append(c); if (c == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { cur.Append('\''); i++; } else qs = false; } continue; }
                if (dq) { cur.Append(c); if (c == '`' && i + 1 < s.Length) { cur.Append(s[i + 1]); i++; continue; } if (c == '"') { if (i + 1 < s.Length && s[i + 1] == '"') { cur.Append('"'); i++; } else dq = false; } continue; }
                if (c == '\'') { qs = true; cur.Append(c); continue; }
                if (c == '"') { dq = true; cur.Append(c); continue; }
                if (c == '`' && i + 1 < s.Length) { cur.Append(c); cur.Append(s[i + 1]); i++; continue; } // escape, backtick or not
                if (c == '(') depth++; else if (c == ')') { if (depth > 0) depth--; }
                if (depth == 0 && (c == '\n' || c == '\r' || c == ';' || c == '|' || c == '{' || c == '}'))
                {
                    if (cur.Length > 0) { parts.Add(cur.ToString()); cur.Length = 0; } continue;
                }
                // A line break inside parentheses becomes a space, so the statement stays on one
                // line.
                if (c == '\r' || c == '\n') cur.Append(' '); else cur.Append(c);
            }
            if (cur.Length > 0) parts.Add(cur.ToString());
            return parts;
        }

        /// <summary>
        /// Whitespace and commas separate tokens only outside quotes and parentheses. A
        /// parenthesized group stays one token, parentheses included.
        /// </summary>
        private static List<string> Tokens(string t)
        {
            List<string> o = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool qs = false, dq = false;
            int depth = 0;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (qs) { cur.Append(c); if (c == '\'') { if (i + 1 < t.Length && t[i + 1] == '\'') { cur.Append('\''); i++; } else qs = false; } continue; }
                if (dq) { cur.Append(c); if (c == '`' && i + 1 < t.Length) { cur.Append(t[i + 1]); i++; continue; } if (c == '"') dq = false; continue; }
                if (c == '\'') { qs = true; cur.Append(c); continue; }
                if (c == '"') { dq = true; cur.Append(c); continue; }
                if (c == '(') { depth++; cur.Append(c); continue; }
                if (c == ')') { if (depth > 0) depth--; cur.Append(c); continue; }
                if (depth == 0 && (char.IsWhiteSpace(c) || c == ','))
                {
                    if (cur.Length > 0) { o.Add(cur.ToString()); cur.Length = 0; }
                    continue;
                }
                cur.Append(c);
            }
            if (cur.Length > 0) o.Add(cur.ToString());
            return o;
        }

        private static string Unq(string tok)
        {
            if (tok == null) return "";
            string t = tok.Trim();
            // Removes one level of matching quotes. In single-quoted text, a doubled quote becomes
            // one.
            if (t.Length >= 2 && t[0] == '\'' && t[t.Length - 1] == '\'') return t.Substring(1, t.Length - 2).Replace("''", "'");
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"') return t.Substring(1, t.Length - 2);
            return t;
        }

        private static string Resolve(string tok, Dictionary<string, string> vars, int depth)
        {
            string t = tok == null ? "" : tok.Trim();
            // Recursion stops past depth 3. Parentheses are unwrapped, and $name takes the last
            // assigned text of that variable; $env: values and unknown variables stay as written.
            // For example, with p assigned 'notes.md', $p resolves to notes.md.
            if (depth > 3) return Unq(t);
            if (t.StartsWith("(", StringComparison.Ordinal) && t.EndsWith(")", StringComparison.Ordinal)) return Resolve(t.Substring(1, t.Length - 2).Trim(), vars, depth + 1);
            if (t.StartsWith("$", StringComparison.Ordinal) && !t.StartsWith("$env:", StringComparison.OrdinalIgnoreCase))
            {
                string name = t.Substring(1);
                string val;
                if (Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") && vars.TryGetValue(name, out val))
                    return Resolve(val, vars, depth + 1);
                return t;
            }
            if (t.StartsWith("Join-Path", StringComparison.OrdinalIgnoreCase))
            {
                List<string> a = Tokens(t);
                List<string> parts = new List<string>();
                // Join-Path arguments are resolved and joined with a backslash, and switch tokens
                // are skipped. For example, with d assigned 'src', "Join-Path $d 'a.txt'" gives
                // "src\a.txt".
                for (int i = 1; i < a.Count; i++)
                {
                    string x = Unq(a[i]);
                    if (x.StartsWith("-", StringComparison.Ordinal)) continue;
                    parts.Add(Resolve(a[i], vars, depth + 1));
                }
                return string.Join(@"\", parts);
            }
            return Unq(t);
        }

        private static Stmt Analyze(string piece, Dictionary<string, string> vars, int depth)
        {
            string t = piece.Trim();
            // Blank lines and comments yield no statement.
            if (t.Length == 0 || t[0] == '#') return null;

            if (depth == 0)
            {
                Match am = AssignRx.Match(t);
                if (am.Success)
                {
                    // Assignments are captured only at the top level. The variable keeps the raw
                    // right-hand text, and the right-hand side is then analyzed as the statement.
                    vars[am.Groups[1].Value] = am.Groups[2].Value.Trim();
                    t = am.Groups[2].Value.Trim();
                    if (t.Length == 0) return Neutral("=");
                }
            }
            // Call, not and dot-source prefixes and opening parentheses are stripped, so "& gc
            // a.txt" analyzes as gc.
            while (t.Length > 0 && (t[0] == '&' || t[0] == '!' || t[0] == '(' || (t[0] == '.' && t.Length > 1 && char.IsWhiteSpace(t[1]))))
                t = t.Substring(1).TrimStart();
            if (t.StartsWith("-not ", StringComparison.OrdinalIgnoreCase)) t = t.Substring(5).TrimStart();
            if (t.Length == 0) return Neutral("");

            List<string> tok = Tokens(t);
            if (tok.Count == 0) return Neutral("");
            string head = tok[0];
            string uh = Unq(head);
            string ul = uh.ToLowerInvariant();

            if (string.Equals(uh, "$env:WTM_PY", StringComparison.OrdinalIgnoreCase) || (!uh.StartsWith("$", StringComparison.Ordinal) && PyExeRx.IsMatch(uh)))
            {
                Stmt m = new Stmt { Cls = "py", Verb = "python" };
                // Scanning stops at -, -c or -m, meaning inline or stdin code. -X and -W skip
                // their value, and other switches are skipped. The first positional must end in
                // .py. For example, "python -u tools\build.py" gives build.py.
                for (int i = 1; i < tok.Count; i++)
                {
                    string x = Unq(tok[i]);
                    if (x == "-" || x == "-c" || x == "-m") break;
                    if (x == "-X" || x == "-W") { i++; continue; }
                    if (x.StartsWith("-", StringComparison.Ordinal)) continue;
                    string q = Resolve(tok[i], vars, 0);
                    Match ff = PyFileRx.Match(q.Trim().Trim('"', '\''));
                    if (!ff.Success) break;
                    m.Py = ff.Groups[1].Value;
                    break;
                }
                return m;
            }
            if (KeywordCond.Contains(ul))
            {
                // Only the first parenthesized condition is analyzed. "if (Test-Path $f)" gives a
                // test statement, and a condition with no recognized verb gives a neutral one.
                int paren = t.IndexOf('(');
                if (paren < 0) return Neutral(ul);
                int pd = 0, close = -1;
                for (int i = paren; i < t.Length; i++)
                {
                    if (t[i] == '(') pd++;
                    else if (t[i] == ')') { pd--; if (pd == 0) { close = i; break; } }
                }
                string inner = close > paren ? t.Substring(paren + 1, close - paren - 1) : t.Substring(paren + 1);
                Stmt r = Analyze(inner, vars, depth + 1);
                return r != null && r.Cls != "neutral" ? r : Neutral(ul);
            }
            if (KeywordNeutral.Contains(ul)) return Neutral(ul);

            // Variables, arrays, literals, numbers and operators start expressions, which count as
            // neutral.
            if (uh.StartsWith("$", StringComparison.Ordinal) || uh.StartsWith("@", StringComparison.Ordinal)
                || head.StartsWith("'", StringComparison.Ordinal) || head.StartsWith("\"", StringComparison.Ordinal)
                || (uh.Length > 0 && ((char.IsDigit(uh[0])) || uh[0] == '-' || uh[0] == '+' || uh[0] == '<')))
                return Neutral("expr");

            Match nm = NetTypeRx.Match(uh);
            if (uh.StartsWith("[", StringComparison.Ordinal))
            {
                if (!nm.Success) return Neutral("cast");
                string typeName = nm.Groups[1].Value.ToLowerInvariant();
                string mb = nm.Groups[2].Value.ToLowerInvariant();
                if (NeutralTypes.Contains(typeName)) return Neutral("[" + typeName + "]");
                if ((typeName == "io.file" || typeName == "system.io.file") && (mb.StartsWith("read") || mb == "exists"))
                {
                    Stmt r = new Stmt { Cls = mb == "exists" ? "test" : "read", Verb = "[IO.File]::" + mb };
                    AddParenArgs(r, t, vars);
                    return r;
                }
                if ((typeName == "io.directory" || typeName == "system.io.directory") && (mb.StartsWith("get") || mb.StartsWith("enumerate") || mb == "exists"))
                {
                    Stmt r = new Stmt { Cls = mb == "exists" ? "test" : "list", Verb = "[IO.Directory]::" + mb };
                    AddParenArgs(r, t, vars);
                    return r;
                }
                return Other("[" + typeName + "]::" + mb);
            }

            if (ul == "rg" || ul == "rg.exe" || ul.EndsWith("\\rg.exe", StringComparison.Ordinal))
            {
                Stmt r = new Stmt { Verb = "rg" };
                bool files = false;
                string pattern = null;
                for (int i = 1; i < tok.Count; i++)
                {
                    string x = Unq(tok[i]);
                    // --files makes a list, defaulting to ".". Otherwise the first positional, or
                    // the -e value, is the pattern, and later positionals are paths. Value flags
                    // consume their next token.
                    if (x == "--files") { files = true; continue; }
                    if (RgValueFlags.Contains(x)) { if ((x == "-e" || x == "--regexp") && i + 1 < tok.Count) pattern = Unq(tok[i + 1]); i++; continue; }
                    if (x.StartsWith("--regexp=", StringComparison.Ordinal)) { pattern = x.Substring(9); continue; }
                    if (x.StartsWith("-", StringComparison.Ordinal) && x.Length > 1) continue;
                    if (!files && pattern == null) { pattern = x; continue; }
                    r.Paths.Add(Resolve(tok[i], vars, 0));
                }
                if (files) { r.Cls = "list"; if (r.Paths.Count == 0) r.Paths.Add("."); }
                else { r.Cls = "search"; r.Term = pattern; }
                return r;
            }

            string cls = null;
            if (ReadV.Contains(ul)) cls = "read";
            else if (TestV.Contains(ul)) cls = "test";
            else if (ListV.Contains(ul)) cls = "list";
            else if (SearchV.Contains(ul)) cls = "search";
            else if (NeutralV.Contains(ul)) return Neutral(ul);
            if (cls == null) return Other(uh);

            Stmt c = new Stmt { Cls = cls, Verb = ul };
            for (int i = 1; i < tok.Count; i++)
            {
                string x = Unq(tok[i]);
                string xl = x.ToLowerInvariant();
                // Path flags take the next token as a path, and -Pattern takes it as the term.
                // Value flags skip their value, and single-dash switches are ignored. Double-dash
                // tokens are treated as positionals.
                if (PathFlags.Contains(xl)) { if (i + 1 < tok.Count) c.Paths.Add(Resolve(tok[i + 1], vars, 0)); i++; continue; }
                if (PatternFlags.Contains(xl)) { if (i + 1 < tok.Count) c.Term = Unq(tok[i + 1]); i++; continue; }
                if (ValueFlags.Contains(xl)) { i++; continue; }
                if (x.StartsWith("-", StringComparison.Ordinal) && x.Length > 1 && !x.StartsWith("--", StringComparison.Ordinal)) continue;
                if (cls == "search" && c.Term == null) { c.Term = x; continue; }
                c.Paths.Add(Resolve(tok[i], vars, 0));
            }
            // A listing with no path lists the current folder.
            if (cls == "list" && c.Paths.Count == 0) c.Paths.Add(".");
            return c;
        }

        private static void AddParenArgs(Stmt r, string t, Dictionary<string, string> vars)
        {
            // Only the first argument between the first "(" and the last ")" is taken as the path.
            int o = t.IndexOf('('), cp = t.LastIndexOf(')');
            if (o < 0 || cp <= o) return;
            foreach (string a in Tokens(t.Substring(o + 1, cp - o - 1))) { r.Paths.Add(Resolve(a, vars, 0)); break; }
        }

        private static Stmt Neutral(string verb) { return new Stmt { Cls = "neutral", Verb = verb }; }
        private static Stmt Other(string verb) { return new Stmt { Cls = "other", Verb = verb }; }

        private sealed class FileRow { public string Path; public string Op; public int Added; public int Removed; }
        private sealed class PlanItem { public string Text; public string Status; }

        /// <summary>
        /// One timeline row. Rows absorbed into a merge or trimmed away are marked Gone and never
        /// serialized again.
        /// </summary>
        private sealed class Act
        {
            public int Seq;
            public string Origin;
            public string Kind;
            public string Status;
            public string Key;
            public string PName;
            /// <summary>
            /// -1 means no n param.
            /// </summary>
            public long PN = -1;
            public string PText;
            public string PQ;
            public long At;
            /// <summary>
            /// -1 means the row has not ended yet, and ToDict then omits the value.
            /// </summary>
            public long EndedAt = -1;
            public long Ms = -1;
            public string Command;
            public string Output;
            public StringBuilder RawOut;
            public bool RawCut;
            public bool OutDirty;
            public bool HasExit;
            public int Exit;
            public List<FileRow> Files;
            public string Diff;
            public string ImgSrc;
            public int ImgW;
            public int ImgH;
            /// <summary>
            /// A held row is in _acts but invisible and never queued, until released or absorbed.
            /// </summary>
            public bool Held;
            public bool Gone;
            public bool Stopped; // stopped by the suspicious-command rule
            public bool Running;
            public bool Mergeable;
            /// <summary>
            /// Time the step was seen to end. Tick and the recent-step headline measure from it.
            /// </summary>
            public long SeenEnd = -1;
            public string ItemId;
            /// <summary>
            /// Set only on merged reads. Its count becomes the row's n.
            /// </summary>
            public Dictionary<string, string> Members; // itemId -> running|ok|failed|stopped
            /// <summary>
            /// Item id of the member whose command and output the merged row shows.
            /// </summary>
            public string LatestItem;
        }

        private sealed class MsgBuf
        {
            /// <summary>
            /// The note row made for this message, so later text refines it instead of adding
            /// another row.
            /// </summary>
            public Act Note;
            public readonly StringBuilder Text = new StringBuilder();
        }

        private sealed class ImageJob
        {
            public Act Act;
            public string ItemId;
            public string Path;
        }

        private sealed class Stmt
        {
            /// <summary>
            /// One of py, read, test, list, search, neutral or other. Classify weighs the
            /// non-neutral ones.
            /// </summary>
            public string Cls;
            public string Verb;
            public string Py;
            public string Term;
            public readonly List<string> Paths = new List<string>();
        }

        /// <summary>
        /// starting_turn appears in both lists: it counts toward run time but shows the preparing
        /// headline.
        /// </summary>
        private static readonly string[] PrePhases = { "preflight", "probing", "claiming", "preparing", "booting", "opening", "starting_turn" };
        private static readonly string[] RunPhases = { "starting_turn", "running", "interrupting" };
        private static readonly string[] PausedFor = { "user", "budget", "run_cap", "suspicious" };
        private static readonly string[] StalledCodes = { "local_crash", "local_net", "local_restart", "local_sandbox", "local_runtime", "local_busy" };
        /// <summary>
        /// Order matches SetCan's parameters and the _can array.
        /// </summary>
        private static readonly string[] CanKeys = { "steer", "interrupt", "continue", "deliver", "cancel", "resume", "cloud" };

        private static readonly Regex JobIdRx = new Regex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly Regex NoteKeyRx = new Regex("^r2\\.(?:act|local\\.fallback|local\\.reset)\\.[a-z_]{1,40}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Error and status words must start with a letter and be at most 40 characters. Anything
        /// else becomes "other".
        /// </summary>
        private static readonly Regex WordRx = new Regex("^[A-Za-z][A-Za-z0-9_]{0,39}$", RegexOptions.CultureInvariant);
        private static readonly Regex MethodRx = new Regex("^[A-Za-z][A-Za-z0-9_/:]{0,63}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Letters, digits and ._:- characters, 1 to 128 of them.
        /// </summary>
        private static readonly Regex ItemIdRx = new Regex("^[A-Za-z0-9_.:\\-]{1,128}$", RegexOptions.CultureInvariant);
        private static readonly Regex StageRx = new Regex("^[a-z_]{1,16}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Staged image sources must be https URLs of a fixed form, with a 32-hex and a 40-hex
        /// segment and an optional -t suffix, ending in .png.
        /// </summary>
        private static readonly Regex CacheSrcRx = new Regex("^https://cache\\.fenviza\\.example/[0-9a-f]{32}/[0-9a-f]{40}(?:-t)?\\.png$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches powershell or pwsh, quoted or bare with an optional .exe, then any listed
        /// switches, then -Command or -c. The rest of the text is captured.
        /// </summary>
        private static readonly Regex ShellRx = new Regex("^\\s*(?:\"[^\"]*(?:powershell|pwsh)(?:\\.exe)?\"|\\S*(?:powershell|pwsh)(?:\\.exe)?)(?:\\s+-(?:NoProfile|NoLogo|NonInteractive|ExecutionPolicy\\s+\\S+|InputFormat\\s+\\S+|OutputFormat\\s+\\S+))*\\s+-(?:Command|c)\\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// A here-string runs from @' or @" at a line end to the matching quote and @ at a line
        /// start.
        /// </summary>
        private static readonly Regex HereRx = new Regex("@(['\"])[ \\t]*\\r?\\n.*?\\r?\\n\\1@", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookahead keeps "$a == b" comparisons from being read as assignments. += is captured
        /// like =.
        /// </summary>
        private static readonly Regex AssignRx = new Regex("^\\$([A-Za-z_][A-Za-z0-9_]*)\\s*[+]?=(?!=)\\s*(.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static readonly Regex PyExeRx = new Regex("(?:^|[\\\\/])(?:python(?:3(?:\\.[0-9]+)?)?|pythonw|py)(?:\\.exe)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex PyFileRx = new Regex("([^\\\\/\"'\\s]+\\.py)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex NetTypeRx = new Regex("^\\[([A-Za-z0-9_.]+)\\]::([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts both the environment-variable form and the &lt;JOB&gt; placeholder before an
        /// upload folder.
        /// </summary>
        private static readonly Regex UploadRx = new Regex(@"(?:\$env:WTM_JOB|<JOB>)[\\/]+upload(?:[\\/]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex SkillRx = new Regex(@"\$env:WTM_SKILL\b|<SKILL>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly HashSet<string> ReadV = Set("get-content", "gc", "cat", "type", "get-item", "gi", "get-filehash", "resolve-path", "rvpa", "convert-path", "import-csv");
        private static readonly HashSet<string> TestV = Set("test-path");
        private static readonly HashSet<string> ListV = Set("get-childitem", "gci", "ls", "dir", "tree");
        private static readonly HashSet<string> SearchV = Set("select-string", "sls", "findstr", "grep");
        /// <summary>
        /// Verbs that only shape, print or navigate. They count as neutral and never decide the row
        /// kind.
        /// </summary>
        private static readonly HashSet<string> NeutralV = Set("join-path", "split-path", "select-object", "select", "measure-object", "measure", "write-output", "echo", "write", "write-host", "foreach-object", "%", "where-object", "?", "sort-object", "sort", "group-object", "format-table", "ft", "format-list", "fl", "format-wide", "out-string", "out-null", "out-host", "out-default", "convertfrom-json", "convertto-json", "convertto-csv", "convertfrom-csv", "get-date", "get-location", "pwd", "set-location", "cd", "sl", "push-location", "pushd", "pop-location", "popd", "start-sleep", "sleep", "compare-object", "get-member", "get-unique", "get-random", "new-guid", "write-verbose", "write-warning", "write-error", "write-debug", "write-information", "get-variable", "get-command", "test-json");
        private static readonly HashSet<string> KeywordCond = Set("if", "elseif", "while", "until", "switch");
        private static readonly HashSet<string> KeywordNeutral = Set("foreach", "for", "else", "try", "finally", "catch", "do", "param", "function", "return", "break", "continue", "exit", "throw", "trap", "begin", "process", "end", "filter", "default", "in");
        private static readonly HashSet<string> NeutralTypes = Set("regex", "system.text.regularexpressions.regex", "io.path", "system.io.path", "math", "system.math", "string", "system.string", "char", "int", "long", "double", "environment", "system.environment", "stringcomparison", "text.encoding", "system.text.encoding", "convert", "system.convert", "bitconverter", "guid", "datetime", "timespan", "system.stringcomparison");
        private static readonly HashSet<string> PathFlags = Set("-path", "-literalpath", "-lp", "-pspath", "-filepath");
        private static readonly HashSet<string> PatternFlags = Set("-pattern");
        /// <summary>
        /// Switches that take a value, so the value is skipped instead of being read as a path or
        /// term.
        /// </summary>
        private static readonly HashSet<string> ValueFlags = Set("-encoding", "-totalcount", "-head", "-tail", "-first", "-last", "-skip", "-readcount", "-delimiter", "-filter", "-include", "-exclude", "-depth", "-stream", "-erroraction", "-ea", "-warningaction", "-outvariable", "-ov", "-context", "-culture", "-property", "-expandproperty", "-index", "-algorithm", "-header");
        private static readonly HashSet<string> RgValueFlags = new HashSet<string>(StringComparer.Ordinal) { "-g", "--glob", "--iglob", "-t", "--type", "-T", "--type-not", "-m", "--max-count", "-A", "-B", "-C", "--context", "--after-context", "--before-context", "-e", "--regexp", "-f", "--file", "--max-depth", "-d", "-M", "--max-columns", "-r", "--replace", "-E", "--encoding", "-j", "--threads", "--sort", "--sortr", "--color", "--colors", "--path-separator", "--max-filesize", "--pre", "--pre-glob", "--type-add" }; // rg flags are case-sensitive: -a -b -c -F take no value
    }
}
