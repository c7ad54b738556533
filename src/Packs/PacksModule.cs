using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Packs {
    /// <summary>
    /// The local store behind the page's "Your games": which packs are on this PC,
    /// and fetching, cancelling and removing them - plus the same for the runtime -
    /// and a background refresh of the signed index.
    ///
    /// Every answer is a plain value - no C# type beyond the bridge's own wire kinds ever
    /// reaches the page. Downloading and verifying lives in ComponentStore; this is only
    /// the registration that makes it reachable from the page over RPC.
    /// </summary>
    internal sealed class PacksModule : IBridgeModule {
        public void Init(ShellContext ctx) {
            _ctx = ctx;
            var net = new NetCorePackFetch(ctx);
            // The root and version are passed as delegates, so each use reads the current ctx
            // values rather than the ones seen at Init.
            _index = new SignedIndex(() => ctx.Paths.Root,
                (ct) => net.IndexAsync(ct),
                () => ctx.Version);
            _store = new ComponentStore(ctx, _index, net);
            ctx.Provide<SignedIndex>(_index);
            ctx.Provide<ComponentStore>(_store);
        }

        public void Register(IBridge bridge) {
            // "Your games" - the status of every pack.
            bridge.Register("packs.list", (a, ct) => {
                a.NoExtra();
                var list = new List<object>();
                foreach (var info in _store.PackStatusAll()) list.Add(info.ToBridge());
                return Task.FromResult<object>(list);
            });
            // Get a game's pack ready before it is needed; runs off the caller's thread.
            bridge.Register("packs.ensure", (a, ct) => {
                var game = a.Game("game");
                a.NoExtra();
                // Guard narrows failures to EnsurePackErrors plus Common. Any other code reaches
                // the page as io_error.
                return Guard(EnsurePackAsync(game, ct), EnsurePackErrors);
            });
            // Stop this PC's fetch of the named game's pack.
            bridge.Register("packs.cancel", (a, ct) => {
                var game = a.Game("game");
                a.NoExtra();
                // Cancelling returns at once with an empty answer; the cancelled fetch reports on
                // its own ensure call.
                _store.CancelPack(game);
                return Task.FromResult<object>(Empty());
            });
            // Remove this PC's pack for that game.
            bridge.Register("packs.remove", (a, ct) => {
                var game = a.Game("game");
                a.NoExtra();
                // Removal runs on a pool thread so the disk work does not hold the bridge's
                // calling thread.
                return Guard(Task.Run<object>(() => Freed(_store.RemovePack(game))), RemoveErrors);
            });

            // The runtime component, in the same control the packs live under
            bridge.Register("runtime.status", (a, ct) => {
                a.NoExtra();
                return Task.FromResult<object>(_store.RuntimeStatus().ToBridge());
            });
            bridge.Register("runtime.ensure", (a, ct) => {
                a.NoExtra();
                return Guard(EnsureRuntimeAsync(ct), EnsureRuntimeErrors);
            });
            bridge.Register("runtime.cancel", (a, ct) => {
                a.NoExtra();
                _store.CancelRuntime();
                return Task.FromResult<object>(Empty());
            });
            bridge.Register("runtime.remove", (a, ct) => {
                a.NoExtra();
                return Guard(Task.Run<object>(() => Freed(_store.RemoveRuntime())), RemoveErrors);
            });

            // A sign-in refreshes the index at once, without waiting for the next timer tick.
            var host = _ctx as ShellHost;
            if (host != null) host.UserChanged += OnUserChanged;
            // The first tick comes after RefreshEvery (6 hours), not at start-up. Keeping the
            // timer in a field holds a reference to it for the life of the module.
            _timer = new Timer(_ => BackgroundRefresh("timer"), null, RefreshEvery, RefreshEvery);
        }

        private static readonly string[] Common = { "bad_args", "unsupported", "io_error", "path_too_long" };
        private static readonly string[] EnsurePackErrors = { "local_pack", "local_no_space", "local_busy", "offline", "cancelled", "not_signed_in" };
        private static readonly string[] EnsureRuntimeErrors = { "local_runtime", "local_no_space", "offline", "cancelled", "not_signed_in" };
        private static readonly string[] RemoveErrors = { "local_busy" };
        private static readonly string[] NoErrors = new string[0];

        /// <summary>
        /// Lets through only the error codes this method declares (or the common ones);
        /// any other BridgeError code is logged and answered as io_error.
        /// </summary>
        private static async Task<object> Guard(Task<object> t, string[] allowed) {
            try { return await t.ConfigureAwait(false); } catch (BridgeError e) {
                // An allowed code is rethrown unchanged. Checking both lists means each method's
                // array holds only its own codes beyond Common.
                if (Array.IndexOf(allowed, e.Code) >= 0 || Array.IndexOf(Common, e.Code) >= 0) throw;
                Log.Warn("packs: {0} is not an error of this method; answered io_error", e.Code);
                throw new BridgeError("io_error", null);
            }
        }
        private async Task<object> EnsurePackAsync(string game, CancellationToken ct) {
            // Status is read only after ensure completes, so the answer reflects the finished
            // fetch or an already present pack.
            await _store.EnsurePackAsync(game, null, ct).ConfigureAwait(false);
            return _store.PackStatus(game).ToBridge();
        }
        private async Task<object> EnsureRuntimeAsync(CancellationToken ct) {
            return (await _store.EnsureRuntimeSetAsync(null, ct).ConfigureAwait(false)).ToBridge();
        }
        /// <summary>
        /// An empty object answers calls that have nothing to report.
        /// </summary>
        private static Dictionary<string, object> Empty() {
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }
        private static Dictionary<string, object> Freed(long n) {
            var r = new Dictionary<string, object>(StringComparer.Ordinal);
            // A negative count is reported as 0 freed, so the page never shows a negative size.
            r["freed"] = n < 0 ? 0L : n;
            return r;
        }

        /// <summary>
        /// A null uid, as on sign-out, triggers nothing. The refresh would return early anyway
        /// without a user.
        /// </summary>
        private void OnUserChanged(string uid) {
            if (uid != null) BackgroundRefresh("sign-in");
        }

        /// <summary>
        /// Refreshes the store's copy of the index and, when that succeeds, forgets every
        /// judged status so the next list re-judges against the new index. One background
        /// refresh at a time - a second trigger while one is running is dropped rather
        /// than queued.
        /// </summary>
        private void BackgroundRefresh(string why) {
            if (!AutoRefresh) return;
            // No point in checking what is served until this is a real account - the
            // index endpoint is authenticated.
            if (_ctx.UserId == null) return;
            // A non-release build pointed at the production server does not auto-refresh.
            var host = _ctx as ShellHost;
            var cfg = host == null ? null : host.TryGet<ShellConfig>();
            if (cfg == null) return;
            if (cfg.Flavor != "release" && String.Equals(cfg.ApiBase, ShellConfig.DefaultApiBase, StringComparison.OrdinalIgnoreCase))
                return;
            // Exchange returns the previous value, so a 1 means a refresh is already running and
            // this trigger is dropped rather than queued.
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            Task.Run(async () => {
                try {
                    // CancellationToken.None: giving up on a slow line would mean nothing
                    // is ever refreshed on slow connections.
                    await _index.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
                    // Re-judge every component from this version on
                    _store.Evict();
                } catch (Exception ex) {
                    BridgeError b = ex as BridgeError;
                    // Only the bridge code or the exception type name is logged, not the message.
                    Log.Write("packs: background index refresh ({0}) failed: {1}", why,
                        b != null ? b.Code : ex.GetType().Name);
                } finally {
                    // Reset in finally so that a failed or throwing refresh does not block every
                    // later trigger.
                    Interlocked.Exchange(ref _refreshing, 0);
                }
            });
        }

        private ShellContext _ctx;
        private SignedIndex _index;
        private ComponentStore _store;
        private Timer _timer;
        private int _refreshing;

        private static readonly bool AutoRefresh = true;
        /// <summary>How often the host timer refreshes the index.</summary>
        private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(6);
    }
}
