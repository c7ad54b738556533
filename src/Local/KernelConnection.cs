using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// The JSON-RPC connection to the app-server kernel (--listen stdio://): one JSON message a line
// on the kernel's stdin and stdout. Requests carry a numeric id and get one response with that
// id; lines with a method and no id are notifications; lines with both are the kernel's own
// requests, which this client does not serve.

namespace FenviZa.Client.Local
{
    /// <summary>One kernel notification, handed to the mapper as it arrived.</summary>
    public sealed class KernelNote
    {
        public string Method;
        public IDictionary<string, object> Params;
        /// True when the line was over the size cap: Params then holds only the flat keys
        /// (id, itemId, type, status, savedPath, threadId, turnId) read out of it.
        public bool Oversize;
    }

    /// <summary>The kernel answered a request with a JSON-RPC error.</summary>
    public sealed class KernelRpcError : Exception
    {
        public readonly int Code;

        // The kernel's own message may carry paths, so only the code enters the exception text.
        public KernelRpcError(int code)
            : base("kernel rpc error " + code.ToString(CultureInfo.InvariantCulture))
        {
            Code = code;
        }
    }

    /// <summary>A request met a kernel whose connection is closed.</summary>
    public sealed class KernelClosedException : Exception
    {
        public KernelClosedException(string message) : base(message) { }
    }

    public sealed class KernelConnectionOptions
    {
        /// Where the kernel's stderr goes; null drains it unread.
        public string StderrLogPath;
        public Func<string, string> StderrFilter;
        /// Called on the reader thread, in arrival order.
        public Action<KernelNote> OnNote;
        /// Called once, after stdout ended, with the process's exit code when known.
        public Action<int?> OnClosed;
    }

    public sealed class KernelConnection : IDisposable
    {
        /// <summary>A line longer than this is not parsed; it is handed on flattened.</summary>
        public const int MaxLineBytes = 1 << 20;
        /// <summary>Bytes kept from each end of an oversize line for the flat keys.</summary>
        public const int OversizeKeep = 65536;
        public const long StderrLogMax = 2L * 1024 * 1024;
        public const string ClientName = "wtm_desktop";

        /// <summary>Counters of what the connection met on the wire.</summary>
        public sealed class Counters
        {
            public long ServerRequests;
            public long BadLines;
            public long Oversize;
        }

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, false);
        private static readonly Regex FlatRx = new Regex(
            "\"(method|id|itemId|type|status|savedPath|threadId|turnId)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.){0,2048})\"",
            RegexOptions.CultureInvariant);
        private static readonly Regex NumericIdRx = new Regex("\"id\"\\s*:\\s*([0-9]{1,18})\\s*[,}]",
            RegexOptions.CultureInvariant);

        private readonly KernelProcess _proc;
        private readonly Stream _stdin;
        private readonly Stream _stdout;
        private readonly Stream _stderr;
        private readonly KernelConnectionOptions _o;
        private readonly object _gate = new object();
        private readonly object _writeGate = new object();
        private readonly JavaScriptSerializer _write = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        private readonly JavaScriptSerializer _read = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        private readonly Dictionary<long, TaskCompletionSource<Dictionary<string, object>>> _pending =
            new Dictionary<long, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly Dictionary<string, Task> _ops = new Dictionary<string, Task>(StringComparer.Ordinal);
        private long _nextId;
        private bool _closed;
        private bool _disposed;
        private int _closedFired;
        private long _serverRequests, _badLines, _oversize;
        private int _setupFails;
        // The turn in flight, as turn/started named it; OpAsync acts on it.
        private string _threadId;
        private string _turnId;

        public KernelConnection(KernelProcess proc, KernelConnectionOptions o)
            : this(proc, proc == null ? null : proc.Stdin, proc == null ? null : proc.Stdout,
                proc == null ? null : proc.Stderr, o)
        {
        }

        /// A connection over bare streams (no process behind them).
        internal KernelConnection(Stream stdin, Stream stdout, Stream stderr, KernelConnectionOptions o)
            : this(null, stdin, stdout, stderr, o)
        {
        }

