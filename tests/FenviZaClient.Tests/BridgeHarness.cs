/*
 * Runs a Bridge in process for tests: it builds a ShellHost over a fresh temporary data root with
 * the given API base and optional confirm, then starts every module found in the Bridge's
 * assembly, while the harness itself plays the window through IBridgeHost. Tests push page
 * messages through Send or Call, which hand them to Bridge.OnMessage as coming from AppPage.
 * Whatever the bridge posts back is appended to _posted under _gate, and PostJson pulses that
 * monitor so Send can block until the reply carrying its id appears. Ok, Err and Events read those
 * replies, and Dispose removes the data root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// One test at a time: Mono's WinForms and libgdiplus are not safe to start from several threads at
// once, and the modules keep process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviZa.Client.Tests
{
    // A ShellHost and a Bridge joined as MainForm joins them, every module of the program
    // discovered and started, and the page's messages sent from the app page's address.
    internal sealed class BridgeHarness : IDisposable, IBridgeHost
    {
        /// <summary>
        /// Every message the harness sends claims this address; BridgeTests shows that another
        /// origin, or a page outside /app/, gets nothing back.
        /// </summary>
        public const string AppPage = "https://app.fenviza.example/app/index.html";

        /// <summary>
        /// Every JSON string the bridge posted, in posting order; it is only touched under _gate,
        /// which also guards HostCalls and is the monitor that Send waits on.
        /// </summary>
        readonly List<string> _posted = new List<string>();
        readonly object _gate = new object();
        /// <summary>
        /// Incremented atomically by Call, so ids start at 1 and never repeat within one harness.
        /// </summary>
        long _nextId;

        public string DataRoot { get; private set; }
        public ShellHost Ctx { get; private set; }
        public Bridge Bridge { get; private set; }

        public BridgeHarness(string apiBase = "http://127.0.0.1:9", IConfirm confirm = null)
        {
            DataRoot = TempDir();
            Ctx = new ShellHost(null, () => "en", Build.Dev, DataRoot,
                                new ShellConfig(apiBase, Build.Flavor, true), confirm);
            Bridge = new Bridge(Ctx, this);
            Bridge.Start(Bridge.DiscoverModules(typeof(Bridge).Assembly));
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while bridge threads
        /// keep posting.
        /// </summary>
        public List<string> Posted { get { lock (_gate) return new List<string>(_posted); } }

        public void SignIn(string uid = "0123456789abcdef0123456789abcdef") { Ctx.SetUser(uid, "test"); }

        public Dictionary<string, object> Call(string method, object args, int timeoutMs = 30000)
        {
            // The message is {"t":"call","id":n,"m":method,"a":args}, and the "a" key is left out
            // entirely when args is null.
            long id = Interlocked.Increment(ref _nextId);
            var msg = new Dictionary<string, object> { { "t", "call" }, { "id", id }, { "m", method } };
            if (args != null) msg["a"] = args;
            return Send(new JavaScriptSerializer().Serialize(msg), null, timeoutMs);
        }

        public object Ok(string method, object args)
        {
            var r = Call(method, args);
            // Casting r["ok"] to bool throws if a reply ever lacks the key, so a malformed reply
            // fails the test as well.
            Assert.True((bool)r["ok"], method + " failed: " + new JavaScriptSerializer().Serialize(r));
            return r["v"];
        }

        public string Err(string method, object args)
        {
            var r = Call(method, args);
            Assert.False((bool)r["ok"], method + " did not fail: " + new JavaScriptSerializer().Serialize(r));
            return (string)((Dictionary<string, object>)r["err"])["code"];
        }

        // Posts one raw message; when it carries an id, waits for the reply with that id.
        public Dictionary<string, object> Send(string json, Func<IList<string>> dropPaths = null, int timeoutMs = 30000)
        {
            // Text that does not parse to an object gives null, so it is still posted but never
            // waited on.
            var m = Parse(json);
            object id = null;
            if (m != null) m.TryGetValue("id", out id);
            int seen;
            // The count is taken before posting, so only messages posted after this one are
            // searched for its reply.
            lock (_gate) seen = _posted.Count;
            Bridge.OnMessage(AppPage, json, dropPaths);
            // Messages without an id (ready, win, open, id-less drops) return null at once, with
            // no wait.
            if (id == null) return null;
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_gate)
                while (true)
                {
                    // seen advances across wake-ups, so each posted message is parsed only once;
                    // events and replies to other ids are passed over.
                    for (; seen < _posted.Count; seen++)
                    {
                        var r = Parse(_posted[seen]);
                        // Ids are compared through Convert.ToInt64 because the deserializer
                        // returns int for small numbers while Call sends a long.
                        if (r != null && (string)r["t"] == "reply" && Convert.ToInt64(r["id"]) == Convert.ToInt64(id)) return r;
                    }
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("no reply to " + json);
                    // Wait releases _gate so PostJson can add a message; it wakes on that pulse or
                    // when the remaining time runs out, and the loop then rescans before deciding
                    // whether to time out.
                    Monitor.Wait(_gate, left);
                }
        }

        public List<Dictionary<string, object>> Events(string e)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (string s in Posted)
            {
                var m = Parse(s);
                if (m != null && (string)m["t"] == "evt" && (string)m["e"] == e) list.Add(m);
            }
            return list;
        }

        // A fresh empty folder under the temp path.
        internal static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "fz-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        internal static Dictionary<string, object> Parse(string json)
        {
            // Malformed JSON, and JSON whose top level is not an object (an array or a number),
            // both give null.
            try { return new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        public void Dispose()
        {
            // Failures are ignored. Folders that tests create through TempDir themselves are not
            // removed here.
            try { Directory.Delete(DataRoot, true); } catch { }
        }

        // IBridgeHost: what the window would do.
        public void PostJson(string json) { lock (_gate) { _posted.Add(json); Monitor.PulseAll(_gate); } }
        public void PageReady() { }
        /// <summary>
        /// Records only window actions and opened URLs, in call order; the other host callbacks do
        /// nothing.
        /// </summary>
        public readonly List<string> HostCalls = new List<string>();
        public void WinAction(string a) { lock (_gate) HostCalls.Add("win " + a); }
        public void OpenExternal(string url, string why) { lock (_gate) HostCalls.Add("open " + url); }
        public void SetLangFromPage(string v) { }
        public void ShellAction(string a) { }
        public void TestKey(int vk, bool ctrl, bool shift, bool alt, bool repeat) { }
    }
}
