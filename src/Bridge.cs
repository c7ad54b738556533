/*
 * Connects the hosted web page to native modules. The host passes each raw message to OnMessage,
 * which checks the sender URI, parses the JSON and routes it by its t field. Calls and drops go
 * through Dispatch, which runs the work on the thread pool, tracks a cancellation source per call
 * and posts a reply carrying the caller's id. Start must run once before traffic, stepping the
 * shared ShellHost through its phases and fixing the caps sent in hello. ResetDocument bumps a
 * generation counter that replies are checked against, and Emit pushes contract events the other
 * way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenviZa.Client {
    // FenviZa — свой клиент. Шов веба: транспорт + диспетчер, ноль
    // модульной логики. Вся логика — в IBridgeModule; мост их не знает, кроме
    // списка, который ему передали.

    internal sealed class Bridge : IBridge {
        /// <summary>
        /// The page must send this in ready to get hello; IsInt compares it, so 2 parsed as int,
        /// long or decimal all match.
        /// </summary>
        public const int Proto      = 2;
        /// <summary>
        /// Incoming messages longer than this many characters are ignored before parsing; the same
        /// value is also the serializer's MaxJsonLength in both directions.
        /// </summary>
        public const int MaxJson    = 8388608;   // 8 MiB
        /// <summary>
        /// Limit on calls tracked at once in _inFlight; the same 64 is also the serializer
        /// recursion limit and the clip length for an unexpected key name in error replies.
        /// </summary>
        public const int MaxInFlight = 64;
        /// <summary>
        /// More paths than this from the host fail the whole drop with bad args before any path is
        /// checked.
        /// </summary>
        public const int MaxDropFiles = 20;
        /// <summary>
        /// A lowercase head of 2 to 16 letters, optionally followed by a dot and a 2 to 24 letter
        /// tail in any case, as in attention.set; the head is what ComputeCaps matches.
        /// </summary>
        public const string MethodPattern = @"^[a-z]{2,16}(?:\.[a-zA-Z]{2,24})?$";

        /// <summary>
        /// The only keys a call message may have; any other key makes OnCall reply bad args naming
        /// that key.
        /// </summary>
        private static readonly string[] CallKeys   = { "t", "id", "m", "a" };
        private static readonly string[] DropKeys   = { "t", "id" };
        /// <summary>
        /// Heads that may be advertised in caps; a registered method whose head is not here is
        /// still served but not listed.
        /// </summary>
        private static readonly string[] CapsEnum   = {
            "api", "app", "artifact", "attention", "auth", "cache", "drop", "files",
            "folder", "games", "install", "local", "media", "mods", "packs", "prefs",
            "runtime", "sources", "storage", "upload" };
        /// <summary>
        /// Event names Emit will post; any other name is logged and dropped.
        /// </summary>
        private static readonly string[] Events     = {
            "upload", "artifact", "detect", "install", "mods", "auth", "local",
            "packs", "runtime" };

        private readonly ShellHost _ctx;
        private readonly IBridgeHost _host;
        /// <summary>
        /// Ordinal comparison makes method names case-sensitive; entries are added only during the
        /// register phase and looked up under _gate.
        /// </summary>
        private readonly Dictionary<string, RpcHandler> _handlers =
            new Dictionary<string, RpcHandler>(StringComparer.Ordinal);
        /// <summary>
        /// Guards _handlers, _inFlight and _generation.
        /// </summary>
        private readonly object _gate = new object();
        private readonly List<CancellationTokenSource> _inFlight =
            new List<CancellationTokenSource>();
        /// <summary>
        /// Each dispatched call records this value; once ResetDocument increments it, replies from
        /// earlier calls no longer match and are dropped.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Empty until Start finishes, so a hello sent earlier advertises no caps.
        /// </summary>
        private string[] _caps = new string[0];
        private bool _started;
        /// <summary>
        /// When false, testkey messages are logged as an unknown type and ignored.
        /// </summary>
        public bool AcceptTestKeys;

        public Bridge(ShellHost ctx, IBridgeHost host) {
            if (ctx == null) throw new ArgumentNullException("ctx");
            if (host == null) throw new ArgumentNullException("host");
            _ctx = ctx;
            _host = host;
            ctx.AttachBridge(this);
        }

        // ------------------------------------------------------ discovery

        // Находит все не-абстрактные классы-модули в сборке.
        public static List<IBridgeModule> DiscoverModules(Assembly asm) {
            // Keeps concrete types that implement IBridgeModule and have a parameterless
            // constructor, public or not.
            List<Type> types = new List<Type>();
            foreach (Type t in asm.GetTypes())
                if (!t.IsAbstract && !t.IsInterface &&
                    typeof(IBridgeModule).IsAssignableFrom(t) &&
                    t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic |
                                     BindingFlags.Instance, null, Type.EmptyTypes, null) != null)
                    types.Add(t);
            // Sorting by full name gives a stable Init and Register order, since GetTypes does not
            // promise one.
            types.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            List<IBridgeModule> mods = new List<IBridgeModule>();
            foreach (Type t in types)
                mods.Add((IBridgeModule)Activator.CreateInstance(t, true));
            return mods;
        }

        // Полный init model: фазы 1..3.
        public void Start(IList<IBridgeModule> modules) {
            if (_started) throw new InvalidOperationException("bridge already started");
            _started = true;

            // Each loop finishes for every module before the next phase, so all Init calls precede
            // any Register; Register checks the phase, so registering from Init or after Start
            // throws.
            _ctx.EnterPhase(ShellHost.PhaseInit);
            foreach (IBridgeModule m in modules) m.Init(_ctx);

            _ctx.EnterPhase(ShellHost.PhaseRegister);
            foreach (IBridgeModule m in modules) m.Register(this);

            _ctx.EnterPhase(ShellHost.PhaseRunning);      // caps готов
            // Computed after every registration, so caps reflect the final handler table and
            // whether an IDropHandler exists in the context.
            _caps = ComputeCaps();
            Log.Write("bridge: {0} module(s), {1} method(s), caps [{2}]",
                modules.Count, _handlers.Count, string.Join(",", _caps));
        }

        // ------------------------------------------------- IBridge.Register

        public void Register(string method, RpcHandler handler) {
            if (handler == null) throw new ArgumentNullException("handler");
            // A null name or one not matching MethodPattern is rejected before the phase check.
            if (method == null || !RpcArgs.FullMatch(MethodPattern, method))
                throw new ArgumentException("bad method name: " + method);
            if (_ctx.Phase != ShellHost.PhaseRegister)
                throw new InvalidOperationException(
                    "Register(" + method + ") outside IBridgeModule.Register");
            lock (_gate) {
                // A second module claiming the same name throws here, which makes Start fail.
                if (_handlers.ContainsKey(method))
                    throw new InvalidOperationException(
                        "RPC method registered twice: " + method);
                _handlers[method] = handler;
            }
        }

        /// <summary>
        /// Hands out a copy, so callers cannot change the array sent in hello.
        /// </summary>
        public string[] Caps { get { return (string[])_caps.Clone(); } }

        public bool Has(string method) {
            lock (_gate) return _handlers.ContainsKey(method);
        }

        // Состав «модуля» = созданные методы + заявленный drop-обработчик.
        private string[] ComputeCaps() {
            // The sorted ordinal set removes duplicates and orders heads: handlers files.list,
            // files.open and media.play give [files, media].
            SortedDictionary<string, bool> set =
                new SortedDictionary<string, bool>(StringComparer.Ordinal);
            lock (_gate) {
                foreach (string k in _handlers.Keys) {
                    // MethodPattern requires a head of at least two letters, so dot is never 0; a
                    // name without a dot is its own head.
                    int dot = k.IndexOf('.');
                    string head = dot > 0 ? k.Substring(0, dot) : k;
                    if (Array.IndexOf(CapsEnum, head) >= 0) set[head] = true;
                }
            }
            // The drop cap comes from a handler in the context, not from a registered method.
            if (_ctx.TryGet<IDropHandler>() != null) set["drop"] = true;
            return new List<string>(set.Keys).ToArray();
        }

        // Ответ на ready: протокол, версия оболочки, dev-флаг и caps.
        public string HelloJson() {
            // Produces an object like {"t":"hello","proto":2,"shell":…,"dev":…,"caps":[…]}.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["t"] = "hello";
            d["proto"] = Proto;
            d["shell"] = _ctx.Version;
            d["dev"] = _ctx.Dev;
            d["caps"] = _caps;
            return Serialize(d);
        }

        // Boundary: the app page was replaced in the host. Invalidate this
        // generation and request cancellation for everything still running.
        // Handler replies may still arrive from Task.Run, but the generation
        // check below keeps them away from the new page's RPC table.
        public void ResetDocument() {
            // Copies and clears under the lock, then cancels outside it, so token callbacks that
            // run during Cancel do not run while _gate is held.
            List<CancellationTokenSource> pending;
            lock (_gate) {
                _generation++;
                pending = new List<CancellationTokenSource>(_inFlight);
                _inFlight.Clear();
            }
            // The empty catch also absorbs the error when a call finished and disposed its source
            // after the copy was taken.
            foreach (CancellationTokenSource cts in pending)
                try { cts.Cancel(); } catch { }
            if (pending.Count > 0)
                Log.Write("bridge: new document, {0} pending call(s) cancelled", pending.Count);
        }

        // -------------------------------------------------- входящий канал

        // Один вход из хоста. source — Source страницы, от которой пришло
        // сообщение.
        public void OnMessage(string source, string json, Func<IList<string>> dropPaths) {
            // A source that is neither the app origin nor the shell page is dropped before its
            // JSON is parsed.
            Uri u = AppWeb.TryUri(source);
            bool appWeb = AppWeb.IsAppUri(u);
            bool appDoc = AppWeb.IsAppDocumentUri(u);
            bool shellDoc = AppWeb.IsShellUri(u);
            if (!appWeb && !shellDoc) { Log.Write("bridge: ignored message from {0}", OriginOf(u, source)); return; }

            // Parse returns null for empty, oversized, malformed or non-object JSON.
            Dictionary<string, object> msg = Parse(json);
            if (msg == null) { Log.Write("bridge: ignored a message that is not a JSON object"); return; }
            // A missing or non-string t becomes null and reaches the default branch, logged as
            // (none).
            string t = msg.ContainsKey("t") ? (msg["t"] as string) : null;
            switch (t) {
                case "call":
                    // Calls and drops need both the app origin and a document under /app/; a shell
                    // page that passes the first filter still cannot call.
                    if (!appWeb) { Log.Write("bridge: call ignored (not from the app origin: {0})", OriginOf(u, source)); break; }
                    if (!appDoc) { Log.Write("bridge: call ignored (not from a page under /app/: {0})", PathOf(u)); break; }
                    OnCall(msg);
                    break;
                case "drop":
                    if (!appWeb) { Log.Write("bridge: drop ignored (not from the app origin: {0})", OriginOf(u, source)); break; }
                    if (!appDoc) { Log.Write("bridge: drop ignored (not from a page under /app/: {0})", PathOf(u)); break; }
                    OnDrop(msg, dropPaths);
                    break;
                case "ready": {
                    object px;
                    // hello is posted only when proto equals 2 and the sender is the app origin; a
                    // shell page or a page without proto gets no hello, but PageReady runs for
                    // every ready.
                    bool p2 = msg.TryGetValue("proto", out px) && IsInt(px, Proto);
                    Log.Write("bridge: ready from {0}{1}", source, p2 ? " (proto 2)" : "");
                    // hello — только для proto 2 со страницы приложения.
                    if (p2 && appWeb) _host.PostJson(HelloJson());
                    else if (px != null && !p2)
                        Log.Write("bridge: ready with an unsupported proto, answered as protocol 1");
                    // The host decides whether this marks the first usable app page.
                    _host.PageReady();
                    break;
                }
                case "win": {
                    string a = Str(msg, "a");
                    // Only these four window actions reach the host; anything else is logged.
                    if (a == "minimize" || a == "toggleMax" || a == "close" || a == "drag")
                        _host.WinAction(a);
                    else Log.Write("bridge: unknown win action {0}", Safe(a));
                    break;
                }
                case "open": {
                    // Contract: only http(s) links are opened.
                    string raw = Str(msg, "url");
                    // A link longer than 2048 characters is treated like a missing one and
                    // refused.
                    Uri u2 = raw == null || raw.Length > 2048 ? null : AppWeb.TryUri(raw);
                    if (AppWeb.IsWebUri(u2)) _host.OpenExternal(u2.AbsoluteUri, "bridge");
                    else Log.Write("bridge: open refused (only http/https): {0}", Clip(raw, 300));
                    break;
                }
                case "folder":
                    // This build only logs folder requests.
                    Log.Write("bridge: folder request (not opened in this build): {0}", Clip(Str(msg, "path"), 520));
                    break;
                case "pref": {
                    string k = Str(msg, "k"), v = Str(msg, "v");
                    // Only the lang key with one of three values is applied; other keys or values
                    // are logged.
                    if (k == "lang" && (v == "zh" || v == "en" || v == "ru")) {
                        Log.Write("bridge: lang -> {0}", v);
                        _host.SetLangFromPage(v);
                    } else Log.Write("bridge: unknown pref {0}", Safe(k));
                    break;
                }
                case "shell": {
                    // shell messages are honoured only from the shell document; from any other
                    // page they are logged like an unknown type, and unknown actions are ignored
                    // silently.
                    if (!shellDoc) { Log.Write("bridge: unknown message t={0}", Safe(t)); break; }
                    string a = Str(msg, "a");
                    if (a == "retry" || a == "gallery" || a == "exit") _host.ShellAction(a);
                    break;
                }
                case "testkey": {
                    if (!AcceptTestKeys) { Log.Write("bridge: unknown message t={0}", Safe(t)); break; }
                    object vk;
                    long lvk;
                    // JavaScriptSerializer yields int for small whole numbers, so vk must be a
                    // plain integer from 1 to 255; a modifier counts only when it is a JSON true.
                    if (msg.TryGetValue("vk", out vk) && vk is int &&
                            (lvk = (int)vk) > 0 && lvk < 256)
                        _host.TestKey((int)lvk, Flag(msg, "ctrl"), Flag(msg, "shift"),
                                      Flag(msg, "alt"), Flag(msg, "repeat"));
                    break;
                }
                default:
                    Log.Write("bridge: unknown message t={0}", Safe(t));
                    break;
            }
        }

        /// <summary>
        /// Checks run in order id, keys, method name, handler, args; until a valid id exists no
        /// reply is possible, and replies before Dispatch pass generation -1 so they are always
        /// sent.
        /// </summary>
        private void OnCall(Dictionary<string, object> msg) {
            long id;
            if (!TryId(msg, out id)) { Log.Write("bridge: call without a valid id ignored"); return; }
            foreach (string k in msg.Keys)
                if (Array.IndexOf(CallKeys, k) < 0) {
                    // The unexpected key name is clipped to 64 characters before going into the
                    // error.
                    ReplyError(id, -1, "call",
                        BridgeError.BadArgs(Clip(k, MaxInFlight))); return;
                }
            object mobj;
            msg.TryGetValue("m", out mobj);
            string method = mobj as string;
            if (method == null) { ReplyError(id, -1, "call", BridgeError.BadArgs("m")); return; }
            if (!RpcArgs.FullMatch(MethodPattern, method)) {
                // The rejected name is not echoed; the log shows a placeholder instead.
                ReplyError(id, -1, "(invalid method name)", new BridgeError("unsupported", null));
                return;
            }
            RpcHandler h;
            lock (_gate) _handlers.TryGetValue(method, out h);
            if (h == null) { ReplyError(id, -1, method, new BridgeError("unsupported", null)); return; }
            object ao; msg.TryGetValue("a", out ao);
            RpcArgs args;
            // A BridgeError thrown while wrapping a is returned to the page as the reply.
            try { args = new RpcArgs(ao); }
            catch (BridgeError e) { ReplyError(id, -1, method, e); return; }
            // The closure captures h and args, so the handler runs with exactly what was validated
            // here.
            Dispatch(id, method, delegate(CancellationToken ct) { return h(args, ct); });
        }

        /// <summary>
        /// Same id and key checks as a call, except that a drop message may carry only t and id.
        /// </summary>
        private void OnDrop(Dictionary<string, object> msg, Func<IList<string>> dropPaths) {
            long id;
            if (!TryId(msg, out id)) { Log.Write("bridge: drop without a valid id ignored"); return; }
            foreach (string k in msg.Keys)
                if (Array.IndexOf(DropKeys, k) < 0) {
                    ReplyError(id, -1, "drop",
                        BridgeError.BadArgs(Clip(k, MaxInFlight))); return;
                }
            IDropHandler drop = _ctx.TryGet<IDropHandler>();
            if (drop == null) { ReplyError(id, -1, "drop", new BridgeError("unsupported", null)); return; }

            // Пути — от хоста, не из JSON страницы: страница подменить путь не может.
            IList<string> p = null;
            // A failure reading the paths logs only the exception type and leaves p null, which
            // ends below as a bad-args reply.
            try { p = dropPaths == null ? null : dropPaths(); }
            catch (Exception ex) { Log.Warn("bridge: drop paths unreadable: {0}", ex.GetType().Name); }
            int n = (p == null ? 0 : p.Count);
            // The count is checked before filtering, so 21 paths fail even if only one of them
            // exists.
            if (n > MaxDropFiles) { ReplyError(id, -1, "drop", BridgeError.BadArgs("files")); return; }
            List<string> files = new List<string>();
            // Keeps non-empty, rooted paths to existing files; an exception for one path skips
            // just that entry.
            if (p != null) foreach (string x in p)
                try { if (!string.IsNullOrEmpty(x) && Path.IsPathRooted(x) && File.Exists(x)) files.Add(x); }
                catch { }
            if (files.Count == 0) { ReplyError(id, -1, "drop", BridgeError.BadArgs("files")); return; }
            // OnDrop runs synchronously inside Task.Run and does not receive the token, so
            // ResetDocument only drops its reply.
            Dispatch(id, "drop", delegate(CancellationToken ct) {
                return Task.FromResult(drop.OnDrop(files));
            });
        }

        // Каждый вызов лежит в _inFlight до завершения; ResetDocument их отменяет.
        // Сверх MaxInFlight — сразу io_error.
        private void Dispatch(long id, string what, Func<CancellationToken, Task<object>> run) {
            // The generation is read under the same lock as admission, so a call is tied to the
            // page that was current when it was accepted.
            var cts = new CancellationTokenSource();
            int gen;
            bool busy;
            lock (_gate) {
                gen = _generation;
                // With 64 calls tracked, the 65th is refused at once with io_error and is never
                // run.
                busy = _inFlight.Count >= MaxInFlight;
                if (!busy) _inFlight.Add(cts);
            }
            if (busy) {
                cts.Dispose();
                Log.Warn("bridge: {0} pending calls, refusing more", MaxInFlight);
                ReplyError(id, gen, what, new BridgeError("io_error", null));
                return;
            }
            var sw = Stopwatch.StartNew();
            Task<object> t;
            // Task.Run with a task-returning delegate unwraps it, so t completes when the
            // handler's task does; an exception the handler throws directly becomes a fault of t.
            try { t = Task.Run(delegate { Task<object> r = run(cts.Token); if (r == null) throw new InvalidOperationException("handler returned no task"); return r; }); }
            catch (Exception ex) { t = FromException(ex); }
            // With no continuation options this runs for every outcome; the call leaves _inFlight
            // before its reply is built, and the source is disposed even if the reply throws.
            t.ContinueWith(delegate(Task<object> done) {
                lock (_gate) _inFlight.Remove(cts);
                try {
                    // Completion sends the value, cancellation sends cancelled, and any fault is
                    // mapped by ToBridgeError.
                    if (done.Status == TaskStatus.RanToCompletion)
                        ReplyOk(id, gen, what, done.Result, sw.ElapsedMilliseconds);
                    else if (done.IsCanceled)
                        ReplyError(id, gen, what, new BridgeError("cancelled", null),
                            sw.ElapsedMilliseconds);
                    else
                        ReplyError(id, gen, what, ToBridgeError(done.Exception),
                            sw.ElapsedMilliseconds);
                } finally { cts.Dispose(); }
            }, TaskScheduler.Default);
        }

        private static Task<object> FromException(Exception ex) {
            var tcs = new TaskCompletionSource<object>();
            tcs.SetException(ex); return tcs.Task;
        }

        /// <summary>
        /// Unwraps the first inner exception of a flattened aggregate, then any
        /// TargetInvocationException chain, and keeps a BridgeError as it is.
        /// </summary>
        private static BridgeError ToBridgeError(Exception ex) {
            Exception e = ex;
            AggregateException ag = e as AggregateException;
            if (ag != null) e = ag.Flatten().InnerExceptions.Count > 0 ?
                ag.Flatten().InnerExceptions[0] : ag;
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            BridgeError be = e as BridgeError;
            if (be != null) return be;
            if (e is OperationCanceledException) return new BridgeError("cancelled", null);
            // Any other exception is logged and reported to the page only as io_error, without its
            // message.
            Log.Error("bridge: handler failed: {0}: {1}", e.GetType().Name, e.Message);
            return new BridgeError("io_error", null);
        }

        // Ответы идут только актуальной странице: результат старого документа
        // не должен долететь в новый. gen < 0 — ошибка без привязки к
        // поколению (отбой на входе, до Dispatch).
        private void ReplyOk(long id, int gen, string what, object v, long ms) {
            // Serialising before the generation check lets an unserialisable result become an
            // io_error reply through ReplyError, which checks the generation itself.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["t"] = "reply"; d["id"] = id; d["ok"] = true; d["v"] = v;
            string s;
            try { s = Serialize(d); }
            catch (Exception ex) {
                Log.Error("bridge: result of {0} could not be serialised: {1}", what, ex.GetType().Name);
                ReplyError(id, gen, what, new BridgeError("io_error", null), ms); return;
            }
            if (!Current(gen)) { Log.Write("bridge: call {0} -> ok (dropped: the page was replaced)", what); return; }
            Log.Write("bridge: call {0} -> ok ({1} ms)", what, ms);
            _host.PostJson(s);
        }

        private void ReplyError(long id, int gen, string what, BridgeError e) { ReplyError(id, gen, what, e, -1L); }
        /// <summary>
        /// Null Params become an empty object; if serialisation fails, a fixed io_error reply is
        /// sent, e.g. for id 7:
        /// {"t":"reply","id":7,"ok":false,"err":{"code":"io_error","params":{}}}.
        /// </summary>
        private void ReplyError(long id, int gen, string what, BridgeError e, long ms) {
            Dictionary<string, object> err = new Dictionary<string, object>();
            err["code"] = e.Code;
            err["params"] = e.Params ?? new Dictionary<string, object>();
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["t"] = "reply"; d["id"] = id; d["ok"] = false; d["err"] = err;
            string s;
            try { s = Serialize(d); }
            catch { s = "{\"t\":\"reply\",\"id\":" + id +
                ",\"ok\":false,\"err\":{\"code\":\"io_error\",\"params\":{}}}"; }
            // A negative gen skips the check, so errors raised before Dispatch are always posted.
            if (gen >= 0 && !Current(gen)) { Log.Write("bridge: call {0} -> {1} (dropped: the page was replaced)", what, e.Code); return; }
            Log.Write("bridge: call {0} -> {1}{2}", what, e.Code, ms < 0 ? "" : " (" + ms + " ms)");
            _host.PostJson(s);
        }

        private bool Current(int gen) { lock (_gate) return gen == _generation; }

        // ------------------------------------------------------ события

        // События — только из списка Events; data == null отправляется как пустой объект.
        public void Emit(string evt, object data) {
            // Events carry no generation and go to whichever page is current.
            if (evt == null || Array.IndexOf(Events, evt) < 0) {
                Log.Warn("bridge: event {0} is not in the contract, dropped", Safe(evt));
                return;
            }
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["t"] = "evt"; d["e"] = evt; d["d"] = data ?? new Dictionary<string, object>();
            string s;
            try { s = Serialize(d); }
            catch (Exception ex) {
                Log.Error("bridge: event {0} could not be serialised: {1}", evt, ex.GetType().Name);
                return;
            }
            _host.PostJson(s);
        }

        // ---------------------------------------------------- JSON helpers

        private static Dictionary<string, object> Parse(string json) {
            // The length check runs before any parsing; exceptions and non-object roots such as
            // arrays both yield null.
            if (string.IsNullOrEmpty(json) || json.Length > MaxJson) return null;
            try {
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.MaxJsonLength = MaxJson; js.RecursionLimit = MaxInFlight;
                return js.DeserializeObject(json) as Dictionary<string, object>;
            } catch { return null; }
        }

        /// <summary>
        /// Throws past the length or depth limits; each caller catches that and logs or falls back.
        /// </summary>
        public static string Serialize(object o) {
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = MaxJson; js.RecursionLimit = MaxInFlight;
            return js.Serialize(o);
        }

        /// <summary>
        /// Accepts int, long or a whole decimal between 1 and int.MaxValue: 3 and 3.0 give 3, while
        /// 3.5, 0, -1, true and 3000000000 all return false.
        /// </summary>
        private static bool TryId(Dictionary<string, object> msg, out long id) {
            id = 0;
            object o;
            if (!msg.TryGetValue("id", out o) || o == null || o is bool) return false;
            if (o is int) id = (int)o;
            else if (o is long) id = (long)o;
            else if (o is decimal) {
                decimal d = (decimal)o;
                if (d != decimal.Truncate(d) || d < 1 || d > int.MaxValue) return false;
                id = (long)d;
            } else return false;
            return id >= 1 && id <= int.MaxValue;
        }

        /// <summary>
        /// Covers the three numeric types JavaScriptSerializer can produce, so 2, 2L and 2.0m all
        /// equal 2.
        /// </summary>
        private static bool IsInt(object o, int want) {
            if (o is int) return (int)o == want;
            if (o is long) return (long)o == want;
            return o is decimal && (decimal)o == want;
        }

        /// <summary>
        /// A missing key or a non-string value both give null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k) {
            object v; if (!d.TryGetValue(k, out v)) return null; return v as string;
        }
        /// <summary>
        /// Only a JSON true counts; a missing key, "true" or 1 give false.
        /// </summary>
        private static bool Flag(Dictionary<string, object> d, string k) {
            object v; return d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        /// <summary>
        /// Keeps page-supplied words in log lines to letters only: null shows as (none), and
        /// anything RpcArgs.FullMatch rejects against 1 to 24 ASCII letters shows as (invalid).
        /// </summary>
        private static string Safe(string s) {
            if (s == null) return "(none)";
            if (!RpcArgs.FullMatch(@"[A-Za-z]{1,24}", s)) return "(invalid)";
            return s;
        }
        /// <summary>
        /// Keeps the first max characters and appends an ellipsis: Clip("abcdef", 4) gives "abcd…".
        /// </summary>
        private static string Clip(string s, int max) {
            if (s == null) return "(null)";
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
        private static string PathOf(Uri u) {
            if (u == null || !u.IsAbsoluteUri) return "(none)";
            return Clip(u.AbsolutePath, 120);
        }
        /// <summary>
        /// Logs only scheme, host and port, so paths and queries stay out of the log; an unparsable
        /// source falls back to its first 80 characters.
        /// </summary>
        private static string OriginOf(Uri u, string raw) {
            if (u != null && u.IsAbsoluteUri) { try { return u.GetLeftPart(UriPartial.Authority); } catch { } }
            return Clip(raw, 80);
        }
    }
}
