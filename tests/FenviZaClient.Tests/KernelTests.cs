/*
 * Drives the local-run plumbing with the test playing the remote side. KernelConnection speaks
 * newline-delimited JSON-RPC over a loopback socket pair; LoopbackForwarder is reached over raw
 * HTTP/1.1 with a small HttpListener gateway behind it; HttpMini's request parser is fed in-memory
 * bytes. KernelMapper gets turns of KernelNote objects, with a controlled clock, and emits local
 * events that are collected after a JSON round trip. KernelConfig's TOML output is compared line
 * by line, and its catalog is written to a temporary kernel home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FenviZa.Client.Local;
using Xunit;

namespace FenviZa.Client.Tests
{
    // The kernel's side of a local run: its JSON-RPC connection, the loopback forwarder with
    // HttpMini under it, the mapper's live event and the kernel-home config. The kernel itself is
    // a Windows process; here the test plays it over a socket.
    public class KernelTests
    {
        /// <summary>
        /// Job and RunId are 32 lowercase hex characters, the id shape the mapper and forwarder are
        /// given.
        /// </summary>
        const string Job = "0123456789abcdef0123456789abcdef";
        const string RunId = "fedcba9876543210fedcba9876543210";
        /// <summary>
        /// The two tokens differ only in their 43-character tail; the gateway answers Token1 with
        /// an expiry and anything else with a stream.
        /// </summary>
        static readonly string Token1 = "wtmg1_" + new string('a', 43);
        static readonly string Token2 = "wtmg1_" + new string('b', 43);
        /// <summary>
        /// MaxJsonLength is raised from the serializer's default cap so large payloads deserialize.
        /// </summary>
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
        /// <summary>
        /// JavaScriptSerializer gives objects as Dictionary&lt;string, object&gt;, arrays as
        /// object[] and small integers as int. That is why codes such as -32601 compare equal to
        /// int literals.
        /// </summary>
        static Dictionary<string, object> Json(string s) { return D(Js.DeserializeObject(s)); }

        // ---------------------------------------------------------------- connection

        // A connected socket pair: the connection gets one end, the test is the kernel at the other.
        sealed class FakeKernel : IDisposable
        {
            public readonly TcpClient Mine, Theirs;
            public readonly StreamReader In;
            public FakeKernel()
            {
                // Port 0 lets the system pick a free port. The listener stops after accepting one
                // client, since each fake kernel needs exactly one connection.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Mine = new TcpClient();
                Mine.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
                Theirs = l.AcceptTcpClient();
                l.Stop();
                // The reader decodes UTF-8 without expecting a BOM.
                In = new StreamReader(Theirs.GetStream(), new UTF8Encoding(false));
            }
            /// <summary>
            /// ReadLine blocks until the connection has written a whole line.
            /// </summary>
            public Dictionary<string, object> Read() { return Json(In.ReadLine()); }
            public void Write(string line)
            {
                // Each message ends in a newline; that line is the unit the connection reads.
                byte[] b = Encoding.UTF8.GetBytes(line + "\n");
                Theirs.GetStream().Write(b, 0, b.Length);
            }
            public void Dispose() { Theirs.Close(); Mine.Close(); }
        }

        static Exception Fault(Task t)
        {
            // Waiting at most ten seconds makes a hung task fail the assertion instead of hanging
            // the test run.
            Assert.True(((IAsyncResult)t).AsyncWaitHandle.WaitOne(10000));
            // Returns null on success, or the innermost exception from the task's
            // AggregateException.
            return t.Exception == null ? null : t.Exception.GetBaseException();
        }

        /// <summary>
        /// The per-call timeout handed to CallAsync.
        /// </summary>
        static readonly TimeSpan Ten = TimeSpan.FromSeconds(10);

        [Fact]
        public void ConnectionAnswersCallsPassesNotesOnAndFailsWhatIsOpenWhenTheKernelGoes()
        {
            using (FakeKernel k = new FakeKernel())
            {
                List<KernelNote> notes = new List<KernelNote>();
                TaskCompletionSource<int?> closed = new TaskCompletionSource<int?>();
                KernelConnectionOptions o = new KernelConnectionOptions();
                // Notes arrive while the test thread is reading the list, so both sides lock it.
                o.OnNote = delegate(KernelNote n) { lock (notes) notes.Add(n); };
                o.OnClosed = delegate(int? c) { closed.TrySetResult(c); };
                NetworkStream s = k.Mine.GetStream();
                // The same network stream serves as the connection's input and output.
                using (KernelConnection conn = new KernelConnection(s, s, null, o))
                {
                    // The handshake: initialize, then the initialized notification.
                    Task init = conn.InitializeAsync("0.9.1", "C:\\W\\kernel-home", "1.2.3", CancellationToken.None);
                    // The kernel's reply must echo the request id, so it is read back from the
                    // request and pasted into the response.
                    Dictionary<string, object> req = k.Read();
                    Assert.Equal("initialize", req["method"]);
                    Assert.Equal("1.2.3", D(D(req["params"])["clientInfo"])["version"]);
                    k.Write("{\"id\":" + req["id"] + ",\"result\":{\"userAgent\":\"kernel/0.9.1\"}}");
                    // InitializeAsync completes only after the result arrives, and only then is
                    // the initialized notification sent.
                    Assert.Null(Fault(init));
                    Assert.Equal("initialized", k.Read()["method"]);

                    Task<Dictionary<string, object>> call = conn.CallAsync("thread/start",
                        new Dictionary<string, object> { { "cwd", "w" } }, Ten, CancellationToken.None);
                    req = k.Read();
                    Assert.Equal("thread/start", req["method"]);
                    // The kernel's own request is refused; a line that is no message is counted.
                    k.Write("{\"id\":\"s1\",\"method\":\"item/commandExecution/requestApproval\",\"params\":{}}");
                    Dictionary<string, object> refusal = k.Read();
                    Assert.Equal("s1", refusal["id"]);
                    Assert.Equal(-32601, D(refusal["error"])["code"]);
                    k.Write("not json");
                    // The note and the bad line are written before the reply. The connection reads
                    // in order, so by the time the call completes the note is already recorded,
                    // which Assert.Single relies on.
                    k.Write("{\"method\":\"turn/started\",\"params\":{\"threadId\":\"th\",\"turn\":{\"id\":\"u1\"}}}");
                    k.Write("{\"id\":" + req["id"] + ",\"result\":{\"thread\":{\"id\":\"x\"}}}");
                    Assert.Null(Fault(call));
                    Assert.Equal("x", KJson.Str(KJson.At(call.Result, "thread", "id")));
                    lock (notes)
                    {
                        Assert.Single(notes);
                        Assert.Equal("turn/started", notes[0].Method);
                        Assert.Equal("th", notes[0].Params["threadId"]);
                    }

                    // An error reply carries the kernel's code.
                    Task<Dictionary<string, object>> bad = conn.CallAsync("turn/steer", null, Ten, CancellationToken.None);
                    req = k.Read();
                    Assert.False(req.ContainsKey("params"));
                    k.Write("{\"id\":" + req["id"] + ",\"error\":{\"code\":-32600,\"message\":\"no\"}}");
                    // The kernel's error code comes back on a KernelRpcError.
                    Assert.Equal(-32600, Assert.IsType<KernelRpcError>(Fault(bad)).Code);

                    // The interrupt op names the turn turn/started named; a repeat joins it.
                    Task op = conn.OpAsync("interrupt", 1, new Dictionary<string, object>());
                    Assert.Same(op, conn.OpAsync("interrupt", 1, new Dictionary<string, object>()));
                    req = k.Read();
                    // The kernel never answers this request, so op stays open until the close
                    // below.
                    Assert.Equal("turn/interrupt", req["method"]);
                    Assert.Equal("th", D(req["params"])["threadId"]);
                    Assert.Equal("u1", D(req["params"])["turnId"]);

                    KernelConnection.Counters st = conn.Stats;
                    // One server request (s1) and one bad line (not json) were counted.
                    Assert.Equal(1, st.ServerRequests);
                    Assert.Equal(1, st.BadLines);

                    // The kernel goes away: what is open fails, the close is reported, later calls fail.
                    k.Theirs.Close();
                    Assert.True(closed.Task.Wait(10000));
                    // The close reports no code here.
                    Assert.Null(closed.Task.Result);
                    // The pending op fails with KernelClosedException, and a call made after the
                    // close fails the same way instead of waiting out its timeout.
                    Assert.IsType<KernelClosedException>(Fault(op));
                    Assert.IsType<KernelClosedException>(Fault(conn.CallAsync("thread/turns/list", null, Ten, CancellationToken.None)));
                }
            }
        }

        [Fact]
        public void ConnectionHandsAnOversizeNoteOnFlattenedAndReadsARefusedSandboxAsAReset()
        {
            using (FakeKernel k = new FakeKernel())
            {
                List<KernelNote> notes = new List<KernelNote>();
                KernelConnectionOptions o = new KernelConnectionOptions();
                o.OnNote = delegate(KernelNote n) { lock (notes) notes.Add(n); };
                NetworkStream s = k.Mine.GetStream();
                using (KernelConnection conn = new KernelConnection(s, s, null, o))
                {
                    // A drawing's base64 result pushes the line over the cap; savedPath comes after it.
                    k.Write("{\"method\":\"item/completed\",\"params\":{\"threadId\":\"th\",\"item\":{\"type\":\"imageGeneration\",\"id\":\"ig_1\",\"status\":\"completed\",\"result\":\""
                        + new string('A', KernelConnection.MaxLineBytes + 10) + "\",\"savedPath\":\"C:\\\\h\\\\generated_images\\\\a.png\"}}}");

                    // The error reply follows a sandbox note with success false, so
                    // OpenThreadAsync gives a BridgeError local_unavailable with reason reset
                    // instead of a KernelRpcError with -32000.
                    Task<Dictionary<string, object>> open = conn.OpenThreadAsync("thread/start", new Dictionary<string, object>(), CancellationToken.None);
                    Dictionary<string, object> req = k.Read();
                    k.Write("{\"method\":\"windowsSandbox/setupCompleted\",\"params\":{\"success\":false,\"error\":\"1223\"}}");
                    k.Write("{\"id\":" + req["id"] + ",\"error\":{\"code\":-32000,\"message\":\"sandbox\"}}");
                    BridgeError e = Assert.IsType<BridgeError>(Fault(open));
                    Assert.Equal("local_unavailable", e.Code);
                    Assert.Equal("reset", e.Params["reason"]);

                    lock (notes)
                    {
                        // Two notes: the oversize item first, then the sandbox note.
                        Assert.Equal(2, notes.Count);
                        // The oversize note keeps the method but flattens the item: its id, type
                        // and savedPath sit directly in Params, not under item.
                        Assert.True(notes[0].Oversize);
                        Assert.Equal("item/completed", notes[0].Method);
                        Assert.Equal("ig_1", notes[0].Params["id"]);
                        Assert.Equal("imageGeneration", notes[0].Params["type"]);
                        Assert.Equal("C:\\h\\generated_images\\a.png", notes[0].Params["savedPath"]);
                    }
                    // Stats counts the one oversize line.
                    Assert.Equal(1, conn.Stats.Oversize);
                }
            }
        }

        // ---------------------------------------------------------------- forwarder

        // The gateway stand-in: a 401 gw_token_expired for the first task token, an event stream
        // for the renewed one.
        sealed class Gateway : IDisposable
        {
            /// <summary>
            /// The gateway's port is found by binding a TcpListener to port 0 and releasing it; the
            /// HttpListener prefix then uses that port and the /gw/v1 path.
            /// </summary>
            public readonly HttpListener L = new HttpListener();
            public readonly string Base;
            public readonly List<string> Auth = new List<string>();
            public string Run, Client, Body;
            public Gateway()
            {
                TcpListener t = new TcpListener(IPAddress.Loopback, 0);
                t.Start();
                int port = ((IPEndPoint)t.LocalEndpoint).Port;
                t.Stop();
                Base = "http://127.0.0.1:" + port + "/gw/v1";
                L.Prefixes.Add(Base + "/");
                L.Start();
                // A background thread does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }
            void Serve()
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once the listener is stopped, which ends the loop.
                    try { c = L.GetContext(); } catch (Exception) { return; }
                    string auth = c.Request.Headers["Authorization"];
                    // Auth is read from the test thread, so it is locked. Run, Client and Body
                    // keep only the last request's values.
                    lock (Auth) Auth.Add(auth);
                    Run = c.Request.Headers["X-WTM-Run"];
                    Client = c.Request.Headers["X-WTM-Client"];
                    using (StreamReader r = new StreamReader(c.Request.InputStream)) Body = r.ReadToEnd();
                    byte[] b;
                    // The expired token gets a 401 with gw_token_expired. Any other token gets two
                    // chunked server-sent events.
                    if (auth == "Bearer " + Token1)
                    {
                        c.Response.StatusCode = 401;
                        c.Response.ContentType = "application/json";
                        b = Encoding.ASCII.GetBytes("{\"error\":{\"code\":\"gw_token_expired\"}}");
                    }
                    else
                    {
                        c.Response.ContentType = "text/event-stream";
                        c.Response.SendChunked = true;
                        b = Encoding.ASCII.GetBytes("data: a\n\ndata: b\n\n");
                    }
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            /// <summary>
            /// Stop is wrapped because it may throw during teardown.
            /// </summary>
            public void Dispose() { try { L.Stop(); } catch (Exception) { } }
        }

        /// <summary>
        /// Sends the request as ASCII and reads until the far end closes. CopyTo returns only at
        /// end of stream, so every case relies on the forwarder closing the connection after its
        /// response.
        /// </summary>
        static string Raw(int port, string request)
        {
            using (TcpClient c = new TcpClient())
            {
                c.Connect(IPAddress.Loopback, port);
                NetworkStream s = c.GetStream();
                byte[] b = Encoding.ASCII.GetBytes(request);
                s.Write(b, 0, b.Length);
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        static LoopbackForwarder Forwarder(Gateway g, string loopbackToken)
        {
            // Start runs before Arm, and Arm sets the loopback token a caller must present.
            LoopbackForwarder f = new LoopbackForwarder("http://127.0.0.1:9", "1.2.3");
            f.Start();
            f.Arm(loopbackToken);
            // The task token, run id and gateway are set only when a gateway is given. The refusal
            // tests pass null, so their forwarder has no task token.
            if (g != null) f.SetTaskToken(Token1, RunId, new Uri(g.Base));
            // Each renewal hands back Token2.
            f.Renew += delegate { return Task.FromResult(Token2); };
            return f;
        }

        [Fact]
        public void ForwarderRelaysTheStreamAfterOneRenewalOfAnExpiredTaskToken()
        {
            // A fresh loopback token built from the current time.
            string loopback = KernelConfig.NewLoopbackToken(DateTime.UtcNow);
            using (Gateway g = new Gateway())
            using (LoopbackForwarder f = Forwarder(g, loopback))
            {
                string body = "{\"model\":\"wtm-std\"}";
                // The body is ASCII, so its character count is the Content-Length.
                string resp = Raw(f.Port, "POST /v1/responses HTTP/1.1\r\nHost: 127.0.0.1:" + f.Port + "\r\nAuthorization: Bearer " + loopback
                    + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                Assert.StartsWith("HTTP/1.1 200 ", resp);
                Assert.Contains("Content-Type: text/event-stream", resp);
                Assert.Contains("Transfer-Encoding: chunked", resp);
                Assert.Contains("data: a\n\ndata: b\n\n", resp);
                // The chunked reply ends with the zero-length chunk.
                Assert.EndsWith("0\r\n\r\n", resp);
                // The first attempt with Token1 was refused, and one retry with Token2 went
                // through. Body equal to what was sent shows the retry resent the same request.
                lock (g.Auth) Assert.Equal(new[] { "Bearer " + Token1, "Bearer " + Token2 }, g.Auth);
                Assert.Equal(RunId, g.Run);
                // The client header is desktop/ followed by the version given to the constructor.
                Assert.Equal("desktop/1.2.3", g.Client);
                Assert.Equal(body, g.Body);
                ForwarderStats st = f.Snapshot();
                Assert.Equal(1, st.Renewals);
                Assert.True(st.ResponsesOk);
                Assert.Equal(1L, st.Paths["responses"].Ok);
            }
        }

        [Theory]
        [InlineData("POST /v1/responses", "127.0.0.1:{port}", "Bearer not-the-loopback-token", 401, "bad_loopback_token")]
        [InlineData("POST /v1/responses", "localhost:{port}", "Bearer {token}", 421, "bad_host")]
        [InlineData("POST /no-refresh", "127.0.0.1:{port}", null, 401, "no_refresh")]
        [InlineData("GET /v1/models?client_version=1.0", "127.0.0.1:{port}", "Bearer {token}", 503, "not_ready")]
        [InlineData("GET /v1/models?x=1", "127.0.0.1:{port}", "Bearer {token}", 404, "not_forwarded")]
        [InlineData("CONNECT /v1/responses", "127.0.0.1:{port}", "Bearer {token}", 405, "proxy_not_supported")]
        public void ForwarderRefusesBeforeTheGateway(string line, string host, string auth, int status, string code)
        {
            string loopback = KernelConfig.NewLoopbackToken(DateTime.UtcNow);
            using (LoopbackForwarder f = Forwarder(null, loopback))
            {
                // The {port} and {token} placeholders are filled in once the forwarder's port and
                // token are known; a null auth sends no Authorization header.
                string head = line + " HTTP/1.1\r\nHost: " + host.Replace("{port}", f.Port.ToString()) + "\r\n"
                    + (auth == null ? "" : "Authorization: " + auth.Replace("{token}", loopback) + "\r\n")
                    + "Content-Length: 0\r\n\r\n";
                string resp = Raw(f.Port, head);
                Assert.StartsWith("HTTP/1.1 " + status + " ", resp);
                Assert.Contains("\"code\":\"" + code + "\"", resp);
            }
        }

        // ---------------------------------------------------------------- HttpMini

        static HttpMiniRequest Head(string raw)
        {
            // Parses only the request head, from in-memory ASCII bytes.
            return HttpMini.ReadHead(new HttpMiniReader(new MemoryStream(Encoding.ASCII.GetBytes(raw))));
        }

        /// <summary>
        /// Builds n header lines X-H0, X-H1 and so on, each with len v characters. Headers(2, 1) is
        /// "X-H0: v\r\nX-H1: v\r\n".
        /// </summary>
        static string Headers(int n, int len)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++) sb.Append("X-H").Append(i).Append(": ").Append(new string('v', len)).Append("\r\n");
            return sb.ToString();
        }

        [Theory]
        [InlineData("line")]
        [InlineData("headers")]
        [InlineData("header_bytes")]
        [InlineData("obs_fold")]
        [InlineData("cl_te")]
        [InlineData("cl_conflict")]
        [InlineData("blank_lines")]
        [InlineData("bare_cr")]
        [InlineData("two_expect")]
        public void HttpMiniRefusesHeadsPastItsLimits(string what)
        {
            // A valid request line and Host header; each case adds one violation to it.
            string ok = "POST /v1/responses HTTP/1.1\r\nHost: h\r\n";
            Dictionary<string, string> raw = new Dictionary<string, string>
            {
                { "line", "GET /" + new string('a', HttpMini.MaxRequestLine) + " HTTP/1.1\r\n\r\n" },
                { "headers", ok + Headers(HttpMini.MaxHeaders, 4) + "\r\n" },
                { "header_bytes", ok + Headers(70, 1000) + "\r\n" },
                { "obs_fold", ok + "X-A: 1\r\n  folded\r\n\r\n" },
                { "cl_te", ok + "Content-Length: 3\r\nTransfer-Encoding: chunked\r\n\r\n" },
                { "cl_conflict", ok + "Content-Length: 5, 6\r\n\r\n" },
                { "blank_lines", "\r\n\r\n\r\n\r\n\r\n" + ok + "\r\n" },
                { "bare_cr", ok + "X-A: 1\rX-B: 2\r\n\r\n" },
                { "two_expect", ok + "Expect: 100-continue\r\nExpect: 100-continue\r\n\r\n" },
            };
            HttpMiniException e = Assert.Throws<HttpMiniException>(() => Head(raw[what]));
            // Every violation is a 400.
            Assert.Equal(400, e.Status);
        }

        [Fact]
        public void HttpMiniReadsAChunkedBodyAfterOneContinueAndRefusesOneOverTheCap()
        {
            byte[] bytes = Encoding.ASCII.GetBytes("POST /v1/responses HTTP/1.1\r\nHost: h\r\nTransfer-Encoding: chunked\r\nExpect: 100-continue\r\n\r\n"
                + "5;ext=1\r\nhello\r\n6\r\n world\r\n0\r\nX-Trailer: t\r\n\r\n");
            HttpMiniReader r = new HttpMiniReader(new MemoryStream(bytes));
            HttpMiniRequest req = HttpMini.ReadHead(r);
            Assert.True(req.Chunked);
            MemoryStream sent = new MemoryStream();
            HttpMini.ReadBody(r, req, 1024, sent);
            // Expect: 100-continue makes ReadBody write the interim response once to the given
            // stream before it reads the body.
            Assert.Equal("HTTP/1.1 100 Continue\r\n\r\n", Encoding.ASCII.GetString(sent.ToArray()));
            // The chunks join to 5 + 6 = 11 bytes; the extension and the trailer are not part of
            // the body.
            Assert.Equal("hello world", Encoding.ASCII.GetString(req.Body.ToArray()));

            r = new HttpMiniReader(new MemoryStream(bytes));
            req = HttpMini.ReadHead(r);
            // The same 11-byte body against a cap of 8 gives 413; the null stream takes no
            // Continue.
            HttpMiniException e = Assert.Throws<HttpMiniException>(() => HttpMini.ReadBody(r, req, 8, null));
            Assert.Equal(413, e.Status);
        }

        // ---------------------------------------------------------------- mapper

        static KernelNote Note(string method, string paramsJson)
        {
            // Builds a note that is not oversize, with its params parsed from JSON.
            return new KernelNote { Method = method, Params = Json(paramsJson) };
        }

        [Fact]
        public void MapperTurnsATurnOfNotesIntoTheLocalEvent()
        {
            List<Dictionary<string, object>> events = new List<Dictionary<string, object>>();
            // The clock delegate reads now, so advancing now moves the mapper's time.
            long now = 1000000;
            KernelMapperOptions o = new KernelMapperOptions();
            o.JobId = Job;
            o.JobRoot = "C:\\W\\work\\" + Job;
            o.KernelHome = "C:\\W\\kernel-home";
            // The scrubber is given the work root, the job root and one term to redact.
            o.Scrub = new Scrubber(new ScrubPaths { Root = "C:\\W", Job = o.JobRoot }, new[] { "Hunter2pw" });
            o.Clock = delegate { return now; };
            o.Emit = delegate(string name, object payload)
            {
                Assert.Equal("local", name);
                // Payloads are serialized and parsed back, so the assertions see the JSON shapes a
                // client would get.
                events.Add(Json(Js.Serialize(payload)));
            };
            using (KernelMapper m = new KernelMapper(o))
            {
                m.Begin(1, 0, now, 0, 0);
                m.SetPhase("running");
                m.Push(Note("turn/started", "{\"turn\":{\"id\":\"t1\"}}"));
                // The second step's text holds the job path, C:\W2\b, a token-shaped word and the
                // scrub term in other case. C:\W2\b begins with the text C:\W but is not under it,
                // so it stays as written.
                m.Push(Note("turn/plan/updated", "{\"plan\":[{\"step\":\"Write the script\",\"status\":\"inProgress\"},{\"step\":\"Check C:\\\\W\\\\work\\\\" + Job + "\\\\a.lua, C:\\\\W2\\\\b, wtmc1_" + new string('x', 43) + " and hunter2PW\",\"status\":\"pending\"}]}"));
                // The change's diff "a\nb\n" adds two lines. Its path lies under the job root,
                // which the row later shows as workspace/src/main.lua.
                m.Push(Note("item/started", "{\"item\":{\"type\":\"fileChange\",\"id\":\"f1\",\"changes\":[{\"path\":\"C:\\\\W\\\\work\\\\" + Job
                    + "\\\\workspace\\\\src\\\\main.lua\",\"kind\":\"add\",\"diff\":\"a\\nb\\n\"}]}}"));
                // 400 ms pass between the item's start and its completion.
                now += 400;
                m.Push(Note("item/completed", "{\"item\":{\"type\":\"fileChange\",\"id\":\"f1\",\"status\":\"completed\",\"changes\":[{\"path\":\"C:\\\\W\\\\work\\\\" + Job
                    + "\\\\workspace\\\\src\\\\main.lua\",\"kind\":\"add\",\"diff\":\"a\\nb\\n\"}]}}"));
                // The thread totals feed KernelUsage; the last field is not used.
                m.Push(Note("thread/tokenUsage/updated", "{\"tokenUsage\":{\"total\":{\"inputTokens\":120,\"cachedInputTokens\":20,\"outputTokens\":30,\"reasoningOutputTokens\":5},\"last\":{\"inputTokens\":7}}}"));
                // The hold time comes back as live.holdUntil.
                m.SetHoldUntil(now + 300000);
                m.Push(Note("turn/completed", "{\"turn\":{\"id\":\"t1\",\"status\":\"completed\"}}"));
                // Flush emits whatever is still pending, so events holds the whole turn.
                m.Flush();

                Assert.NotEmpty(events);
                // The first event carries full set to true.
                Assert.True(KJson.Bool(events[0]["full"], false));
                Dictionary<string, object> live = new Dictionary<string, object>();
                Dictionary<string, Dictionary<string, object>> rows = new Dictionary<string, Dictionary<string, object>>();
                // Later events may carry only what changed, so live keys are merged and activity
                // rows are keyed by id, with the latest value winning.
                foreach (Dictionary<string, object> e in events)
                {
                    Assert.Equal(Job, e["jobId"]);
                    Assert.Equal("live", e["kind"]);
                    object v;
                    if (e.TryGetValue("live", out v)) foreach (KeyValuePair<string, object> kv in D(v)) live[kv.Key] = kv.Value;
                    if (e.TryGetValue("activity", out v)) foreach (object row in (object[])v) rows[(string)D(row)["id"]] = D(row);
                }
                Assert.Equal("running", live["phase"]);
                Assert.Equal(1, live["turn"]);
                Assert.Equal(now + 300000, Convert.ToInt64(live["holdUntil"]));
                Dictionary<string, object> stat = D(live["stat"]);
                // One file and two added lines, from the diff.
                Assert.Equal(1, stat["files"]);
                Assert.Equal(2, stat["added"]);
                object[] plan = (object[])live["plan"];
                // inProgress is shown as doing.
                Assert.Equal("doing", D(plan[0])["status"]);
                Assert.Equal("Write the script", D(plan[0])["text"]);
                // Plan text is scrubbed: the job folder collapses, a token and a scrub term are redacted.
                Assert.Equal("Check <JOB>\\a.lua, C:\\W2\\b, [token] and [redacted]", D(plan[1])["text"]);

                // Started and completed share the id f1, so they make one row, and that row ends
                // with status ok.
                Dictionary<string, object> edit = Assert.Single(rows.Values);
                Assert.Equal("edit", edit["kind"]);
                Assert.Equal("ok", edit["status"]);
                Assert.Equal("r2.act.add", edit["key"]);
                // The name is the file's leaf, and the detail path is job-relative with forward
                // slashes.
                Assert.Equal("main.lua", D(edit["params"])["name"]);
                Dictionary<string, object> file = D(((object[])D(edit["detail"])["files"])[0]);
                Assert.Equal("workspace/src/main.lua", file["path"]);
                Assert.Equal(2, file["added"]);

                Assert.Equal("completed", m.LastTurnStatus);
                // The turn record reads the thread totals under these names.
                Dictionary<string, long> usage = m.KernelUsage;
                Assert.Equal(120L, usage["input"]);
                Assert.Equal(20L, usage["cached"]);
                Assert.Equal(30L, usage["output"]);
                Assert.Equal(5L, usage["reasoning"]);
            }
        }

        [Fact]
        public void MapperReadsAnOversizeTurnCompletedFromItsFlatKeys()
        {
            KernelMapperOptions o = new KernelMapperOptions();
            o.JobId = Job;
            // Emit does nothing; this test reads the mapper's own state instead.
            o.Emit = delegate { };
            using (KernelMapper m = new KernelMapper(o))
            {
                m.Begin(1, 0, 0, 0, 0);
                m.SetPhase("running");
                m.Push(Note("turn/started", "{\"turn\":{\"id\":\"t1\"}}"));
                m.Push(Note("item/started", "{\"item\":{\"type\":\"commandExecution\",\"id\":\"c1\",\"command\":\"cargo build\"}}"));
                // The oversize turn/completed carries id and status flat, with no turn object, and
                // still sets LastTurnStatus.
                m.Push(new KernelNote { Method = "turn/completed", Params = Json("{\"id\":\"t1\",\"status\":\"completed\"}"), Oversize = true });
                Assert.Equal("completed", m.LastTurnStatus);
                // c1 had no item/completed, yet its row reads ok once the turn completed.
                Assert.Equal("ok", D(Assert.Single((object[])Json(Js.Serialize(m.Snapshot()))["activity"]))["status"]);
            }
        }

        /// <summary>
        /// -F and -c take no value, -A takes one, and -e names the pattern itself. The term is
        /// found past each of them.
        /// </summary>
        [Theory]
        [InlineData("rg -F foo src", "foo")]
        [InlineData("rg -c foo src", "foo")]
        [InlineData("rg -A 2 foo src", "foo")]
        [InlineData("rg -e bar src", "bar")]
        public void MapperReadsTheSearchTermPastRgFlags(string script, string term)
        {
            // Only the script is given; the other inputs are null.
            CommandKind k = KernelMapper.Classify(script, null, null, null);
            Assert.Equal("r2.act.search", k.Key);
            Assert.Equal(term, k.Q);
        }

        // ---------------------------------------------------------------- config

        static KernelConfigInput Input()
        {
            Expanded x = new Expanded();
            x.SandboxWrite.Add("C:\\W\\work\\" + Job + "\\workspace");
            // The trailing backslash is dropped when rendered.
            x.SandboxReadOnly.Add("D:\\Games\\Total War\\data\\");
            // Folders to prepend to the path are rendered as read access.
            x.PathPrepend.Add("C:\\W\\runtime\\pyrt\\3.12");
            KernelConfigInput i = new KernelConfigInput();
            i.KernelHome = "C:\\W\\kernel-home";
            i.Model = "wtm-std";
            i.Effort = "low";
            i.Summary = "none";
            i.Port = 51234;
            i.Env = x;
            i.Deny = new List<string> { "C:\\W\\local", "C:\\W\\kernel-home\\auth.json" };
            // c:\w\LOCAL names the same folder as C:\W\local in the Deny list.
            i.ExtraDeny = new List<string> { "C:\\Users\\u\\.ssh", "c:\\w\\LOCAL" };
            // The staging folder is used only by RenderPrepare.
            i.Staging = "C:\\W\\gamedata\\wh3\\_staging";
            return i;
        }

        /// <summary>
        /// CRs are removed, so line endings do not affect the comparisons.
        /// </summary>
        static List<string> Lines(string toml) { return new List<string>(toml.Replace("\r", "").Split('\n')); }

        [Fact]
        public void ConfigPointsTheKernelAtTheForwarderAndListsEachPathOnce()
        {
            KernelConfigInput i = Input();
            List<string> t = Lines(new KernelConfig().Render(i));
            Assert.Contains("model = \"wtm-std\"", t);
            Assert.Contains("model_provider = \"wtm\"", t);
            Assert.Contains("model_reasoning_effort = \"low\"", t);
            Assert.Contains("model_catalog_json = \"C:\\\\W\\\\kernel-home\\\\wtm-models.json\"", t);
            Assert.Contains("default_permissions = \"wtm_local\"", t);
            Assert.Contains("[model_providers.wtm]", t);
            Assert.Contains("base_url = \"http://127.0.0.1:51234/v1\"", t);
            Assert.Contains("[permissions.wtm_local.filesystem]", t);
            Assert.Contains("\"C:\\\\W\\\\work\\\\" + Job + "\\\\workspace\" = \"write\"", t);
            Assert.Contains("\"D:\\\\Games\\\\Total War\\\\data\" = \"read\"", t);
            Assert.Contains("\"C:\\\\W\\\\runtime\\\\pyrt\\\\3.12\" = \"read\"", t);
            Assert.Contains("\"C:\\\\W\\\\kernel-home\\\\auth.json\" = \"none\"", t);
            Assert.Contains("\"C:\\\\Users\\\\u\\\\.ssh\" = \"none\"", t);
            // A path named twice (any case) is written once, denied.
            Assert.Single(t.FindAll(l => l.StartsWith("\"C:\\\\W\\\\local\"", StringComparison.OrdinalIgnoreCase)));
            Assert.Contains("\"C:\\\\W\\\\local\" = \"none\"", t);

            // With OmitCatalog set, no model_catalog_json line is written.
            i.OmitCatalog = true;
            Assert.DoesNotContain(Lines(new KernelConfig().Render(i)), l => l.StartsWith("model_catalog_json", StringComparison.Ordinal));
            // Port 0 makes Render throw ArgumentException.
            i.Port = 0;
            Assert.Throws<ArgumentException>(() => new KernelConfig().Render(i));

            // The prepare config uses a fresh input. It has its own wtm_prepare profile, gives
            // write access to the staging folder, and has no provider base_url or model lines.
            List<string> p = Lines(new KernelConfig().RenderPrepare(Input()));
            Assert.Contains("default_permissions = \"wtm_prepare\"", p);
            Assert.Contains("[permissions.wtm_prepare.filesystem]", p);
            Assert.Contains("\"C:\\\\W\\\\gamedata\\\\wh3\\\\_staging\" = \"write\"", p);
            Assert.DoesNotContain(p, l => l.StartsWith("base_url", StringComparison.Ordinal) || l.StartsWith("model", StringComparison.Ordinal));
        }

        [Fact]
        public void ConfigWritesACatalogOnlyWhenItsHashMatchesAndNothingForbiddenIsInIt()
        {
            // A kernel home with a unique name under the temp folder, removed in finally.
            string home = Path.Combine(Path.GetTempPath(), "wtm-kh-" + Guid.NewGuid().ToString("N"));
            try
            {
                string json = "{\"models\":[{\"slug\":\"wtm-std\"}]}";
                string sha;
                // The expected hash is the SHA-256 of the UTF-8 text, as lowercase hex with no
                // dashes.
                using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
                    sha = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "").ToLowerInvariant();
                // The predicate marks content as forbidden: any text containing secret.
                KernelConfig c = new KernelConfig(delegate(string s) { return s.Contains("secret"); });
                c.WriteCatalog(home, json, sha);
                Assert.Equal(json, File.ReadAllText(Path.Combine(home, "wtm-models.json")));

                // A hash that is not the content's is refused with reason bad_request.
                Assert.Equal("bad_request", Assert.Throws<LocalAbortException>(() => c.WriteCatalog(home, json, new string('0', 64))).Reason);
                string secret = "{\"secret\":1}";
                string sha2;
                using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
                    sha2 = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(secret))).Replace("-", "").ToLowerInvariant();
                // Forbidden content is refused even when its hash matches.
                Assert.Throws<LocalAbortException>(() => c.WriteCatalog(home, secret, sha2));
                // The catalog written first is still there unchanged after both refusals.
                Assert.Equal(json, File.ReadAllText(Path.Combine(home, "wtm-models.json")));
            }
            finally { try { Directory.Delete(home, true); } catch (Exception) { } }
        }
    }
}
