using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenviZa.Client
{
    /// <summary>
    /// The shell's games / install surface.
    /// </summary>
    internal sealed class GamesModule : IBridgeModule
    {
        // Only what each handler can surface, so the typed message reaches the editor.
        private static readonly string[] SetDirErrors = { "bad_dir" };
        // install.list is the deliberate non-throwing read: not_signed_in becomes a clean list.
        private static readonly string[] StateErrors = { "not_signed_in" };
        // Everything the local-only run can answer, nothing of the download/decompress path.
        private static readonly string[] RunLocalErrors = {
            "not_signed_in", "offline", "not_found", "artifact_expired", "no_dir", "bad_dir",
            "no_permission", "in_use", "name_conflict", "protected", "cancelled",
            "bad_archive", "needs_target", "io_error", "path_too_long",
        };
        /// <summary>
        /// remove passes no shellOnly list, so only these codes and the three pass-through codes
        /// reach the editor.
        /// </summary>
        private static readonly string[] RemoveErrors = {
            "not_signed_in", "not_found", "modified", "cancelled", "in_use", "no_permission", "io_error", "path_too_long",
        };
        // These would never leak from a path this handler touches, so seeing them means a
        // helper lost its translation - log it, do not send whatever the internal code is.
        private static readonly string[] ShellOnly = { "forbidden_path", "too_large", "source_gone", "modified", "no_host" };
        private static readonly string[] ShellErrorsAll = {
            "no_host", "bad_args", "not_signed_in", "offline", "forbidden_path", "no_dir", "bad_dir",
            "no_permission", "in_use", "name_conflict", "protected", "modified", "not_found",
            "source_gone", "artifact_expired", "too_large", "bad_archive", "cancelled", "io_error",
            "needs_target", "unsupported", "path_too_long",
        };

        private ShellContext _ctx;
        private GameDirs _dirs;
        private InstallRegistry _reg;
        private Installer _installer;

        public void Init(ShellContext ctx)
        {
            _ctx = ctx;
            _dirs = new GameDirs(ctx.Store, null);
            // 'current' is whichever path would be acted on right now: movability is a
            // property of where the mod is, and that can have been moved off the configured
            // root since the pointer was read.
            _reg = new InstallRegistry(ctx.Store, game =>
            {
                GameDirs.Verdict v = _dirs.Current(game);
                return v != null ? v.Path : null;
            });
            _installer = new Installer(ctx, _dirs, _reg);
            // Providers published unconditionally at Init, so ordering against this
            // module's Register() is immaterial.
            ctx.Provide<IGameDirs>(_dirs);
            ctx.Provide<IInstallRegistry>(_reg);
            ctx.Provide<IInstaller>(_installer);
        }

        // The bound providers, for the shell's own wiring.
        internal GameDirs Dirs { get { return _dirs; } }
        internal InstallRegistry Registry { get { return _reg; } }
        internal Installer Installer { get { return _installer; } }

        public void Register(IBridge bridge)
        {
            bridge.Register("games.list", (a, ct) =>
            {
                a.NoExtra();
                var list = new List<object>();
                foreach (GameDir d in _dirs.All()) list.Add(Row(d));
                return Task.FromResult<object>(list);
            });

            bridge.Register("games.detect", (a, ct) =>
            {
                a.NoExtra();
                // The total is taken once, so every detect event and the reply carry the same M.
                int total = GameRules.All.Length;
                // One "detect" event per finished game so the UI can show "checking N of
                // M ..." instead of a silent pause: every game is a filesystem walk on a
                // Documents folder that is often a slow network mount.
                int found = _dirs.Detect((game, done, f) =>
                {
                    var p = new Dictionary<string, object>(StringComparer.Ordinal);
                    p["game"] = game; p["done"] = done; p["total"] = total; p["found"] = f;
                    _ctx.Emit("detect", p);
                });
                var m = new Dictionary<string, object>(StringComparer.Ordinal);
                m["found"] = found; m["total"] = total;
                return Task.FromResult<object>(m);
            });

            bridge.Register("games.setDir", (a, ct) =>
            {
                string game = a.Game("game");
                string token = a.Token("token");
                a.NoExtra();
                // a.Game, a.Token and NoExtra run before Guard, so their errors reach the bridge
                // without narrowing.
                return Guard(SetDirErrors, null, () =>
                {
                    string path = _ctx.Handles.Resolve(token, "folder");
                    GameDir d = _dirs.SetManual(game, path);
                    // Logged once accepted: a refused folder (bad_dir) changed nothing to say.
                    var p = new Dictionary<string, object>(StringComparer.Ordinal);
                    p["game"] = ModLog.GameParam(game); p["path"] = d.Path;
                    TryLog("info", game, "mods.log.dir_changed", p);
                    var m = new Dictionary<string, object>(StringComparer.Ordinal);
                    m["path"] = d.Path; m["valid"] = true; m["writable"] = d.Writable;
                    return Task.FromResult<object>(m);
                });
            });

            bridge.Register("install.state", (a, ct) =>
            {
                a.NoExtra();
                // With no shellOnly list, every code except not_signed_in and the three
                // pass-through codes becomes io_error.
                return Guard(StateErrors, null, () =>
                {
                    var items = new List<object>();
                    foreach (InstallRegistry.Rec r in _reg.Load())
                    {
                        // Only artifact installs are reported here.
                        if (r.Source != "job") continue;
                        var m = new Dictionary<string, object>(StringComparer.Ordinal);
                        m["jobId"] = r.JobId; m["game"] = r.Game; m["name"] = r.Name;
                        // This relies on every job record having at least one entry. An empty list
                        // throws, and Guard reports that as io_error.
                        m["path"] = SafePath.Under(r.Root, r.Entries[0].Rel);
                        m["installedAt"] = r.InstalledAt;
                        // Only exactly 16 lowercase hex characters are passed through. Any other
                        // stored value is sent as null.
                        m["rev"] = (r.Rev != null && RpcArgs.FullMatch("^[0-9a-f]{16}$", r.Rev)) ? r.Rev : null;
                        items.Add(m);
                    }
                    var o = new Dictionary<string, object>(StringComparer.Ordinal);
                    o["items"] = items;
                    return Task.FromResult<object>(o);
                });
            });

            bridge.Register("install.run", (a, ct) =>
            {
                string jobId = a.JobId("jobId");
                bool force = a.Bool("force", false);
                a.NoExtra();
                return Guard(RunLocalErrors, ShellOnly, () =>
                {
                    var emit = new StepEmitter(_ctx, jobId);
                    // Awaited through a continuation, not .Result: a background task ending in
                    // .Result would park a pool thread for the whole download.
                    return _installer.InstallArtifactSteps(jobId, force, emit.On, ct).ContinueWith<object>(t =>
                    {
                        // On a fault or cancellation, t.Result rethrows wrapped in an
                        // AggregateException. Guard's Narrow unwraps it, and a cancellation
                        // becomes "cancelled".
                        InstallResult r = t.Result;
                        var m = new Dictionary<string, object>(StringComparer.Ordinal);
                        m["path"] = r.Path; m["name"] = r.Name;
                        // The list is copied for the reply, and a null Warnings becomes an empty
                        // list.
                        m["warnings"] = new List<string>(r.Warnings ?? new List<string>());
                        return m;
                    }, TaskContinuationOptions.ExecuteSynchronously);
                });
            });

            bridge.Register("install.remove", (a, ct) =>
            {
                string jobId = a.JobId("jobId");
                bool force = a.Bool("force", false);
                a.NoExtra();
                return Guard(RemoveErrors, null, () =>
                {
                    return _installer.RemoveJob(jobId, force, ct).ContinueWith<object>(t =>
                    {
                        var m = new Dictionary<string, object>(StringComparer.Ordinal);
                        m["n"] = t.Result;
                        return m;
                    }, TaskContinuationOptions.ExecuteSynchronously);
                });
            });
        }

        private static Dictionary<string, object> Row(GameDir d)
        {
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            o["game"] = d.Game; o["path"] = d.Path; o["detected"] = d.Detected; o["manual"] = d.Manual;
            o["valid"] = d.Valid; o["writable"] = d.Writable;
            return o;
        }

        private void TryLog(string level, string game, string key, Dictionary<string, object> p)
        {
            // Nothing is logged while signed out (UserId null).
            try { if (_ctx.UserId != null) ModLog.Append(_ctx.Store, level, game, key, p); }
            catch (Exception) { }   // a log line must never fail the install it describes
        }

        private static Task<object> Guard(string[] allowed, string[] shellOnly, Func<Task<object>> body)
        {
            Task<object> t;
            // A synchronous throw from body, such as a token that does not resolve, is narrowed
            // the same way as a faulted task.
            try { t = body(); } catch (Exception ex) { return Failed(Narrow(ex, allowed, shellOnly)); }
            return t.ContinueWith<Task<object>>(done =>
            {
                // The completed task itself is returned, so Unwrap yields its value unchanged.
                if (done.Status == TaskStatus.RanToCompletion) return done;
                // A cancelled task reaches here as Status==Canceled with a null Exception.
                if (done.IsCanceled) return Failed(new BridgeError("cancelled"));
                return Failed(Narrow(done.Exception, allowed, shellOnly));
            }, TaskContinuationOptions.ExecuteSynchronously).Unwrap();
        }

        private static Task<object> Failed(Exception e)
        {
            // A faulted task is returned rather than thrown, so callers always receive a Task.
            var tcs = new TaskCompletionSource<object>();
            tcs.SetException(e);
            return tcs.Task;
        }

        // The UI maps a message per code it knows, so the narrowing is Core's. A helper's typed
        // error passes through only where this handler can produce it.
        private static Exception Narrow(Exception ex, string[] allowed, string[] shellOnly)
        {
            // Task.Result nests the real failure one AggregateException per await depth.
            Exception inner = ex;
            while (inner is AggregateException && inner.InnerException != null) inner = inner.InnerException;
            if (inner is OperationCanceledException) return new BridgeError("cancelled");
            BridgeError be = inner as BridgeError;
            if (be == null) { Log.Error("games: unexpected {0}: {1}", inner.GetType().Name, inner.Message); return new BridgeError("io_error"); }
            // These three codes always pass, whatever the handler's list.
            if (be.Code == "bad_args" || be.Code == "unsupported" || be.Code == "io_error") return be;
            if (Array.IndexOf(allowed, be.Code) >= 0) return be;
            if (shellOnly != null && Array.IndexOf(shellOnly, be.Code) < 0 && Array.IndexOf(ShellErrorsAll, be.Code) < 0) return be;
            // Any other code is logged under its real name and reaches the editor only as
            // io_error.
            Log.Write("games: {0} reported as io_error", be.Code);
            return new BridgeError("io_error");
        }

        // One step emitter per run: nothing is queued, so a run buffers no history, and the
        // last delivered fraction is a floor - slice boundaries can quantise two adjacent
        // calls to the same percentage, which resent it and reset the UI's crawl/ETA timing.
        private sealed class StepEmitter
        {
            private readonly ShellContext _ctx;
            private readonly string _jobId;
            private readonly object _g = new object();
            /// <summary>
            /// Starting below 0 means the first call always emits, since p is clamped to at least
            /// 0.
            /// </summary>
            private double _last = -1;
            private string _lastStep;
            private DateTime _lastAt = DateTime.MinValue;

            public StepEmitter(ShellContext ctx, string jobId)
            {
                _ctx = ctx;
                _jobId = jobId;
            }

            /// <summary>
            /// A fetch movement finer than a percent arrives at most four times a second - the
            /// bar's timer does the easing, and an event per HTTP read buffer would flood the
            /// WebView on a fast connection.
            /// </summary>
            public void On(string step, double progress)
            {
                // The lock makes the compare-and-update of the last-sent state atomic, so two
                // calls cannot both pass the checks and emit out of order.
                lock (_g)
                {
                    double p = Math.Max(0, Math.Min(1, progress));
                    // The floor spans steps because _last is not reset on a step change. After
                    // 0.45, a report of 0.42 is sent as 0.45, even under a new step.
                    if (p < _last) p = _last;
                    DateTime now = DateTime.UtcNow;
                    // Fine-grained fetch updates are rate-limited: with 0.300 last sent, a fetch
                    // call at 0.305 within 250 ms is dropped, while 0.310 or any call after 250 ms
                    // is sent. A step change and p == 1 always skip this throttle.
                    if (step == _lastStep && step == "fetch" && p < 1 && p - _last < 0.01)
                    {
                        if ((now - _lastAt).TotalMilliseconds < 250) return;
                    }
                    // Only an exact repeat of the same step and value is skipped. A new step at
                    // the unchanged fraction is still emitted.
                    if (step == _lastStep && p == _last) return;
                    _last = p; _lastStep = step; _lastAt = now;
                    var o = new Dictionary<string, object>(StringComparer.Ordinal);
                    o["jobId"] = _jobId; o["progress"] = p; o["step"] = step;
                    _ctx.Emit("install", o);
                }
            }
        }
    }
}
