using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Local {

// The loopback gateway the Codex processes talk to:
// 127.0.0.1:<port>/v1/* -> the cloud gateway. Per connection: read request
// -> gates -> send upstream -> relay -> close (Connection: close both ways).
// Upstream uses System.Net.HttpWebRequest in a dedicated connection group.
// In-place renewal serialises on a SECOND lock; the request lock never
// holds network I/O. Request bodies are Content-Length or chunked; responses
// stream back chunked (HTTP/1.1) or close-delimited (HTTP/1.0).
public sealed class LoopbackForwarder : System.IDisposable {

  public const string ConnectionGroup = "wtm-gw";

  public const int HeaderTimeoutS = 120;        // connect + response head budget
  public const int ReadWriteTimeoutS = 300;     // per read/write on either leg
  public const int RenewTimeoutS = 10;          // wait for a renewal before this
                                                 // request gives up on it
  public const int RequestHeadTimeoutS = 30;
  public const int RequestHeadDeadlineS = 10;   // the request head must arrive
                                                 // within this
  public const int PendingMaxConn = 32;         // past this, the oldest pending
                                                 // (never an authenticated one)
                                                 // is evicted
  public const int BlockBytes = 16384;           // relay block size
  public const int MaxHeaderValue = 8192;
  private const int MaxErrorBody = 1048576;      // error-body capture cap
  private const int RefusalLogsPerMinute = 20;   // refusal log lines per minute
  private const string Site = "fenviza.com";

  // Every deadline this class owns (request head, renewal wait) is
  // seconds*1000*TimeoutScale. 1 in production.
  private const double TimeoutScale = 1.0;

  // -------------------------------------------------------------------------

  private readonly string _apiBase;   // tray launch-time api base
  private readonly string _clientHeader;

  private readonly object _gate = new object();     // request reader lock (decisions, counters)
  private readonly object _renewLock = new object();  // renewal join lock: in-place
                                                       // renewal only — never
                                                       // taken while _gate is held,
                                                       // never network under _gate
  private TcpListener _listener;
  private Thread _acceptThread;
  private readonly List<Conn> _active = new List<Conn>();
  private readonly ForwarderStats _s = new ForwarderStats();
  private volatile bool _stopping;
  private bool _disposed;
  private int _port;
  private string _hostValue;          // "127.0.0.1:<port>" (Host allowlist)
  private byte[] _armHash;            // sha256(bearer bytes); null = disarmed
  private string _taskToken;
  private string _runId;
  private Uri _gwBase;
  private int _tokenGen;
  private Task<string> _pendingRenew;   // the in-flight renewal: a waiter that
                                         // timed out re-attaches here instead
                                         // of spawning a second
  private int _pendingGen;
  private long _refusalMinute;
  private int _refusalLogs;
  // Tray wiring: renewal via the tray's own bearer. Returns the new task token
  // or null (the tray names the failure reason in its own log).
  public event Func<Task<string>> Renew;
  // Log sink - tray wiring.
  internal Action<string> LogLine = delegate(string line) { Log.Write(line); };


  public LoopbackForwarder(string apiBase, string shellVersion) {
    // A null api base becomes "", which CheckGatewayBase refuses for https with "api_base".
    _apiBase = apiBase ?? "";
    // Locked vocabularies check at the producing seam (shell version), not
    // at receipt.
    _clientHeader = "desktop/" + (shellVersion != null
        && ShellVersionRx.IsMatch(shellVersion) ? shellVersion : "0.0.0");
    // Every route key is pre-filled so Paths[route.Key] never misses in Forward or Record.
    foreach (string k in ForwarderStats.PathKeys) {
      _s.Paths[k] = new ForwarderPathStats();
    }
  }

  // 0 until Start; the fixed port once bound.
  public int Port { get { lock (_gate) { return _port; } } }

  // Bind 127.0.0.1:0 and start accepting; idempotent.
  public int Start() { return Start(0); }

  // Accept-loop thread; Dispose stops the listener, which breaks the loop.
  internal int Start(int port) {
    lock (_gate) {
      if (_disposed) throw new ObjectDisposedException("LoopbackForwarder");
      // A second Start returns the bound port and ignores the port argument.
      if (_listener != null) return _port;
      TcpListener l = new TcpListener(IPAddress.Loopback, port);
      // The port is bound exclusively, so no other socket can share it.
      l.ExclusiveAddressUse = true;  // no address reuse — the port stays this process's
      l.Start(16);
      _listener = l;
      // Port 0 lets the OS pick, and the chosen port is read back here.
      _port = ((IPEndPoint)l.LocalEndpoint).Port;
      _hostValue = "127.0.0.1:" + _port.ToString(
          CultureInfo.InvariantCulture);
      _acceptThread = new Thread(AcceptLoop);
      _acceptThread.IsBackground = true;
      _acceptThread.Name = "wtm-fwd-accept";
      _acceptThread.Start();
      return _port;
    }
  }

  public void Arm(string loopbackToken) {
    if (loopbackToken == null || loopbackToken.Length < 16
        || loopbackToken.Length > MaxHeaderValue
        || !HttpMini.IsVisibleAscii(loopbackToken)) {
      throw new ArgumentException("loopback token shape", "loopbackToken");
    }
    // Only the SHA-256 of the token is kept. The hash is computed before taking _gate.
    byte[] h = Sha256(Encoding.ASCII.GetBytes(loopbackToken));
    lock (_gate) {
      if (_disposed) throw new ObjectDisposedException("LoopbackForwarder");
      _armHash = h;
    }
  }
  public void Disarm() {
    List<Conn> cs;
    // The list is copied under _gate and the kills happen outside it, keeping socket and abort
    // calls off the request lock.
    lock (_gate) { _armHash = null; cs = new List<Conn>(_active); }
    // Disarm: the token check fails for new connections and every open
    // connection is killed (its socket closed, its upstream request aborted).
    foreach (Conn c in cs) c.Kill();
  }

  // Per-run token: stamps THIS run's id on every upstream request.
  public void SetTaskToken(string token, string runId, Uri gatewayBase) {
    if (token == null || !TaskTokenRx.IsMatch(token)) {
      throw new ArgumentException("task token shape", "token");
    }
    if (runId == null || !RunIdRx.IsMatch(runId)) {
      throw new ArgumentException("run id shape", "runId");
    }
    if (gatewayBase == null) throw new ArgumentException("gateway base missing", "gatewayBase");
    string why;
    Uri b = CheckGatewayBase(gatewayBase.AbsoluteUri, _apiBase, out why);
    if (b == null) throw new ArgumentException("gateway base refused: " + why, "gatewayBase");
    lock (_gate) {
      if (_disposed) throw new ObjectDisposedException("LoopbackForwarder");
      // The generation bump invalidates any renewal started for the previous token, so its result
      // is not adopted over this one.
      _taskToken = token; _runId = runId; _gwBase = b; _tokenGen++;
    }
  }
  public void SetTaskToken(string token, string runId) {
    Uri b;
    lock (_gate) { b = _gwBase; }
    // This overload reuses the last accepted base and throws until the full overload has succeeded
    // once.
    if (b == null) throw new InvalidOperationException("no gateway base yet");
    SetTaskToken(token, runId, b);
  }
  public void ClearTaskToken() {
    // The generation is bumped here too, so a renewal that finishes after the clear is not
    // adopted.
    lock (_gate) { _taskToken = null; _tokenGen++; }
  }

  // Clears the last-outcome fields.
  public void ResetLast() {
    lock (_gate) { _s.Last = null; _s.LastStatus = 0; _s.LastCode = null;
      _s.LastBudgetReason = null; }
  }
  public bool ResponsesOk { get { lock (_gate) { return _s.ResponsesOk; } } }

  // Stop accepting, kill every open connection, close the listener; threads
  // unwind.
  public void Dispose() {
    TcpListener l; Thread th;
    lock (_gate) {
      // A second Dispose returns at once. Disarm then kills every open connection, and the
      // listener stop breaks the accept loop.
      if (_disposed) return;
      _disposed = true;
      _stopping = true;
      l = _listener;
      th = _acceptThread;
    }
    Disarm(); ClearTaskToken();
    try { if (l != null) l.Stop(); } catch (Exception) {}
    // The accept thread is not joined from itself, and the join is bounded to 2 s.
    try { if (th != null && th != Thread.CurrentThread) th.Join(2000); } catch (Exception) {}
  }
  public ForwarderStats Snapshot() {
    ForwarderStats s = new ForwarderStats();
    lock (_gate) {
      foreach (KeyValuePair<string, ForwarderPathStats> kv in _s.Paths)
        s.Paths[kv.Key] = new ForwarderPathStats {
          Requests = kv.Value.Requests, Ok = kv.Value.Ok };
      // The per-path counters are copied into new objects, so the snapshot never aliases live
      // stats.
      foreach (KeyValuePair<int, long> kv in _s.Status) s.Status[kv.Key] = kv.Value;
      s.Requests = _s.Requests;
      s.BytesUp = _s.BytesUp;
      s.BytesDown = _s.BytesDown;
      s.Renewals = _s.Renewals;
      s.RenewAttempts = _s.RenewAttempts;
      s.LateRenewals = _s.LateRenewals;
      s.Evicted = _s.Evicted;
      s.SlowHeads = _s.SlowHeads;
      s.Last = _s.Last;
      s.LastStatus = _s.LastStatus;
      s.LastCode = _s.LastCode;
      s.ResponsesOk = _s.ResponsesOk;
      s.LastBudgetReason = _s.LastBudgetReason;
      s.NoRefresh = _s.NoRefresh;
      s.BadToken = _s.BadToken;
      s.Refused = _s.Refused;
      s.OverLimit = _s.OverLimit;
      s.KernelGone = _s.KernelGone;
      s.UpstreamCut = _s.UpstreamCut;
      s.Unreachable = _s.Unreachable;
      s.Active = _active.Count;
      s.Armed = _armHash != null;
      s.HasTaskToken = _taskToken != null;
    }
    return s;
  }

  // --- helpers -------------------------------------------------------------

  public static readonly string[] RequestHeaderAllow = new string[] {
      "content-type", "accept", "user-agent", "originator", "session-id",
      "thread-id", "x-client-request-id", "x-codex-window-id",
      "x-codex-turn-metadata", "x-codex-beta-features",
      "x-codex-parent-thread-id", "x-openai-subagent",
      "x-openai-internal-codex-responses-lite", "version",
      "x-codex-image-turn-id" };
  public static readonly string[] ResponseHeaderAllow = new string[] {
      "content-type", "x-reasoning-included", "retry-after" };
  private static readonly Regex TaskTokenRx =
      new Regex("\\Awtmg1_[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);
  private static readonly Regex RunIdRx = new Regex("\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant);
  private static readonly Regex ClientVersionQueryRx =
      new Regex("\\Aclient_version=[0-9A-Za-z.\\-]{1,32}\\z", RegexOptions.CultureInvariant);
  private static readonly Regex ShellVersionRx = new Regex("\\A[0-9A-Za-z.\\-]{1,32}\\z",
      RegexOptions.CultureInvariant);
  private static readonly Regex CodeRx = new Regex("\\A[a-z][a-z0-9_]{0,63}\\z",
      RegexOptions.CultureInvariant);
  private static readonly Regex BaseUrlRx = new Regex(
      "\\Ahttps?://[^\\u0000- \\u007f/?#@\\\\]{1,260}/gw/v1\\z", RegexOptions.CultureInvariant);
  private static readonly byte[] NoRefreshBody = Encoding.ASCII.GetBytes(
      "{\"error\":{\"type\":\"wtm_local\",\"code\":\"no_refresh\"," +
      "\"message\":\"no_refresh\"}}");
  private static readonly RouteInfo[] Routes = new RouteInfo[] {
      new RouteInfo { Key = "responses", KernelPath = "/v1/responses",
          Suffix = "/responses", Method = "POST", HasBody = true },
      new RouteInfo { Key = "images_generations",
          KernelPath = "/v1/images/generations",
          Suffix = "/images/generations", Method = "POST", Image = true,
          HasBody = true },
      new RouteInfo { Key = "images_edits", KernelPath = "/v1/images/edits",
          Suffix = "/images/edits", Method = "POST", Image = true, HasBody = true },
      new RouteInfo { Key = "models", KernelPath = "/v1/models",
          Suffix = "/models", Method = "GET" },
  };
  private sealed class RouteInfo {
    public string Key;
    public string KernelPath;
    public string Suffix;
    public string Method;
    public bool Image;
    public bool HasBody;
  }

  // Gateway-base policy: http only for a loopback host and only when allowed;
  // https to the api base host (its port or 443), or to any host under the
  // site on 443. Returns null on refusal with why set.
  public static Uri CheckGatewayBase(string url, string apiBase, out string why) {
    return CheckGatewayBase(url, apiBase, Build.Dev, out why);
  }

  // allowLoopbackHttp also admits http://127.0.0.1 against a remote apiBase.
  public static Uri CheckGatewayBase(string url, string apiBase,
      bool allowLoopbackHttp, out string why) {
    why = null;
    if (url == null || !BaseUrlRx.IsMatch(url)) { why = "shape"; return null; }
    Uri u;
    if (!Uri.TryCreate(url, UriKind.Absolute, out u)) { why = "shape"; return null; }
    // This repeats the shape check on the parsed Uri, so no user info, query or fragment survives,
    // and the path must be exactly /gw/v1.
    if (!string.IsNullOrEmpty(u.UserInfo) || u.Query.Length > 0 || u.Fragment.Length > 0
        || u.AbsolutePath != "/gw/v1") { why = "shape"; return null; }
    string host = u.Host.ToLowerInvariant();
    if (u.Scheme == Uri.UriSchemeHttp) {
      // Uri.Host keeps the brackets on an IPv6 literal, hence "[::1]".
      bool lo = host == "127.0.0.1" || host == "localhost" || host == "[::1]";
      if (!allowLoopbackHttp || !lo) { why = "http"; return null; }
      return u;
    }
    if (u.Scheme != Uri.UriSchemeHttps) { why = "scheme"; return null; }
    Uri api;
    if (string.IsNullOrEmpty(apiBase) || !Uri.TryCreate(apiBase,
        UriKind.Absolute, out api)) { why = "api_base"; return null; }
    string apiHost = api.Host.ToLowerInvariant();
    if (host == apiHost) {
      if (u.Port == api.Port || u.Port == 443) return u;
      why = "port"; return null;
    }
    // Any site-rooted host (apex or any subdomain), when the api base is
    // site-rooted too.
    bool apiSite = apiHost == Site || apiHost.EndsWith(
        "." + Site, StringComparison.Ordinal);
    // The leading dot requires a label boundary, so a host that merely ends in the site text does
    // not match.
    bool gwSite = host == Site || host.EndsWith(
        "." + Site, StringComparison.Ordinal);
    if (apiSite && gwSite) {
      if (u.Port == 443) return u;
      why = "port"; return null;
    }
    why = "host"; return null;
  }

  // Debug builds may override the package's base via WTM_CLIENT_GW_BASE
  // (never read in release); the override passes the same policy check.
  public static Uri ResolveGatewayBase(string packageBaseUrl, string apiBase, out string why) {
    string candidate = packageBaseUrl;
    // The environment variable is never read outside a dev build.
    string dev = Build.Dev ? DevEnv.Get("WTM_CLIENT_GW_BASE") : null;
    if (dev != null) candidate = dev;
    return CheckGatewayBase(candidate, apiBase, out why);
  }

  // --- accept loop ---------------------------------------------------------

  // Admission:
  //   - stopping: closed unreachable.
  //   - unauthenticated pending connections at PendingMaxConn evict the
  //     OLDEST pending one; authenticated concurrency is bounded at Serve
  //     time (503 too_many_connections).
  //   - the connection joins the active set BEFORE its handler is spawned. If
  //     the thread cannot start, admission rolls back under one lock and
  //     the socket closes.
  private void AcceptLoop() {
    while (!_stopping) {
      TcpClient client;
      try { client = _listener.AcceptTcpClient(); }
      catch (Exception) {
        if (_stopping) break;
        // A failed accept during normal running pauses 20 ms instead of spinning.
        Thread.Sleep(20);
        continue;
      }
      Conn c = new Conn(client);
      Conn evict = null;
      bool admitted;
      lock (_gate) {
        // _stopping is re-checked under _gate because Dispose sets it under the same lock before
        // Disarm snapshots _active. A connection added after that snapshot would never be killed.
        admitted = !_stopping;
        if (admitted) {
          int pending = 0;
          foreach (Conn x in _active)
            if (!x.Authed && !x.Killed) { if (evict == null) evict = x; pending++; }
          // The candidate is kept only when the pending count is already at the cap. For example,
          // with 32 pending, the 33rd arrival evicts the oldest. The new connection is added
          // either way.
          if (pending >= PendingMaxConn) _s.Evicted++;
          else evict = null;
          _active.Add(c);
        }
      }
      // Kill closes a socket and aborts a request, so it runs outside _gate. The request lock
      // never holds network I/O.
      if (evict != null) evict.Kill();
      if (!admitted) { try { client.Close(); } catch (Exception) {} continue; }
      Thread th = new Thread(delegate() { Serve(c); });
      th.IsBackground = true;
      th.Name = "wtm-fwd-conn";
      try {
        th.Start();
      } catch (Exception) {
        // Admission is rolled back so that a thread that never started leaves no stale entry
        // counting against the pending or authenticated caps.
        lock (_gate) { _active.Remove(c); }
        try { client.Close(); } catch (Exception) {}
      }
    }
  }

  // Deadline scale (see TimeoutScale).
  private int Ms(int seconds) {
    // Seconds are scaled to milliseconds and clamped to 1..int.MaxValue. For example, 10 s gives
    // 10000. A zero result would make the head timer fire at once and a renewal Wait return
    // immediately.
    double m = seconds * 1000.0 * TimeoutScale;
    if (m < 1) m = 1;
    if (m > int.MaxValue) m = int.MaxValue;       // never overflow the timer arithmetic
    return (int)m;
  }

  // One loopback connection: request head under a native deadline, then the
  // gates (proxy form, Host, Origin, Upgrade, /no-refresh, loopback bearer,
  // concurrency, route, method, query, encoding, size, readiness), then the
  // body and the upstream leg. Logged once at the end.
  private void Serve(Conn c) {
    Stopwatch sw = Stopwatch.StartNew();
    string mlog = "-", plog = "-";
    int lstatus = 0;
    long up = 0, down = 0;
    bool refusal = false;
    HeadWatch hw = new HeadWatch();
    // Native request-head timer: the OS object owns the deadline, the callback
    // merely races the normal parse for a one-shot decision under hw.State.
    System.Threading.Timer headTimer = null;
    try {
      TcpClient client = c.Client;
      client.NoDelay = true;
      client.ReceiveTimeout = 30000;
      client.SendTimeout = Ms(ReadWriteTimeoutS);
      NetworkStream ns = client.GetStream();

      HttpMiniReader reader = new HttpMiniReader(ns);
      HttpMiniRequest req;
      headTimer = new System.Threading.Timer(delegate(object _) {
        // The timer and the head parse race for hw.State with CompareExchange, so exactly one of
        // them acts. If the head was parsed first (state 1), the callback does nothing. Otherwise
        // it sets 2 and kills the socket, and the blocked ReadHead then fails with an I/O or
        // disposed error.
        if (System.Threading.Interlocked.CompareExchange(ref hw.State, 2, 0) != 0) return; // the head beat it
        lock (_gate) { _s.SlowHeads++; }
        c.Kill();   // no HTTP response at all
      }, null, Ms(RequestHeadDeadlineS), System.Threading.Timeout.Infinite);
      try {
        req = HttpMini.ReadHead(reader);   // head caps + CL/TE gates
      } catch (HttpMiniException e) {
        // A parse error that arrives after the deadline has already claimed the state must not
        // write a refusal, because the socket is already closed.
        if (System.Threading.Interlocked.CompareExchange(ref hw.State, 1, 0) != 0) return; // the deadline already killed the connection
        lstatus = Refuse(c, e.Status, e.Code, out down); refusal = true;
        return;
      } catch (IOException) {
        return;   // peer closed/reset (incl. the 30s first-read timeout)
      } catch (ObjectDisposedException) {
        return;   // Dispose closed the client under a blocked read
      }
      // A head can finish parsing just as the deadline fires. Whichever CompareExchange lands
      // first decides, so a killed connection is never served.
      if (System.Threading.Interlocked.CompareExchange(ref hw.State, 1, 0) != 0) return; // the deadline claimed first
      headTimer.Dispose();
      headTimer = null;
      if (req == null) return;   // clean close before any bytes (connect+close)
      mlog = LogMethod(req.Method);
      plog = LogPath(req.Path);

      // CONNECT and absolute-form targets are refused, so the forwarder never acts as a general
      // proxy.
      if (req.Method == "CONNECT"
          || !req.Target.StartsWith("/", StringComparison.Ordinal)) {
        // no plain proxy
        lstatus = Refuse(c, 405, "proxy_not_supported", out down); refusal = true;
        return;
      }

      // --- Host allowlist: loopback only, exact case-sensitive formatting --

      string host;
      lock (_gate) { host = _hostValue; }
      if (req.Count("Host") != 1 || host == null
          || !string.Equals(req.Header("Host"), host, StringComparison.Ordinal)) {
        lstatus = Refuse(c, 421, "bad_host", out down); refusal = true;
        return;
      }
      // Any Origin header marks a browser request, which is refused.
      if (req.Count("Origin") > 0) {
        lstatus = Refuse(c, 403, "browser_request", out down); refusal = true;
        return;
      }
      if (req.Count("Upgrade") > 0) {
        lstatus = Refuse(c, 400, "no_upgrade", out down); refusal = true;
        return;
      }

      // --- /no-refresh: loopback token NOT needed ---------------------------

      if (req.Path == "/no-refresh") {
        lock (_gate) {
          _s.NoRefresh++;
          CountStatus(401);
          _s.BytesDown += NoRefreshBody.Length;
        }
        lstatus = 401; down = NoRefreshBody.Length;
        try { HttpMini.WriteFixed(ns, 401, "application/json", NoRefreshBody, null); } catch (Exception) {}
        HttpMini.LingerClose(client, 2000, MaxErrorBody);
        return;
      }

      // --- loopback bearer gate (after Host) ------------------------------

      if (!LoopbackTokenOk(req)) {
        lock (_gate) { _s.BadToken++; }
        lstatus = Refuse(c, 401, "bad_loopback_token", out down); refusal = true;
        return;
      }
      // admission counts only AFTER every loopback gate
      bool over;
      // Counting and setting Authed happen under one lock, so two connections racing at the limit
      // cannot both pass. Max(1, …) keeps at least one slot when the configured value is zero or
      // negative.
      lock (_gate) {
        int live = 0;
        foreach (Conn x in _active) if (x.Authed) live++;
        over = live >= Math.Max(1, LocalConfig.ForwarderMaxConn);
        if (!over) c.Authed = true; else _s.OverLimit++;
      }
      if (over) {
        lstatus = Refuse(c, 503, "too_many_connections", out down, "busy");
        refusal = true;
        return;
      }

      RouteInfo route = null;
      foreach (RouteInfo x in Routes) if (req.Path == x.KernelPath) route = x;
      if (route == null) {
        lstatus = Refuse(c, 404, "not_forwarded", out down); refusal = true;
        return;
      }
      if (req.Method != route.Method) {
        lstatus = Refuse(c, 405, "method_not_allowed", out down); refusal = true;
        return;
      }
      // A query string is allowed only on the models route, and only as a single client_version
      // parameter. Any other query gets 404.
      if (req.Query != null
          && !(route.Key == "models" && ClientVersionQueryRx.IsMatch(req.Query))) {
        lstatus = Refuse(c, 404, "not_forwarded", out down); refusal = true;
        return;
      }
      // An empty or "identity" Content-Encoding passes. Anything else, even in a repeated header,
      // gets 415.
      foreach (string ce in req.All("Content-Encoding")) {
        if (ce.Length > 0 && !string.Equals(ce, "identity",
            StringComparison.OrdinalIgnoreCase)) {
          lstatus = Refuse(c, 415, "encoding_not_supported", out down); refusal = true;
          return;
        }
      }
      // The configured limit is in MiB and is at least 1. For example, 8 gives 8 << 20 = 8388608
      // bytes. Chunked bodies are capped inside ReadBody with the same maxBody.
      long maxBody = (long)Math.Max(1, LocalConfig.ForwarderMaxBodyMb) << 20;
      if (!req.Chunked && req.ContentLength > maxBody) {
        lstatus = Refuse(c, 413, "too_large", out down, "bad_request"); refusal = true;
        return;
      }
      bool ready;
      // Readiness is checked before the body is read, so an unready forwarder does not buffer an
      // upload. Forward checks again because the token can be cleared in between.
      lock (_gate) ready = _taskToken != null && _gwBase != null;
      if (!ready) {
        lstatus = Refuse(c, 503, "not_ready", out down, "busy");
        refusal = true;
        return;
      }

      // Body read on the same socket. The request head was read with the
      // fixed first-read timeout; now the steady budget.
      client.ReceiveTimeout = Ms(ReadWriteTimeoutS);
      try {
        HttpMini.ReadBody(reader, req, maxBody, ns);
      } catch (HttpMiniException e) {
        lstatus = Refuse(c, e.Status, e.Code, out down,
            e.Status == 413 ? "bad_request" : null);
        refusal = true;
        return;
      } catch (System.IO.IOException) {
        return;
      } catch (System.ObjectDisposedException) {
        return;
      }
      // A body on a bodiless route is dropped here, so nothing is uploaded and up counts 0.
      if (!route.HasBody && req.Body.Length > 0) req.Body = HttpBody.Empty();

      up = req.Body.Length;
      lstatus = Forward(c, ns, req, route, out down);
    } catch (Exception) {
      // per-connection isolation: nothing here takes down the forwarder
    } finally {
      // Done must come before the socket is closed. After Done, the watch callback and MarkGone do
      // nothing, so the close below cannot abort an upstream request or mark the connection gone.
      if (headTimer != null) { try { headTimer.Dispose(); } catch (Exception) {} }
      c.Done();
      lock (_gate) { _active.Remove(c); }
      try { c.Client.Close(); } catch (Exception) {}
      // lstatus 0 means a silent close (peer reset, slow head, clean connect+close), and nothing
      // is logged for it.
      if (lstatus != 0)
        WriteLog(mlog, plog, lstatus, sw.ElapsedMilliseconds, up, down, refusal);
    }
  }

  // -------------------------------------------------------------------------
  // Request given up before forwarding: JSON error body, then a lingering
  // close.
  private int Refuse(Conn c, int status, string code, out long down) {
    return Refuse(c, status, code, out down, null);
  }

  private int Refuse(Conn c, int status, string code, out long down, string last) {
    byte[] body = HttpMini.ErrorJson(code);
    down = body.Length;
    lock (_gate) {
      _s.Refused++;
      CountStatus(status);
      _s.BytesDown += body.Length;
      if (last != null) _s.Last = last;
    }
    List<KeyValuePair<string, string>> extra = null;
    // Only a 503 carries Retry-After: 1, telling the client to retry after one second.
    if (status == 503)
      extra = new List<KeyValuePair<string, string>> {
        new KeyValuePair<string, string>("Retry-After", "1") };
    try {
      HttpMini.WriteFixed(c.Client.GetStream(), status,
          "application/json", body, extra);
    } catch (Exception) {}
    // SHUT_RDWR with 5s linger and 256 MiB bounded drain.
    HttpMini.LingerClose(c.Client, 5000, MaxErrorBody * 256);
    return status;
  }

  // Bearer check, constant-time over the sha256s (shape is already enforced
  // at intake: printable visible ASCII, exact-match value). Disarmed (no
  // stored hash) denies.
  private bool LoopbackTokenOk(HttpMiniRequest req) {
    byte[] expected;
    lock (_gate) expected = _armHash;
    List<string> hs = req.All("Authorization");
    // Exactly one Authorization header is accepted. A duplicate or missing one denies.
    if (expected == null || hs.Count != 1) return false;
    string h = hs[0];
    // "Bearer " is 7 characters, so length ≤ 7 denies an empty token. The scheme name matches
    // case-insensitively.
    if (h.Length <= 7
        || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
    // stored digest is of the ASCII bytes; the wire byte reading is
    // char&0xFF — identical for the visible-ASCII shape
    byte[] got = Sha256(Encoding.GetEncoding(28591).GetBytes(h.Substring(7)));
    int diff = 0;
    // Both arrays are SHA-256 digests of 32 bytes, so indexing got by expected's length stays in
    // range.
    for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ got[i];
    return diff == 0;
  }

  // -------------------------------------------------------------------------
  // Upstream leg: 503 when not ready, one renewal retry on an expired or
  // unauthorized 401, 499 when the local client is gone, 502 when the
  // gateway is unreachable, else relay.
  private int Forward(Conn c, NetworkStream ns, HttpMiniRequest req,
      RouteInfo route, out long down) {
    down = 0;
    string token; string runId; Uri gw; int gen;
    lock (_gate) {
      token = _taskToken; runId = _runId; gw = _gwBase; gen = _tokenGen;
      // Counters are bumped only when the request will really be sent upstream.
      if (token != null && gw != null) { _s.Paths[route.Key].Requests++; _s.Requests++; }
    }
    if (token == null || gw == null) {
      byte[] body = HttpMini.ErrorJson("not_ready");
      lock (_gate) {
        _s.Refused++;
        CountStatus(503);
        _s.BytesDown += body.Length;
        _s.Last = "busy";
      }
      down = body.Length;
      try { HttpMini.WriteFixed(ns, 503, "application/json", body, null); } catch (Exception) {}
      return 503;
    }
    // The watch starts before Send so a disconnect during upload or while waiting for the response
    // head aborts the upstream request.
    c.Watch();                 // local peer vanishes -> upstream aborted, no retry
    Upstream u = Send(c, req, route, gw, token, runId);
    try {
      // -------------------------------------------------------------------
      // Bounded renewal: applies ONLY to a parsed upstream 401 (a transport
      // failure / rejected send is Unreachable).
      if (!u.Transport && !u.Aborted && u.Status == 401) {
        // Renewal is tried only for these two gateway codes. Any other 401 is relayed as is.
        if (u.Code == "gw_token_expired" || u.Code == "gw_unauthorized") {
          if (!c.Gone) {
            string fresh = TryRenew(gen);
            // Never retry a disconnected turn, even if a detached renewal
            // task eventually succeeds.
            if (fresh != null && !c.Gone) {
              string runId2; Uri gw2;
              // runId and the gateway base are re-read because SetTaskToken may have replaced them
              // while the renewal ran.
              lock (_gate) { runId2 = _runId; gw2 = _gwBase; }
              if (runId2 != null && gw2 != null) {
                u.Dispose();      // drop response + request; no streams in flight
                u = Send(c, req, route, gw2, fresh, runId2);
              }
            }
          }
        }
      }

      // -------------------------------------------------------------------
      // Result mapping: a gone local client wins (nobody to answer), then a
      // transport failure is the 502, else the upstream response relays.
      if (u.Aborted || c.Gone) {
        lock (_gate) { _s.KernelGone++; }
        return 499;   // nobody to answer
      }
      if (u.Transport) {
        byte[] body = HttpMini.ErrorJson("gateway_unreachable");
        lock (_gate) {
          _s.Unreachable++;
          _s.Last = "net";
          CountStatus(502);
          _s.BytesDown += body.Length;
        }
        down = body.Length;
        try { HttpMini.WriteFixed(ns, 502, "application/json", body, null); } catch (Exception) {}
        return 502;
      }
      Record(route, u);
      return Relay(c, ns, req, route, u, out down);
    } finally {
      u.Dispose();
    }
  }

  // -------------------------------------------------------------------------
  // One upstream attempt: allowlisted headers plus our own auth/run headers,
  // the buffered body, then the response head; non-2xx bodies are captured
  // by ReadError.
  private Upstream Send(Conn c, HttpMiniRequest req, RouteInfo route,
      Uri gw, string token, string runId) {
    Upstream u = new Upstream();
    string url = gw.AbsoluteUri + route.Suffix
        + (route.Key == "models" && req.Query != null ? "?" + req.Query : "");
    HttpWebRequest w;
    try {
      w = (HttpWebRequest)WebRequest.Create(url);
    } catch (Exception) {
      u.Transport = true;
      return u;
    }
    u.Req = w;
    w.Method = route.Method;
    // KeepAlive off sends Connection: close upstream as well.
    w.KeepAlive = false;
    w.AllowAutoRedirect = false;
    w.AutomaticDecompression = DecompressionMethods.None;   // body relays verbatim
    // With write buffering off, HttpWebRequest needs ContentLength set before GetRequestStream. It
    // is set in the upload step below.
    w.AllowWriteStreamBuffering = false;
    w.ConnectionGroupName = ConnectionGroup;
    w.Timeout = Ms(route.Image ? LocalConfig.ImageTimeoutS : HeaderTimeoutS);   // connect + response head (explicit, never the 100s default)
    w.ReadWriteTimeout = Ms(ReadWriteTimeoutS);   // per head/chunk/body read
    w.Pipelined = false;
    w.UseDefaultCredentials = false;
    w.PreAuthenticate = false;
    w.Credentials = null;
    // No proxy for a loopback host: the forwarder never proxies itself.
    // Other hosts keep the configured WebRequest proxy.
    if (IsLoopbackHost(gw)) w.Proxy = null;
    try {
      // Raise the per-host connection limit to the forwarder's own cap.
      ServicePoint sp = w.ServicePoint;
      // Expect100Continue off means the body is sent right away, without waiting for a 100
      // Continue.
      sp.Expect100Continue = false;
      sp.UseNagleAlgorithm = false;
      // The ServicePoint is shared per host, and the limit is only ever raised here, never
      // lowered.
      if (sp.ConnectionLimit < LocalConfig.ForwarderMaxConn)
        sp.ConnectionLimit = LocalConfig.ForwarderMaxConn;
    } catch (Exception) {}

    // -- request headers: exact allowlist; authorization / x-wtm-client /
    //    x-wtm-run / Accept-Encoding are set below --
    foreach (KeyValuePair<string, string> kv in req.Headers) {
      // The name is lowercased only to compare against the allowlist. The header is set under its
      // received spelling.
      string name = kv.Key.ToLowerInvariant();
      if (Array.IndexOf(RequestHeaderAllow, name) < 0) continue;
      string v = kv.Value;
      if (v == null || v.Length == 0 || v.Length > MaxHeaderValue
          || !HttpMini.IsPrintableAscii(v)) continue;
      try {
        // Content-Type, Accept and User-Agent are restricted on HttpWebRequest.Headers and must go
        // through their properties, or setting them throws ArgumentException.
        if (name == "content-type") w.ContentType = v;
        else if (name == "accept") w.Accept = v;
        else if (name == "user-agent") w.UserAgent = v;
        else w.Headers[kv.Key] = v;
      } catch (ArgumentException) { /* refused framing/restricted header: drop this one */ }
    }
    // Auth and run headers are written after the copy loop, so the values set here are the ones
    // sent.
    w.Headers["Authorization"] = "Bearer " + token;
    w.Headers["X-WTM-Client"] = _clientHeader;
    w.Headers["X-WTM-Run"] = runId;
    // Gzip is never requested: the stream relays verbatim.
    w.Headers["Accept-Encoding"] = "identity";
    // Publish the request BEFORE the first body byte, so a disconnect or
    // disarm from here on aborts it.
    c.SetCurrent(w);
    if (c.Gone) { u.Aborted = true; return u; }
    try {
      // -- body upload --------------------------------------------------
      if (route.HasBody) {
        w.ContentLength = req.Body.Length;
        if (req.Body.Length > 0) {
          bool wrote = false;
          try {
            using (Stream s = w.GetRequestStream()) {
              req.Body.WriteTo(s);
            }
            wrote = true;
          } catch (WebException) {
            if (c.Gone) { u.Aborted = true; return u; }
            // else: the body did not reach the upstream -> transport-class outcome
          } catch (IOException) {
            if (c.Gone) { u.Aborted = true; return u; }
          }
          if (wrote)
            lock (_gate) { _s.BytesUp += req.Body.Length; }
        }
      }

      // -- upstream response --
      u.Resp = (HttpWebResponse)w.GetResponse();
    } catch (WebException we) {
      // HttpWebRequest reports a non-2xx status as a WebException carrying the response. Only a
      // null Response is a transport failure.
      u.Resp = we.Response as HttpWebResponse;   // non-2xx arrives as an exception
      if (u.Resp == null) {
        if (c.Gone) u.Aborted = true; else u.Transport = true;
        return u;
      }
    } catch (Exception) {
      if (c.Gone) u.Aborted = true; else u.Transport = true;
      return u;
    }
    u.Status = (int)u.Resp.StatusCode;
    if (u.Status < 200 || u.Status > 299) ReadError(u);
    return u;
  }

  private static bool IsLoopbackHost(Uri u) {
    try {
      if (u.IsLoopback) return true;
      string h = u.Host.ToLowerInvariant();
      return h == "127.0.0.1" || h == "localhost" || h == "[::1]";
    } catch (Exception) { return false; }
  }

  // Bounded error-body capture (reads to EOF or the 1 MiB cap); the bytes
  // are parsed for the error code and reset reason, and relayed by Relay.
  private static void ReadError(Upstream u) {
    MemoryStream ms = new MemoryStream();
    try {
      Stream s = u.Resp.GetResponseStream();
      byte[] buf = new byte[BlockBytes];
      int n;
      while ((n = s.Read(buf, 0, buf.Length)) > 0) {
        // The capture stops at the 1 MiB cap. For example, with 1048000 bytes held and 16384 read,
        // only 576 are kept and ErrBodyCut is set.
        int take = (int)Math.Min((long)n, MaxErrorBody - ms.Length);
        if (take > 0) ms.Write(buf, 0, take);
        if (take < n) { u.ErrBodyCut = true; break; }
      }
    } catch (Exception) { u.ErrBodyCut = true; }
    u.ErrBody = ms.ToArray();
    try {
      JavaScriptSerializer ser = new JavaScriptSerializer {
        MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 16 };
      Dictionary<string, object> o = ser.DeserializeObject(
          new UTF8Encoding(false, false).GetString(u.ErrBody))
              as Dictionary<string, object>;
      object erv;
      Dictionary<string, object> er = o != null && o.TryGetValue("error", out erv)
          ? erv as Dictionary<string, object> : null;
      if (er != null) {
        object cv;
        string code = er.TryGetValue("code", out cv) ? cv as string : null;
        // A code must start with a lowercase letter and be 1–64 chars of [a-z0-9_]. Otherwise Code
        // stays null.
        if (code != null && CodeRx.IsMatch(code)) u.Code = code;
        object pv;   // the structured reset cause is an error-PARAM string, not the code
        Dictionary<string, object> par = er.TryGetValue("params", out pv)
            ? pv as Dictionary<string, object> : null;
        object rv;
        string reason = par != null && par.TryGetValue("reason", out rv)
            ? rv as string : null;
        if (reason != null && CodeRx.IsMatch(reason)) u.Reason = reason;
      }
    } catch (Exception) {}   // not JSON / over the parse cap: code stays null
  }

  // Usage evidence (response bodies of successes are never parsed): last
  // outcome, per-path ok counts, budget reason.
  private void Record(RouteInfo route, Upstream u) {
    string last = GatewayLast.FromResponse(u.Status, u.Code);
    lock (_gate) {
      _s.LastStatus = u.Status;
      _s.LastCode = u.Code;
      if (last != null) _s.Last = last;
      if (u.Status >= 200 && u.Status <= 299) {
        _s.Paths[route.Key].Ok++;
        if (route.Key == "responses") _s.ResponsesOk = true;
      }
      // The budget reason is recorded only for a 402 gw_budget with reason "balance" or "run_cap".
      if (u.Status == 402 && u.Code == "gw_budget")
        if (u.Reason == "balance" || u.Reason == "run_cap")
          _s.LastBudgetReason = u.Reason;
    }
  }

  private string TryRenew(int gen) {
    // One renewal at a time (second lock). A renewal already in flight for
    // this generation is re-attached to rather than spawned again; the
    // attempt budget counts only spawned renewals. The wait is bounded and
    // _gate-free, so other connections keep dispatching during it.
    lock (_renewLock) {
      Task<string> t;
      lock (_gate) {
        if (_taskToken == null) return null;
        // The generation moved since this request read its token, because SetTaskToken,
        // ClearTaskToken or another renewal bumped it. The current token is returned instead of
        // renewing again.
        if (_tokenGen != gen) return _taskToken;          // a concurrent
                                                          // connection renewed
        t = _pendingRenew != null && _pendingGen == gen ? _pendingRenew : null;
        if (t == null) {
          // Only spawned renewals draw on the budget. Once RenewAttempts reaches RenewMax, no new
          // renewal is started and the request gets null.
          if (_s.RenewAttempts >= LocalConfig.RenewMax) return null;
          _s.RenewAttempts++;
        }
      }
      // attempted is passed to AdoptRenewal as late, so a joined renewal that completes is counted
      // in LateRenewals.
      bool attempted = t != null;   // a renewal was ALREADY underway before
                                    // this call
      if (t == null) {
        Func<Task<string>> renewFn = Renew;   // the tray's renewal handler
        if (renewFn == null) return null;
        try {
          t = renewFn();
        } catch (Exception) {
          t = null;
        }
        if (t == null) return null;
        lock (_gate) { _pendingRenew = t; _pendingGen = gen; }
      }
      bool done;
      // Wait rethrows a faulted task's exception. In that case the task has completed, and
      // AdoptRenewal reads a null result from it.
      try { done = t.Wait(Ms(RenewTimeoutS)); }
      catch (Exception) { done = t.IsCompleted; }
      if (!done) {
        // The renewal outlives THIS request: when it completes, its token is
        // adopted (same generation and shape checks) so later requests
        // skip their own wait.
        if (!attempted) {   // ownership: only the caller that
                                             // spawned it adopts/observes
          int g0 = gen;
          t.ContinueWith(delegate(Task<string> r) {
              AdoptRenewal(r, g0, true); },
              CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
              TaskScheduler.Default);
        }
        return null;     // bounded failure; this request itself is lost
      }
      return AdoptRenewal(t, gen, attempted);
    }
  }

  // Adopt the renewed token only while the generation is unchanged and the
  // token has the right shape; otherwise return whatever token is current
  // (null if the turn was withdrawn).
  private string AdoptRenewal(Task<string> t, int gen, bool late) {
    string fresh = null;
    if (t.Status == TaskStatus.RanToCompletion) {
      try { fresh = t.Result; } catch (Exception) { fresh = null; }
    }
    lock (_gate) {
      // The pending slot is cleared only if it still holds this task, so a newer renewal is never
      // dropped.
      if (_pendingRenew == t) _pendingRenew = null;
      if (_taskToken == null) return null;            // turn withdrawn
      if (_tokenGen != gen) return _taskToken;        // a winner or withdrawal:
                                                      // read the SETTLED token
      if (fresh == null || !TaskTokenRx.IsMatch(fresh)) return null;
      // Bumping the generation makes every request still holding the old generation read this
      // token at the generation checks, instead of renewing again.
      _taskToken = fresh; _tokenGen++;
      _s.Renewals++;
      if (late) _s.LateRenewals++;
      return fresh;
    }
  }

  // Response relay framing: Connection: close; 204/304 carry no body;
  // otherwise chunked (HTTP/1.1) or close-delimited (HTTP/1.0).
  // Downstream gone -> mark gone (aborts the upstream); a short or broken
  // upstream -> no terminator, upstream aborted.
  private int Relay(Conn c, NetworkStream ns, HttpMiniRequest req,
      RouteInfo route, Upstream u, out long down) {
    down = 0;
    int status = u.Status;
    bool ok = status >= 200 && status <= 299;
    // An HTTP/1.0 client cannot decode chunked framing, so its body is close-delimited.
    bool http10 = req.Version == "HTTP/1.0";
    // 204 and 304 get neither Transfer-Encoding nor a body.
    bool noBody = status == 204 || status == 304;

    List<KeyValuePair<string, string>> extra =
        new List<KeyValuePair<string, string>>();
    string upCt = null;
    foreach (string name in u.Resp.Headers.AllKeys) {
      if (name == null) continue;
      string l = name.ToLowerInvariant();
      if (Array.IndexOf(ResponseHeaderAllow, l) < 0) continue;
      string v = u.Resp.Headers[name];
      if (v == null || v.Length == 0 || v.Length > MaxHeaderValue
          || !HttpMini.IsPrintableAscii(v)) continue;
      if (l == "content-type") upCt = v;
      else extra.Add(new KeyValuePair<string, string>(
          l == "retry-after" ? "Retry-After" : "x-reasoning-included", v));
    }
    // A successful responses reply without Content-Type is labelled as an event stream. Other
    // routes go without one.
    if (upCt == null && ok && route.Key == "responses")
      upCt = "text/event-stream; charset=utf-8";
    if (upCt != null)
      extra.Insert(0, new KeyValuePair<string, string>("Content-Type", upCt));
    if (!http10 && !noBody)
      extra.Add(new KeyValuePair<string, string>("Transfer-Encoding", "chunked"));
    extra.Add(new KeyValuePair<string, string>("Connection", "close"));
    extra.Add(new KeyValuePair<string, string>("Cache-Control", "no-cache"));

    lock (_gate) CountStatus(status);
    try {
      HttpMini.WriteHead(ns, status, extra);
    } catch (Exception) {
      c.MarkGone(); lock (_gate) { _s.KernelGone += 1; }
      return status;   // nothing more to send on this socket
    }
    if (noBody) return status;

    byte[] blk = new byte[BlockBytes + 32];
    if (!ok) {
      // Error response: the captured upstream error body, chunked (or
      // written whole for HTTP/1.0). A truncated capture gets no
      // terminator, so the client sees a body-read failure.
      byte[] body = u.ErrBody ?? new byte[0];
      try {
        if (body.Length > 0) {
          if (http10) { ns.Write(body, 0, body.Length); ns.Flush(); }
          else
            for (int off = 0; off < body.Length; off += BlockBytes)
              HttpMini.WriteChunk(ns, body, off, Math.Min(BlockBytes, body.Length - off), blk);
        }
        down = body.Length;
        // The terminator is written only for a complete chunked capture. HTTP/1.0 ends the body by
        // closing the connection.
        if (!u.ErrBodyCut && !http10) HttpMini.EndChunks(ns);
        if (u.ErrBodyCut) {
          lock (_gate) { _s.UpstreamCut++; }
        }
      } catch (Exception) {   // client vanished mid-write: stop writing anything
        c.MarkGone();
        lock (_gate) { _s.KernelGone += 1; }
      }
      lock (_gate) { _s.BytesDown += down; }
      return status;
    }
    Stream sBody;
    try {
      sBody = u.Resp.GetResponseStream();
    } catch (Exception) {
      lock (_gate) { _s.UpstreamCut += 1; }
      return status;
    }
    long cl = u.Resp.ContentLength;   // advisory: a short body counts as a break
    long got = 0;
    bool upBroke = false, clientGone = false;
    byte[] rd = new byte[BlockBytes];
    while (true) {
      int n;
      try { n = sBody.Read(rd, 0, rd.Length); }
      catch (Exception) {
        // A read failure after the peer vanished is counted as the client being gone, not the
        // upstream breaking.
        if (c.Gone) clientGone = true; else upBroke = true;
        break;
      }
      if (n <= 0) break;
      got += n;
      try {
        if (http10) { ns.Write(rd, 0, n); ns.Flush(); }
        else HttpMini.WriteChunk(ns, rd, 0, n, blk);
        down += n;
      } catch (Exception) { clientGone = true; c.MarkGone(); break; }
    }
    // Content-Length is -1 when unknown. When it is known, a short body counts as a break. For
    // example, cl 1000 with 600 bytes relayed is a break.
    if (!upBroke && !clientGone && cl >= 0 && got < cl) upBroke = true;
    // Only a complete relay gets the closing chunk, so a cut stream shows up downstream as a
    // missing terminator.
    if (!upBroke && !clientGone && !http10) {
      try { HttpMini.EndChunks(ns); } catch (Exception) { clientGone = true; }
    }
    if (clientGone && !c.Gone) c.MarkGone();
    lock (_gate) {
      _s.BytesDown += down;
      if (upBroke) _s.UpstreamCut++;
      if (clientGone) _s.KernelGone++;
    }
    if (upBroke) { try { u.Req.Abort(); } catch (Exception) {} }
    return status;
  }

  // -------------------------------------------------------------------------
  // Helpers
  private void CountStatus(int status) {
    long v;
    _s.Status.TryGetValue(status, out v);
    _s.Status[status] = v + 1;
  }

  private static string LogMethod(string m) {
    if (m == null || m.Length == 0 || m.Length > 16) return "-";
    // Only 1–16 uppercase ASCII letters are logged. Anything else logs as "-".
    foreach (char ch in m) if (ch < 'A' || ch > 'Z') return "-";
    return m;
  }
  private static string LogPath(string p) {
    // Only known paths are logged verbatim. Any other path logs as "-".
    if (p == "/no-refresh") return p;
    foreach (RouteInfo r in Routes) if (p == r.KernelPath) return p;
    return "-";
  }

  private void WriteLog(string method, string path, int status, long ms,
      long up, long down, bool refusal) {
    if (refusal) {
      // Refusal logs are bucketed by UTC minute. The 21st refusal in one minute and later ones are
      // not written, and the count restarts when the minute changes.
      long minute = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
      bool skip;
      lock (_gate) {
        if (minute != _refusalMinute) { _refusalMinute = minute; _refusalLogs = 0; }
        skip = ++_refusalLogs > RefusalLogsPerMinute;
      }
      if (skip) return;
    }
    Action<string> sink = LogLine;
    if (sink == null) return;
    try {
      sink("fwd: " + method + " " + path + " " + status.ToString(CultureInfo.InvariantCulture)
          + " " + ms.ToString(CultureInfo.InvariantCulture) + "ms up="
          + up.ToString(CultureInfo.InvariantCulture) + " down="
          + down.ToString(CultureInfo.InvariantCulture));
    } catch (Exception) {}
  }

  private static byte[] Sha256(byte[] data) {
    using (SHA256 s = SHA256.Create()) return s.ComputeHash(data);
  }

  // connection ----------------------------------------------------------------
  // One loopback connection: its socket, the upstream request currently in
  // flight (aborted once the peer is gone), and a read watch that notices
  // the peer closing while the upstream leg runs.
  private sealed class Conn {
    public readonly TcpClient Client;
    private HttpWebRequest _cur;
    private volatile bool _gone;
    private volatile bool _done;
    public bool Authed;
    public volatile bool Killed;
    private readonly object _g = new object();
    private readonly byte[] _watchBuf = new byte[4096];

    public Conn(TcpClient c) { Client = c; }

    public bool Gone { get { return _gone; } }

    public void SetCurrent(HttpWebRequest w) {
      lock (_g) { _cur = w; }
      // This closes the race where MarkGone ran before _cur was published. The request set here is
      // aborted at once instead of running for a vanished peer.
      if (_gone && w != null) { try { w.Abort(); } catch (Exception) {} }
    }

    public void MarkGone() {
      // Once Done has run, a late watch completion or Kill no longer flips Gone or aborts
      // anything.
      if (_done) return;
      _gone = true;
      HttpWebRequest w;
      lock (_g) { w = _cur; }
      if (w != null) { try { w.Abort(); } catch (Exception) {} }
    }

    public void Kill() {
      Killed = true;
      MarkGone();
      try { Client.Close(); } catch (Exception) {}
    }

    public void Done() { _done = true; }

    public void Watch() {
      try {
        Socket s = Client.Client;
        if (s == null) { MarkGone(); return; }
        s.BeginReceive(_watchBuf, 0, _watchBuf.Length, SocketFlags.None,
            OnWatch, s);
      } catch (Exception) { MarkGone(); }
    }

    private void OnWatch(IAsyncResult ar) {
      int n;
      try { n = ((Socket)ar.AsyncState).EndReceive(ar); }
      catch (Exception) { n = -1; }
      if (_done) return;
      // Any bytes the peer sends after the request are discarded and the watch is re-armed. Only
      // EOF (0) or a receive error counts as the peer being gone.
      if (n > 0) { Watch(); return; }
      MarkGone();
    }
  }

  // 0 = pending, 1 = head parsed, 2 = deadline fired.
  private sealed class HeadWatch {
    /// <summary>
    /// State moves once, from 0 to either 1 or 2, through CompareExchange.
    /// </summary>
    public int State;
  }

  private sealed class Upstream : IDisposable {
    public HttpWebRequest Req;
    public HttpWebResponse Resp;
    public int Status;
    public string Code;
    public string Reason;
    public byte[] ErrBody;
    public bool ErrBodyCut;
    public bool Transport;
    public bool Aborted;

    public void Dispose() {
      // Only the response is closed. An in-flight request is aborted through Conn, not here.
      try { if (Resp != null) Resp.Close(); } catch (Exception) {}
    }
  }
}
}
