using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FenviZa.Client.Net;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    // The bridge methods of the client's local seam, over the generic NetCore channel. Every request is
    // a server-relative path through NetCore; only a validated job id goes into the path. A package
    // reply's body is zeroed right after it has been parsed.
    internal sealed class LocalApi
    {
        // The largest JSON reply this channel delivers inline; start/resume packages get a larger cap.
        public const long JsonMax = 1L << 22;
        /// <summary>
        /// JsonMax is 4,194,304 bytes (4 MiB) and PackageMax is 50,331,648 bytes (48 MiB). A reply
        /// over its cap is the NetCore fetch's to reject.
        /// </summary>
        public const long PackageMax = 48L << 20;

        // Room for the server's wait before it answers a start or resume.
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(120);

        // Input download timeout.
        private static readonly TimeSpan InputTimeout = TimeSpan.FromSeconds(120);

        // The connection is looked up at CALL time, not captured at construction: the NetCore may be
        // replaced or torn down between sessions.
        private readonly Func<NetCore> _net;
        public LocalApi(Func<NetCore> net)
        {
            if (net == null) throw new ArgumentNullException(nameof(net));
            _net = net;
        }
        private NetCore Net
        {
            get
            {
                // The delegate runs on every access, so each request sees the current NetCore.
                var n = _net();
                // No session ⇒ no channel: a typed "offline" error beats an NRE.
                if (n == null) throw new BridgeError("offline", null);
                return n;
            }
        }

        // ----- one place a JSON object body is serialized ------------------------------------------
        private static string Ser(object o)
        {
            // Size is capped on the reply side, not here. An object nested deeper than 64 levels
            // fails to serialize.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            return ser.Serialize(o);
        }

        // The ONE body-carrying seam call: builds the request and fetches the reply under the given cap.
        private async Task<NetReply> SendAsync(string method, string path, object body, TimeSpan timeout,
            long max, CancellationToken ct)
        {
            var call = new NetCall();
            call.Method = method; call.Path = path;
            // A null body sends no content at all, not a JSON null.
            if (body != null) call.Content = NetCore.JsonContent(Ser(body));
            call.Timeout = timeout;
            return await Net.FetchAsync(call, max, ct).ConfigureAwait(false);
        }
        // A 2xx reply that did not parse to a JSON object is a typed seam fault.
        private static Dictionary<string, object> Ok(NetReply r, string what)
        {
            if (r.Status < 200 || r.Status > 299) throw Error(r, what);
            var o = NetJson.ParseObject(r.Text);
            if (o == null) throw new LocalApiError(what + " (body)", r.Status, null, null);
            return o;
        }
        // A non-2xx envelope (the one server-error envelope the shared reader knows) → a typed seam
        // error; a body that is not that envelope is still the seam's to type.
        private static LocalApiError Error(NetReply r, string what)
        {
            string code; IDictionary<string, object> err;
            // A body that is not the known envelope still yields a LocalApiError, with only the
            // status and null code and details.
            if (!ServerErrors.TryEnvelope(r, out code, out err)) { code = null; err = null; }
            return new LocalApiError(what, r.Status, code, err);
        }
        private static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            // Keys and values alternate. An odd trailing key is dropped, a repeated key keeps its
            // last value, and a non-string key throws InvalidCastException.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        // GET /jobs/{id} → the job row.
        public async Task<Dictionary<string, object>> JobAsync(string jobId, CancellationToken ct)
        {
            var r = await SendAsync("GET", JobPath(jobId, ""), null, NetCore.DefaultTimeout, JsonMax, ct)
                .ConfigureAwait(false);
            return Ok(r, "job");
        }

        // L2: POST /exec (pinning the switch) → the echoed applied switch.
        public async Task<string> SetExecAsync(string jobId, string exec, CancellationToken ct)
        {
            // Only "cloud" or "local" is ever posted: an unchecked string would otherwise read back as
            // applied when the reply carries no exec field.
            if (exec != "cloud" && exec != "local")
                throw new ArgumentException("exec");
            var r = await SendAsync("POST", JobPath(jobId, "/exec"), D("exec", exec), NetCore.DefaultTimeout,
                JsonMax, ct).ConfigureAwait(false);
            var o = Ok(r, "L2");
            // If the reply yields no exec value, the requested switch is returned as applied.
            return KJson.Str(KJson.At(o, "exec")) ?? exec; // the spelled switch actually applied
        }

        // L3: GET /local → the local state doc.
        public async Task<Dictionary<string, object>> LocalStateAsync(string jobId, CancellationToken ct)
        {
            var r = await SendAsync("GET", JobPath(jobId, "/local"), null, NetCore.DefaultTimeout, JsonMax, ct)
                .ConfigureAwait(false);
            return Ok(r, "L3");
        }

        // L4: POST /local/start → the validated package.
        public async Task<LocalPackage> StartAsync(string jobId, Dictionary<string, object> body,
            CancellationToken ct)
        {
            var r = await SendAsync("POST", JobPath(jobId, "/local/start"), body, StartTimeout, PackageMax, ct)
                .ConfigureAwait(false);
            return Package(r, "L4", false);
        }

        // L5: POST /local/resume {run_id, thread, reason} → the (lite) continuation package. reason is
        // exactly token|crash.
        public async Task<LocalPackage> ResumeAsync(string jobId, string runId, string threadId, string reason,
            CancellationToken ct)
        {
            // Both arguments are checked before any request is sent, so a bad reason never reaches
            // the server.
            if (reason != "token" && reason != "crash") throw new ArgumentException("reason");
            // The thread carries only a bare UUID id; any other value sends no thread at all.
            object thr = threadId != null && RpcArgs.FullMatch(
                    "^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$", threadId)
                ? (object)D("id", threadId)
                : null;
            var r = await SendAsync("POST", JobPath(jobId, "/local/resume"),
                D("run_id", runId, "thread", thr, "reason", reason),
                StartTimeout, PackageMax, ct).ConfigureAwait(false);
            // Only a token resume is parsed as a lite package; a crash resume must carry a full
            // package.
            return Package(r, "L5", reason == "token");
        }
        private static LocalPackage Package(NetReply r, string what, bool lite)
        {
            // Every path out — typed failure, malformed container, or success — zeroes the reply body.
            try
            {
                // These are the same status and JSON-object checks as Ok, repeated inside the try
                // so the finally also zeroes the body when they throw.
                if (r.Status < 200 || r.Status > 299) throw Error(r, what);
                var o = NetJson.ParseObject(r.Text);
                if (o == null) throw new LocalApiError(what + " (body)", r.Status, null, null);
                try { return LocalPackage.Parse(o, lite); }
                // A shape fault is logged and rethrown as a typed seam error.
                catch (FormatException e)
                {
                    Log.Warn("local-api: {0}: {1}", what, e.Message);
                    throw new LocalApiError(what + " (shape)", r.Status, null, null);
                }
            }
            finally { if (r.Body != null) Array.Clear(r.Body, 0, r.Body.Length); }
        }

        // L6: POST /local/heartbeat {run_id, phase, turn} → the lease renewal reply.
        public async Task<Dictionary<string, object>> HeartbeatAsync(string jobId, string runId, string phase,
            int turn, CancellationToken ct)
        {
            // turn clamps to 0..1000.
            var r = await SendAsync("POST", JobPath(jobId, "/local/heartbeat"),
                D("run_id", runId, "phase", phase, "turn", Math.Max(0, Math.Min(1000, turn))),
                NetCore.DefaultTimeout, JsonMax, ct).ConfigureAwait(false);
            return Ok(r, "L6");
        }

        // L7: POST /local/note {run_id, kind, text?} — text rides only on "steer" and "continue" notes.
        public async Task NoteAsync(string jobId, string runId, string kind, string text, CancellationToken ct)
        {
            var body = D("run_id", runId, "kind", kind);
            // Text is dropped when it is empty or when the kind is anything other than steer or
            // continue.
            if (!string.IsNullOrEmpty(text) && (kind == "steer" || kind == "continue")) body["text"] = text;
            var r = await SendAsync("POST", JobPath(jobId, "/local/note"), body, NetCore.DefaultTimeout,
                JsonMax, ct).ConfigureAwait(false);
            Ok(r, "L7");
        }

        // L8: GET /local/input/{name}?run_id= → the input stream. The spec's url must be this job's own
        // input route. The response is streamed, not buffered, and handed over with the body: its owner
        // releases it; on any failure before the handover it is disposed here.
        public async Task<InputBody> FetchInputAsync(string jobId, InputSpec spec, long offset, CancellationToken ct)
        {
            if (spec == null || spec.Url == null) throw new IOException("L8: no url");
            // The url has to begin with exactly this job's input route plus "?run_id=", compared
            // ordinally. Everything after the prefix is taken as the run id.
            string prefix = "/api/client/v1/jobs/" + jobId + "/local/input/" + spec.Name + "?run_id=";
            if (!spec.Url.StartsWith(prefix, StringComparison.Ordinal))
                throw new IOException("L8: url is not this job's input");
            string runId = spec.Url.Substring(prefix.Length);
            // The run id must be exactly 32 lowercase hex characters with nothing after it, so no
            // extra query parameter can ride along.
            if (!RpcArgs.FullMatch("^[0-9a-f]{32}$", runId)) throw new IOException("L8: url run_id");
            var call = new NetCall();
            call.Method = "GET"; call.Path = JobPath(jobId, "/local/input/" + spec.Name);
            call.Query = NetCore.Q("run_id", runId); call.Timeout = InputTimeout;
            // An offset of 0 or less sends no Range header, so the whole input is requested.
            if (offset > 0) call.Range = "bytes=" + offset.ToString(CultureInfo.InvariantCulture) + "-";
            var s = await Net.SendStreamAsync(call, ct).ConfigureAwait(false);
            // This stays false until the body has been handed over, so any throw before that point
            // disposes the live response.
            bool keep = false;
            try
            {
                // Only 200 and 206 are accepted; any other status is an IOException, not a
                // LocalApiError.
                if (s.Status != 200 && s.Status != 206) throw new IOException("L8: HTTP " + s.Status.ToString(CultureInfo.InvariantCulture));
                var body = new InputBody();
                body.Body = await s.Message.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // A 200 to a ranged request carries the whole input, so Start falls back to 0. For
                // example, offset 1000 answered with 200 gives Start 0, and the reader must write
                // from byte 0 rather than append.
                body.Start = s.Status == 206 ? offset : 0;
                body.Owner = s;
                keep = true;    // clean handover: the body's owner now owns the release of the live
                return body;    // response; the finally will not dispose it
            }
            finally { if (!keep) s.Dispose(); }
        }

        // L11: POST /local/result → the server's reply doc.
        public async Task<object> ResultAsync(string jobId, Dictionary<string, object> body, CancellationToken ct)
        {
            // A result post gets the same 120-second room as start and resume, not the default
            // timeout.
            var r = await SendAsync("POST", JobPath(jobId, "/local/result"), body, TimeSpan.FromSeconds(120),
                JsonMax, ct).ConfigureAwait(false);
            return Ok(r, "L11");
        }

        // L12: POST /local/abort {run_id, reason, fallback}. On a server error this throws rather than
        // returning the error doc, so an unacknowledged abort is never taken for a successful one.
        public async Task<Dictionary<string, object>> AbortAsync(string jobId, string runId, string reason,
            string fallback, CancellationToken ct)
        {
            var r = await SendAsync("POST", JobPath(jobId, "/local/abort"),
                D("run_id", runId, "reason", reason, "fallback", fallback),
                NetCore.DefaultTimeout, JsonMax, ct).ConfigureAwait(false);
            return Ok(r, "L12");
        }

        // POST /jobs/{id}/cancel. The reply body is dropped.
        public async Task CancelAsync(string jobId, CancellationToken ct)
        {
            var r = await SendAsync("POST", JobPath(jobId, "/cancel"), null, NetCore.DefaultTimeout, JsonMax, ct)
                .ConfigureAwait(false);
            Ok(r, "cancel"); // a non-2xx close is still a typed seam fault, not swallowed
        }

        // GET /config → the server's feature-flag record.
        public async Task<Dictionary<string, object>> ConfigAsync(CancellationToken ct)
        {
            // This path is not job-scoped, so no id check applies.
            var r = await SendAsync("GET", "/config", null, NetCore.DefaultTimeout, JsonMax, ct)
                .ConfigureAwait(false);
            return Ok(r, "config");
        }

        // Only a 32-hex job id ever goes into a path.
        private static string JobPath(string jobId, string tail)
        {
            // Only lowercase hex is accepted: "ABC…" with 32 uppercase characters is rejected,
            // although the same id in lowercase passes.
            if (jobId == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", jobId)) throw new ArgumentException("jobId");
            return "/jobs/" + jobId + tail;
        }
    }
}
