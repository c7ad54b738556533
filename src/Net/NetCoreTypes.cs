using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace FenviZa.Client.Net {
    /// <summary>One outbound call. <see cref="Path"/> begins with "/".</summary>
    internal sealed class NetCall {
        public string Method = "GET";
        public string Path;
        public string Query;
        public HttpContent Content;
        public bool Auth = true;
        public string TokenOverride;
        public string IdempotencyKey;
        public string Range;
        public string IfRange;
        public TimeSpan Timeout = NetCore.DefaultTimeout;
    }

    /// <summary>A collected response: status, the Date header, and the body.</summary>
    internal sealed class NetReply {
        public int Status;
        public string Date;
        /// <summary>
        /// Body starts empty, not null. Text also tolerates a null Body.
        /// </summary>
        public byte[] Body = new byte[0];
        public string Text { get { return Encoding.UTF8.GetString(Body ?? new byte[0]); } }
        /// <summary>
        /// -1 is the value when nothing sets it.
        /// </summary>
        public int RetryAfterHeader = -1;
        public string TokenUsed;
    }

    /// <summary>A streamed response the caller owns and must dispose.</summary>
    internal sealed class NetStream : IDisposable {
        public HttpResponseMessage Message;
        public int Status;
        public string TokenUsed;
        /// <summary>
        /// The caller must dispose. Errors from disposing the message are swallowed.
        /// </summary>
        public void Dispose() { try { if (Message != null) Message.Dispose(); } catch {} }
    }

    /// <summary>
    /// The web-API error envelope {"ok":false,"error":{"code":"...","params":{...}}} and the
    /// codes each call may surface. A code outside a call's row folds to an http_NNN code.
    /// </summary>
    internal static class ServerErrors {
        public const string CodePattern = "^[a-z][a-z0-9_]{0,40}$";

        /// <summary>The codes a call may surface.</summary>
        public static readonly Dictionary<string, string[]> Allowed = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            { "auth.login", new[] { "offline", "invalid", "bad_credentials", "account_disabled", "rate_limited", "maintenance", "client_too_old", "internal" } },
            { "upload.start", new[] { "not_signed_in", "offline", "source_gone", "cancelled", "io_error", "busy",
                "verify_email", "no_credit", "too_many_jobs", "too_many_uploads", "bad_file_type", "too_large", "no_space", "upload_gone", "internal",
                "invalid", "maintenance", "client_too_old", "unauthorized", "token_expired", "token_revoked", "account_disabled", "rate_limited" } },
            { "media.image", new[] { "not_signed_in", "offline", "not_found", "too_large", "io_error",
                "maintenance", "client_too_old", "unauthorized", "token_expired", "token_revoked", "account_disabled", "rate_limited", "internal" } },
            { "artifact.ensure", new[] { "not_signed_in", "offline", "not_found", "artifact_expired", "io_error",
                "maintenance", "client_too_old", "unauthorized", "token_expired", "token_revoked", "account_disabled", "rate_limited", "internal" } }
        };

        /// <summary>Codes a token-bearing call may surface on top of its own row.</summary>
        public static readonly string[] TokenCommon = new[] { "maintenance", "client_too_old", "unauthorized",
            "token_expired", "token_revoked", "account_disabled", "rate_limited", "internal" };

        /// <summary>
        /// Build the BridgeError a failed reply folds into. <paramref name="map"/> reshapes known
        /// codes; <paramref name="method"/> keeps any code outside the operation's declared row
        /// off the wire. bad_args, unsupported and io_error are exempt and pass through.
        /// </summary>
        public static BridgeError From(NetReply r, string method, IDictionary<string, string> map = null) {
            // The code comes from the envelope or from the status: 401 becomes unauthorized,
            // anything else http_NNN. The map then reshapes it. With a method given, a code
            // outside that method's row folds to http_<status> and its params are dropped. For
            // example, media.image receiving "no_credit" on a 403 surfaces http_403. An unknown
            // method folds every code except the exempt ones, and a null method filters nothing.
            string code; IDictionary<string, object> prm; bool env = TryEnvelope(r, out code, out prm);
            if (!env) {
                code = r.Status == 401 ? "unauthorized" : "http_" + r.Status.ToString(CultureInfo.InvariantCulture);
                prm = new Dictionary<string, object>(StringComparer.Ordinal);
            }
            string mapped;
            // Params are cleared because they belonged to the original code.
            if (map != null && map.TryGetValue(code, out mapped)) { code = mapped; prm = new Dictionary<string, object>(StringComparer.Ordinal); }
            if (method != null && !IsHttpCode(code)) {
                string[] row;
                bool declared = Allowed.TryGetValue(method, out row) && Array.IndexOf(row, code) >= 0;
                if (!declared && code != "bad_args" && code != "unsupported" && code != "io_error") {
                    code = "http_" + r.Status.ToString(CultureInfo.InvariantCulture);
                    prm = new Dictionary<string, object>(StringComparer.Ordinal);
                }
            }
            return new BridgeError(code, prm);
        }

        /// <summary>True for a status-derived code (http_NNN).</summary>
        public static bool IsHttpCode(string code) { return code != null && RpcArgs.FullMatch("^http_[0-9]{3}$", code); }

        /// <summary>Parse the {"ok":false,"error":{...}} envelope into its code and params.</summary>
        public static bool TryEnvelope(NetReply r, out string code, out IDictionary<string, object> prm) {
            code = null; prm = null;
            // Bodies over 256 KiB are never parsed as an envelope.
            if (r == null || r.Body == null || r.Body.Length == 0 || r.Body.Length > 262144) return false;
            Dictionary<string, object> env = NetJson.ParseObject(r.Text);
            Dictionary<string, object> err = env == null ? null : NetJson.Obj(env, "error");
            string c = err == null ? null : NetJson.Str(err, "code");
            // The code must start with a lowercase letter and be at most 41 characters long.
            if (c == null || !RpcArgs.FullMatch(CodePattern, c)) return false;
            code = c;
            Dictionary<string, object> p = NetJson.Obj(err, "params");
            // A missing params object becomes an empty dictionary, so callers never see null on
            // success.
            prm = p ?? new Dictionary<string, object>(StringComparer.Ordinal);
            return true;
        }

        /// <summary>The envelope code of a reply, or null.</summary>
        public static string CodeOf(NetReply r) {
            string code; IDictionary<string, object> p;
            return TryEnvelope(r, out code, out p) ? code : null;
        }
    }

    /// <summary>
    /// Which web addresses may be opened: the API host itself, and https on the hosts the
    /// server has announced.
    /// </summary>
    internal sealed class HostPolicy : IOpenPolicy {
        public const int MaxHosts = 32;
        public const string HostPattern = "^[a-z0-9.-]{1,253}$";

        private readonly string _apiHost;
        private readonly bool _apiIsHttp;
        private string[] _hosts = new string[0];

        public HostPolicy(string apiBase) {
            Uri api = AppWeb.TryUri(apiBase);
            // An unparsable base leaves the API host empty. The Length check in Allowed stops that
            // from matching anything.
            _apiHost = api != null ? api.Host.ToLowerInvariant() : "";
            _apiIsHttp = api != null && api.Scheme == Uri.UriSchemeHttp;
        }

        public bool Learned { get { lock (this) return _hosts.Length > 0; } }

        /// <summary>
        /// A copy is returned, so callers cannot alter the live list.
        /// </summary>
        public string[] Hosts { get { lock (this) return (string[])_hosts.Clone(); } }

        public bool Allowed(Uri u) {
            if (!AppWeb.IsWebUri(u)) return false;
            string host = u.Host.ToLowerInvariant();
            // The API host is allowed over https, and over http only when the configured base
            // itself is http.
            if (host.Length > 0 && host == _apiHost) return u.Scheme == Uri.UriSchemeHttps || _apiIsHttp;
            // Announced hosts are allowed over https only.
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            lock (this) return Array.IndexOf(_hosts, host) >= 0;
        }

        /// <summary>Replace the host list; returns the number kept, or -1 when the value is not a list.</summary>
        public int Learn(object openHosts) {
            object[] arr = openHosts as object[];
            if (arr == null) return -1;
            List<string> hosts = new List<string>();
            foreach (object o in arr) {
                string h = o as string;
                if (h == null) continue;
                h = h.ToLowerInvariant();
                // Only lowercase letters, digits, dots and hyphens are allowed: no port, scheme or
                // wildcard.
                if (RpcArgs.FullMatch(HostPattern, h) && !hosts.Contains(h)) {
                    hosts.Add(h);
                    if (hosts.Count >= MaxHosts) break;
                }
            }
            lock (this) _hosts = hosts.ToArray();
            return hosts.Count;
        }
    }

    /// <summary>An IProgress that reports on the calling thread and never lets the callback throw.</summary>
    internal sealed class SyncProgress<T> : IProgress<T> {
        private readonly Action<T> _a;

        public SyncProgress(Action<T> a) { _a = a; }

        /// <summary>
        /// The callback runs synchronously on the reporting thread. Its exceptions are logged,
        /// never rethrown.
        /// </summary>
        public void Report(T value) {
            try { if (_a != null) _a(value); }
            catch (Exception ex) { Log.Warn("net: progress callback failed: {0}", ex.GetType().Name); }
        }
    }
}
