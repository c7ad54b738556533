// Stand-in for the Microsoft Edge WebView2 SDK (package Microsoft.Web.WebView2, namespace
// Microsoft.Web.WebView2.Core) where the WebView2 runtime cannot run: no browser process, no
// rendering, no script. Built and referenced instead of the package when the build is not on
// Windows; only the members the client calls. What it does in their place:
//  - Navigation: NavigationStarting (cancellable), then the document from the host's own
//    WebResourceRequested handler (for a URI matching an added filter) or from a folder given to
//    SetVirtualHostNameToFolderMapping, then NavigationCompleted. As in WebView2, an HTTP status of
//    400 or more completes with IsSuccess false; a URI nothing answers fails as HostNameNotResolved.
//    The document title is the document's <title>, else its URI.
//  - The page: the file named by the environment variable FENVIZA_PAGE_SCRIPT holds the page's
//    messages, one JSON message a line (blank lines and lines starting with # are skipped). Once a
//    document has loaded, each line is posted (WebMessageReceived) from the current document's
//    address, after every navigation in flight has finished. A "call" or "drop" line waits for the
//    reply with its id (at most 120 s) before the next line goes. A "drop" line's "files" array is
//    taken out of the message and handed over as its additional objects (CoreWebView2File).
//    Two lines are the renderer's own, not messages: {"sleep":<ms>} pauses, and {"fetch":<url>}
//    requests url as an image of the page would (through the same handlers) and prints
//    {"standin":"fetch","url":…,"status":…,"bytes":…,"sha256":…}; a url of the form "@<id>:<a.b>"
//    is the string at that path in the value ("v") of the reply with that id. A call line's
//    argument ("a") strings of that form (alone or in a list) are taken from that reply likewise.
//  - Every message the host posts (PostWebMessageAsJson) is written as one line on standard output.
//  - ExecuteScriptAsync answers "null"; scripts added for new documents are kept nowhere.
//  - CallDevToolsProtocolMethodAsync: Page.captureScreenshot answers {"data":<base64 PNG>}, a blank
//    image of the clip's size in the controller's background colour; Emulation.setDeviceMetricsOverride
//    answers {}; any other method fails.
//  - Closing the last controller raises BrowserProcessExited; BrowserProcessId is 0 (none).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        int _controllers;
        SynchronizationContext _ui;

        CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // WebView2 creates its user data folder; so does the stand-in.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public string BrowserVersionString { get { return "0.0.0.0 (stand-in)"; } }

        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow)
        {
            // Events come on the thread that made the controller, as in WebView2.
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Interlocked.Increment(ref _controllers);
            return Task.FromResult(new CoreWebView2Controller(this, _ui));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }

        internal void ControllerClosed()
        {
            if (Interlocked.Decrement(ref _controllers) != 0) return;
            Post(_ui, () =>
            {
                var h = BrowserProcessExited;
                if (h != null) h(this, new CoreWebView2BrowserProcessExitedEventArgs());
            });
        }

        // False when the UI thread is gone.
        internal static bool Post(SynchronizationContext ui, Action a)
        {
            try { ui.Post(_ => a(), null); return true; }
            catch (Exception) { return false; }
        }
    }

    public class CoreWebView2Controller
    {
        readonly CoreWebView2Environment _env;
        bool _closed;

        internal CoreWebView2Controller(CoreWebView2Environment env, SynchronizationContext ui)
        {
            _env = env;
            CoreWebView2 = new CoreWebView2(this, ui);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Rectangle Bounds { get; set; }
        public bool IsVisible { get; set; } = true;
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public bool ShouldDetectMonitorScaleChanges { get; set; } = true;
        public double RasterizationScale { get; set; } = 1.0;

        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;
        public event EventHandler<CoreWebView2MoveFocusRequestedEventArgs> MoveFocusRequested;

        public void MoveFocus(CoreWebView2MoveFocusReason reason) { }

        public void NotifyParentWindowPositionChanged() { }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            CoreWebView2.Closed();
            _env.ControllerClosed();
        }
    }

    public class CoreWebView2
    {
        static readonly Regex TitleRx = new Regex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        readonly CoreWebView2Controller _ctl;
        readonly SynchronizationContext _ui;
        readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> _filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly PageScript _page;
        long _navIds;
        int _pending;
        int _scripts;
        volatile bool _closed;

        internal CoreWebView2(CoreWebView2Controller ctl, SynchronizationContext ui)
        {
            _ctl = ctl;
            _ui = ui;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            DocumentTitle = "about:blank";
            _page = PageScript.Claim(this, ui);
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public uint BrowserProcessId { get { return 0; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;

        internal bool Navigating { get { return Volatile.Read(ref _pending) > 0; } }

        internal void Closed() { _closed = true; }

        public void Navigate(string uri)
        {
            Uri u;
            if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out u))
                throw new ArgumentException("Value does not fall within the expected range.", "uri");
            Begin(uri, CoreWebView2NavigationKind.NewDocument);
        }

        public void Reload() { Begin(Source, CoreWebView2NavigationKind.Reload); }

        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult(Interlocked.Increment(ref _scripts).ToString(CultureInfo.InvariantCulture));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            StandInOut.Line(webMessageAsJson);
            if (_page != null) _page.Posted(webMessageAsJson);
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            var rx = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            _filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(rx, ResourceContext));
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _folders[hostName] = Path.GetFullPath(folderPath);
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            if (methodName == "Emulation.setDeviceMetricsOverride") return Task.FromResult("{}");
            if (methodName == "Page.captureScreenshot")
            {
                var p = new JavaScriptSerializer().DeserializeObject(parametersAsJson ?? "{}") as Dictionary<string, object>;
                object c = null;
                var clip = p != null && p.TryGetValue("clip", out c) ? c as Dictionary<string, object> : null;
                int w = clip != null ? Dim(clip, "width") : _ctl.Bounds.Width;
                int h = clip != null ? Dim(clip, "height") : _ctl.Bounds.Height;
                return Task.FromResult("{\"data\":\"" + Convert.ToBase64String(BlankPng(w, h, _ctl.DefaultBackgroundColor)) + "\"}");
            }
            var failed = new TaskCompletionSource<string>();
            failed.SetException(new InvalidOperationException("the WebView2 stand-in has no DevTools method " + methodName));
            return failed.Task;
        }

        public void OpenDevToolsWindow() { }

        // ---------------- navigation ----------------

        void Begin(string uri, CoreWebView2NavigationKind kind)
        {
            ulong id = (ulong)Interlocked.Increment(ref _navIds);
            Interlocked.Increment(ref _pending);
            bool posted = CoreWebView2Environment.Post(_ui, () =>
            {
                try { Run(uri, kind, id); }
                finally { Interlocked.Decrement(ref _pending); }
            });
            if (!posted) Interlocked.Decrement(ref _pending);
        }

        void Run(string uri, CoreWebView2NavigationKind kind, ulong id)
        {
            if (_closed) return;
            var start = new CoreWebView2NavigationStartingEventArgs(uri, kind, id);
            var hs = NavigationStarting;
            if (hs != null) hs(this, start);
            if (start.Cancel) { Complete(false, CoreWebView2WebErrorStatus.OperationCanceled, 0, id); return; }
            int status = 200;
            byte[] body = new byte[0];
            bool blank = uri == "about:blank";
            if (!blank && !Fetch(uri, CoreWebView2WebResourceContext.Document, out status, out body))
            {
                Complete(false, CoreWebView2WebErrorStatus.HostNameNotResolved, 0, id);
                return;
            }
            Source = uri;
            string title = blank ? uri : TitleOf(body) ?? uri;
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                var ht = DocumentTitleChanged;
                if (ht != null) ht(this, null);
            }
            bool ok = status < 400;
            Complete(ok, CoreWebView2WebErrorStatus.Unknown, status, id);
            if (ok && !blank && _page != null) _page.DocumentLoaded();
        }

        void Complete(bool ok, CoreWebView2WebErrorStatus err, int status, ulong id)
        {
            var h = NavigationCompleted;
            if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs(ok, err, status, id));
        }

        /// <summary>One request: the host's handler where a filter matches and it answers, else a mapped
        /// folder. False when nothing answers.</summary>
        internal bool Fetch(string uri, CoreWebView2WebResourceContext context, out int status, out byte[] body)
        {
            status = 0;
            body = null;
            foreach (var f in _filters)
            {
                if ((f.Value != CoreWebView2WebResourceContext.All && f.Value != context) || !f.Key.IsMatch(uri)) continue;
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, "GET"), context);
                var h = WebResourceRequested;
                if (h != null) h(this, args);
                if (args.Response != null)
                {
                    status = args.Response.StatusCode;
                    body = ReadAll(args.Response.Content);
                    return true;
                }
                break;
            }
            Uri u = new Uri(uri);
            string folder;
            if ((u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) && _folders.TryGetValue(u.Host, out folder))
            {
                string file = null;
                try { file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'))); }
                catch (Exception) { }
                string under = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (file != null && file.StartsWith(under, StringComparison.Ordinal) && File.Exists(file))
                {
                    status = 200;
                    body = File.ReadAllBytes(file);
                }
                else
                {
                    status = 404;
                    body = new byte[0];
                }
                return true;
            }
            return false;
        }

        internal void PostFromPage(string json, List<object> files)
        {
            if (_closed) return;
            var h = WebMessageReceived;
            if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json, new CoreWebView2ObjectCollectionView(files ?? new List<object>())));
        }

        static string TitleOf(byte[] body)
        {
            string text = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 65536));
            Match m = TitleRx.Match(text);
            string t = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
            return t.Length > 0 ? t : null;
        }

        static byte[] ReadAll(Stream s)
        {
            if (s == null) return new byte[0];
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static int Dim(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? (int)Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture)) : 0;
        }

        static byte[] BlankPng(int w, int h, Color background)
        {
            using (var bmp = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(background);
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }

    static class StandInOut
    {
        static readonly object Gate = new object();

        internal static void Line(string s)
        {
            lock (Gate)
            {
                Console.Out.WriteLine(s);
                Console.Out.Flush();
            }
        }
    }

    // The page's side of the stand-in: the script file's lines posted as the page's messages. One
    // per process, taken by the first view made.
    sealed class PageScript
    {
        public const string EnvVar = "FENVIZA_PAGE_SCRIPT";
        const int ReplyWaitMs = 120000;
        const int SettleWaitMs = 30000;
        static int _claimed;

        readonly CoreWebView2 _wv;
        readonly SynchronizationContext _ui;
        readonly string _path;
        readonly ManualResetEvent _loaded = new ManualResetEvent(false);
        readonly object _gate = new object();
        readonly Dictionary<long, Dictionary<string, object>> _replies = new Dictionary<long, Dictionary<string, object>>();

        PageScript(CoreWebView2 wv, SynchronizationContext ui, string path) { _wv = wv; _ui = ui; _path = path; }

        internal static PageScript Claim(CoreWebView2 wv, SynchronizationContext ui)
        {
            string path = Environment.GetEnvironmentVariable(EnvVar);
            if (string.IsNullOrEmpty(path) || Interlocked.Exchange(ref _claimed, 1) == 1) return null;
            var s = new PageScript(wv, ui, Path.GetFullPath(path));
            var t = new Thread(s.Run);
            t.IsBackground = true;
            t.Name = "page-script";
            t.Start();
            return s;
        }

        internal void DocumentLoaded() { _loaded.Set(); }

        internal void Posted(string json)
        {
            var m = Parse(json);
            long id;
            if (m == null || !(m.ContainsKey("t") && (m["t"] as string) == "reply") || !TryLong(m, "id", out id)) return;
            lock (_gate)
            {
                _replies[id] = m;
                Monitor.PulseAll(_gate);
            }
        }

        void Run()
        {
            string[] lines;
            try { lines = File.ReadAllLines(_path); }
            catch (Exception e)
            {
                Console.Error.WriteLine("stand-in: page script " + _path + ": " + e.Message);
                return;
            }
            _loaded.WaitOne();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                Settle();
                var m = Parse(line);
                string t = m != null && m.ContainsKey("t") ? m["t"] as string : null;
                if (m != null && t == null && m.ContainsKey("sleep"))
                {
                    Thread.Sleep(Convert.ToInt32(m["sleep"], CultureInfo.InvariantCulture));
                    continue;
                }
                if (m != null && t == null && m.ContainsKey("fetch"))
                {
                    Fetch(Resolve(m["fetch"] as string));
                    continue;
                }
                var args = t == "call" && m.ContainsKey("a") ? m["a"] as Dictionary<string, object> : null;
                if (args != null)
                {
                    foreach (string k in new List<string>(args.Keys))
                    {
                        var list = args[k] as object[] ?? new[] { args[k] };
                        for (int i = 0; i < list.Length; i++)
                            if (list[i] is string && ((string)list[i]).StartsWith("@", StringComparison.Ordinal)) list[i] = Resolve((string)list[i]);
                        if (!(args[k] is object[])) args[k] = list[0];
                    }
                    line = new JavaScriptSerializer().Serialize(m);
                }
                List<object> files = null;
                if (t == "drop" && m.ContainsKey("files"))
                {
                    files = new List<object>();
                    var list = m["files"] as object[];
                    if (list != null)
                        foreach (object f in list)
                            if (f is string) files.Add(new CoreWebView2File((string)f));
                    m.Remove("files");
                    line = new JavaScriptSerializer().Serialize(m);
                }
                long id = 0;
                bool wait = (t == "call" || t == "drop") && TryLong(m, "id", out id);
                if (wait) lock (_gate) _replies.Remove(id);
                string json = line;
                CoreWebView2Environment.Post(_ui, () => _wv.PostFromPage(json, files));
                if (wait && !WaitReply(id))
                    Console.Error.WriteLine("stand-in: no reply to id " + id + " within " + ReplyWaitMs / 1000 + " s");
            }
        }

        // Everything already queued on the UI thread has run, and no navigation is in flight.
        void Settle()
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < SettleWaitMs)
            {
                var done = new ManualResetEvent(false);
                if (!CoreWebView2Environment.Post(_ui, () => done.Set())) return;
                done.WaitOne(5000);
                if (!_wv.Navigating) return;
                Thread.Sleep(20);
            }
        }

        bool WaitReply(long id)
        {
            var sw = Stopwatch.StartNew();
            lock (_gate)
            {
                while (!_replies.ContainsKey(id))
                {
                    long left = ReplyWaitMs - sw.ElapsedMilliseconds;
                    if (left <= 0) return false;
                    Monitor.Wait(_gate, (int)left);
                }
                return true;
            }
        }

        // "@<id>:<a.b>" is the string at that path in the value of the reply with that id.
        string Resolve(string url)
        {
            if (url == null || !url.StartsWith("@", StringComparison.Ordinal)) return url;
            int colon = url.IndexOf(':');
            long id;
            if (colon < 0 || !long.TryParse(url.Substring(1, colon - 1), NumberStyles.None, CultureInfo.InvariantCulture, out id)) return null;
            object cur;
            lock (_gate)
            {
                Dictionary<string, object> reply;
                if (!_replies.TryGetValue(id, out reply) || !reply.TryGetValue("v", out cur)) return null;
            }
            foreach (string step in url.Substring(colon + 1).Split('.'))
            {
                var d = cur as Dictionary<string, object>;
                var a = cur as object[];
                int i;
                if (d != null && d.TryGetValue(step, out cur)) continue;
                if (a != null && int.TryParse(step, NumberStyles.None, CultureInfo.InvariantCulture, out i) && i < a.Length) { cur = a[i]; continue; }
                return null;
            }
            return cur as string;
        }

        void Fetch(string url)
        {
            int status = 0;
            byte[] body = null;
            if (url != null)
            {
                var done = new ManualResetEvent(false);
                bool posted = CoreWebView2Environment.Post(_ui, () =>
                {
                    try
                    {
                        int s;
                        byte[] b;
                        if (_wv.Fetch(url, CoreWebView2WebResourceContext.Image, out s, out b)) { status = s; body = b; }
                    }
                    catch (Exception e) { Console.Error.WriteLine("stand-in: fetch " + url + ": " + e.Message); }
                    finally { done.Set(); }
                });
                if (posted) done.WaitOne(SettleWaitMs);
            }
            var r = new Dictionary<string, object>();
            r["standin"] = "fetch";
            r["url"] = url;
            r["status"] = status;
            r["bytes"] = body == null ? 0 : body.Length;
            r["sha256"] = body == null ? null : Hex(body);
            StandInOut.Line(new JavaScriptSerializer().Serialize(r));
        }

        static string Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte x in sha.ComputeHash(data)) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        static Dictionary<string, object> Parse(string json)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;
                return ser.DeserializeObject(json) as Dictionary<string, object>;
            }
            catch (Exception) { return null; }
        }

        static bool TryLong(Dictionary<string, object> m, string key, out long v)
        {
            object o;
            v = 0;
            if (m == null || !m.TryGetValue(key, out o) || !(o is int || o is long)) return false;
            v = Convert.ToInt64(o, CultureInfo.InvariantCulture);
            return true;
        }
    }
}