        private KernelConnection(KernelProcess proc, Stream stdin, Stream stdout, Stream stderr, KernelConnectionOptions o)
        {
            if (stdin == null) throw new ArgumentNullException("stdin");
            if (stdout == null) throw new ArgumentNullException("stdout");
            _proc = proc;
            _stdin = stdin;
            _stdout = stdout;
            _stderr = stderr;
            _o = o ?? new KernelConnectionOptions();
            if (_stderr != null)
            {
                Thread err = new Thread(PumpStderr);
                err.IsBackground = true;
                err.Name = "wtm-kernel-err";
                err.Start();
            }
            Thread rd = new Thread(ReadLoop);
            rd.IsBackground = true;
            rd.Name = "wtm-kernel-out";
            rd.Start();
        }

        public Counters Stats
        {
            get
            {
                Counters c = new Counters();
                c.ServerRequests = Interlocked.Read(ref _serverRequests);
                c.BadLines = Interlocked.Read(ref _badLines);
                c.Oversize = Interlocked.Read(ref _oversize);
                return c;
            }
        }

        // ------------------------------------------------------------------
        // Requests.
        // ------------------------------------------------------------------

        /// <summary>The handshake: initialize, then the initialized notification. Any failure
        /// but cancellation is BridgeError local_runtime {why:"handshake"}.</summary>
        public async Task InitializeAsync(string kernelVersion, string kernelHome, string clientVersion, CancellationToken ct)
        {
            Dictionary<string, object> info = new Dictionary<string, object>(StringComparer.Ordinal);
            info["name"] = ClientName;
            info["title"] = "FenviZa";
            info["version"] = clientVersion ?? "0.0.0";
            Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.Ordinal);
            p["clientInfo"] = info;
            Dictionary<string, object> r;
            try
            {
                r = await CallAsync("initialize", p, TimeSpan.FromSeconds(Math.Max(1, LocalConfig.RpcS)), ct).ConfigureAwait(false);
                Send(null, "initialized", null);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Log.Warn("kernel: initialize failed ({0})", e is KernelRpcError ? ((KernelRpcError)e).Code.ToString(CultureInfo.InvariantCulture) : e.GetType().Name);
                throw BridgeError.With("local_runtime", "why", "handshake");
            }
            // The user agent names the kernel's build; a different one is only noted.
            string ua = KJson.Str(KJson.At(r, "userAgent"));
            if (!string.IsNullOrEmpty(kernelVersion) && ua != null && ua.IndexOf(kernelVersion, StringComparison.Ordinal) < 0)
                Log.Warn("kernel: the kernel does not report version {0}", kernelVersion);
        }

        /// <summary>One request and its result object (empty when the result is not an object).
        /// Throws KernelRpcError for an error reply, KernelClosedException when the kernel is gone,
        /// TimeoutException past the timeout.</summary>
        public async Task<Dictionary<string, object>> CallAsync(string method, Dictionary<string, object> parameters, TimeSpan timeout, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(method)) throw new ArgumentException("method");
            TaskCompletionSource<Dictionary<string, object>> tcs =
                new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            long id;
            lock (_gate)
            {
                if (_closed || _disposed) throw new KernelClosedException("kernel closed");
                id = ++_nextId;
                _pending[id] = tcs;
            }
            using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                try
                {
                    Send(id, method, parameters);
                    Task done = await Task.WhenAny(tcs.Task, Task.Delay(timeout, wait.Token)).ConfigureAwait(false);
                    if (done != tcs.Task)
                    {
                        ct.ThrowIfCancellationRequested();
                        throw new TimeoutException("kernel: " + method + " timed out");
                    }
                    return await tcs.Task.ConfigureAwait(false);
                }
                finally
                {
                    // The delay is stopped, and a reply arriving after a timeout finds nothing.
                    wait.Cancel();
                    lock (_gate) { _pending.Remove(id); }
                }
            }
        }

        /// <summary>thread/start or thread/resume. A refusal while the kernel reported a failed
        /// sandbox setup is the sandbox account refusing: BridgeError local_unavailable
        /// {reason:"reset"}.</summary>
        public async Task<Dictionary<string, object>> OpenThreadAsync(string method, Dictionary<string, object> parameters, CancellationToken ct)
        {
            if (method != "thread/start" && method != "thread/resume") throw new ArgumentException("method");
            int fails = Volatile.Read(ref _setupFails);
            try
            {
                return await CallAsync(method, parameters, TimeSpan.FromSeconds(Math.Max(1, LocalConfig.RpcS)), ct).ConfigureAwait(false);
            }
            catch (KernelRpcError)
            {
                if (Volatile.Read(ref _setupFails) != fails) throw BridgeError.With("local_unavailable", "reason", "reset");
                throw;
            }
        }

        /// <summary>An operation on the turn in flight. "interrupt" is turn/interrupt for the turn
        /// turn/started last named; a repeat of the same op for the same kernel generation joins
        /// the one under way.</summary>
        public Task OpAsync(string op, int gen, Dictionary<string, object> parameters)
        {
            if (op != "interrupt") throw new ArgumentException("op");
            string key = op + ":" + gen.ToString(CultureInfo.InvariantCulture);
            Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.Ordinal);
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                Task t;
                if (_ops.TryGetValue(key, out t) && !t.IsCompleted) return t;
                if (_threadId == null || _turnId == null)
                    return Task.FromException(new InvalidOperationException("no turn to interrupt"));
                if (parameters != null) foreach (KeyValuePair<string, object> kv in parameters) p[kv.Key] = kv.Value;
                p["threadId"] = _threadId;
                p["turnId"] = _turnId;
                _ops[key] = done.Task;
            }
            // Sent outside the lock: the reader thread needs it while a write may block.
            CallAsync("turn/interrupt", p, TimeSpan.FromSeconds(Math.Max(1, LocalConfig.InterruptWaitS)), CancellationToken.None)
                .ContinueWith(delegate(Task<Dictionary<string, object>> c)
                {
                    if (c.IsFaulted) done.TrySetException(c.Exception.InnerExceptions);
                    else if (c.IsCanceled) done.TrySetCanceled();
                    else done.TrySetResult(true);
                }, TaskContinuationOptions.ExecuteSynchronously);
            return done.Task;
        }

        /// <summary>Graceful stop: the kernel ends on EOF.</summary>
        public void CloseStdin()
        {
            lock (_writeGate)
            {
                if (_proc != null) _proc.CloseStdin();
                else { try { _stdin.Dispose(); } catch (Exception) { } }
            }
        }

        public void Kill(string why)
        {
            if (_proc != null) { _proc.Kill(why); return; }
            CloseStreams();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            if (_proc != null)
            {
                try { if (!_proc.HasExited) _proc.Kill("dispose"); } catch (Exception) { }
                try { _proc.Dispose(); } catch (Exception) { }
            }
            else CloseStreams();
            FailPending();
        }

        // ------------------------------------------------------------------
        // Wire.
        // ------------------------------------------------------------------

        private void Send(long? id, string method, Dictionary<string, object> parameters)
        {
            Dictionary<string, object> m = new Dictionary<string, object>(StringComparer.Ordinal);
            if (id.HasValue) m["id"] = id.Value;
            m["method"] = method;
            if (parameters != null) m["params"] = parameters;
            WriteLine(m);
        }

        private void WriteLine(Dictionary<string, object> m)
        {
            lock (_writeGate)
            {
                byte[] b = Utf8.GetBytes(_write.Serialize(m) + "\n");
                try
                {
                    _stdin.Write(b, 0, b.Length);
                    _stdin.Flush();
                }
                catch (IOException) { throw new KernelClosedException("kernel stdin closed"); }
                catch (ObjectDisposedException) { throw new KernelClosedException("kernel stdin closed"); }
            }
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[65536];
            MemoryStream line = new MemoryStream();
            byte[] head = null;             // set once the line went over MaxLineBytes
            MemoryStream tail = null;       // the newest bytes of an oversize line
            try
            {
                while (true)
                {
                    int n = _stdout.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    int start = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (buf[i] != (byte)'\n') continue;
                        Append(buf, start, i - start, line, ref head, ref tail);
                        if (head != null) OnOversize(head, tail.ToArray());
                        else OnLine(line.GetBuffer(), (int)line.Length);
                        line.SetLength(0);
                        head = null;
                        tail = null;
                        start = i + 1;
                    }
                    Append(buf, start, n - start, line, ref head, ref tail);
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException) && !(e is ObjectDisposedException))
                    Log.Warn("kernel: reading stdout failed ({0})", e.GetType().Name);
            }
            OnEnd();
        }

        // Gathers a line; past MaxLineBytes only its first and last OversizeKeep bytes are kept.
        private static void Append(byte[] b, int off, int n, MemoryStream line, ref byte[] head, ref MemoryStream tail)
        {
            if (n <= 0) return;
            if (head == null)
            {
                line.Write(b, off, n);
                if (line.Length <= MaxLineBytes) return;
                byte[] all = line.ToArray();
                head = new byte[OversizeKeep];
                Buffer.BlockCopy(all, 0, head, 0, OversizeKeep);
                tail = new MemoryStream();
                tail.Write(all, all.Length - OversizeKeep, OversizeKeep);
                line.SetLength(0);
                return;
            }
            tail.Write(b, off, n);
            if (tail.Length > 2 * OversizeKeep)
            {
                byte[] t = tail.ToArray();
                tail = new MemoryStream();
                tail.Write(t, t.Length - OversizeKeep, OversizeKeep);
            }
        }

        private void OnLine(byte[] b, int n)
        {
            string text = Utf8.GetString(b, 0, n).Trim();
            if (text.Length == 0) return;
            Dictionary<string, object> m;
            try { m = _read.DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { m = null; }
            if (m == null) { BadLine(); return; }
            object idv;
            bool hasId = m.TryGetValue("id", out idv) && idv != null;
            string method = KJson.Str(KJson.At(m, "method"));
            if (method != null && hasId)
            {
                // The kernel asked the client something: counted and refused.
                Interlocked.Increment(ref _serverRequests);
                Dictionary<string, object> err = new Dictionary<string, object>(StringComparer.Ordinal);
                err["code"] = -32601;
                err["message"] = "not supported by this client";
                Dictionary<string, object> reply = new Dictionary<string, object>(StringComparer.Ordinal);
                reply["id"] = idv;
                reply["error"] = err;
                try { WriteLine(reply); } catch (KernelClosedException) { }
                return;
            }
            if (method != null)
            {
                IDictionary<string, object> p = KJson.Obj(KJson.At(m, "params")) ?? new Dictionary<string, object>(StringComparer.Ordinal);
                Note(method, p, false);
                return;
            }
            long? id = KJson.Long(idv);
            if (!id.HasValue) { BadLine(); return; }
            object ev;
            if (m.TryGetValue("error", out ev) && ev != null)
            {
                long? code = KJson.Long(KJson.At(ev, "code"));
                int c = code.HasValue && code.Value >= int.MinValue && code.Value <= int.MaxValue ? (int)code.Value : 0;
                Complete(id.Value, null, new KernelRpcError(c));
                return;
            }
            Dictionary<string, object> result = KJson.At(m, "result") as Dictionary<string, object>;
            Complete(id.Value, result ?? new Dictionary<string, object>(StringComparer.Ordinal), null);
        }

        // An oversize line is never parsed: a notification goes on with its flat keys, a reply
        // fails its request.
        private void OnOversize(byte[] head, byte[] tail)
        {
            Interlocked.Increment(ref _oversize);
            string text = Utf8.GetString(head) + "\n" + Utf8.GetString(tail);
            Dictionary<string, object> flat = new Dictionary<string, object>(StringComparer.Ordinal);
            string method = null;
            foreach (Match mt in FlatRx.Matches(text))
            {
                string k = mt.Groups[1].Value;
                if (k == "method") { if (method == null) method = Unescape(mt.Groups[2].Value); continue; }
                if (!flat.ContainsKey(k)) flat[k] = Unescape(mt.Groups[2].Value);
            }
            if (method != null) { Note(method, flat, true); return; }
            Match idm = NumericIdRx.Match(Utf8.GetString(head));
            long id;
            if (idm.Success && long.TryParse(idm.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out id))
                Complete(id, null, new InvalidDataException("kernel reply over " + MaxLineBytes.ToString(CultureInfo.InvariantCulture) + " bytes"));
            else BadLine();
        }

        private string Unescape(string raw)
        {
            try { return _read.Deserialize<string>("\"" + raw + "\""); }
            catch (Exception) { return null; }
        }

        private void Note(string method, IDictionary<string, object> p, bool oversize)
        {
            if (method == "turn/started")
            {
                string turn = KJson.Str(KJson.At(p, "turn", "id"));
                if (turn == null && oversize) turn = KJson.Str(KJson.At(p, "id"));
                lock (_gate)
                {
                    _threadId = KJson.Str(KJson.At(p, "threadId")) ?? _threadId;
                    _turnId = turn;
                }
            }
            else if (method == "turn/completed")
            {
                string turn = KJson.Str(KJson.At(p, "turn", "id"));
                lock (_gate) { if (turn == null || turn == _turnId) _turnId = null; }
            }
            else if (method == "windowsSandbox/setupCompleted" && !KJson.Bool(KJson.At(p, "success"), false))
                Interlocked.Increment(ref _setupFails);
            Action<KernelNote> h = _o.OnNote;
            if (h == null) return;
            try { h(new KernelNote { Method = method, Params = p, Oversize = oversize }); }
            catch (Exception e) { Log.Warn("kernel: note handler failed ({0})", e.GetType().Name); }
        }

        private void BadLine()
        {
            // Only the first few are logged; the count goes to the turn record.
            if (Interlocked.Increment(ref _badLines) <= 5) Log.Warn("kernel: a stdout line is not a message");
        }

        private void Complete(long id, Dictionary<string, object> result, Exception error)
        {
            TaskCompletionSource<Dictionary<string, object>> tcs;
            lock (_gate)
            {
                // A reply to a request already given up (timed out) finds nothing.
                if (!_pending.TryGetValue(id, out tcs)) return;
                _pending.Remove(id);
            }
            if (error != null) tcs.TrySetException(error);
            else tcs.TrySetResult(result);
        }

        private void FailPending()
        {
            List<TaskCompletionSource<Dictionary<string, object>>> all;
            lock (_gate)
            {
                _closed = true;
                all = new List<TaskCompletionSource<Dictionary<string, object>>>(_pending.Values);
                _pending.Clear();
            }
            foreach (TaskCompletionSource<Dictionary<string, object>> t in all)
                t.TrySetException(new KernelClosedException("kernel closed"));
        }

        // stdout ended: every open request fails, then the owner hears the exit once.
        private void OnEnd()
        {
            FailPending();
            if (Interlocked.Exchange(ref _closedFired, 1) != 0) return;
            int? code = null;
            if (_proc != null)
            {
                try
                {
                    _proc.WaitExitAsync(TimeSpan.FromSeconds(5)).Wait();
                    code = _proc.ExitCode;
                }
                catch (Exception e) { Log.Warn("kernel: exit code not read ({0})", e.GetType().Name); }
            }
            Action<int?> h = _o.OnClosed;
            if (h == null) return;
            try { h(code); }
            catch (Exception e) { Log.Warn("kernel: close handler failed ({0})", e.GetType().Name); }
        }

        private void PumpStderr()
        {
            try
            {
                if (_o.StderrLogPath != null)
                {
                    new StderrSink(_o.StderrLogPath, StderrLogMax, _o.StderrFilter).Pump(_stderr);
                    return;
                }
                byte[] b = new byte[4096];
                while (_stderr.Read(b, 0, b.Length) > 0) { }
            }
            catch (Exception e)
            {
                if (!(e is IOException) && !(e is ObjectDisposedException))
                    Log.Warn("kernel: stderr pump failed ({0})", e.GetType().Name);
            }
        }

        private void CloseStreams()
        {
            try { _stdin.Dispose(); } catch (Exception) { }
            try { _stdout.Dispose(); } catch (Exception) { }
            try { if (_stderr != null) _stderr.Dispose(); } catch (Exception) { }
        }
    }
}
