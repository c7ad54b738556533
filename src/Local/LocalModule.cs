using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Net;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    /// <summary>The module that wires the local-build runtime together.
    /// Registration is independent of account state. The components it hangs everything off
    /// are the ones the shell built once (`ComponentStore`, `SignedIndex`) – this module
    /// re-opens none of them.</summary>
    internal sealed class LocalModule : IBridgeModule
    {
        private ShellContext _ctx;
        private LocalPaths _paths;
        private LocalService _svc;
        private readonly object _userGate = new object();
        private Task _userTask = Task.FromResult(0);

        /// <summary>Tests wait here until the account-change work has ended, so the next
        /// assertion observes the finished state rather than racing it.</summary>
        internal Task UserChangeDone
        {
            // Read under the lock so a caller sees the latest tail, not one that is being
            // replaced.
            get { lock (_userGate) { return _userTask; } }
        }

        /// <summary>When the local build is switched on for the signed-in account, learned from
        /// the server's config (`features.local_build`), per account and asynchronously. A failed
        /// read keeps the last answer.</summary>
        private bool _localBuild;
        private long _configAt;

        public void Init(ShellContext ctx)
        {
            _ctx = ctx;
            _paths = new LocalPaths(ctx.Paths.Root);
            ctx.Provide(_paths);
            ctx.Provide(this);
            // Every stderr line from a kernel build is scrubbed before it is kept.
            var scr = Scrubber.Default;
            KernelStderr.Filter = s => scr.Text(s, KernelStderr.MaxLineChars);
        }

        public LocalService Service { get { return _svc; } }

        public void Register(IBridge bridge)
        {
            var host = _ctx as ShellHost;
            var store = _ctx.Get<ComponentStore>();
            var index = _ctx.Get<SignedIndex>();
            // A context that is not a ShellHost gets no config, uploader or media cache, and never
            // hears about account changes.
            var config = host == null ? null : host.TryGet<ShellConfig>();

            // Create the directory tree and protect it. Either failing is logged, not fatal.
            try { _paths.EnsureLayout(); }
            catch (Exception ex) { Log.Warn("local: data layout not created ({0})", ex.GetType().Name); }
            try
            {
                var pr = AclGuard.ProtectAll(_paths.Root);
                // ProtectAll answers "ok" or a reason. Anything else is logged, and registration
                // carries on.
                if (pr != "ok") Log.Warn("local: protecting the data folder: {0}", pr);
            }
            catch (Exception ex) { Log.Warn("local: protecting the data folder failed ({0})", ex.GetType().Name); }

            var deps = new LocalServiceDeps
            {
                Ctx = _ctx,
                Paths = _paths,
                Api = new LocalApi(() => _ctx.Get<NetCore>()),
                Store = store,
                Index = index,
                Config = new KernelConfig(Scrubber.Default.HasForbidden),
                Root = new TaskRoot(_paths),
                Uploader = host == null ? null : host.TryGet<IResultUploader>(),
                Media = host == null ? null : host.TryGet<IMediaCache>(),
                ApiBase = config == null ? ShellConfig.DefaultApiBase : config.ApiBase,
                Eligibility = () => Machine.Check(_paths),
                KernelVersion = () => SandboxSetup.InstalledKernelVersion(store, _paths),
                KernelExe = v => LocalService.KernelExeFor(store, v),
                LocalBuildEnabled = () => { RefreshConfigSoon(); return _localBuild; }
            };
            // Both sandbox passes the service runs go through the one proof path the Setup card
            // also uses, resolving the CURRENT kernel per pass (`kernel` never pinned).
            Func<ProofRuntime> prover = () =>
            {
                var kv = SandboxSetup.InstalledKernelVersion(store, _paths);
                // No installed kernel means no proof runtime at all. A missing pyrt only leaves
                // its directory null.
                if (kv == null) return null;
                // `pyrt` is a different pack. A LOCAL PATH, never quoted.
                var pr = InstalledVersion(store, "pyrt");
                return ProofRuntime.For(kv, store.RuntimeDir("kernel", kv), pr == null ? null : store.RuntimeDir("pyrt", pr));
            };
            // The reaper is built first because the proof takes it. Both share the same prover, so
            // each pass resolves the kernel afresh.
            deps.Reaper = new SandboxReaper(_paths, prover);
            deps.Proof = new SandboxProof(_paths, prover, deps.Reaper);
            // The one sandbox gate both passes share: a verified READABLE machine
            // record whose named accounts are present - the reaper's condition, verbatim.
            Func<bool> usable = () =>
            {
                string why;
                var rec = Machine.Load(_paths);
                // Both conditions must hold. A missing machine record fails the gate even when the
                // account check itself answers true.
                return Machine.SandboxAccountsOk(rec, SandboxAccounts.Current.Query(), out why) && why != "no_record";
            };
            // The gate is set after construction and before BuildSetup, so setup only ever sees
            // configured instances.
            deps.Proof.SandboxUsable = usable;
            deps.Reaper.SandboxUsable = usable;
            // BuildSetup reads deps.Proof and deps.Reaper, so it must come after they are
            // assigned.
            deps.Setup = BuildSetup(deps);

            _svc = new LocalService(deps);
            // The registered handlers capture _svc, so this must follow its construction.
            RegisterMethods(bridge);

            // Apply each change of the signed-in account. The change is QUEUED and handled on
            // the thread pool, never on the shell's account-event thread.
            if (host != null) host.UserChanged += OnUserChanged;
            // An account already signed in when registering is queued here, because the handler
            // attached above only hears about later changes. The entitlement is not read here; the
            // first LocalBuildEnabled call triggers it.
            if (_ctx.UserId != null) QueueUserChange(_ctx.UserId);

            // Anything the last process left pending is cleaned here, queued BEHIND the
            // account-change work; ordering relies on queue order, never a sleep.
            var svc = _svc;
            // The continuation hangs off the task that is last in the queue right now, so it runs
            // after the account change queued above. A change queued later is not waited for. The
            // queued work swallows its own exceptions, so this chain never faults and the clean
            // always runs.
            UserChangeDone.ContinueWith(_ => svc.KickPendingClean("startup"), TaskScheduler.Default);
        }

        private static SandboxSetup BuildSetup(LocalServiceDeps d)
        {
            var store = d.Store;
            var paths = d.Paths;
            return new SandboxSetup(new SandboxSetupDeps
            {
                Paths = paths,
                EnsureRuntime = (p, ct) => store.EnsureRuntimeSetAsync(p, ct),
                KernelVersion = d.KernelVersion,
                KernelExe = d.KernelExe,
                // The kernel's codex path - a LOCAL PATH, never quoted, and only under the
                // runtime store.
                KernelPathPrepend = ver => new List<string> { SafePath.Under(store.RuntimeDir("kernel", ver), new[] { "codex-path" }) },
                // The same preflight the discovery reaper and a task both run: the exact sets
                // checked, the remembered result precondition-checked.
                Preflight = requires =>
                {
                    string why;
                    PreflightHold hold;
                    if (!store.Preflight(requires, out why, out hold))
                        throw new BridgeError("local_runtime", new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            { "why", Array.IndexOf(RuntimeInfo.Whys, why) >= 0 ? why : "hash" }
                        });
                    return hold;
                },
                // The reaper's exact check: its Authenticode rule decides whether `prepare`
                // can proceed.
                CheckAuthenticode = ver =>
                {
                    string why;
                    // Null means the check passed. A failure with no reason becomes
                    // "authenticode".
                    return store.CheckAuthenticode("kernel", ver, out why) ? null
                        : (why ?? "authenticode");
                },
                Prove = d.Proof == null ? (Func<CancellationToken, Task<ProofResult>>)null : d.Proof.RunAsync,
                // A caller-supplied reap wins (tests); otherwise the cycle the service and the
                // proof share.
                Reap = d.Reap ?? (d.Reaper == null ? (Func<string, CancellationToken, Task<int>>)null : d.Reaper.ReapAsync),
                InForeground = SandboxSetup.ForegroundIsOurs,
                Eligibility = d.Eligibility,
                NoPromptMachine = d.NoPromptMachine ?? Machine.NoPromptMachine,
                AclOk = () => AclGuard.StartupResult == "ok" && AclGuard.ProtectAll(paths.Root) == "ok",
                AcquireKernelLock = () => KernelHomeLock.TryEnter("prepare"),
                Emit = d.Ctx.Emit,
                Now = () => DateTime.UtcNow,
                ShellVersion = d.Ctx.Version,
                Config = d.Config,
                // A READABLE runtime probe for the exact probe's own-folder checks.
                ReadableProbe = () =>
                {
                    var pv = InstalledVersion(store, "pyrt");
                    return pv == null ? null
                        : new List<string> { SafePath.Under(store.RuntimeDir("pyrt", pv), new[] { "python.exe" }), "-I", "-B", "-c", "pass" };
                }
            });
        }

        /// <summary>The installed version of a fixed-pack entry, or null. Read out of the last
        /// verified index (`state` current, a requirement that names this entry) and confirmed
        /// against the pack's own folder – the folder is proof, the index only names the path.
        /// Any failure while reading answers null.</summary>
        private static string InstalledVersion(ComponentStore store, string name)
        {
            IndexDoc doc;
            try
            {
                doc = store.Index.Cached();
                if (doc == null) return null;
                foreach (var pack in doc.Packs)
                {
                    if (pack.State != "current") continue;
                    foreach (var req in pack.Requires)
                        if (req.StartsWith(name + "@", StringComparison.Ordinal))
                        {
                            var v = req.Substring(name.Length + 1);
                            if (Directory.Exists(store.RuntimeDir(name, v))) return v;
                        }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>Handle an account change: re-protect the data folder, queue the change, and
        /// read the entitlement for the new account. Queued, so two changes are handled in order
        /// and the later one wins; the work runs on the thread pool. An exception there is
        /// logged and swallowed - a failure must not fault the queue and stop every later sign-in
        /// from being handled.</summary>
        private void OnUserChanged(string uid)
        {
            // A failure degrades, never crashes (AclGuard).
            try { AclGuard.ProtectAll(_paths.Root); }
            catch (Exception) { }
            // Clearing the stamp before the refresh below lets the new account's config be read
            // without waiting out the ten minutes. RefreshConfigSoon checks _ctx.UserId, not uid.
            _configAt = 0; // a different account is possibly on now
            QueueUserChange(uid);
            if (uid != null) RefreshConfigSoon(); else _localBuild = false;
        }

        private void RefreshConfigSoon()
        {
            // At most once every ten minutes while an account is signed in; a failed read
            // lets the next call try again.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // _configAt is Unix milliseconds, and 0 means a read may start now. Example: a read
            // started at 1,000,000 holds back every call until 1,600,000. The stamp is written
            // before the request goes out, so calls made while the read is in flight do not start
            // a second read.
            if (_ctx.UserId == null || now - Interlocked.Read(ref _configAt) < 600000L) return;
            Interlocked.Exchange(ref _configAt, now);
            new LocalApi(() => _ctx.Get<NetCore>()).ConfigAsync(CancellationToken.None)
                .ContinueWith(t =>
                {
                    // A failed or cancelled read leaves _localBuild as it was and clears the
                    // stamp, so the next call retries at once instead of waiting ten minutes.
                    if (t.IsFaulted || t.IsCanceled) { Interlocked.Exchange(ref _configAt, 0); return; }
                    var v = KJson.At(t.Result, "features", "local_build");
                    // Only a JSON boolean true turns the feature on. A missing key, null, or the
                    // string "true" all read as off, even after a successful read.
                    _localBuild = v is bool && (bool)v;
                }, TaskScheduler.Default);
        }

        private void QueueUserChange(string uid)
        {
            // Each change is appended to the tail under the lock, so changes run one at a time in
            // arrival order. The try/catch keeps every link from faulting. A faulted link would
            // still let the next ContinueWith run, but the exception would otherwise go
            // unobserved.
            lock (_userGate) _userTask = _userTask.ContinueWith(_ =>
            {
                try { _svc.OnUserChanged(uid); }
                catch (Exception ex) { Log.Warn("local: account change handling failed ({0})", ex.GetType().Name); }
            }, TaskScheduler.Default);
        }

        // ---- bridge ------------------------------------------------------------------------

        private static readonly string[] Common =
        {
            "bad_args", "unsupported", "io_error", "path_too_long"
        };

        /// <summary>Every code each local method may answer with. An error the service raises
        /// that is not on the list is coerced to io_error: the wire must not carry a code the
        /// frontend's guard would drop.</summary>
        private static readonly Dictionary<string, string[]> Errors = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "local.status", new string[0] },
            { "local.prepare", new[] { "local_disabled", "local_unavailable", "local_runtime",
                "local_no_space", "local_busy", "offline", "cancelled", "not_signed_in" } },
            { "local.recheck", new[] { "local_disabled", "local_runtime", "local_busy" } },
            { "local.setPref", new string[0] },
            { "local.dismissOffer", new[] { "local_disabled" } },
            { "local.start", new[] { "local_disabled", "local_unavailable", "local_busy",
                "local_state", "not_signed_in", "offline" } },
            { "local.live", new[] { "not_found" } },
            { "local.steer", new[] { "local_state", "not_found" } },
            { "local.interrupt", new[] { "local_state", "not_found" } },
            { "local.continue", new[] { "local_state", "offline", "local_runtime",
                "local_unavailable", "not_found" } },
            { "local.deliver", new[] { "local_state", "local_result", "not_found" } },
            { "local.cancel", new[] { "not_found" } },
            { "local.resume", new[] { "local_state", "offline", "local_runtime", "local_unavailable",
                "not_found", "bad_state", "local_run_mismatch", "local_other_device", "local_limit", "no_credit",
                "maintenance", "client_too_old", "unauthorized", "token_expired", "token_revoked", "account_disabled",
                "rate_limited", "internal" } },
            { "local.cloud", new[] { "local_state", "offline", "not_found", "bad_state", "local_run_mismatch",
                "maintenance", "client_too_old", "unauthorized", "token_expired", "token_revoked",
                "account_disabled", "rate_limited", "internal" } },
            { "local.usage", new string[0] },
            { "local.clean", new[] { "local_busy" } },
        };

        private void RegisterMethods(IBridge bridge)
        {
            var s = _svc;
            bridge.Register("local.status", (a, ct) =>
            {
                a.NoExtra();
                return Sync("local.status", () => s.Status());
            });
            bridge.Register("local.prepare", (a, ct) =>
            {
                var auth = a.Bool("authorize", false);
                a.NoExtra();
                return Guard("local.prepare", async () =>
                {
                    var info = await s.PrepareAsync(auth, ct).ConfigureAwait(false);
                    return One("machine", info.ToBridge());
                });
            });
            bridge.Register("local.recheck", (a, ct) =>
            {
                a.NoExtra();
                return Guard("local.recheck", async () =>
                {
                    var info = await s.RecheckAsync(ct).ConfigureAwait(false);
                    return One("machine", info.ToBridge());
                });
            });
            bridge.Register("local.setPref", (a, ct) =>
            {
                var mode = a.OneOf("mode", new[] { "auto", "off" });
                a.NoExtra();
                return Sync("local.setPref", () => { s.SetPref(mode); return Empty(); });
            });
            bridge.Register("local.dismissOffer", (a, ct) =>
            {
                // With no "what" given, the offer is dismissed.
                var what = a.Has("what") ? a.OneOf("what", new[] { "offer", "live" }) : "offer";
                a.NoExtra();
                return Sync("local.dismissOffer", () => { s.DismissOffer(what); return Empty(); });
            });
            bridge.Register("local.start", (a, ct) =>
            {
                var job = a.JobId("jobId");
                a.NoExtra();
                return Guard("local.start", async () => One("phase", await s.StartAsync(job).ConfigureAwait(false)));
            });
            bridge.Register("local.live", (a, ct) =>
            {
                var job = a.JobId("jobId");
                a.NoExtra();
                return Sync("local.live", () => s.Live(job));
            });
            bridge.Register("local.steer", (a, ct) =>
            {
                var job = a.JobId("jobId");
                var text = a.Str("text", 1, 2000, null, false);
                a.NoExtra();
                return Guard("local.steer", async () =>
                    One("mode", (await s.Runner(job).SteerAsync(text).ConfigureAwait(false)) == "next" ? "next" : "steer"));
            });
            bridge.Register("local.interrupt", (a, ct) =>
            {
                var job = a.JobId("jobId");
                a.NoExtra();
                return Guard("local.interrupt", async () =>
                    One("phase", await s.Runner(job).InterruptAsync().ConfigureAwait(false)));
            });
            bridge.Register("local.continue", (a, ct) =>
            {
                // Unlike a steer, the text may be empty here.
                var job = a.JobId("jobId");
                var text = a.Str("text", 0, 2000, null, true);
                a.NoExtra();
                return Guard("local.continue", async () =>
                    One("phase", await s.Runner(job).ContinueAsync(text, false).ConfigureAwait(false)));
            });
            bridge.Register("local.deliver", (a, ct) =>
            {
                var job = a.JobId("jobId");
                a.NoExtra();
                return Guard("local.deliver", async () =>
                    One("phase", await s.Runner(job).DeliverAsync().ConfigureAwait(false)));
            });
            bridge.Register("local.cancel", (a, ct) =>
            {
                var job = a.JobId("jobId");
                a.NoExtra();
                return Guard("local.cancel", async () => { await s.Runner(job).CancelAsync().ConfigureAwait(false); return Empty(); });
            });
            bridge.Register("local.resume", (a, ct) =>
            {
                var job = a.JobId("jobId");
                a.NoExtra();
                return Guard("local.resume", async () =>
                    One("phase", await s.Runner(job).ResumeAsync().ConfigureAwait(false)));
            });
            bridge.Register("local.cloud", (a, ct) =>
            {
                var job = a.JobId("jobId");
                a.NoExtra();
                return Guard("local.cloud", async () => One("jobId", await s.Runner(job).CloudAsync().ConfigureAwait(false)));
            });
            bridge.Register("local.usage", (a, ct) =>
            {
                a.NoExtra();
                // Usage runs on the thread pool rather than on the calling thread.
                return Guard("local.usage", () => Task.Run(() => (object)s.Usage()));
            });
            bridge.Register("local.clean", (a, ct) =>
            {
                var what = a.OneOf("what", new[] { "work", "all" });
                a.NoExtra();
                return Guard("local.clean", async () => One("freed", await s.CleanAsync(what).ConfigureAwait(false)));
            });
        }

        private static Dictionary<string, object> Empty() { return new Dictionary<string, object>(StringComparer.Ordinal); }
        private static Dictionary<string, object> One(string k, object v)
        {
            var m = new Dictionary<string, object>(StringComparer.Ordinal);
            m[k] = v;
            return m;
        }

        private static async Task<object> Guard(string method, Func<Task<object>> f)
        {
            try
            {
                return await f().ConfigureAwait(false);
            }
            catch (BridgeError e)
            {
                string[] mine;
                // A code is passed through if the method lists it or it is in Common, so methods
                // with an empty list still answer the common codes. Anything else becomes
                // io_error.
                var known = Errors.TryGetValue(method, out mine) && Array.IndexOf(mine, e.Code) >= 0;
                if (known || Array.IndexOf(Common, e.Code) >= 0) throw;
                Log.Warn("local: {0} is not an error of {1}; answered io_error", e.Code, method);
                throw new BridgeError("io_error");
            }
            catch (OperationCanceledException)
            {
                // Said as `cancelled` only where the method lists that code; elsewhere it is
                // work that did not complete.
                string[] mine;
                // Only local.prepare lists "cancelled". Everywhere else, cancellation is reported
                // as io_error.
                if (Errors.TryGetValue(method, out mine) && Array.IndexOf(mine, "cancelled") >= 0)
                    throw new BridgeError("cancelled");
                throw new BridgeError("io_error");
            }
            catch (LocalApiError e)
            {
                string[] mine;
                // A method missing from the table maps with an empty list, leaving only what
                // ToBridge allows for that.
                Errors.TryGetValue(method, out mine);
                throw e.ToBridge(mine ?? new string[0]);
            }
            catch (Exception e)
            {
                Log.Warn("local: {0} failed ({1}); answered io_error", method, e.GetType().Name);
                throw new BridgeError("io_error");
            }
        }

        private static Task<object> Sync(string method, Func<object> f)
        {
            // f runs inside Guard's try, so a synchronous throw is mapped exactly like an async
            // one.
            return Guard(method, () => Task.FromResult(f()));
        }
    }
}
