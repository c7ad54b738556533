/*
 * Exposes a proxied API call, app metadata, three preferences and two cache slots to the browser
 * UI, each as a bridge handler that validates its arguments before acting. api.call checks the
 * method and path against the route whitelist through Match, enforces the idempotency-key, body
 * and sign-in rules, then CallAsync forwards the request through NetCore and returns the status,
 * body text and server date. Register fetches the NetCore from the shell context, so one must
 * already be provided there, as AuthModule.Init does. Preferences live in NetCore's state object;
 * cache values live in the shell store under fixed file names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Net {
    // Browser-side api.*: one envelope through the local proxy for the whitelisted method + path
    // pairs, the client-side cache under cache.*, preferences under prefs.*, and app.info.
    internal sealed class ApiModule : IBridgeModule {
        // ---- action whitelist (the UI builds exactly these) ----
        public static readonly ApiRoute[] Whitelist = new[] {
            new ApiRoute("GET", "^/(?:hello|me|config|ledger|auth/devices|jobs)$", false),
            new ApiRoute("GET", "^/jobs/[0-9a-f]{32}$", false),
            new ApiRoute("GET", "^/jobs/[0-9a-f]{32}/(?:messages|images|readme)$", false),
            new ApiRoute("POST", "^/(?:redeem|me/resend-verify)$", false),
            new ApiRoute("POST", "^/jobs$", true),
            new ApiRoute("POST", "^/jobs/[0-9a-f]{32}/retry$", true),
            new ApiRoute("POST", "^/jobs/[0-9a-f]{32}/(?:answers|chat|build|cancel|reopen|rating|redraw|client-event)$", false),
            new ApiRoute("DELETE", "^/auth/devices/[0-9a-f]{32}$", false),
            new ApiRoute("POST", "^/jobs/[0-9a-f]{32}/(?:exec|local/redo-cloud|local/followup)$", false)
        };

        /// <summary>
        /// PathPattern only bounds the characters and length of a path, and Match still has to find
        /// a whitelist route: "/jobs/x" passes this pattern but matches no route.
        /// </summary>
        public const string PathPattern = "^/[a-z0-9/-]{1,199}$";
        public const string QueryKeyPattern = "^[a-z_]{1,16}$";
        public const string IdemPattern = "^[0-9a-f]{32}$";
        /// <summary>
        /// MaxBody caps an api.call body. MaxCacheValue caps cache strings by length, and is reused
        /// as the reply limit for proxied calls and as the byte ceiling for IMPORTED.json.
        /// </summary>
        public const int MaxBody = 262144;
        public const int MaxCacheValue = 4194304;

        private ShellContext _ctx;
        private NetCore _core;
        /// <summary>
        /// The value is shared by all instances once computed. An empty string also counts as
        /// computed, so a failed lookup is not retried.
        /// </summary>
        private static string _uiVersion;

        /// <summary>
        /// Follows the OSVERSIONINFOW layout, five ints then a 128-character buffer, so
        /// RtlGetVersion can fill it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo {
            public int Size;
            public int Major;
            public int Minor;
            public int Build;
            public int Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfo v);

        public void Init(ShellContext ctx) {
            _ctx = ctx;
        }

        public void Register(IBridge bridge) {
            _core = _ctx.Get<NetCore>();
            bridge.Register("api.call", (a, ct) => {
                var method = a.OneOf("method", "GET", "POST", "DELETE");
                var path = a.Str("path", 1, 200, PathPattern, false);
                var query = a.StrMap("query", 8, QueryKeyPattern, 64, true);
                var body = a.Str("body", 0, MaxBody, null, true);
                // query, body and idem may come back null, which the checks below depend on. idem
                // must be exactly 32 lowercase hex characters.
                var idem = a.Str("idem", 32, 32, IdemPattern, true);
                a.NoExtra();
                // The path must be whitelisted for this method. An idempotency key is accepted
                // only on routes flagged for it (POST /jobs and POST /jobs/{id}/retry), and a body
                // only with POST.
                var route = Match(method, path);
                if (route == null) throw BridgeError.BadArgs("path");
                if (idem != null && !route.Idempotency) throw BridgeError.BadArgs("idem");
                if (body != null && method != "POST") throw BridgeError.BadArgs("body");
                // Only GET /hello may run signed out, and it is sent without auth. Every other
                // route raises not_signed_in before any network call.
                var pub = method == "GET" && path == "/hello";
                if (!pub && !_core.SignedIn) throw new BridgeError("not_signed_in", null);
                return CallAsync(method, path, query, body, idem, pub, ct);
            });
            bridge.Register("app.info", (a, ct) => {
                a.NoExtra();
                var info = new Dictionary<string, object> {
                    { "version", _ctx.Version },
                    { "uiVersion", UiVersion() },
                    { "os", Clip(OsText(), 128) },
                    { "locale", Clip(Locale(), 32) },
                    { "dev", _ctx.Dev },
                    { "deviceName", Clip(NetCore.DeviceName(), 64) }
                };
                return Task.FromResult<object>(info);
            });
            bridge.Register("prefs.get", (a, ct) => {
                var k = a.OneOf("k", "lang", "lastGame", "autoFetch");
                a.NoExtra();
                var v = _core.WithState<string>(o => NetJson.Str(o, k), null);   // missing == “use the default”
                // A stored value that fails PrefValueOk is reported as null, and autoFetch then
                // falls back to "1". For example, a stored "yes" becomes null and then "1", while
                // an invalid lang or lastGame stays null.
                if (v != null && !PrefValueOk(k, v)) v = null;
                if (v == null && k == "autoFetch") v = "1";
                var outd = new Dictionary<string, object> { { "v", v } };
                return Task.FromResult<object>(outd);
            });
            bridge.Register("prefs.set", (a, ct) => {
                var k = a.OneOf("k", "lang", "lastGame", "autoFetch");
                var v = a.Str("v", 0, 64, null, false);
                a.NoExtra();
                if (!PrefValueOk(k, v)) throw BridgeError.BadArgs("v");
                // The value is validated before the write, so this handler only stores values
                // PrefValueOk accepts. An empty string passes only for lastGame.
                _core.WithState<bool>(null, o => { o[k] = v; return true; });
                return Task.FromResult<object>(new Dictionary<string, object>());
            });
            bridge.Register("cache.get", (a, ct) => {
                var k = a.OneOf("k", "jobs", "works");
                a.NoExtra();
                var v = _ctx.Store.Read(StoreFile(k));
                // A stored value longer than MaxCacheValue is treated as absent rather than
                // returned.
                if (v != null && v.Length > MaxCacheValue) v = null;
                var outd = new Dictionary<string, object> { { "v", v } };
                return Task.FromResult<object>(outd);
            });
            bridge.Register("cache.set", (a, ct) => {
                var k = a.OneOf("k", "jobs", "works");
                var v = a.Str("v", 1, MaxCacheValue, null, false);
                a.NoExtra();
                var file = StoreFile(k);
                _ = _ctx.Paths.UserRoot;
                try {
                    _ctx.Store.Write(file, v);
                } catch (IOException e) {
                    Log.Warn("cache: write failed: {0}", e.GetType().Name);
                    throw new BridgeError("io_error", null);
                } catch (UnauthorizedAccessException) {
                    throw new BridgeError("io_error", null);
                }
                return Task.FromResult<object>(new Dictionary<string, object>());
            });
        }

        /// <summary>
        /// Scans Whitelist in order and returns the first route whose method is equal and whose
        /// regex matches the whole path. For example, ("POST", "/jobs") returns the idempotent
        /// route, and a job id in uppercase hex returns null.
        /// </summary>
        public static ApiRoute Match(string method, string path) {
            foreach (var r in Whitelist)
                if (r.Method == method && RpcArgs.FullMatch(r.PathRegex, path)) return r;
            return null;
        }

        /// <summary>
        /// lang accepts zh, en or ru; lastGame accepts empty or an entry of RpcArgs.Games;
        /// autoFetch accepts "0" or "1". Null and any other key are rejected.
        /// </summary>
        private static bool PrefValueOk(string k, string v) {
            if (v == null) return false;
            if (k == "lang") return v == "zh" || v == "en" || v == "ru";
            if (k == "lastGame") return v.Length == 0 || Array.IndexOf(RpcArgs.Games, v) >= 0;
            return k == "autoFetch" && (v == "0" || v == "1");
        }

        /// <summary>
        /// Only "jobs" or "works" reach this after OneOf, so every key other than "jobs" maps to
        /// "works".
        /// </summary>
        private static string StoreFile(string k) { return k == "jobs" ? "jobs-cache" : "works"; }

        private async Task<object> CallAsync(string method, string path, IDictionary<string, string> query,
            string body, string idem, bool hello, CancellationToken ct) {
            var call = new NetCall {
                Method = method,
                Path = path,
                Query = query == null ? null : NetCore.Query(query),
                Auth = !hello,
                IdempotencyKey = idem
            };
            if (body != null) call.Content = NetCore.JsonContent(body);
            // The reply limit is MaxCacheValue, not MaxBody, so replies may be much larger than
            // request bodies.
            var reply = await _core.FetchAsync(call, MaxCacheValue, ct).ConfigureAwait(false);
            // A hello reply is handed to NetCore.LearnHello before it is returned to the UI.
            if (hello) _core.LearnHello(reply);
            var outd = new Dictionary<string, object> {
                { "status", reply.Status },
                { "body", reply.Text }
            };
            // Rate-limited replies carry an extra retryAfter, which NetCore.RetryAfterOf derives
            // from the response.
            if (reply.Status == 429) outd["retryAfter"] = NetCore.RetryAfterOf(reply);
            // The server's date is forwarded with every answer.
            outd["date"] = reply.Date;
            return outd;
        }

        private static string UiVersion() {
            if (_uiVersion != null) return _uiVersion;
            string v = "";
            try {
                RootKind kind;
                // Looks for IMPORTED.json in the resolved UI root. A missing root, or a missing or
                // oversized file, leaves the version empty.
                var root = Options.ResolveRoot(null, Build.Dev, out kind);
                var p = root == null ? null : Path.Combine(root, "IMPORTED.json");
                if (p != null && File.Exists(p) && new FileInfo(p).Length < MaxCacheValue) {
                    var o = NetJson.ParseObject(File.ReadAllText(p));
                    var at = NetJson.Str(o, "importedAt");
                    // importedAt is accepted only as 1–40 timestamp-style characters, producing
                    // "client/ui " followed by that value.
                    if (at != null && RpcArgs.FullMatch("^[0-9T:Z.+-]{1,40}$", at)) v = "client/ui " + at;
                }
            } catch (Exception ex) {
                // Any failure is logged by exception type only and yields an empty version, which
                // is then cached.
                Log.Warn("app.info: UI version unknown ({0})", ex.GetType().Name);
            }
            _uiVersion = Clip(v, 64);
            return _uiVersion;
        }

        private static string OsText() {
            try {
                // Size must hold the structure's marshalled size before the call. A zero return
                // means success, and Major > 0 rejects an unfilled structure.
                var li = new OsVersionInfo { Size = Marshal.SizeOf(typeof(OsVersionInfo)) };
                if (RtlGetVersion(ref li) == 0 && li.Major > 0)
                    return string.Format(CultureInfo.InvariantCulture, "Windows {0}.{1}.{2}",
                        li.Major, li.Minor, li.Build);
            } catch {
            }
            // This fallback runs when the native call fails or throws. If the fallback throws as
            // well, the result is plain "Windows".
            try {
                var v = Environment.OSVersion.Version;
                return string.Format(CultureInfo.InvariantCulture, "Windows {0}.{1}.{2}",
                    v.Major, v.Minor, v.Build);
            } catch {
                return "Windows";
            }
        }

        private static string Locale() {
            try {
                var s = CultureInfo.CurrentUICulture.Name;
                // Culture names that are empty or use characters other than letters, digits and
                // hyphens become "". The invariant culture's name is "", so it fails the pattern.
                return RpcArgs.FullMatch("^[A-Za-z0-9-]{1,32}$", s ?? "") ? s : "";
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Unlike AuthModule's Clip, null becomes "", so the clipped app.info fields are never
        /// null.
        /// </summary>
        private static string Clip(string s, int max) {
            if (s == null) return "";
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
