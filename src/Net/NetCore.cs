/*
 * Owns the HTTP client for the configured API base and the signed-in session. Send and FetchAsync
 * go through SendStreamAsync, which builds the URI under the API prefix, attaches headers and the
 * bearer token from NewRequest, and returns once response headers arrive. FetchAsync then reads
 * the body under a byte cap and whatever remains of the call's timeout. Any 401 goes to
 * HandleUnauthorized, which ends the session only if it still holds the token that request sent.
 * Session fields live under _authGate and in a ProtectedData-encrypted file under the root, while
 * a separate lock serialises edits of the stored state document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Net
{
    internal sealed class NetCore : IApi
    {
        /// <summary>
        /// Prefixed to every request path in BuildUri.
        /// </summary>
        public const string ApiPrefix = "/api/client/v1";
        /// <summary>
        /// Shape a saved session token must have; LoadSaved rejects a file whose token does not
        /// match.
        /// </summary>
        public const string TokenPattern = @"^wtmc1_[A-Za-z0-9_-]{43}$";
        public const string AuthFile = "auth.bin";
        /// <summary>
        /// 4 MiB cap on reply bodies read through Send.
        /// </summary>
        public const long MaxJsonBytes = 4 * 1024 * 1024;

        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Passed to both Protect and Unprotect, so the auth file can only be unprotected with this
        /// same value for the same Windows user.
        /// </summary>
        private static readonly byte[] Entropy =
            System.Text.Encoding.UTF8.GetBytes("FenviZa.client.auth.v1");

        private readonly ShellContext _ctx;
        private readonly ShellConfig _cfg;
        private readonly HttpClient _http;
        private readonly HttpClientHandler _handler;
        private readonly Uri _base;
        /// <summary>
        /// Why CheckBase refused the configured base; used only for the constructor's log line.
        /// </summary>
        private readonly string _baseError;
        private readonly HostPolicy _policy;

        /// <summary>
        /// Guards the four session fields together with writes and deletes of the auth file, so
        /// readers never see a half-updated session.
        /// </summary>
        private readonly object _authGate = new object();
        private string _token;
        private string _tokenId;
        private string _uid;
        private string _name;

        /// <summary>
        /// Serialises WithState so two read-modify-write passes over the stored state cannot
        /// interleave and lose an edit.
        /// </summary>
        private readonly object _stateGate = new object();

        /// <summary>
        /// When set, replaces the timeout of any call still using DefaultTimeout; calls with their
        /// own timeout keep it.
        /// </summary>
        internal TimeSpan? TimeoutOverride;

        public NetCore(ShellContext ctx, ShellConfig cfg)
        {
            if (ctx == null) { throw new ArgumentNullException("ctx"); }
            _ctx = ctx;
            // A null config falls back to the default API base.
            _cfg = cfg ?? new ShellConfig(ShellConfig.DefaultApiBase, Build.Flavor, false);
            _base = CheckBase(_cfg.ApiBase, out _baseError);
            _policy = new HostPolicy(_cfg.ApiBase);

            _handler = new HttpClientHandler();
            // With redirects off, a 3xx comes back as the reply itself; with decompression off,
            // the byte cap and the Content-Length comparison in ReadBodyAsync count the bytes as
            // sent.
            _handler.UseCookies = false;
            _handler.AllowAutoRedirect = false;
            _handler.AutomaticDecompression = DecompressionMethods.None;
            _handler.UseDefaultCredentials = false;
            _handler.PreAuthenticate = false;
            // true: disposing the client also disposes the handler.
            _http = new HttpClient(_handler, true);
            // Per-call cancel token owns the timeout; HttpClient.Timeout stays infinite.
            _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            _http.DefaultRequestHeaders.ExpectContinue = false;

            if (_base != null)
            {
                // Raises the connection limit for the API host to 8; any failure is ignored.
                try { System.Net.ServicePointManager.FindServicePoint(_base).ConnectionLimit = 8; }
                catch { /* best effort */ }
            }
            else
            {
                // Construction still succeeds; BuildUri then throws offline for every request.
                Log.Error("net: API base refused ({0}); every request will fail as offline", _baseError);
            }
        }

        public ShellContext Ctx { get { return _ctx; } }
        public ShellConfig Config { get { return _cfg; } }
        public HostPolicy Policy { get { return _policy; } }
        internal HttpClientHandler HandlerForTests { get { return _handler; } }
        public Uri Base { get { return _base; } }

        /// <summary>Refuse cleartext except loopback; refuse anything with more than
        /// scheme/host/port. Anything else would let a configured URL smuggle a
        /// path under the session bearer.</summary>
        public static Uri CheckBase(string apiBase, out string why)
        {
            // For example, an https base with only host and port passes, one with a path such as
            // /api, a query or user info is refused, and plain http passes only for a loopback
            // host.
            why = null;
            Uri u = AppWeb.TryUri(apiBase);
            if (u == null) { why = "not an absolute URL"; return null; }
            bool odd = !string.IsNullOrEmpty(u.UserInfo)
                || (u.AbsolutePath != "/" && u.AbsolutePath.Length > 0)
                || u.Query.Length > 0 || u.Fragment.Length > 0;
            if (odd) { why = "only scheme://host[:port] is allowed"; return null; }
            if (u.Scheme == Uri.UriSchemeHttps) { return u; }
            if (u.Scheme == Uri.UriSchemeHttp && (u.IsLoopback || u.Host == "127.0.0.1"
                || u.Host == "localhost" || u.Host == "[::1]"))
            {
                return u;
            }
            why = "plain http is only allowed for a loopback server";
            return null;
        }

        /// <summary>
        /// Session getters read under _authGate; name and user id report null whenever no token is
        /// held.
        /// </summary>
        public bool SignedIn { get { lock (_authGate) { return _token != null; } } }
        public string UserName { get { lock (_authGate) { return _token != null ? _name : null; } } }
        public string UserIdOfSession { get { lock (_authGate) { return _token != null ? _uid : null; } } }
        internal string TokenForTests { get { lock (_authGate) { return _token; } } }

        private string AuthPath { get { return _ctx.Paths.Under(_ctx.Paths.Root, AuthFile); } }

        /// <summary>
        /// Restores the session from the protected auth file at startup. Any failure (unprotecting,
        /// parsing, or a token or user id of the wrong shape) is logged by exception type only and
        /// the file is deleted, leaving the client signed out. Name and token id are not checked.
        /// </summary>
        public void LoadSaved()
        {
            string p = AuthPath;
            if (!System.IO.File.Exists(p)) { return; }
            try
            {
                byte[] plain = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser);
                Dictionary<string, object> o = NetJson.ParseObject(System.Text.Encoding.UTF8.GetString(plain));
                // Clears the decrypted bytes once parsed; the strings built from them remain.
                Array.Clear(plain, 0, plain.Length);
                string token = o == null ? null : NetJson.Str(o, "token");
                string uid = o == null ? null : NetJson.Str(o, "uid");
                string name = o == null ? null : NetJson.Str(o, "name");
                string tokenId = o == null ? null : NetJson.Str(o, "token_id");
                if (token == null || !RpcArgs.FullMatch(TokenPattern, token)
                    || uid == null || !RpcArgs.FullMatch(@"^[0-9a-f]{32}$", uid))
                {
                    throw new System.IO.InvalidDataException("auth.bin content");
                }
                lock (_authGate)
                {
                    _token = token;
                    _uid = uid;
                    _name = name;
                    _tokenId = tokenId;
                }
                _ctx.SetUser(uid, name);
                Log.Write("auth: session restored");
            }
            catch (Exception ex)
            {
                Log.Warn("auth: saved session unusable ({0}), removed", ex.GetType().Name);
                TryDelete(p);
            }
        }

        // ---------- sign-in bookkeeping ----------

        public string StartSession(string token, string tokenId, string uid, string name)
        {
            // Writes the protected file inside _authGate before swapping the fields, so if the
            // write throws, the old session stays both on disk and in memory. Returns the token it
            // replaced, or null. Arguments are stored as given; LoadSaved applies its shape checks
            // on the next start.
            var ser = new JavaScriptSerializer();
            var o = new Dictionary<string, object>();
            // v is written into the record, but LoadSaved does not read it.
            o["v"] = 1; o["token"] = token; o["token_id"] = tokenId; o["uid"] = uid; o["name"] = name;
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(ser.Serialize(o));
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            Array.Clear(plain, 0, plain.Length);
            string previous;
            lock (_authGate)
            {
                AtomicFile.WriteAllBytes(AuthPath, protectedBytes);
                previous = _token;
                _token = token;
                _tokenId = tokenId;
                _uid = uid;
                _name = name;
            }
            _ctx.SetUser(uid, name);
            return previous;
        }

        /// <summary>Drop the local session and say <c>auth signedIn=false</c> once.
        /// Idempotent: a second call from the other dying channel finds nothing and
        /// stays silent, so logout dispatches exactly one event.
        /// <paramref name="onlyIfToken"/> is the compare-and-erase guard: a completion
        /// from a channel that died at revocation time carries the token it
        /// authenticated with; if that token has since been replaced (a newer
        /// sign-in) the call is a no-op.</summary>
        public bool EndSession(string reason, string onlyIfToken)
        {
            bool had;
            lock (_authGate)
            {
                // A null onlyIfToken always clears. For example, a 401 for token A that arrives
                // after a new sign-in set token B returns false here and leaves B signed in.
                if (onlyIfToken != null && !string.Equals(onlyIfToken, _token, StringComparison.Ordinal))
                {
                    return false;
                }
                had = _token != null;
                _token = null;
                _tokenId = null;
                _uid = null;
                _name = null;
                // The file is deleted inside the lock, so a concurrent StartSession cannot write a
                // new file that this delete then removes.
                TryDelete(AuthPath);
            }
            _ctx.SetUser(null, null);
            var data = new Dictionary<string, object>();
            data["signedIn"] = false;
            data["reason"] = reason;
            // Quiet stale failures (another channel already finished the job)
            // must not clobber a UI that signed in again in the meantime.
            if (had || reason == "logout")
            {
                // An explicit logout emits even when no session was held, so the UI still hears
                // the sign-out.
                _ctx.Emit("auth", data);
            }
            Log.Write("auth: signed out ({0})", reason);
            return had;
        }

        /// <summary>
        /// StartSession emits nothing, so the sign-in event is sent separately through this method.
        /// </summary>
        public void EmitSignedIn()
        {
            var data = new Dictionary<string, object>();
            data["signedIn"] = true;
            data["reason"] = "login";
            _ctx.Emit("auth", data);
        }

        // ---------- 401 handling ----------

        public void HandleUnauthorized(NetReply r)
        {
            // Only 401 replies to requests that actually sent a token count, so an unauthenticated
            // call cannot end a session. The server's error code sets the reason, with anything
            // other than token_expired or token_revoked reported as unauthorized.
            if (r == null || r.Status != 401 || r.TokenUsed == null) { return; }
            string code = ServerErrors.CodeOf(r);
            string reason = (code == "token_expired" || code == "token_revoked") ? code : "unauthorized";
            // Compare-and-erase against the token this request authenticated
            // with: a 401 from a request that started as a previous session
            // must not sign out a session that signed in again after it.
            EndSession(reason, r.TokenUsed);
        }

        /// <summary>
        /// A failed delete is logged with the file name and exception type, not the full path.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (System.IO.File.Exists(path)) { System.IO.File.Delete(path); } }
            catch (Exception ex) { Log.Warn("auth: could not delete {0}: {1}", System.IO.Path.GetFileName(path), ex.GetType().Name); }
        }

        // ---------- state ----------

        /// <summary>Serialised read-modify-write over the stored state object.
        /// <paramref name="edit"/> may change the doc and returns true to write it;
        /// a read-only caller passes null.
        /// <paramref name="read"/> projects the doc into what the call returns.</summary>
        public T WithState<T>(Func<Dictionary<string, object>, T> read, Func<Dictionary<string, object>, bool> edit)
        {
            // A store read that throws is logged and treated as empty, as is text that does not
            // parse to an object. An edit returning true then writes a document built from
            // scratch. read runs after the write, on the edited doc, still inside the lock.
            lock (_stateGate)
            {
                string raw = null;
                try { raw = _ctx.Store.Read("state"); }
                catch (Exception ex) { Log.Warn("state: unreadable ({0})", ex.GetType().Name); }
                Dictionary<string, object> doc = NetJson.ParseObject(raw) ?? new Dictionary<string, object>(StringComparer.Ordinal);
                if (edit != null && edit(doc))
                {
                    _ctx.Store.Write("state", new JavaScriptSerializer().Serialize(doc));
                }
                return read != null ? read(doc) : default(T);
            }
        }

        public string DeviceId()
        {
            // Returns the stored 32-hex id, or creates and saves one when it is missing or
            // malformed; Guid "N" format is 32 lowercase hex digits, so it passes this check next
            // time. Because read sees the doc after the edit, the new id is returned on the first
            // call.
            return WithState(
                doc => NetJson.Str(doc, "device_id"),
                doc => {
                    string cur = NetJson.Str(doc, "device_id");
                    if (cur != null && RpcArgs.FullMatch(@"^[0-9a-f]{32}$", cur)) { return false; }
                    doc["device_id"] = Guid.NewGuid().ToString("N");
                    return true;
                });
        }

        /// <summary>Sign-in device label: the machine name minus control, format,
        /// surrogate, private-use and unassigned characters, trimmed,
        /// length-capped.</summary>
        public static string DeviceName()
        {
            // Keeps at most 64 characters before trimming; e.g. a name containing a tab and a
            // trailing space comes back without the tab and trimmed, and an empty result becomes
            // the fixed fallback label.
            string raw;
            try { raw = System.Environment.MachineName; }
            catch { raw = null; }
            var sb = new StringBuilder();
            foreach (char c in raw ?? "")
            {
                UnicodeCategory cat = char.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.Control || cat == UnicodeCategory.Format
                    || cat == UnicodeCategory.Surrogate || cat == UnicodeCategory.PrivateUse
                    || cat == UnicodeCategory.OtherNotAssigned)
                {
                    continue;
                }
                sb.Append(c);
                if (sb.Length >= 64) { break; }
            }
            string name = sb.ToString().Trim();
            return name.Length > 0 ? name : "Windows PC";
        }

        // ---------- bridge path ----------

        /// <summary>The ordinary path: parsed request, 30 s cap, the 4 MiB body
        /// cap. Every non-2xx answer is returned, not thrown; transport failures
        /// and refusals are.</summary>
        public async Task<ApiResult> Send(
            string method, string path, string query, string jsonBody, CancellationToken ct)
        {
            var call = new NetCall();
            call.Method = method;
            call.Path = path;
            call.Query = query;
            // Only GET /hello goes out without the bearer; any other call through Send needs a
            // session and fails with not_signed_in otherwise.
            call.Auth = !(method == "GET" && path == "/hello");
            if (jsonBody != null) { call.Content = JsonContent(jsonBody); }
            NetReply r = await FetchAsync(call, MaxJsonBytes, ct).ConfigureAwait(false);
            var res = new ApiResult();
            res.Status = r.Status;
            res.Body = r.Text;
            res.Date = r.Date;
            // Retry seconds are computed only for 429; every other status reports 0.
            res.RetryAfter = r.Status == 429 ? RetryAfterOf(r) : 0;
            return res;
        }

        /// <summary>UTF-8 without BOM, <c>Content-Type: application/json</c> (the
        /// server rejects other media types with 415).</summary>
        public static HttpContent JsonContent(string json)
        {
            // A null JSON string sends an empty body.
            var c = new StringContent(json ?? "", new System.Text.UTF8Encoding(false));
            c.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            c.Headers.ContentType.CharSet = "utf-8";
            return c;
        }

        /// <summary>Whole seconds from a <c>Retry-After</c> header, else the
        /// envelope's <c>retry_after</c>, else 60.</summary>
        public static int RetryAfterOf(NetReply r)
        {
            // RetryAfterHeader is -1 when the header is missing or not plain whole seconds, so the
            // envelope and then 60 apply; e.g. "Retry-After: 15" gives 15, while an HTTP date
            // falls through.
            if (r.RetryAfterHeader >= 0) { return r.RetryAfterHeader; }
            string code;
            IDictionary<string, object> details;
            if (ServerErrors.TryEnvelope(r, out code, out details))
            {
                object v;
                long n;
                // Values outside 0..int.MaxValue are ignored, not clamped.
                if (details.TryGetValue("retry_after", out v) && NetJson.TryLong(v, out n) && n >= 0 && n <= int.MaxValue)
                {
                    return (int)n;
                }
            }
            return 60;
        }

        // ---------- requests ----------

        public Uri BuildUri(string path, string query)
        {
            // A base refused at construction makes every request fail as offline, the same as a
            // network outage.
            if (_base == null) { throw new BridgeError("offline", null); }
            // Paths must start with a slash, followed by 1 to 240 ASCII letters, digits or ._/-
            // characters, and contain no ".." or "//", so no segment can climb out of or restart
            // under the API prefix.
            if (path == null || !RpcArgs.FullMatch(@"^/[A-Za-z0-9._/-]{1,240}$", path)
                || path.Contains("..") || path.Contains("//"))
            {
                throw BridgeError.BadArgs("path");
            }
            if (query != null
                && (query.IndexOf('#') >= 0 || query.IndexOf(' ') >= 0 || query.Length > 2048))
            {
                throw BridgeError.BadArgs("query");
            }
            string fullPath = ApiPrefix + path;
            // Only the scheme, host and port of the base are used.
            string abs = _base.GetLeftPart(UriPartial.Authority) + fullPath + (string.IsNullOrEmpty(query) ? "" : "?" + query);
            Uri u;
            // After Uri parsing, the absolute path must equal prefix plus path exactly, so any
            // path that Uri normalises or escapes is refused instead of being sent.
            if (!Uri.TryCreate(abs, UriKind.Absolute, out u) || !string.Equals(u.AbsolutePath, fullPath, StringComparison.Ordinal))
            {
                throw BridgeError.BadArgs("path");
            }
            return u;
        }

        private HttpRequestMessage NewRequest(NetCall c, Uri u, out string tokenUsed)
        {
            tokenUsed = null;
            var req = new HttpRequestMessage(new HttpMethod(c.Method), u);
            // Every request carries the client version and language headers and asks for JSON.
            req.Headers.TryAddWithoutValidation("X-WTM-Client", "desktop/" + _ctx.Version);
            req.Headers.TryAddWithoutValidation("X-WTM-Lang", _ctx.Lang);
            req.Headers.Accept.ParseAdd("application/json");
            req.Headers.ExpectContinue = false;
            if (c.Auth)
            {
                // A call may bring its own token; otherwise the session token is read once under
                // the lock. The token actually sent is reported back as tokenUsed for the
                // compare-and-erase on 401.
                string token = c.TokenOverride;
                if (token == null)
                {
                    lock (_authGate) { token = _token; }
                }
                // The request is disposed before throwing, since the caller never receives it.
                if (token == null) { req.Dispose(); throw new BridgeError("not_signed_in", null); }
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                tokenUsed = token;
            }
            if (c.IdempotencyKey != null) { req.Headers.TryAddWithoutValidation("Idempotency-Key", c.IdempotencyKey); }
            if (c.Range != null) { req.Headers.TryAddWithoutValidation("Range", c.Range); }
            if (c.IfRange != null) { req.Headers.TryAddWithoutValidation("If-Range", c.IfRange); }
            if (c.Content != null) { req.Content = c.Content; }
            return req;
        }

        /// <summary>Headers arrive as SOON AS THEY DO, not after the body: a
        /// chunked 5 GiB no-length download must not sit unreported for the whole
        /// transfer. The caller binds <paramref name="ct"/> to its job.</summary>
        public async Task<NetStream> SendStreamAsync(NetCall c, CancellationToken ct)
        {
            Uri u = BuildUri(c.Path, c.Query);
            string usedToken;
            HttpRequestMessage req = NewRequest(c, u, out usedToken);
            // The override only replaces the default; e.g. with TimeoutOverride at 5 s a default
            // 30 s call waits 5 s, but a call set to 120 s keeps 120 s.
            TimeSpan timeout = TimeoutOverride.HasValue && c.Timeout == DefaultTimeout
                ? TimeoutOverride.Value : c.Timeout;
            using (var timeoutCts = new CancellationTokenSource())
            {
                // The timeout deadline belongs to the whole round trip, response
                // headers included: a connect the firewall black-holes must not
                // sit until the OS timeout just because the caller bound ct late.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token))
                {
                    timeoutCts.CancelAfter(timeout);
                    HttpResponseMessage resp = null;
                    Exception sendEx = null;
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        // ResponseHeadersRead returns with the body unread; the
                        // caller disposes the message when the job is over.
                        resp = await _http
                            .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Send failures are captured so cleanup and classification happen outside
                        // the catch.
                        sendEx = ex;
                    }
                    if (sendEx != null)
                    {
                        req.Dispose();
                        // Caller cancellation surfaces as cancellation; a timeout or network error
                        // becomes offline, and only exception type names are logged.
                        if (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                        Log.Write("net: {0} {1} -> offline ({2}{3})",
                            c.Method, LogPath(c.Path),
                            timeoutCts.IsCancellationRequested ? "timeout" : sendEx.GetType().Name,
                            InnerName(sendEx));
                        throw new BridgeError("offline", null);
                    }
                    Log.Write("net: {0} {1} -> {2} ({3} ms)", c.Method, LogPath(c.Path), (int)resp.StatusCode, sw.ElapsedMilliseconds);
                    // The caller owns the returned message and must dispose it; FetchAsync does
                    // this with using.
                    var ns = new NetStream();
                    ns.Message = resp;
                    ns.Status = (int)resp.StatusCode;
                    ns.TokenUsed = usedToken;
                    return ns;
                }
            }
        }

        public async Task<NetReply> FetchAsync(NetCall c, long maxBytes, CancellationToken ct)
        {
            // One timeout covers headers and body: the body read gets what remains after
            // SendStreamAsync, but at least 1 s; e.g. headers arriving 28.5 s into a 30 s timeout
            // leave 1.5 s, and after 29.8 s the body still gets 1 s.
            TimeSpan timeout = TimeoutOverride.HasValue && c.Timeout == DefaultTimeout
                ? TimeoutOverride.Value : c.Timeout;
            var sw = Stopwatch.StartNew();
            NetStream ns = await SendStreamAsync(c, ct).ConfigureAwait(false);
            using (ns)
            {
                var reply = new NetReply();
                reply.Status = ns.Status;
                reply.TokenUsed = ns.TokenUsed;
                reply.Date = HeaderValue(ns.Message, "Date");
                reply.RetryAfterHeader = RetryAfterSeconds(ns.Message);
                TimeSpan remaining = timeout - sw.Elapsed;
                if (remaining < TimeSpan.FromSeconds(1)) { remaining = TimeSpan.FromSeconds(1); }
                reply.Body = await ReadBodyAsync(ns.Message, maxBytes, remaining, ct).ConfigureAwait(false);
                // 401 handling runs after the body is read, so HandleUnauthorized can see the
                // server's error code; the reply is still returned to the caller.
                if (reply.Status == 401) { HandleUnauthorized(reply); }
                return reply;
            }
        }

        private async Task<byte[]> ReadBodyAsync(
            HttpResponseMessage resp, long maxBytes, TimeSpan timeout, CancellationToken ct)
        {
            // No content yields an empty body.
            if (resp.Content == null) { return new byte[0]; }
            long? declared = resp.Content.Headers.ContentLength;
            // A declared length over the cap is refused before reading; bodies without a declared
            // length are checked as bytes arrive.
            if (declared.HasValue && declared.Value > maxBytes)
            {
                throw new BridgeError("io_error", null);
            }
            using (var timeoutCts = new CancellationTokenSource())
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token))
            {
                timeoutCts.CancelAfter(timeout);
                // Stopping the transfer frees the connection at once; never linger.
                using (cts.Token.Register(() => { try { resp.Dispose(); } catch { } }))
                {
                    var ms = new System.IO.MemoryStream();
                    Exception copyEx = null;
                    try
                    {
                        using (System.IO.Stream s = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            byte[] buf = new byte[81920];
                            int have;
                            while ((have = await s.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                            {
                                // Checked before writing, so the buffer never exceeds maxBytes;
                                // e.g. with maxBytes 100 and 90 bytes read, a further 20-byte
                                // chunk throws io_error.
                                if (ms.Length + have > maxBytes) { throw new BridgeError("io_error", null); }
                                ms.Write(buf, 0, have);
                            }
                        }
                    }
                    catch (BridgeError) { throw; }
                    catch (Exception ex) { copyEx = ex; }
                    // The cap's BridgeError passes through unchanged; any other read failure
                    // becomes cancellation if the caller cancelled, else offline.
                    if (copyEx != null)
                    {
                        if (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                        Log.Write("net: response body broken off ({0})",
                            timeoutCts.IsCancellationRequested ? "timeout" : copyEx.GetType().Name);
                        throw new BridgeError("offline", null);
                    }
                    // A body shorter or longer than the declared Content-Length is treated as a
                    // broken transfer (offline) rather than returned.
                    if (declared.HasValue && ms.Length != declared.Value)
                    {
                        throw new BridgeError("offline", null);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Looks in the response headers first, then the content headers; only the first value is
        /// returned, cut to 64 characters.
        /// </summary>
        public static string HeaderValue(HttpResponseMessage m, string name)
        {
            if (m == null) { return null; }
            IEnumerable<string> values;
            if (m.Headers.TryGetValues(name, out values)
                || (m.Content != null && m.Content.Headers.TryGetValues(name, out values)))
            {
                foreach (string v in values)
                {
                    return v == null ? null : (v.Length > 64 ? v.Substring(0, 64) : v);
                }
            }
            return null;
        }

        /// <summary>HTTP-date values are deliberately unsupported: whole seconds only.</summary>
        private static int RetryAfterSeconds(HttpResponseMessage m)
        {
            // Accepts only non-negative whole seconds, with no sign or inner spaces
            // (NumberStyles.None after Trim); -1 means none.
            string v = HeaderValue(m, "Retry-After");
            long n;
            if (v != null && long.TryParse(v.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n)
                && n >= 0 && n <= int.MaxValue)
            {
                return (int)n;
            }
            return -1;
        }

        /// <summary>Log paths never carry query strings (codes, prefill markers);
        /// paths are tiny here, but cap anyway so one path cannot balloon a line.</summary>
        private static string LogPath(string path)
        {
            if (path == null) { return "?"; }
            return path.Length <= 120 ? path : path.Substring(0, 120) + "…";
        }

        private static string InnerName(Exception ex)
        {
            // SocketException text is localized on Japanese Windows, so log the type only.
            Exception inner = ex.InnerException;
            string s = "";
            int depth = 0;
            // Walks at most three inner exceptions: a WebException shows its Status value, any
            // other exception its type name, each prefixed with " / ".
            while (inner != null && depth++ < 3)
            {
                var we = inner as System.Net.WebException;
                s += " / " + (we != null ? "WebException:" + we.Status : inner.GetType().Name);
                inner = inner.InnerException;
            }
            return s;
        }

        // ---------- helpers ----------

        /// <summary>Build <c>k=v&amp;k=v</c> from key/value pairs, escaping both.</summary>
        public static string Query(IEnumerable<KeyValuePair<string, string>> kv)
        {
            // Keys and values are percent-escaped and a null value becomes empty; no pairs yields
            // null, not an empty string, so BuildUri appends no "?". E.g. ("v","7") gives "v=7".
            if (kv == null) { return null; }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string> p in kv)
            {
                if (sb.Length > 0) { sb.Append('&'); }
                sb.Append(Uri.EscapeDataString(p.Key)).Append('=').Append(Uri.EscapeDataString(p.Value ?? ""));
            }
            return sb.Length == 0 ? null : sb.ToString();
        }

        public static string Q(string key, string value)
        {
            return Query(new[] { new KeyValuePair<string, string>(key, value) });
        }

        /// <summary>One background <c>/hello</c> so external links can leave the box
        /// without a round trip. Failure is logged and changes nothing.</summary>
        public void HelloInBackground()
        {
            // Runs on the thread pool without cancellation; every exception is caught and logged
            // by BridgeError code or exception type, so the task never faults.
            Task.Run(async () =>
            {
                try
                {
                    var call = new NetCall();
                    call.Path = "/hello";
                    call.Auth = false;
                    // 256 KiB cap for the reply; with Auth off it works while signed out.
                    NetReply r = await FetchAsync(call, 256 * 1024, CancellationToken.None).ConfigureAwait(false);
                    LearnHello(r);
                }
                catch (Exception ex)
                {
                    Log.Write("net: /hello at startup failed ({0}); external links stay limited to the server's own host",
                        ex is BridgeError ? ((BridgeError)ex).Code : ex.GetType().Name);
                }
            });
        }

        public void LearnHello(NetReply r)
        {
            // Non-200 replies, non-object JSON and a missing open_hosts key are ignored; the raw
            // value goes to HostPolicy.Learn, and a non-negative result is logged as a host count.
            if (r == null || r.Status != 200) { return; }
            Dictionary<string, object> o = NetJson.ParseObject(r.Text);
            if (o == null) { return; }
            object v;
            if (!o.TryGetValue("open_hosts", out v)) { return; }
            int n = _policy.Learn(v);
            if (n >= 0) { Log.Write("open: {0} host(s) from /hello", n); }
        }
    }
}
