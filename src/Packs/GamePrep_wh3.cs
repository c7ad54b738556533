using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// Makes the installed game ready for local builds. The installed pack's kb tells which game
    /// build the local data must match. This class locates the game through the client's game
    /// folders and checks the game folder's own Steam manifest. It runs the pack's preparation
    /// step in the sandbox against a fresh work tree under the game data root, checks the result
    /// and then swaps it in. A failed preparation leaves the data that is already there
    /// untouched. Problems end with state "unavailable" and a reason.
    /// </summary>
    public sealed class GamePrep_wh3 : IGamePrep
    {
        public const string GameId = "wh3";
        public const int SteamAppId = 1142710;
        /// <summary>
        /// Free disk needed before preparing a new tree (600 MiB, checked before preparation).
        /// </summary>
        public const long MinFreeBytes = 600L * 1024 * 1024;
        public const string BuildFile = "BUILD.json";
        public const string VanillaDir = "vanilla";
        public const int RpfmRetryMs = 600000;

        /// <summary>
        /// Both the prepared game data folder (wh3/&lt;tree&gt;) and its leftover rename names: Steam
        /// build id, '-', schema commit prefix, optionally followed by ".new-" or ".old-" and
        /// eight hex characters.
        /// </summary>
        public const string TreeNameRx = "^[0-9]{1,12}-[0-9a-f]{7,8}(?:\\.(?:new|old)-[0-9a-f]{8})?$";

        /// <summary>
        /// Placeholder names reported by the getters when there is no located game, no data for
        /// the installed pack or no work tree.
        /// </summary>
        public const string NoGame = "_no-game";
        public const string NoData = "_none";
        public const string IdleStaging = "_staging";

        private const string LockHolder = "prepare-wh3";
        private const string BuildLockHolder = "build";
        /// <summary>
        /// A port nothing listens on: the preparation step gets no working proxy.
        /// </summary>
        private const string DeadProxy = "http://127.0.0.1:9";
        private static readonly string[] ProxyKeys = new[] { "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY" };
        /// <summary>
        /// A monotonic clock, so a change of the system time cannot stretch or skip the RPFM retry
        /// throttle.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// The pack files in the game's data folder that the preparation hashes and the build
        /// pins.
        /// </summary>
        public static readonly string[] VanillaPacks = new[]
        {
            "db.pack",
            "local_en.pack",
            "local_cn.pack",
            "data_script.pack",
            "data.pack"
        };

        /// <summary>
        /// The stable reasons a preparation can report.
        /// </summary>
        public static readonly string[] Whys = new[]
        {
            "game_version",
            "game_missing",
            "game_updating",
            "game_files",
            "game_changed",
            "prepare",
            "health"
        };

        private readonly ShellContext _ctx;
        private readonly Wh3PrepDeps _d;
        private readonly object _gate = new object();
        private readonly SemaphoreSlim _prep = new SemaphoreSlim(1, 1);

        private string _gameRoot;   // last located game folder, cache only
        private string _expected;   // the pack's tree for the located game once read
        private string _ready;      // the tree prepared and verified against the live game files
        private string _staging;    // the work tree while one is being built
        private string _rpfmWhy;    // stable why of the last RPFM configuration problem
        private long _rpfmRetryAt;  // throttle of the RPFM re-check
        /// <summary>
        /// It starts as a completed task so that the first ScheduleCleanup can start a pass.
        /// </summary>
        private Task<int> _cleanup = Task.FromResult(0);  // outcome of the last idle cleanup pass

        /// <summary>
        /// Public constructor used by the shell.
        /// </summary>
        public GamePrep_wh3(ShellContext ctx) : this(ctx, null) { }

        /// <summary>
        /// Explicit dependencies (Wh3PrepDeps): tests and design only, never a public UI path.
        /// </summary>
        internal GamePrep_wh3(ShellContext ctx, Wh3PrepDeps deps)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            _ctx = ctx;
            _d = deps ?? new Wh3PrepDeps();
        }

        public string Game { get { return GameId; } }

        /// <summary>
        /// The located game folder directory; placeholder when none is located.
        /// </summary>
        public string GameRoot
        {
            get
            {
                string g;
                lock (_gate) { g = _gameRoot; }
                if (g == null)
                {
                    // The getter never triggers detection. Only CheckCore passes true.
                    g = LocateRoot(false);
                    if (g != null)
                    {
                        // Only fills an empty cache, so a value stored meanwhile by CheckCore is
                        // not overwritten by this slower lookup.
                        lock (_gate) { if (_gameRoot == null) _gameRoot = g; }
                    }
                }
                return g ?? Placeholder(NoGame);
            }
        }

        /// <summary>
        /// The ready prepared data folder; otherwise the expected one for the installed pack;
        /// placeholder when neither is known yet.
        /// </summary>
        public string GameDataDir
        {
            get
            {
                lock (_gate)
                {
                    if (_ready != null) return _ready;
                    if (_expected != null) return _expected;
                }
                return Placeholder(NoData);
            }
        }

        /// <summary>
        /// The work tree while one is being built; placeholder when there is none.
        /// </summary>
        public string StagingDir
        {
            get
            {
                lock (_gate)
                {
                    if (_staging != null) return _staging;
                }
                return Placeholder(IdleStaging);
            }
        }

        /// <summary>
        /// What the ready tree was prepared from: the Steam build id and the pack hashes; null
        /// while the game data is not prepared and verified.
        /// </summary>
        public IDictionary<string, object> GameBuild()
        {
            string dir;
            // BUILD.json is read from disk on every call, not cached.
            lock (_gate) dir = _ready;
            if (dir == null) return null;
            var build = Wh3Build.Read(SafePath.Under(dir, BuildFile));
            if (build == null) return null;
            var sha = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var p in VanillaPacks) sha[p] = build.Packs[p].Sha256;
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["steam_buildid"] = build.SteamBuildId;
            d["pack_sha256"] = sha;
            return d;
        }

        /// <summary>
        /// The idle cleanup pass scheduled by the last CheckAsync; tests only.
        /// </summary>
        internal Task<int> LastCleanup { get { lock (_gate) return _cleanup; } }

        /// <summary>
        /// Checks the installed pack's game data without preparing anything. The result is
        /// unavailable with a reason, needs_prepare when the tree is missing, partial or stale,
        /// or ready. Afterwards the idle cleanup is scheduled.
        /// </summary>
        public Task<GamePrepState> CheckAsync(InstalledPack pack, CancellationToken ct)
        {
            if (pack == null) throw new ArgumentNullException("pack");
            // The check runs before the cleanup is scheduled, so the cleanup sees the expected
            // tree that this check recorded.
            return Task.Run(() => { ct.ThrowIfCancellationRequested(); var state = CheckCore(pack, true); ScheduleCleanup(); return state; }, ct);
        }

        private GamePrepState CheckCore(InstalledPack pack, bool detect)
        {
            var kb = Kb.Of(pack);
            if (kb == null)
            {
                Log.Warn("wh3-prep: the installed pack has no usable wh3 kb; preparation refused");
                return State("unavailable", "prepare");
            }
            // The expected tree is recorded before the game is located, so GameDataDir and the
            // cleanup know it even when the game is missing.
            var expected = ExpectedDir(kb);
            lock (_gate)
            {
                _expected = expected;
                // A ready tree prepared for a different kb is dropped as soon as the expected name
                // changes, even before the game is located.
                if (_ready != null && !String.Equals(_ready, expected, StringComparison.OrdinalIgnoreCase)) _ready = null;
            }
            var gameRoot = LocateRoot(detect);
            if (gameRoot == null)
            {
                // Clearing _gameRoot makes the GameRoot getter locate again instead of returning a
                // folder that has gone away.
                lock (_gate) { _ready = null; _gameRoot = null; }
                Log.Write("wh3-prep: the game folder was not found");
                return State("unavailable", "game_missing");
            }
            lock (_gate) _gameRoot = gameRoot;
            var acf = AcfVerdict(gameRoot, kb.BuildId);
            if (acf != null)
            {
                lock (_gate) _ready = null;
                Log.Write("wh3-prep: the game is not usable for a local build ({0})", acf);
                return State("unavailable", acf);
            }
            if (RpfmTree() != null)
            {
                lock (_gate) _ready = null;
                return State("unavailable", "health");
            }
            var why = NotReadyReason(expected, gameRoot, kb);
            if (why != null)
            {
                lock (_gate) _ready = null;
                Log.Write("wh3-prep: game data needs preparing ({0})", why);
                return State("needs_prepare", null);
            }
            lock (_gate) _ready = expected;
            return State("ready", null);
        }

        /// <summary>
        /// Makes sure the editing tool's settings folders exist and returns the stable reason
        /// when that is not possible. After a failure the check is repeated at most once every
        /// RpfmRetryMs.
        /// </summary>
        private string RpfmTree()
        {
            var now = Clock.ElapsedMilliseconds;
            lock (_gate)
            {
                // A failed RPFM check is answered from the cache until the retry time. With
                // RpfmRetryMs = 600000, that is once every ten minutes.
                if (_rpfmWhy != null && now < _rpfmRetryAt) return _rpfmWhy;
            }
            string roaming = null;
            try { roaming = _d.Roaming != null ? _d.Roaming() : RpfmConfigDirs.Roaming(); }
            catch (Exception) { roaming = null; }
            int made;
            var why = RpfmConfigDirs.Ensure(roaming, out made);
            lock (_gate)
            {
                if (why == null)
                {
                    if (_rpfmWhy != null) Log.Write("wh3-prep: the editing tool's settings folders are ready again");
                    _rpfmWhy = null;
                }
                else { _rpfmWhy = why; _rpfmRetryAt = now + RpfmRetryMs; }
            }
            if (why == null)
            {
                if (made > 0) Log.Write("wh3-prep: {0} settings folder(s) of the editing tool created", made);
            }
            else Log.Warn("wh3-prep: the editing tool's settings folders could not be made ready ({0}); this game is built in the cloud for now", why);
            return why;
        }

        /// <summary>
        /// The game folder's own Steam manifest must exist and pass the check against the
        /// installed pack's Steam build id. Null when the game folder passes; otherwise the
        /// stable why.
        /// </summary>
        internal static string AcfVerdict(string gameRoot, string expectedBuildId)
        {
            var p = AcfPathFor(gameRoot);
            if (p == null) return "game_missing";
            var a = Wh3Acf.Read(p);
            return a.Verdict(expectedBuildId, Path.GetFileName(gameRoot));
        }

        /// <summary>
        /// The app manifest path next to the game's common folder (&lt;library&gt;\steamapps\
        /// appmanifest_1142710.acf); null when gameRoot is not laid out like a Steam library's
        /// common\&lt;game&gt; folder.
        /// </summary>
        internal static string AcfPathFor(string gameRoot)
        {
            if (String.IsNullOrEmpty(gameRoot)) return null;
            string full;
            // The trailing separator is trimmed so GetDirectoryName yields the parent. Example:
            // "D:\Lib\steamapps\common\Game\" gives "D:\Lib\steamapps\appmanifest_1142710.acf".
            try { full = Path.GetFullPath(gameRoot).TrimEnd('\\'); }
            catch (Exception) { return null; }
            var common = Path.GetDirectoryName(full);
            if (common == null || !String.Equals(Path.GetFileName(common), "common", StringComparison.OrdinalIgnoreCase)) return null;
            var steamapps = Path.GetDirectoryName(common);
            if (steamapps == null || !String.Equals(Path.GetFileName(steamapps), "steamapps", StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(steamapps, "appmanifest_" + SteamAppId.ToString(CultureInfo.InvariantCulture) + ".acf");
        }

        /// <summary>
        /// Read-only check. Null when dir is a ready tree for this game, otherwise a short
        /// reason.
        /// </summary>
        internal static string NotReadyReason(string dir, string gameRoot, Kb kb)
        {
            try
            {
                if (!Directory.Exists(dir)) return "no_tree";
                if (SafeTree.IsReparsePoint(dir)) return "tree_is_a_link";
                var vanilla = SafePath.Under(dir, VanillaDir);
                if (!Directory.Exists(vanilla) || SafeTree.IsReparsePoint(vanilla)) return "no_vanilla";
                var build = Wh3Build.Read(SafePath.Under(dir, BuildFile));
                if (build == null) return "no_build_json";
                // The cheap folder and BUILD.json checks come before any file on the game side is
                // touched.
                if (build.SteamBuildId != kb.BuildId) return "buildid";
                if (build.SchemaCommit != kb.SchemaCommit) return "schema";
                var data = Path.Combine(gameRoot, "data");
                // The live packs are not rehashed. The kb hash is compared with the hash recorded
                // in BUILD.json, and the live files only need the recorded size and write time.
                foreach (var p in VanillaPacks)
                {
                    var recorded = build.Packs[p];
                    if (recorded.Sha256 != kb.PackSha[p]) return "pack_sha256";
                    var f = new FileInfo(Path.Combine(data, p));
                    if (!f.Exists) return "pack_missing";
                    if (f.Length != recorded.Size) return "pack_size";
                    if (!recorded.SameTime(f.LastWriteTimeUtc)) return "pack_mtime";
                }
                return null;
            }
            catch (Exception w) { return "error_" + w.GetType().Name; }
        }

        /// <summary>
        /// Runs one preparation at a time; a second caller waits for the first. When nothing
        /// needs preparing, the check's result is returned. Otherwise the tree is prepared under
        /// the sandbox lock. After a ready result the old trees are cleaned up before the next
        /// caller goes on.
        /// </summary>
        public async Task<GamePrepState> EnsureAsync(InstalledPack pack, IProgress<StoreProgress> progress, CancellationToken ct)
        {
            if (pack == null) throw new ArgumentNullException("pack");
            Report(progress, "locate", 0, 0);
            // The wait sits outside the try, so a cancelled wait never reaches the finally and the
            // semaphore is only released by a caller that actually got it.
            await _prep.WaitAsync(ct).ConfigureAwait(false);
            bool cleanup = false;
            try
            {
                // The check runs again after the wait, so a caller that queued behind a finished
                // preparation gets "ready" here and does not prepare a second time.
                var state = await Task.Run(() => CheckCore(pack, true), ct).ConfigureAwait(false);
                if (state.State != "needs_prepare")
                {
                    cleanup = state.State == "ready";
                    return state;
                }

                var kb = Kb.Of(pack);
                string gameRoot;
                lock (_gate) gameRoot = _gameRoot;
                if (kb == null || gameRoot == null) return State("unavailable", "prepare");
                if (pack.Runtime == null || pack.Runtime.Prepare == null || pack.Dir == null)
                {
                    Log.Warn("wh3-prep: the pack has no preparation step");
                    return State("unavailable", "prepare");
                }

                // At least MinFreeBytes free under the local root before any work.
                var paths = Paths();
                var free = FreeBytes(paths.Root);
                // FreeBytes returns -1 when the free space cannot be read, and that does not
                // block. Example: 500 MiB free gives 100 MiB, so 104857600 bytes are reported
                // short.
                if (free >= 0 && free < MinFreeBytes)
                {
                    Log.Write("wh3-prep: not enough disk space for the game data ({0} byte(s) short)", MinFreeBytes - free);
                    // Lack of space is thrown as a bridge error, not returned as a state.
                    throw BridgeError.With("local_no_space", "need", MinFreeBytes - free);
                }
                // Preparation needs this computer's local setup to be ready.
                if (!MachineReady())
                {
                    Log.Write("wh3-prep: this computer is not prepared for local builds yet; game data not prepared");
                    // This is needs_prepare with the reason "prepare", which tells it apart from
                    // CheckCore's needs_prepare without a reason.
                    return State("needs_prepare", "prepare");
                }
                // AcquireLock returns null when the sandbox is busy. Using a null resource is
                // allowed and disposes nothing.
                using (var app = AcquireLock())
                {
                    if (app == null)
                    {
                        Log.Write("wh3-prep: the sandbox is busy; game data not prepared now");
                        throw new BridgeError("local_busy", null);
                    }
                    state = await PrepareAsync(pack, kb, gameRoot, progress, ct).ConfigureAwait(false);
                }
                cleanup = state.State == "ready";
                return state;
            }
            finally
            {
                // Cleanup runs before Release, so the next caller cannot start a preparation while
                // old trees are still being deleted.
                if (cleanup)
                {
                    try { CleanupOldTrees(); }
                    catch (Exception w) { Log.Warn("wh3-prep: old game data not removed ({0})", w.GetType().Name); }
                }
                _prep.Release();
            }
        }

        private async Task<GamePrepState> PrepareAsync(InstalledPack pack, Kb kb, string gameRoot, IProgress<StoreProgress> progress, CancellationToken ct)
        {
            var paths = Paths();
            var wh3 = Wh3Root(true);
            if (wh3 == null) return State("unavailable", "prepare");
            var expected = ExpectedDir(kb);
            // The work tree is a sibling of the final tree in the same wh3 folder, so SwapIn is a
            // rename in one folder. Example: "...\wh3\12345-0a1b2c3d" gets
            // "...\wh3\12345-0a1b2c3d.new-9f8e7d6c", which matches TreeNameRx.
            var staging = SafePath.Under(wh3, Path.GetFileName(expected) + ".new-" + Hex8());
            string probe = null; bool published = false;
            // The work tree is published before anything is created, so a concurrent Candidates
            // pass skips it.
            lock (_gate) _staging = staging;
            var clock = Stopwatch.StartNew();
            try
            {
                DeleteLeftovers(wh3, staging);   // work trees of earlier preparations
                Directory.CreateDirectory(SafePath.Under(staging, "tmp"));
                probe = paths.NewProbeWork();
                Expanded exp;
                try { exp = CommandEnv.Expand(pack.Runtime, Context(pack, paths, probe, gameRoot, expected, staging)); }
                catch (BridgeError w)
                {
                    Log.Warn("wh3-prep: runtime.json not expandable ({0})", w.Code);
                    return State("unavailable", "prepare");
                }
                if (exp.PrepareArgv == null || exp.PrepareArgv.Count == 0) return State("unavailable", "prepare");
                var argv = new List<string>(exp.PrepareArgv);
                argv.Add("--buildid"); argv.Add(kb.BuildId);
                var env = PrepareEnv(exp.PrepareEnv, staging);

                // The kernel configuration for this preparation carries the deny rules and the
                // staging tree; the applied deny entries are recorded on the way.
                var kcfg = new Local.KernelConfigInput();
                kcfg.KernelHome = paths.KernelHome;
                var denyView = new Expanded();
                // The deny view carries only the read-only entries and the forced environment, not
                // the PATH additions.
                foreach (var ro in exp.SandboxReadOnly) denyView.SandboxReadOnly.Add(ro);
                denyView.PrepareEnv = env;
                kcfg.Env = denyView;
                kcfg.Deny = paths.DenyEntries();
                kcfg.ExtraDeny = paths.ExtraDenyEntries();
                kcfg.Staging = staging;
                var allDeny = new List<string>(kcfg.Deny);
                allDeny.AddRange(kcfg.ExtraDeny);
                // A failed deny record is only logged; the preparation goes on.
                try { FenviZa.Client.Local.DenyApplied.Merge(paths, allDeny); }
                catch (Exception w) { Log.Warn("wh3-prep: targeted deny not recorded ({0})", w.GetType().Name); }
                var config = _d.Config;
                if (config == null) config = new Local.KernelConfig();
                config.WriteConfig(paths.KernelHome, config.RenderPrepare(kcfg));

                var run = RunFn();
                if (run == null)
                {
                    Log.Warn("wh3-prep: no sandbox runner in this shell");
                    return State("unavailable", "prepare");
                }
                var reader = new PrepReader(progress);
                var call = new Local.SandboxCall();
                call.Profile = "wtm_prepare";
                call.Argv = argv;
                call.Cwd = probe;
                // A zero or negative timeout from runtime.json becomes one second.
                call.Timeout = TimeSpan.FromSeconds(Math.Max(1, exp.PrepareTimeoutS));
                call.OnStdoutLine = reader.Line;
                call.JobId = null;                // no job: this does not run an edit
                var extra = new Expanded();
                foreach (var kv in env) extra.Env.Add(kv);
                foreach (var p in exp.PathPrepend) extra.PathPrepend.Add(p);
                call.Env = extra;
                foreach (var r in pack.Manifest.Requires)
                    if (!r.StartsWith("kernel@", StringComparison.Ordinal)) call.Requires.Add(r);
                Log.Write("wh3-prep: preparing the game data (build {0})", kb.BuildId);

                SandboxRun outcome;
                try { outcome = await run(call, ct).ConfigureAwait(false); }
                catch (BridgeError w)
                {
                    Log.Warn("wh3-prep: the preparation did not start ({0})", w.Code);
                    return State("unavailable", "prepare");
                }
                if (outcome == null) return State("unavailable", "prepare");
                // Cancellation is tested before the other outcomes and ends in an exception rather
                // than a state. The finally still deletes the work tree and the probe folder.
                if (outcome.Cancelled || ct.IsCancellationRequested)
                {
                    Log.Write("wh3-prep: preparation cancelled after {0} ms", clock.ElapsedMilliseconds);
                    throw new OperationCanceledException(ct);
                }
                if (outcome.StartError != null)
                {
                    Log.Warn("wh3-prep: the preparation did not start ({0})", outcome.StartError);
                    return State("unavailable", "prepare");
                }
                if (outcome.TimedOut)
                {
                    Log.Warn("wh3-prep: the preparation timed out after {0} s and was stopped", exp.PrepareTimeoutS);
                    return State("unavailable", "prepare");
                }
                var why = reader.Error;
                // A missing exit code counts as -1, that is, as a failure.
                int rc = outcome.ExitCode != null ? outcome.ExitCode.Value : -1;
                // An error event fails the preparation even when the exit code is 0.
                if (rc != 0 || why != null)
                {
                    Log.Warn("wh3-prep: the preparation failed (exit {0}, {1})", rc.ToString(CultureInfo.InvariantCulture), why ?? "no reason given");
                    // The reason comes from MapCode, so it is always one of Whys or "prepare".
                    return State("unavailable", why ?? "prepare");
                }
                var prob = StagingProblem(staging, kb);
                if (prob != null)
                {
                    Log.Warn("wh3-prep: the prepared data is not usable ({0})", prob);
                    return State("unavailable", "prepare");
                }
                // The prepared tree carries no links.
                var removed = SafeTree.RemoveReparsePoints(staging);
                if (removed > 0) Log.Warn("wh3-prep: {0} link(s) removed from the prepared data", removed);
                SafeTree.Delete(SafePath.Under(staging, "tmp"));
                SafeTree.Delete(SafePath.Under(staging, VanillaDir, ".stage"));
                // Access control last, once nothing writes below any more.
                var acl = PrepTreeAcl.Reset(staging);
                if (acl.Owners > 0 || acl.Resets > 0)
                    Log.Write("wh3-prep: access control of the prepared data reset ({0} object(s), {1} owner(s), {2} with own entries)", acl.Objects, acl.Owners, acl.Resets);
                // This is the last cancellation point. Once SwapIn starts, the preparation is
                // carried through to the end.
                ct.ThrowIfCancellationRequested();

                SwapIn(staging, expected);
                // Set right after the swap. From here on the finally must not delete anything,
                // because the work tree now lives at the final path. If SwapIn throws, this stays
                // false and the finally removes the work tree.
                published = true;
                // This check runs after the swap against the live game files. When it fails, the
                // new tree stays in place, but _ready is cleared so the next check reports
                // needs_prepare.
                var notReady = NotReadyReason(expected, gameRoot, kb);
                if (notReady != null)
                {
                    Log.Warn("wh3-prep: the prepared data does not match the game files ({0})", notReady);
                    lock (_gate) _ready = null;
                    return State("unavailable", "prepare");
                }
                lock (_gate) _ready = expected;
                Log.Write("wh3-prep: game data ready after {0} ms ({1} stage event(s))", clock.ElapsedMilliseconds, reader.Events);
                return State("ready", null);
            }
            catch (OperationCanceledException) { throw; }
            catch (BridgeError w) { Log.Warn("wh3-prep: the preparation failed ({0})", w.Code); return State("unavailable", "prepare"); }
            catch (IOException w) { Log.Warn("wh3-prep: the preparation failed ({0})", w.GetType().Name); return State("unavailable", "prepare"); }
            catch (UnauthorizedAccessException w) { Log.Warn("wh3-prep: the preparation failed ({0})", w.GetType().Name); return State("unavailable", "prepare"); }
            catch (ArgumentException w) { Log.Warn("wh3-prep: the preparation failed ({0})", w.GetType().Name); return State("unavailable", "prepare"); }
            finally
            {
                // Clearing the work tree name before the delete makes it eligible for Candidates
                // if the delete fails, and it is also recorded with the janitor.
                lock (_gate) _staging = null;
                if (!published && !DeleteTree(staging))
                {
                    Log.Warn("wh3-prep: an unfinished preparation folder was left behind (removed next time)");
                    Local.SandboxJanitor.RecordPending(paths, staging);
                }
                if (probe != null) { try { paths.DeleteProbeWork(probe); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// The work tree as the preparation left it: vanilla/ and BUILD.json present, with the
        /// installed pack's build id, schema commit and pack hashes. Null when it checks out.
        /// </summary>
        private static string StagingProblem(string staging, Kb kb)
        {
            var vanilla = SafePath.Under(staging, VanillaDir);
            if (!Directory.Exists(vanilla) || SafeTree.IsReparsePoint(vanilla)) return "no_vanilla";
            var build = Wh3Build.Read(SafePath.Under(staging, BuildFile));
            if (build == null) return "no_build_json";
            if (build.SteamBuildId != kb.BuildId) return "buildid";
            if (build.SchemaCommit != kb.SchemaCommit) return "schema";
            foreach (var p in VanillaPacks)
            {
                if (build.Packs[p].Sha256 != kb.PackSha[p]) return "pack_sha256";
            }
            return null;
        }

        /// <summary>
        /// Puts the work tree in place of the final one. The previous tree is moved aside first
        /// and put back when the move fails.
        /// </summary>
        private static void SwapIn(string staging, string final)
        {
            string swap = null;
            // A link or a plain file at the final path is also moved aside, so the rename of the
            // work tree never lands inside or on top of it.
            if (Directory.Exists(final) || File.Exists(final) || SafeTree.IsReparsePoint(final))
            {
                // Steam game build transition: the previous tree becomes the swap's rollback copy.
                swap = final + ".old-" + Hex8();
                Move(final, swap);
            }
            try { Move(staging, final); }
            catch { if (swap != null) { try { Move(swap, final); } catch (Exception) { } } throw; }
        }

        /// <summary>
        /// Move with a short retry: Windows can hold a new or just-stopped child's handles a
        /// moment after it has exited.
        /// </summary>
        private static void Move(string from, string to)
        {
            Exception last = null;
            // Ten attempts with sleeps of 100 to 1000 ms, about 5.5 s in all before the
            // IOException. The sleep also follows the last attempt.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // A path that is a file and not a folder is moved as a file; everything else
                    // is moved as a folder.
                    if (File.Exists(from) && !Directory.Exists(from)) File.Move(from, to);
                    else Directory.Move(from, to);
                    return;
                }
                catch (IOException w) { last = w; }
                catch (UnauthorizedAccessException w) { last = w; }
                Thread.Sleep(100 * (i + 1));
            }
            throw new IOException("wh3-prep: a folder could not be renamed", last);
        }

        /// <summary>
        /// Deletion with a short retry: right after a sandbox process ends, Windows sometimes
        /// still holds a handle inside the tree for a moment even though the process itself
        /// already shows as ended.
        /// </summary>
        private static bool DeleteTree(string dir)
        {
            // Fifteen attempts with sleeps of 50 to 750 ms, about 6 s in all. Returns false
            // instead of throwing.
            for (int i = 0; i < 15; i++)
            {
                try { SafeTree.Delete(dir); return true; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(50 + 50 * i);
            }
            return false;
        }

        /// <summary>
        /// The declared variables in declaration order. The proxies point at DeadProxy,
        /// NO_PROXY is empty, DO_NOT_TRACK is set and TEMP and TMP point at the staging tmp
        /// folder. Those of these that are not declared are appended.
        /// </summary>
        internal static List<KeyValuePair<string, string>> PrepareEnv(IList<KeyValuePair<string, string>> from, string staging)
        {
            var work = SafePath.Under(staging, "tmp");
            var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in ProxyKeys) byKey[k] = DeadProxy;
            byKey["NO_PROXY"] = "";
            byKey["DO_NOT_TRACK"] = "1";
            byKey["TEMP"] = work;
            byKey["TMP"] = work;
            var list = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Declared keys keep their position. The first of a duplicate (case-insensitive) wins,
            // null keys are dropped and forced keys take the forced value. Example: [TEMP=x,
            // PATH=p] gives TEMP=<staging>\tmp, PATH=p, then HTTPS_PROXY, HTTP_PROXY, ALL_PROXY,
            // NO_PROXY, DO_NOT_TRACK, TMP.
            if (from != null) foreach (var kv in from)
                if (kv.Key != null && seen.Add(kv.Key))
                    list.Add(new KeyValuePair<string, string>(kv.Key, byKey.TryGetValue(kv.Key, out var v) ? v : kv.Value));
            foreach (var k in new[] { "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY", "NO_PROXY", "DO_NOT_TRACK", "TEMP", "TMP" })
                if (seen.Add(k)) list.Add(new KeyValuePair<string, string>(k, byKey[k]));
            return list;
        }

        private ExpandContext Context(InstalledPack pack, Local.LocalPaths p, string job, string gameRoot, string gameData, string staging)
        {
            var c = new ExpandContext();
            c.Root = p.Root;
            c.Job = job;
            c.Pack = pack.Dir;
            c.CodexHome = p.KernelHome;
            foreach (var r in pack.Manifest.Requires)
            {
                int at = r.IndexOf('@');
                if (at > 0) c.Runtimes[r.Substring(0, at)] = p.Runtime(r.Substring(0, at), r.Substring(at + 1));
            }
            c.GameRoot = gameRoot;
            c.GameData = gameData;
            c.Staging = staging;
            return c;
        }

        /// <summary>
        /// Idle cleanup in the background, one pass at a time. It is skipped while a preparation
        /// runs.
        /// </summary>
        private void ScheduleCleanup()
        {
            // The candidate probe runs outside the lock and swallows errors, so CheckAsync never
            // fails because of cleanup.
            if (!HasCandidates()) return;
            lock (_gate)
            {
                // Only one idle pass at a time. A call while the previous pass is still running is
                // dropped, not queued.
                if (!_cleanup.IsCompleted) return;
                _cleanup = Task.Run(() =>
                {
                    // Wait(0) never blocks. If EnsureAsync holds the semaphore, this pass does
                    // nothing and returns 0.
                    if (!_prep.Wait(0)) return 0;    // another preparation is running; skip rather than wait
                    try { return CleanupOldTrees(); }
                    catch (Exception w) { Log.Warn("wh3-prep: old game data not removed ({0})", w.GetType().Name); return 0; }
                    finally { _prep.Release(); }
                });
            }
        }

        private bool HasCandidates()
        {
            try { return Candidates().Count > 0; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Tree folders under the fixed game data location that are not named by the expected
        /// or current work tree; nothing else there is touched.
        /// </summary>
        private List<string> Candidates()
        {
            var candidates = new List<string>();
            var root = Wh3Root(false);
            if (root == null || !Directory.Exists(root)) return candidates;
            string expected, staging;
            lock (_gate) { expected = _expected; staging = _staging; }
            foreach (var entry in Directory.EnumerateFileSystemEntries(root))
            {
                var name = Path.GetFileName(entry);
                // Only names matching TreeNameRx are considered. The placeholder names start with
                // '_', so they never match, and nothing else in the folder is touched.
                if (!RpcArgs.FullMatch(TreeNameRx, name)) continue;
                if (expected != null && String.Equals(entry, expected, StringComparison.OrdinalIgnoreCase)) continue;
                if (staging != null && String.Equals(entry, staging, StringComparison.OrdinalIgnoreCase)) continue;
                // With the installed pack's tree unknown, only the rename leftovers go; the plain
                // folders get cleaned up once a preparation names them.
                if (expected == null && name.IndexOf('.') < 0) continue;
                candidates.Add(entry);
            }
            return candidates;
        }

        /// <summary>
        /// Deletes the candidates unless a local build may use them. Returns the number removed.
        /// </summary>
        internal int CleanupOldTrees()
        {
            var list = Candidates();
            if (list.Count == 0) return 0;
            // InUse answers true when its probe fails, so an unreadable lock state keeps the old
            // trees.
            if (InUse())
            {
                Log.Write("wh3-prep: {0} old game data folder(s) kept while a local build may use them", list.Count);
                return 0;
            }
            int removed = 0;
            foreach (var dir in list)
            {
                if (DeleteTree(dir)) removed++;
                else Log.Warn("wh3-prep: an old game data folder could not be removed (retried next time)");
            }
            if (removed > 0) Log.Write("wh3-prep: {0} old game data folder(s) removed", removed);
            return removed;
        }

        /// <summary>
        /// The work trees of earlier preparations (tree names with ".new-"). A failed delete is
        /// recorded for a later cleanup.
        /// </summary>
        private void DeleteLeftovers(string wh3, string current)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(wh3))
            {
                var name = Path.GetFileName(entry);
                // Only work trees (".new-") go here. Rollback copies (".old-") and plain trees are
                // left to the idle cleanup.
                if (!RpcArgs.FullMatch(TreeNameRx, name) || name.IndexOf(".new-", StringComparison.Ordinal) < 0) continue;
                if (String.Equals(entry, current, StringComparison.OrdinalIgnoreCase)) continue;
                if (!DeleteTree(entry))
                {
                    Log.Warn("wh3-prep: a leftover preparation folder could not be removed");
                    Local.SandboxJanitor.RecordPending(Paths(), entry);
                }
            }
        }

        private Local.LocalPaths Paths()
        {
            lock (_gate)
            {
                // The first resolved paths are cached in the deps under the gate and reused on
                // every later call.
                if (_d.Paths != null) return _d.Paths;
                var fromCtx = TryGet<Local.LocalPaths>();
                var p = fromCtx != null ? fromCtx : new Local.LocalPaths(_ctx.Paths.Root);
                _d.Paths = p;
                return p;
            }
        }

        private T TryGet<T>() where T : class
        {
            // A ShellHost answers through its own TryGet. Any other context's lookup errors become
            // null.
            var host = _ctx as ShellHost;
            if (host != null) return host.TryGet<T>();
            try { return _ctx.Get<T>(); }
            catch (BridgeError) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private Local.LocalService Service()
        {
            var m = TryGet<Local.LocalModule>();
            return m != null ? m.Service : null;
        }

        private string LocateRoot(bool detect)
        {
            string result;
            if (_d.Locate != null)
            {
                try { result = _d.Locate(); }
                catch (Exception w) { Log.Warn("wh3-prep: locating the game failed ({0})", w.GetType().Name); return null; }
            }
            else result = LocateWithGameDirs(detect);
            if (String.IsNullOrEmpty(result)) return null;
            try
            {
                var full = Path.GetFullPath(result).TrimEnd('\\');
                return Directory.Exists(full) ? full : null;
            }
            catch (Exception) { return null; }
        }

        private string LocateWithGameDirs(bool detect)
        {
            var dirs = TryGet<IGameDirs>();
            if (dirs == null) return null;
            GameDir entry = null;
            try { entry = dirs.Get(GameId); }
            catch (Exception) { entry = null; }
            if (entry == null || entry.Path == null || !entry.Valid)
            {
                if (detect)
                {
                    var concrete = dirs as GameDirs;
                    if (concrete != null)
                    {
                        try { concrete.Detect(null); entry = dirs.Get(GameId); }
                        catch (Exception w) { Log.Warn("wh3-prep: game detection failed ({0})", w.GetType().Name); }
                    }
                }
            }
            if (entry == null || entry.Path == null || !entry.Valid) return null;
            try
            {
                var full = Path.GetFullPath(entry.Path).TrimEnd('\\');
                // Take the data folder's parent game folder; without that folder the game is
                // not located.
                if (!String.Equals(Path.GetFileName(full), "data", StringComparison.OrdinalIgnoreCase)) return null;
                return Path.GetDirectoryName(full);
            }
            catch (Exception) { return null; }
        }

        private bool MachineReady()
        {
            var probe = _d.MachineReady;
            try
            {
                if (probe != null) return probe();
                var rec = Local.Machine.Load(Paths());
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Ready only when the record is "ready" and not in its reset cooldown. An
                // unreadable record counts as not ready.
                return rec != null && rec.State == "ready" && !Local.Machine.InResetCooldown(rec, now);
            }
            catch (Exception w) { Log.Warn("wh3-prep: machine state unreadable ({0})", w.GetType().Name); return false; }
        }

        private bool InUse()
        {
            var probe = _d.InUse;
            try
            {
                if (probe != null) return probe();
                // Only a lock held by "build" blocks cleanup. The preparation's own holder,
                // "prepare-wh3", does not.
                return Local.KernelHomeLock.Holder == BuildLockHolder;
            }
            catch (Exception) { return true; }
        }

        private long FreeBytes(string path)
        {
            var fn = _d.FreeBytes;
            try
            {
                if (fn != null) return fn(path);
                var full = Path.GetFullPath(path);
                var root = Path.GetPathRoot(full);
                // Space is read for the drive holding the path. Any error gives -1, which
                // EnsureAsync treats as unknown.
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch (Exception) { return -1; }
        }

        private IDisposable AcquireLock()
        {
            var fn = _d.AcquireLock;
            if (fn != null) return fn();
            return Local.KernelHomeLock.TryEnter(LockHolder);
        }

        private Func<Local.SandboxCall, CancellationToken, Task<SandboxRun>> RunFn()
        {
            if (_d.Run != null) return _d.Run;
            var service = Service();
            if (service == null || service.Setup == null) return null;
            return service.Setup.RunInSandboxAsync;
        }

        /// <summary>
        /// The wh3 folder under the game data root. It is created when asked for and refused
        /// when it or the root is a link.
        /// </summary>
        private string Wh3Root(bool create)
        {
            var paths = Paths();
            var dataRoot = paths.GameDataRoot;
            var wh3 = SafePath.Under(dataRoot, GameId);
            try
            {
                // The root is checked before wh3 is created inside it.
                if (SafeTree.IsReparsePoint(dataRoot))
                {
                    Log.Warn("wh3-prep: the game data folder is a link; refused");
                    return null;
                }
                if (create) Directory.CreateDirectory(wh3);
                if (SafeTree.IsReparsePoint(wh3))
                {
                    Log.Warn("wh3-prep: the game data folder is a link; refused");
                    return null;
                }
            }
            catch (Exception w)
            {
                Log.Warn("wh3-prep: the game data folder is not usable ({0})", w.GetType().Name);
                return null;
            }
            return wh3;
        }

        private string ExpectedDir(Kb kb)
        {
            return SafePath.Under(Paths().GameDataRoot, GameId, kb.TreeName);
        }

        private string Placeholder(string name)
        {
            return SafePath.Under(Paths().GameDataRoot, GameId, name);
        }

        private static GamePrepState State(string state, string why)
        {
            return new GamePrepState { State = state, Why = why };
        }

        private static void Report(IProgress<StoreProgress> p, string stage, long got, long total)
        {
            if (p == null) return;
            try { p.Report(new StoreProgress(stage, Math.Max(0, got), Math.Max(0, total))); }
            catch (Exception w) { Log.Warn("wh3-prep: progress callback failed ({0})", w.GetType().Name); }
        }

        private static string Hex8()
        {
            var b = new byte[4];
            using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            var s = new StringBuilder(8);
            // Four random bytes give eight lowercase hex characters, which is what TreeNameRx
            // expects after ".new-" and ".old-".
            foreach (var v in b) s.Append(v.ToString("x2", CultureInfo.InvariantCulture));
            return s.ToString();
        }

        /// <summary>
        /// The installed pack's kb: the Steam build id, the schema commit and one sha256 per
        /// vanilla pack. Anything off this shape is no usable kb.
        /// </summary>
        internal sealed class Kb
        {
            public string BuildId;
            public string SchemaCommit;
            public readonly Dictionary<string, string> PackSha = new Dictionary<string, string>(StringComparer.Ordinal);

            public string TreeName
            {
                // Example: build "12345678" and a 40-character commit starting "0a1b2c3d4e" give
                // "12345678-0a1b2c3d". A seven-character commit is kept whole, matching the {7,8}
                // in TreeNameRx.
                get { return BuildId + "-" + (SchemaCommit.Length > 8 ? SchemaCommit.Substring(0, 8) : SchemaCommit); }
            }

            public static Kb Of(InstalledPack pack)
            {
                // A pack for another game yields no kb, whatever its manifest holds.
                if (pack == null || pack.Manifest == null || pack.Manifest.Kb == null || pack.Game != GameId) return null;
                var raw = pack.Manifest.Kb;
                object o;
                var kb = new Kb();
                kb.BuildId = raw.TryGetValue("steam_buildid", out o) ? o as string : null;
                kb.SchemaCommit = raw.TryGetValue("schema_commit", out o) ? o as string : null;
                // The build id is 1 to 12 digits and the commit 7 to 40 lowercase hex characters,
                // so TreeName always fits TreeNameRx.
                if (kb.BuildId == null || !RpcArgs.FullMatch("^[0-9]{1,12}$", kb.BuildId)) return null;
                if (kb.SchemaCommit == null || !RpcArgs.FullMatch("^[0-9a-f]{7,40}$", kb.SchemaCommit)) return null;
                var sha = raw.TryGetValue("pack_sha256", out o) ? o as IDictionary<string, object> : null;
                if (sha == null) return null;
                foreach (var p in VanillaPacks)
                {
                    var v = sha.TryGetValue(p, out o) ? o as string : null;
                    // Every vanilla pack needs a 64-character lowercase hash. One missing or
                    // malformed entry rejects the whole kb.
                    if (v == null || !RpcArgs.FullMatch("^[0-9a-f]{64}$", v)) return null;
                    kb.PackSha[p] = v;
                }
                return kb;
            }
        }

        /// <summary>
        /// Reads the preparation's progress events from its output and maps stage ids to the
        /// four report stages. Unknown lines are ignored; the first error line sets the stable
        /// reason.
        /// </summary>
        private sealed class PrepReader
        {
            private readonly IProgress<StoreProgress> _p;
            private readonly object _g = new object();
            private string _error;
            private int _events;

            public PrepReader(IProgress<StoreProgress> p) { _p = p; }

            public string Error { get { lock (_g) return _error; } }
            public int Events { get { lock (_g) return _events; } }

            public void Line(string line)
            {
                if (line == null) return;
                var s = line.Trim();
                // Only lines that could be a single JSON object of at most 4096 characters are
                // parsed; others are skipped without a parse.
                if (s.Length < 2 || s.Length > 4096 || s[0] != '{') return;
                JsonObject o;
                try { o = StrictJson.ParseObject(s, "prepare"); }
                catch (FormatException) { return; }
                object v;
                var ev = o.TryGetValue("ev", out v) ? v as string : null;
                if (ev == "stage")
                {
                    var stage = MapStage(o.TryGetValue("stage", out v) ? v as string : null);
                    if (stage == null) return;
                    // Only stage events are counted, not progress events.
                    lock (_g) _events++;
                    Report(_p, stage, 0, 0);
                }
                else if (ev == "progress")
                {
                    var stage = MapStage(o.TryGetValue("stage", out v) ? v as string : null);
                    if (stage == null) return;
                    Report(_p, stage, Num(o, "done"), Num(o, "total"));
                }
                else if (ev == "error")
                {
                    var code = MapCode(o.TryGetValue("code", out v) ? v as string : null);
                    // The first error line wins; later ones do not replace it.
                    lock (_g) { if (_error == null) _error = code; }
                }
            }

            private static long Num(JsonObject o, string k)
            {
                object v;
                if (!o.TryGetValue(k, out v) || !(v is long)) return 0;
                var n = (long)v;
                // Non-integer values or values outside 0 to 1000000000 are reported as 0.
                return n >= 0 && n <= 1000000000L ? n : 0;
            }

            internal static string MapStage(string s)
            {
                switch (s)
                {
                    case "locate": return "locate";
                    case "verify":
                    case "hash": return "verify";
                    case "extract": return "extract";
                    case "derive":
                    case "count":
                    case "finalize": return "derive";
                    default: return null;
                }
            }

            internal static string MapCode(string c)
            {
                if (c == null) return "prepare";
                // Codes already in Whys pass through unchanged. Unknown codes become "prepare".
                if (Array.IndexOf(Whys, c) >= 0) return c;
                switch (c)
                {
                    case "prepare_files_incomplete": return "game_files";
                    case "local_game_version_mismatch": return "game_version";
                    case "prepare_game_changed": return "game_changed";
                    case "prepare_game_not_found": return "game_missing";
                    case "prepare_game_updating": return "game_updating";
                    default: return "prepare";
                }
            }
        }
    }
}
