/*
 * Hosts a WebView2 browser inside a resizable window that has no system caption, and serves the
 * interface's files, offline hint pages and per-user cached images from local disk through
 * WebResourceRequested instead of the network. The constructor sizes and places the window from
 * the command-line size or saved settings. OnShown starts the bridge before InitWebViewAsync,
 * which creates the environment and controller, wires the events, injects the config script when
 * required and opens the start page. The navigation handlers decide per URL whether to allow,
 * rewrite, cancel or hand a link to the system browser, and failures go through ShowHint, whose
 * HTML is held in _hintHtml and served at the shell origin's /hint path. WndProc overrides keep a
 * resize band at the top and a per-DPI minimum size, and closing saves the normal bounds, DPI and
 * maximized state to Settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using FenviZa.Client.Local;

namespace FenviZa.Client
{
    /// <summary>The main window: stable 1280x800 client in DIPs, hosted WebView2 content.</summary>
    internal sealed class MainForm : Form, IBridgeHost, IAttentionWindow
    {
        /// <summary>
        /// The profile key is appended to this prefix to name a window property that
        /// OnHandleCreated sets on the handle and OnFormClosed removes, so the property marks this
        /// profile's window only while it exists.
        /// </summary>
        public const string WindowPropPrefix = "FenviZaClient.Main.";
        /// <summary>
        /// WndProc handles a WM_COPYDATA only when dwData equals this value; any other copy-data
        /// message falls through to the base handler.
        /// </summary>
        public const int CopyDataTag = 1465142577; // WM_COPYDATA marker, unmistakable to other windows

        /// <summary>
        /// Upper limit on the byte count of a second-launch payload; a larger message is not
        /// handled here and falls through to the base handler.
        /// </summary>
        const int MaxCopyDataBytes = 64 * 1024;
        /// <summary>
        /// Minimum client size in DIPs, scaled by DPI in InitialBounds and WM_GETMINMAXINFO. For
        /// example, at 144 DPI the 1024x680 minimum becomes 1536x1020 physical pixels, plus the
        /// frame.
        /// </summary>
        const int MinClientW = 1024, MinClientH = 680;
        /// <summary>
        /// Client size in DIPs used when neither --size nor usable saved bounds apply.
        /// </summary>
        const int DefaultClientW = 1280, DefaultClientH = 800;
        /// <summary>
        /// Value passed to MonitorFromPoint so that a cursor point lying on no monitor resolves to
        /// the primary monitor.
        /// </summary>
        const int MonitorDefaultToPrimary = 1;
        const int WmWindowPosChanged = 0x0047;
        /// <summary>
        /// A cache image larger than this is answered with 404 rather than being read.
        /// </summary>
        const long MaxCacheFileBytes = 16L * 1024 * 1024;
        /// <summary>
        /// An app file larger than this makes ServeAppFile throw, and the request is answered with
        /// 404.
        /// </summary>
        const long MaxAppFileBytes = 64L * 1024 * 1024;

        readonly Options _opt;
        readonly Settings _set;
        readonly string _profile;
        readonly string _profileKey;
        /// <summary>
        /// The folder served at the app origin. Only OnSecondInstance replaces it, and it clears
        /// _rootMapped when it does so that the next navigation checks the folder again.
        /// </summary>
        string _root;
        RootKind _rootKind;
        readonly ShellConfig _cfg;
        readonly bool _testMode;
        /// <summary>
        /// Shared host context that supplies the user id, media paths and version. Its UserChanged
        /// event re-runs ApplyCacheMapping.
        /// </summary>
        readonly ShellHost _ctx;
        readonly Bridge _bridge;
        /// <summary>
        /// Decides whether an external URL may be launched. Its verdicts are Allow, Rate, Host and
        /// a scheme refusal, as logged by OpenExternal.
        /// </summary>
        readonly OpenGate _gate;

        /// <summary>
        /// These three stay null until InitWebViewAsync assigns them, and most WebView-facing
        /// methods return early while _wv is null.
        /// </summary>
        CoreWebView2Environment _env;
        CoreWebView2Controller _ctl;
        CoreWebView2 _wv;

        /// <summary>
        /// Strip across the top of the client area. LayoutChildren shows it only in the Normal
        /// state.
        /// </summary>
        readonly TopEdgeStrip _strip;
        /// <summary>
        /// Becomes true when the page calls PageReady. It is reset when a shell page starts, when
        /// an app document starts and before every hint is shown.
        /// </summary>
        bool _pageReady;
        /// <summary>
        /// _haveSentMax stays false until the first winstate message is sent, and _sentMax holds
        /// the last value posted. OnResize uses both to post only the first state and later
        /// changes.
        /// </summary>
        bool _haveSentMax, _sentMax;
        string _lang;
        /// <summary>
        /// NavigationId and origin kind of the most recently started navigation.
        /// OnNavigationCompleted uses them to ignore endings of superseded navigations and failures
        /// of shell pages.
        /// </summary>
        ulong _lastNavId;
        bool _lastNavShell;
        int _navSeq;            // navigations started; lets a delayed hint see that it was replaced
        /// <summary>
        /// In test mode the window is shown without taking activation.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return _testMode; } }
        /// <summary>
        /// Incremented before each hint so that every /hint navigation uses a new URL.
        /// </summary>
        int _hintSeq;
        /// <summary>
        /// Relative page of the last app navigation. Reload and the failure hints reuse it.
        /// </summary>
        string _lastRequestedPage = "index.html";
        /// <summary>
        /// Body served for the shell origin's /hint path. ShowHint replaces it before each hint
        /// navigation.
        /// </summary>
        string _hintHtml = "";
        /// <summary>
        /// Document title without the attention prefix. ApplyTitle combines the two.
        /// </summary>
        string _baseTitle = "FenviZa";
        /// <summary>
        /// Set by MapRoot once the folder is confirmed to exist. It is cleared when the root
        /// changes and when Reload leaves a shell page, which forces the folder to be checked
        /// again.
        /// </summary>
        bool _rootMapped;
        bool _cacheMapped;
        /// <summary>
        /// Lets the first CSP-serving response write its one-time log line.
        /// </summary>
        bool _cspSeen;
        /// <summary>
        /// Injected into every document only in dev builds running in test mode. On the app or
        /// shell origin it listens for keydown in the capture phase and, for a fixed set of key
        /// combinations, posts a 'testkey' message with the key code, the modifiers and the repeat
        /// flag. The bridge hands this message to TestKey.
        /// </summary>
        const string TestKeyRelay =
            "(function(){var w=window.chrome&&window.chrome.webview;if(!w)return;var o=location.origin;" +
            "if(o!=='https://app.fenviza.example'&&o!=='https://shell.fenviza.example')return;" +
            "window.addEventListener('keydown',function(e){var k=e.keyCode;" +
            "var hot=(e.ctrlKey&&e.shiftKey&&(k===76||k===71||k===73))||k===116||k===123||(e.altKey&&k===115)||(e.ctrlKey&&(k===82||k===107||k===109||k===187||k===189));" +
            "if(!hot)return;w.postMessage({t:'testkey',vk:k,ctrl:!!e.ctrlKey,shift:!!e.shiftKey,alt:!!e.altKey,repeat:!!e.repeat});},true);})();";

        // The exact shape of a cached viewer image: /<32 hex>/<40 hex>[-t].png. Nothing more.
        const string CachePathPattern = "^/[0-9a-f]{32}/[0-9a-f]{40}(?:-t)?\\.png$";

        /// <summary>
        /// Attention reason shown as a title prefix; it is null when no attention is pending.
        /// </summary>
        string _attention;
        /// <summary>
        /// The last bounds and DPI seen in the true Normal state. OnFormClosing saves them even
        /// when the window is closed while maximized or minimized.
        /// </summary>
        Rectangle _normalBounds;
        bool _haveNormalBounds;
        uint _normalDpi = 96;
        /// <summary>
        /// Holds the state the window had before it was minimized, so that a restore and the saved
        /// setting can return to it.
        /// </summary>
        bool _wasMaximized;
        int _frameInset;                 // the invisible resize ring at the sides and bottom
        /// <summary>
        /// Last launched external URL and its time, used to drop a repeat of the same URL within
        /// 1.5 seconds.
        /// </summary>
        string _lastExternalUrl;
        DateTime _lastExternalAt = DateTime.MinValue;
        /// <summary>
        /// Set only after a close is confirmed. The async WebView setup checks it after each await
        /// and stops there.
        /// </summary>
        bool _closing;
        /// <summary>
        /// _configReady turns true once the config script is registered, or at startup when no
        /// config is required. _configAttempts and _configError feed the failure page, and
        /// _configRetrying stops overlapping retries.
        /// </summary>
        bool _configReady;
        int _configAttempts;
        bool _configRetrying;
        string _configError;
        /// <summary>
        /// Nesting depth of WM_WINDOWPOSCHANGED handling. SetBoundsCore ignores calls while it is
        /// above zero.
        /// </summary>
        int _posChangedDepth;

        /// <summary>
        /// The config script is required in every build except dev builds and demo runs; in those,
        /// _configReady starts as true.
        /// </summary>
        bool ConfigRequired { get { return !Build.Dev && !_opt.Demo; } }

        /// <summary>
        /// Stores the options, then builds the host context, bridge and open gate, styles the form
        /// and sets its first bounds. No WebView exists until OnShown.
        /// </summary>
        public MainForm(Options opt, Settings set, string root, RootKind rootKind, string profile,
                        string profileKey, string dataRoot, ShellConfig cfg)
        {
            _opt = opt; _set = set; _root = root; _rootKind = rootKind; _profile = profile;
            _profileKey = profileKey; _cfg = cfg;
            _testMode = cfg.TestMode;
            // Language precedence: the command line first, then the saved setting, then the system
            // language.
            _lang = opt.Lang ?? set.Lang ?? Options.SystemLang();

            // The callbacks are read each time they are used, so the host context always sees this
            // window and the current _lang.
            _ctx = new ShellHost(() => this, () => _lang, Build.Dev, dataRoot, cfg, null);
            _ctx.UserChanged += uid => ApplyCacheMapping();
            _bridge = new Bridge(_ctx, this);
            _gate = new OpenGate(_ctx, !Build.Dev, cfg.ApiHost, null);

            Text = "FenviZa";
            BackColor = AppWeb.Background;
            ForeColor = Color.FromArgb(232, 228, 218);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            // All sizing in this class is done by hand in physical pixels from the monitor DPI, so
            // WinForms autoscaling is turned off.
            AutoScaleMode = AutoScaleMode.None;
            // Manual placement makes the form use the Bounds assigned below as they are.
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            try
            {
                // The icon comes from an embedded resource. If the resource is missing, the form
                // keeps its default icon.
                using (var icon = Assembly.GetExecutingAssembly()
                                          .GetManifestResourceStream("FenviZaClient.app.ico"))
                    if (icon != null) Icon = new Icon(icon);
            }
            catch { /* the exe icon still applies */ }

            _strip = new TopEdgeStrip(this);
            _strip.Visible = false;
            Controls.Add(_strip);

            // The first bounds also seed _normalBounds, so a window that never reaches the Normal
            // state still has bounds to save on close.
            Rectangle initial = InitialBounds();
            Bounds = initial;
            _normalBounds = initial;
            _haveNormalBounds = true;

            // Maximized is restored only from saved settings, and only when no size was given on
            // the command line.
            if (!opt.SizeGiven && set.HasBounds && set.Maximized)
                WindowState = FormWindowState.Maximized;
            _wasMaximized = WindowState == FormWindowState.Maximized;
            Log.Write("window: initial bounds {0} maximized={1}", initial, WindowState == FormWindowState.Maximized);
        }

        /// <summary>
        /// Returns the outer window bounds in physical pixels. It uses the saved bounds when they
        /// are still reachable; otherwise it centers a window sized for the requested client size
        /// on the monitor under the cursor.
        /// </summary>
        Rectangle InitialBounds()
        {
            int cw = _opt.SizeGiven ? _opt.Width : DefaultClientW;
            int ch = _opt.SizeGiven ? _opt.Height : DefaultClientH;

            if (!_opt.SizeGiven && _set.HasBounds)
            {
                // Restore the saved position only if the window is still reachable on a monitor.
                var probe = new Native.RECT { Left = _set.X, Top = _set.Y, Right = _set.X + _set.W, Bottom = _set.Y + _set.H };
                // The nearest monitor is used, so saved bounds that lie entirely off-screen still
                // resolve to a monitor whose work area they can be tested against.
                IntPtr mon = Native.MonitorFromRect(ref probe, Native.MONITOR_DEFAULTTONEAREST);
                Native.RECT monNow, waNow;
                if (Native.GetMonitorRects(mon, out monNow, out waNow))
                {
                    uint dpiNow = Native.DpiForMonitor(mon);
                    int w = _set.W, h = _set.H;
                    // The saved size is rescaled when the monitor DPI differs from the DPI it was
                    // saved at. For example, a width of 1280 saved at 96 DPI becomes 1920 at 144
                    // DPI.
                    if (_set.Dpi > 0 && dpiNow != (uint)_set.Dpi)
                    {
                        w = (int)Math.Round(w * (double)dpiNow / _set.Dpi);      // same physical size
                        h = (int)Math.Round(h * (double)dpiNow / _set.Dpi);
                    }
                    Rectangle saved = new Rectangle(_set.X, _set.Y, w, h);
                    Rectangle area = Rectangle.FromLTRB(waNow.Left, waNow.Top, waNow.Right, waNow.Bottom);
                    Rectangle on = Rectangle.Intersect(saved, area);
                    // At least 120 DIPs of width and 40 DIPs of height must lie in the work area,
                    // and the top may sit at most 4 px above it. At 120 DPI, for example, need is
                    // 150 px.
                    int need = (int)(120 * dpiNow / 96.0);
                    if (on.Width >= need && on.Height >= (int)(40 * dpiNow / 96.0) &&
                        saved.Top >= area.Top - 4)
                        return saved;
                    Log.Write("window: saved bounds {0} are off-screen, centering", saved);
                }
            }

            // Fallback path: the window is centered on the cursor's monitor, or on the primary
            // monitor when the cursor is on none.
            Native.POINT cur;
            Native.GetCursorPos(out cur);
            IntPtr mon2 = Native.MonitorFromPoint(cur, MonitorDefaultToPrimary);
            Native.RECT monv, wav;
            Native.GetMonitorRects(mon2, out monv, out wav);
            uint dpi = Native.DpiForMonitor(mon2);
            double scale = dpi / 96.0;
            int frame = Native.FrameThickness(dpi);                 // borders + resize ring
            int w2 = (int)Math.Round(cw * scale);                   // client size in physical pixels
            int h2 = (int)Math.Round(ch * scale);
            // The width limit leaves room for both side rings, while the height limit is the full
            // work-area height.
            int maxW = wav.Width - 2 * frame, maxH = wav.Height;
            // An oversized client shrinks to fit, but never below the minimum; when the minimum
            // itself is larger than the room, the minimum wins.
            if (w2 > maxW) w2 = Math.Max((int)Math.Round(MinClientW * scale), maxW);
            if (h2 > maxH) h2 = Math.Max((int)Math.Round(MinClientH * scale), maxH);
            // left/right remainders go to the right edge
            int x = wav.Left + (wav.Width - w2) / 2 - frame;
            int y = wav.Top + Math.Max(0, (wav.Height - h2) / 2);
            // Width adds both side rings, but height adds only the bottom ring, because the client
            // reaches the top edge. For example, with a 1920-wide work area, a 1280 client and an
            // 8 px frame, x is 312 px right of the work-area left and the width is 1296.
            return new Rectangle(x, y, w2 + 2 * frame, h2 + frame);
        }

        /// <summary>The thin band across the top edge that can be grabbed for resizing.</summary>
        int TopResizeBand() { return Math.Max(4, (int)Math.Round(6 * Native.DpiForWindow(Handle) / 96.0)); }

        /// <summary>
        /// Marks the window with the profile property and applies DWM cosmetics. It then forces a
        /// WM_NCCALCSIZE, so that the captionless frame applies before the first paint.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Property value 1 on the handle, under the prefix plus the profile key. OnFormClosed
            // removes it.
            Native.SetProp(Handle, WindowPropPrefix + _profileKey, (IntPtr)1);
            try
            {
                int dark = 1;
                Native.DwmSetWindowAttribute(Handle, 20, ref dark, 4);                 // dark caption
                int round = 2;
                Native.DwmSetWindowAttribute(Handle, 33, ref round, 4);                // rounded corners on Windows 11
            }
            catch { /* cosmetic */ }
            // recompute the frame so the first paint is clipped right
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_FRAMECHANGED);
        }

        /// <summary>
        /// Order matters: the children are laid out first, then the bridge is started. A bridge
        /// failure closes the window before any WebView is created.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutChildren();
            if (!StartBridge()) return;
            InitWebViewAsync();
        }

        /// <summary>
        /// Returns false after showing an error and closing the window. The caller then skips
        /// WebView creation.
        /// </summary>
        bool StartBridge()
        {
            try { _bridge.Start(Bridge.DiscoverModules(typeof(Bridge).Assembly)); }
            catch (Exception ex)
            {
                Log.Error("bridge: start failed: {0}: {1}", ex.GetType().Name, ex.Message);
                MessageBox.Show(this,
                    T("程序内部出错,无法启动。请把日志发给我们。", "The app hit an internal error and cannot start. Please send us the log.", "Внутренняя ошибка, приложение не может запуститься. Пришлите нам журнал."),
                    "FenviZa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return false;
            }
            if (Build.Dev)
            {
                // TEST-ONLY seam (WTM_CLIENT_TEST_USER, dev presets only); the normal path is sign-in.
                string seed = DevEnv.Get("WTM_CLIENT_TEST_USER");
                // The seed is accepted only when it is exactly 32 lowercase hex characters;
                // anything else leaves no user signed in.
                if (seed != null && RpcArgs.FullMatch("^[0-9a-f]{32}$", seed)) _ctx.SetUser(seed, "test");
            }
            return true;
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Only the wParam != 0 form, which carries NCCALCSIZE_PARAMS, is rewritten; the
                // other form falls through to the base handler.
                case Native.WM_NCCALCSIZE:
                    if (m.WParam != IntPtr.Zero)
                    {
                        // The client area is the whole window except the resize ring at the sides and
                        // bottom; it reaches up to the window's top edge. The hosted interface draws its
                        // own caption, so no system title bar and no native caption buttons.
                        var nc0 = (Native.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(Native.NCCALCSIZE_PARAMS));
                        // Default processing shrinks r0 to the standard client area. Comparing
                        // r0's left edge with the copy taken before gives the ring thickness; for
                        // example, a window left of 100 and a client left of 108 give a frame of
                        // 8.
                        base.WndProc(ref m);
                        var nc = (Native.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(Native.NCCALCSIZE_PARAMS));
                        int frame = nc.r0.Left - nc0.r0.Left;           // ring thickness, DPI-scaled
                        nc.r0.Top = nc0.r0.Top;                          // no caption: the client reaches the top edge
                        if (Native.IsZoomed(Handle))
                        {
                            nc.r0.Top += frame;                          // maximized frame slides offscreen
                            IntPtr mon = Native.MonitorFromWindow(Handle, Native.MONITOR_DEFAULTTONEAREST);
                            Native.RECT monr, wa;
                            if (Native.GetMonitorRects(mon, out monr, out wa))
                            {
                                // With an auto-hide taskbar on this monitor, 2 px of the edge it
                                // sits on is left outside the client. Only the first matching
                                // edge, checked in the order bottom, top, left, right, is
                                // adjusted.
                                if (Native.AutoHideTaskbarOnEdge(Native.ABE_BOTTOM, monr)) nc.r0.Bottom -= 2;
                                else if (Native.AutoHideTaskbarOnEdge(Native.ABE_TOP, monr)) nc.r0.Top += 2;
                                else if (Native.AutoHideTaskbarOnEdge(Native.ABE_LEFT, monr)) nc.r0.Left += 2;
                                else if (Native.AutoHideTaskbarOnEdge(Native.ABE_RIGHT, monr)) nc.r0.Right -= 2;
                            }
                        }
                        else
                        {
                            _frameInset = frame;                         // hit-testing needs it
                        }
                        // The modified rectangle is written back, and returning zero makes r0 the
                        // client area as given.
                        Marshal.StructureToPtr(nc, m.LParam, false);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    break;
                // The default hit test runs first. The top band of the client is then turned into
                // resize zones.
                case Native.WM_NCHITTEST:
                {
                    base.WndProc(ref m);
                    int hit = m.Result.ToInt32();
                    // The override applies only in the Normal state and only where the default
                    // result is client, so a maximized window has no top resize.
                    if (hit == Native.HTCLIENT && WindowState == FormWindowState.Normal)
                    {
                        long rawPos = m.LParam.ToInt64();
                        // lParam holds signed 16-bit screen coordinates. The short casts keep
                        // negative values on monitors left of or above the primary one.
                        int px = (short)(rawPos & 0xFFFF);
                        int py = (short)((rawPos >> 16) & 0xFFFF);
                        Native.RECT wrOwn;
                        Native.GetWindowRect(Handle, out wrOwn);
                        int band = TopResizeBand();
                        if (py - wrOwn.Top < band)
                        {
                            // the top band resizes; near the corners it resizes diagonally, with
                            // generous corner zones.
                            int edge = band * 3 + _frameInset;
                            // The corner zones extend band*3 plus the side ring from each edge.
                            // For example, with a band of 6 and an inset of 8, that is 26 px from
                            // the left or the right.
                            if (px - wrOwn.Left < edge) hit = Native.HTTOPLEFT;
                            else if (wrOwn.Right - px <= edge) hit = Native.HTTOPRIGHT;
                            else hit = Native.HTTOP;
                        }
                    }
                    m.Result = (IntPtr)hit;
                    return;
                }
                // The window moves to the rectangle Windows suggests for the new DPI, then the
                // children are laid out again so the WebView and strip follow.
                case Native.WM_DPICHANGED:
                {
                    var rc = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                    Native.SetWindowPos(Handle, IntPtr.Zero, rc.Left, rc.Top, rc.Width, rc.Height,
                        Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
                    Log.Write("window: dpi changed to {0}", m.WParam.ToInt64() & 0xFFFF);
                    m.Result = IntPtr.Zero;
                    LayoutChildren();
                    return;
                }
                // Sets the minimum track size to the minimum client size at the current DPI plus
                // the frame. At 120 DPI with an 8 px ring, that is 1296 x 858.
                case Native.WM_GETMINMAXINFO:
                {
                    base.WndProc(ref m);
                    // The message can arrive before the handle exists, and DpiForWindow needs the
                    // handle.
                    if (!IsHandleCreated) return;
                    var mmi = (Native.MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(Native.MINMAXINFO));
                    uint dpi = Native.DpiForWindow(Handle);
                    double scale = dpi / 96.0;
                    // Before the first WM_NCCALCSIZE has recorded a ring, the frame thickness is
                    // computed from the DPI instead.
                    int frame = _frameInset > 0 ? _frameInset : Native.FrameThickness(dpi);
                    mmi.ptMinTrackSize.X = (int)Math.Round(MinClientW * scale) + 2 * frame;
                    mmi.ptMinTrackSize.Y = (int)Math.Round(MinClientH * scale) + frame;
                    Marshal.StructureToPtr(mmi, m.LParam, false);
                    m.Result = IntPtr.Zero;
                    return;
                }
                // Tells the WebView its parent moved and records the new Normal bounds.
                case Native.WM_MOVE:
                    base.WndProc(ref m);
                    if (_ctl != null) { try { _ctl.NotifyParentWindowPositionChanged(); } catch { } }
                    TrackNormalBounds();
                    return;
                case WmWindowPosChanged:
                    // While Windows reports a position change, re-entrant SetBoundsCore calls are ignored.
                    _posChangedDepth++;
                    try { base.WndProc(ref m); }
                    finally { _posChangedDepth--; }
                    return;
                // A second launch sends its arguments here.
                case Native.WM_COPYDATA:
                {
                    var cds = (Native.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(Native.COPYDATASTRUCT));
                    if (cds.dwData.ToInt64() == CopyDataTag && cds.lpData != IntPtr.Zero &&
                        cds.cbData >= 0 && cds.cbData <= MaxCopyDataBytes)
                    {
                        // cbData is in bytes and the text is UTF-16, so 24 bytes yield 12
                        // characters and an odd trailing byte is dropped. The text is split on NUL
                        // into argv.
                        string payload = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2);
                        string[] argv = payload.Split('\0');
                        // BeginInvoke lets the sender's SendMessage return before the arguments
                        // are acted on, and a result of 1 reports that the message was taken.
                        BeginInvoke(new Action<string[]>(OnSecondInstance), new object[] { argv });
                        m.Result = (IntPtr)1;
                        return;
                    }
                    break;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Calls made while WM_WINDOWPOSCHANGED is being processed are dropped, so WinForms cannot
        /// push bounds back to Windows during that pass.
        /// </summary>
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            if (_posChangedDepth > 0 && IsHandleCreated) return;   // re-entrant pass: ignored
            base.SetBoundsCore(x, y, width, height, specified);
        }

        /// <summary>
        /// Relays out the children, records the Normal bounds and remembers the maximized state
        /// unless minimized. It posts winstate the first time and after each change between
        /// maximized and not.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
            TrackNormalBounds();
            bool maxed = WindowState == FormWindowState.Maximized;
            if (WindowState != FormWindowState.Minimized) _wasMaximized = maxed;
            if (WindowState != FormWindowState.Minimized && ((!_haveSentMax) || maxed != _sentMax)) SendWinState();
        }

        /// <summary>
        /// Records bounds only when both the form and the native window state are plain Normal, so
        /// maximized or minimized sizes never overwrite the saved ones.
        /// </summary>
        void TrackNormalBounds()
        {
            if (!IsHandleCreated || WindowState != FormWindowState.Normal) return;
            if (Native.IsIconic(Handle) || Native.IsZoomed(Handle)) return;
            _normalBounds = Bounds;
            _haveNormalBounds = true;
            _normalDpi = Native.DpiForWindow(Handle);
        }

        /// <summary>
        /// The WebView fills the client area and is hidden while the window is minimized. The
        /// resize strip, as tall as TopResizeBand, is shown and kept on top only in the Normal
        /// state.
        /// </summary>
        void LayoutChildren()
        {
            if (!IsHandleCreated) return;
            bool min = WindowState == FormWindowState.Minimized;
            if (_ctl != null)
            {
                try
                {
                    if (min) _ctl.IsVisible = false;
                    else { _ctl.Bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height); _ctl.IsVisible = true; }
                }
                catch (Exception ex) { Log.Write("webview: layout failed: {0}", ex.Message); }
            }
            bool normal = !min && WindowState == FormWindowState.Normal;
            if (normal)
            {
                _strip.SetBounds(0, 0, ClientSize.Width, TopResizeBand());
                if (!_strip.Visible) _strip.Visible = true;
                _strip.BringToFront();
            }
            else if (_strip.Visible) _strip.Visible = false;
        }

        /// <summary>
        /// Keyboard focus is handed to the web content, and any pending attention is cleared
        /// because the user is now at the window.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (_ctl != null) { try { _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { } }
            if (_attention != null) ClearAttention("window activated");
        }

        /// <summary>Creates the WebView2 environment and controller, wires its events and opens the start page.</summary>
        async void InitWebViewAsync()
        {
            try
            {
                // Release builds clear leftover WebView2 environment data at startup.
                if (!Build.Dev)
                {
                    var cleared = AppWeb.ClearWebView2Environment();
                    if (cleared.Count > 0)
                        Log.Write("webview: cleared {0} (release build)", string.Join(", ", cleared.ToArray()));
                }
                // This must be set before the environment is created, so the background shows this
                // color until the first paint.
                Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FF0A0C0F");
                var envOptions = new CoreWebView2EnvironmentOptions(null, null, null, false);
                // The user data folder is _profile; a null browser folder selects the installed
                // runtime.
                _env = await CoreWebView2Environment.CreateAsync(null, _profile, envOptions);
                Log.Write("webview: runtime {0}, profile {1}", _env.BrowserVersionString, _profile);

                _ctl = await _env.CreateCoreWebView2ControllerAsync(Handle);
                // If the window closed during the await, the new controller is closed and setup
                // stops.
                if (_closing) { try { _ctl.Close(); } catch { } return; }

                _ctl.DefaultBackgroundColor = AppWeb.Background;
                _ctl.AcceleratorKeyPressed += OnAcceleratorKey;
                _ctl.MoveFocusRequested += (s, a) => { a.Handled = true; };   // keep keyboard focus in the host
                _wv = _ctl.CoreWebView2;
                AppWeb.ApplySettings(_wv.Settings, Build.Dev && _opt.DevTools);

                _wv.NavigationStarting += OnNavigationStarting;
                _wv.NavigationCompleted += OnNavigationCompleted;
                _wv.FrameNavigationStarting += OnFrameNavigationStarting;
                _wv.NewWindowRequested += OnNewWindowRequested;
                _wv.WebMessageReceived += OnWebMessage;
                _wv.WebResourceRequested += OnWebResourceRequested;
                _wv.DocumentTitleChanged += (s, a) =>
                {
                    string t = _wv.DocumentTitle;
                    _baseTitle = string.IsNullOrEmpty(t) || t.StartsWith("https://", StringComparison.Ordinal) ? "FenviZa" : t;
                    ApplyTitle();
                };
                _wv.ProcessFailed += OnProcessFailed;
                // Every permission request is denied.
                _wv.PermissionRequested += (s, a) =>
                {
                    Log.Write("webview: permission {0} for {1} denied", a.PermissionKind, a.Uri);
                    a.State = CoreWebView2PermissionState.Deny;
                };
                _wv.DownloadStarting += (s, a) =>
                {
                    Log.Write("webview: download of {0} blocked (no backend in this build)", a.DownloadOperation.Uri);
                    a.Cancel = true;
                    a.Handled = true;
                };
                // If subscribing to this event fails, the failure is ignored and setup continues.
                try { _wv.LaunchingExternalUriScheme += (s, a) => { Log.Write("nav: external scheme {0} refused", a.Uri); a.Cancel = true; }; }
                catch { }

                // Only requests on these three origins reach OnWebResourceRequested, where they
                // are answered from local data.
                _wv.AddWebResourceRequestedFilter("https://shell.fenviza.example/*", CoreWebView2WebResourceContext.All);
                _wv.AddWebResourceRequestedFilter("https://app.fenviza.example/*", CoreWebView2WebResourceContext.All);
                _wv.AddWebResourceRequestedFilter("https://cache.fenviza.example/*", CoreWebView2WebResourceContext.All);

                // When config is not required, the app may load at once. Otherwise _configReady
                // stays false until InjectConfigAsync succeeds.
                _configReady = !ConfigRequired;

                if (ConfigRequired)
                {
                    // AddScriptToExecuteOnDocumentCreatedAsync must complete before the page loads.
                    await InjectConfigAsync();
                    if (_closing) return;
                }
                if (Build.Dev && _testMode)
                {
                    // TEST-ONLY seam: hotkeys are relayed from the page to the shell.
                    // AddScriptToExecuteOnDocumentCreatedAsync must complete before navigation.
                    _bridge.AcceptTestKeys = true;
                    try { await _wv.AddScriptToExecuteOnDocumentCreatedAsync(TestKeyRelay); }
                    catch (Exception ex) { Log.Warn("webview: test key relay: {0}", ex.Message); }
                    if (_closing) return;
                }
                // Runs after StartBridge, so a dev test user signed in there is already reflected.
                ApplyCacheMapping();
                LayoutChildren();
                // Focus moves into the WebView only when the window already holds focus.
                if (ContainsFocus || ActiveForm == this) { try { _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { } }

                // A failed injection shows the explanation page in place of the start page.
                if (!_configReady) ShowConfigFailed(); else OpenStartPage();
                if (_opt.DevTools) { try { _wv.OpenDevToolsWindow(); } catch { } }
            }
            catch (WebView2RuntimeNotFoundException rx)
            {
                Log.Write("webview: runtime not found: {0}", rx.Message);
                MessageBox.Show(this,
                    T("没有找到 WebView2 运行时。请安装 Microsoft Edge WebView2 Runtime 后再打开。", "The WebView2 Runtime is not installed. Install the Microsoft Edge WebView2 Runtime and open the app again.", "Не найдена среда WebView2. Установите Microsoft Edge WebView2 Runtime и откройте приложение снова."),
                    "FenviZa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
            catch (Exception ex)
            {
                Log.Write("webview: init failed: {0}", ex);
                MessageBox.Show(this, ex.Message, "FenviZa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        void OpenStartPage()
        {
            // Nothing opens when the root folder is missing; MapRoot has already shown the hint.
            if (!MapRoot()) return;
            string page = _opt.Page ?? Options.DefaultPage(_rootKind);
            // The language goes into the URL when it was given on the command line or when none is
            // saved; with a saved language, null is passed.
            string lang = _opt.Lang ?? (_set.Lang == null ? Options.SystemLang() : null);
            NavigateApp(page, _opt.Query, lang);
        }

        /// <summary>
        /// Registers the config script once. A success makes every later call return true at once,
        /// and each attempt is counted for the failure page.
        /// </summary>
        async System.Threading.Tasks.Task<bool> InjectConfigAsync()
        {
            // Never inject twice.
            if (_configReady) return true;
            _configAttempts++;
            try
            {
                await _wv.AddScriptToExecuteOnDocumentCreatedAsync(ConfigScript(_ctx.Version));
                _configReady = true;
                _configError = null;
                Log.Write("webview: WTM_CONFIG provider=real proto=2 shell={0} injected (attempt {1})",
                    _ctx.Version, _configAttempts);
                return true;
            }
            catch (Exception ex)
            {
                _configError = ex.GetType().Name;
                // The interface never starts without the config, so the failure is shown in its place.
                Log.Error("webview: could not inject WTM_CONFIG (attempt {0}): {1}: {2}; the interface is not loaded",
                    _configAttempts, ex.GetType().Name, ex.Message);
                return false;
            }
        }

        static string ConfigScript(string version)
        {
            // The script defines WTM_CONFIG on window only on the app origin, as a frozen,
            // read-only, non-configurable object, and swallows any error. The version is
            // JSON-encoded, so it cannot break out of the string literal.
            return "(function(){try{if(location.origin!==" + AppWeb.JsonString("https://app.fenviza.example") + ")return;" +
                   "Object.defineProperty(window,'WTM_CONFIG',{value:Object.freeze({provider:'real',proto:2" +
                   ",shell:" + AppWeb.JsonString(version) + "}),writable:false,configurable:false,enumerable:true});" +
                   "}catch(e){}})();";
        }

        /// <summary>Explains the failed injection on the shell's offline page instead of loading the interface.</summary>
        void ShowConfigFailed()
        {
            // The detail reads as the exception type name, a middle dot, then the attempt count.
            ShowHint(HintKind.ConfigFailed, null,
                _configError + " · " + _configAttempts);
        }

        /// <summary>Retries the injection once; opens the interface only if it then works.</summary>
        async void RetryConfig()
        {
            // Reached from Reload on a shell page. The flag drops a retry that would overlap one
            // already running.
            if (_configRetrying || _wv == null) return;
            _configRetrying = true;
            try
            {
                Log.Write("webview: retrying the WTM_CONFIG injection");
                bool ok = await InjectConfigAsync();
                if (_closing) return;
                if (ok) OpenStartPage();
                else ShowConfigFailed();
            }
            finally { _configRetrying = false; }
        }

        /// <summary>Confirms the UI root exists and remembers it; otherwise shows the offline page.</summary>
        bool MapRoot()
        {
            // A missing folder shows the RootMissing hint and leaves _rootMapped false, so a later
            // navigation checks the folder again.
            if (!Directory.Exists(_root))
            {
                Log.Write("nav: UI root missing: {0}", _root);
                ShowHint(HintKind.RootMissing, null, null);
                return false;
            }
            _rootMapped = true;
            // The confirmed root is saved in settings as LastRoot.
            _set.LastRoot = _root;
            Log.Write("nav: {0} -> {1}", "https://app.fenviza.example", _root);
            return true;
        }

        /// <summary>
        /// Refuses to open without config and maps the root on first use. It remembers the relative
        /// page before navigating, so failure hints and Reload can name it.
        /// </summary>
        void NavigateApp(string page, string extraQuery, string lang)
        {
            if (_wv == null) return;
            if (!_configReady)
            {
                Log.Write("nav: {0} not opened (WTM_CONFIG is not injected)", page);
                ShowConfigFailed();
                return;
            }
            if (!_rootMapped && !MapRoot()) return;
            string url = AppWeb.BuildAppUrl(page, extraQuery, true, lang);
            _lastRequestedPage = AppWeb.RelativePageOf(new Uri(url));
            Log.Write("nav: open {0}", url);
            // A synchronous failure of Navigate becomes a LoadFailed hint; asynchronous failures
            // arrive in OnNavigationCompleted.
            try { _wv.Navigate(url); }
            catch (Exception ex)
            {
                Log.Write("nav: navigate failed: {0}", ex.Message);
                ShowHint(HintKind.LoadFailed, page, ex.Message);
            }
        }

        /// <summary>
        /// Relayed keys take the same HandleHotkey path as real ones, but only in dev builds in
        /// test mode.
        /// </summary>
        public void TestKey(int vk, bool ctrl, bool shift, bool alt, bool repeat)
        {
            if (!Build.Dev || !_testMode) return;
            Log.Write("hotkey: test key vk=0x{0:x2}{1}{2}{3}", vk, ctrl ? " ctrl" : "", shift ? " shift" : "", alt ? " alt" : "");
            HandleHotkey((Keys)vk, ctrl, shift, alt, repeat);
        }

        /// <summary>Cache images are served only while a user is signed in, from that user's media folder.</summary>
        void ApplyCacheMapping()
        {
            // The flag records whether a user is signed in. ServeCacheFile checks the user id
            // again on every request.
            if (_wv == null) return;
            _cacheMapped = _ctx.UserId != null;
            if (_cacheMapped) Log.Write("cache: {0} -> media folder of the signed-in user", "https://cache.fenviza.example");
            else Log.Write("cache: {0} not mapped (signed out)", "https://cache.fenviza.example");
        }

        /// <summary>Shows the shell's offline page for the given failure.</summary>
        void ShowHint(HintKind kind, string page, string detail)
        {
            // Clearing _pageReady means CycleLang and PageReady treat the hint as a page that is
            // not ready.
            if (_wv == null) return;
            _pageReady = false;
            Log.Write("hint: {0}", ShellPages.KindName(kind));
            // The config failure page gets no root or page but does get the shell version; every
            // other kind gets the root and the page.
            _hintHtml = kind == HintKind.ConfigFailed
                ? ShellPages.Hint(_lang, kind, null, null, detail, Log.FilePath, Build.Dev, _ctx.Version)
                : ShellPages.Hint(_lang, kind, _root, page, detail, Log.FilePath, Build.Dev);
            // The HTML is stored before the navigation, because OnWebResourceRequested serves
            // whatever _hintHtml holds when the request arrives. The counter makes each hint a new
            // URL.
            _hintSeq++;
            _wv.Navigate("https://shell.fenviza.example/hint?n=" + _hintSeq);
        }

        // ---------------- resources ----------------

        void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri u = AppWeb.TryUri(e.Request.Uri);
            if (AppWeb.IsShellUri(u))
            {
                // On the shell origin, only /hint has content and any other path gets an empty
                // 404. Requests on no handled origin are given no response here.
                byte[] body = Encoding.UTF8.GetBytes(u.AbsolutePath == "/hint" ? _hintHtml : "");
                int code = u.AbsolutePath == "/hint" ? 200 : 404;
                // no-store keeps a cached copy of an earlier hint from being shown.
                e.Response = _env.CreateWebResourceResponse(new MemoryStream(body), code,
                    code == 200 ? "OK" : "Not Found",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                return;
            }
            if (AppWeb.IsAppUri(u)) { ServeAppFile(e, u); return; }
            if (IsCacheUri(u)) { ServeCacheFile(e, u); return; }
        }

        /// <summary>
        /// Only https on this exact host, compared case-insensitively, and only on the default port
        /// count as the cache origin.
        /// </summary>
        static bool IsCacheUri(Uri u)
        {
            return u != null && u.IsAbsoluteUri && u.Scheme == Uri.UriSchemeHttps &&
                string.Equals(u.Host, "cache.fenviza.example", StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort;
        }

        /// <summary>Serves one thumbnail straight from the signed-in account's media folder.
        /// Only the canonical file name is accepted, so no request can reach outside the folder;
        /// anything else (and any signed-out request) is a 404.</summary>
        void ServeCacheFile(CoreWebView2WebResourceRequestedEventArgs e, Uri u)
        {
            // A missing method is treated as GET.
            string method = e.Request.Method ?? "GET";
            bool head = string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
            byte[] body = null;
            string uid = _ctx.UserId;
            // A file is served only for GET or HEAD, with a user signed in, no query string, and a
            // path that matches the full pattern.
            if ((head || string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)) &&
                uid != null && string.IsNullOrEmpty(u.Query) && RpcArgs.FullMatch(CachePathPattern, u.AbsolutePath))
            {
                try
                {
                    // For a path /<32 hex>/<40 hex>.png, seg[0] is the folder name and seg[1] is
                    // the file name.
                    string[] seg = u.AbsolutePath.Substring(1).Split('/');
                    // SafePath.Under joins the two segments under the user's media folder. A
                    // BridgeError from it is not logged below and leads to a 404.
                    string file = SafePath.Under(_ctx.Paths.Media, new string[] { seg[0], seg[1] });
                    var info = new FileInfo(file);
                    // Bounded: a planted cache file larger than any thumbnail is not served as one.
                    if (info.Exists && info.Length <= MaxCacheFileBytes)
                        body = head ? new byte[0] : File.ReadAllBytes(file);
                }
                catch (Exception cex)
                {
                    // Any failure to read, including the path check, leaves the body null and
                    // yields the 404 below.
                    if (!(cex is BridgeError)) Log.Warn("cache: could not read an image: {0}", cex.GetType().Name);
                    body = null;
                }
            }
            if (body == null)
            {
                e.Response = _env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 404, "Not Found",
                    "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
                return;
            }
            e.Response = _env.CreateWebResourceResponse(new MemoryStream(body), 200, "OK",
                "Content-Type: image/png\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-cache");
        }

        /// <summary>
        /// Answers GET and HEAD from the UI root. Any other method gets 405, and anything that is
        /// not a readable mapped file gets 404.
        /// </summary>
        void ServeAppFile(CoreWebView2WebResourceRequestedEventArgs e, Uri u)
        {
            string method = e.Request.Method ?? "GET";
            bool head = String.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
            if (!head && !String.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                e.Response = _env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 405, "Method Not Allowed",
                    "Allow: GET, HEAD\r\nCache-Control: no-store");
                return;
            }
            // Two layers of the same rule, kept independent: the platform's Map() and the file-level filter.
            string file = null, rel = null;
            // When SafeUrlPath rejects the URL, Map is never called. A Directory result is also
            // answered with 404 here, because only Ok is served.
            MapResult r = AppFiles.SafeUrlPath(u) ? AppWeb.Map(u, _root, out file, out rel) : MapResult.NotFound;

            byte[] body = null;
            if (r == MapResult.Ok)
            {
                try
                {
                    var fi = new FileInfo(file);
                    // An oversized file is turned into an exception so it ends in the same 404
                    // path as a read failure.
                    if (fi.Length > MaxAppFileBytes) throw new IOException("file too large");
                    body = head ? new byte[0] : File.ReadAllBytes(file);
                }
                catch (Exception ex) { Log.Warn("nav: could not read {0}: {1}", rel, ex.GetType().Name); body = null; }
            }
            if (body == null)
            {
                e.Response = _env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 404, "Not Found",
                    "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
                return;
            }
            // Only documents selected by IsCspDocument get the policy. In it, img-src admits the
            // cache origin so thumbnails load, and connect-src 'none' blocks every fetch.
            bool isCsp = AppWeb.IsCspDocument(u);
            string headers = "Content-Type: " + AppFiles.ContentType(file) +
                "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-cache";
            if (isCsp) headers += "\r\nContent-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob: https://cache.fenviza.example; connect-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'";
            e.Response = _env.CreateWebResourceResponse(new MemoryStream(body), 200, "OK", headers);
            if (isCsp)
            {
                if (!_cspSeen) { _cspSeen = true; Log.Write("csp: app documents are served with a Content-Security-Policy header"); }
                Log.Write("csp: /{0}", rel);
            }
        }

        // ---------------- navigation guard ----------------

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Checks run in order: a shell page is allowed; an app page without config is refused;
            // an app folder is redirected to its index.html; a missing app file shows a hint; a
            // new document without hosted=1 is reopened with it. about:blank is allowed, and
            // anything else is cancelled, with web links opened in the system browser.
            Uri u = AppWeb.TryUri(e.Uri);

            if (AppWeb.IsShellUri(u))
            {
                _pageReady = false;
                // A shell page starts a new document, so the bridge's per-document state is reset.
                _bridge.ResetDocument();
                NavStarted(e, true);
                return;
            }
            if (AppWeb.IsAppUri(u) && !_configReady)
            {
                // Without WTM_CONFIG nothing loads; the explanation page is shown instead.
                e.Cancel = true;
                Log.Write("nav: app page refused (WTM_CONFIG is not injected)");
                // The hint's own navigation is deferred until this event has returned.
                BeginInvoke(new Action(ShowConfigFailed));
                return;
            }
            if (AppWeb.IsAppUri(u))
            {
                // A folder: open its index.html with the original query.
                string file, rel;
                MapResult m = AppWeb.Map(u, _root, out file, out rel);
                if (m == MapResult.Directory)
                {
                    e.Cancel = true;
                    string dir = rel.TrimEnd('/');
                    // For example, rel "docs/" becomes "docs/index.html" and an empty rel becomes
                    // "index.html".
                    string withIndex = dir + (rel.Length > 0 ? "/" : "") + "index.html";
                    // u.Query keeps its leading '?', so it is appended directly.
                    NavigateApp(withIndex + u.Query, null, null);
                    return;
                }
                if (m != MapResult.Ok)
                {
                    e.Cancel = true;
                    _lastRequestedPage = AppWeb.RelativePageOf(u);
                    Log.Write("nav: page not found: {0} ({1})", rel, file);
                    ShowHint(HintKind.NotFound, rel, null);
                    return;
                }
                bool fresh = true;
                // If NavigationKind cannot be read, the navigation is treated as a new document.
                try { fresh = e.NavigationKind == CoreWebView2NavigationKind.NewDocument; } catch { }
                if (fresh && AppWeb.GetParam(e.Uri, "hosted") == null)
                {
                    // A new document without hosted=1: cancel and navigate again with it added.
                    e.Cancel = true;
                    string fixedUrl = AppWeb.WithParam(e.Uri, "hosted", "1");
                    Log.Write("nav: adding hosted=1 -> {0}", fixedUrl);
                    // The corrected navigation runs after this cancelled one has unwound.
                    BeginInvoke(new Action(delegate { _wv.Navigate(fixedUrl); }));
                    return;
                }
                _pageReady = false;
                // Reloads and back/forward keep the bridge state; only a new document resets it.
                if (fresh) _bridge.ResetDocument();
                _lastRequestedPage = AppWeb.RelativePageOf(u);
                NavStarted(e, false);
                return;
            }
            // about:blank is allowed and recorded as a shell-kind navigation.
            if (u != null && u.AbsoluteUri == "about:blank") { NavStarted(e, true); return; }

            e.Cancel = true;
            if (AppWeb.IsWebUri(u)) OpenExternal(e.Uri, "link");
            else Log.Write("nav: refused {0}", e.Uri);
        }

        void NavStarted(CoreWebView2NavigationStartingEventArgs e, bool shell)
        {
            ulong id = 0;
            try { id = e.NavigationId; } catch { }
            _lastNavId = id;
            _lastNavShell = shell;
            _navSeq++;
        }

        void HintIfStillAborted(string page, string detail)
        {
            // The navigation count is taken now, so the timer can tell whether any navigation
            // started in the 600 ms that follow.
            int seq = _navSeq;
            var t = new System.Windows.Forms.Timer();
            t.Interval = 600;
            t.Tick += (s, a) =>
            {
                t.Stop(); t.Dispose();
                if (_closing || _wv == null) return;
                // One beat later either a fresh navigation has already taken over
                // - the aborted finish was its noise - or everything settled and the hint is still owed.
                if (_navSeq != seq || _pageReady) { Log.Write("nav: the aborted load was replaced; no hint"); return; }
                ShowHint(HintKind.LoadFailed, page, detail);
            };
            t.Start();
        }

        /// <summary>Iframes are limited to our own origins and inline documents.</summary>
        void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Frames may load only the app or shell origins, about:blank, about:srcdoc, data: URLs
            // and blobs from the app origin; every other frame navigation is cancelled.
            Uri u = AppWeb.TryUri(e.Uri);
            if (AppWeb.IsAppUri(u) || AppWeb.IsShellUri(u)) return;  // our own origins only
            if (e.Uri == "about:blank" || e.Uri == "about:srcdoc" ||
                e.Uri.StartsWith("data:", StringComparison.Ordinal) || e.Uri.StartsWith("blob:https://app.fenviza.example", StringComparison.Ordinal)) return;
            Log.Write("nav: iframe to {0} blocked", e.Uri);
            e.Cancel = true;
        }

        void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // No second WebView window is ever created. App URLs open in this view, web URLs go to
            // the system browser, and everything else is dropped.
            e.Handled = true;
            Uri u = AppWeb.TryUri(e.Uri);
            if (AppWeb.IsAppUri(u)) _wv.Navigate(e.Uri);
            else if (AppWeb.IsWebUri(u)) OpenExternal(e.Uri, "new-window");
            else Log.Write("nav: new window to {0} refused", e.Uri);
        }

        /// <summary>Cancellations and superseded navigations are not failures. A failure on the app origin is
        /// shown only while that document is the live one.</summary>
        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Uri cur = AppWeb.TryUri(_wv.Source);
            int status = 0;
            try { status = e.HttpStatusCode; } catch { }

            if (!e.IsSuccess)
            {
                // Cancellation is the result of this class's own guards, so it never shows a hint.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return; // our own guard action or the frame guard
                ulong id = 0;
                try { id = e.NavigationId; } catch { }
                // The check applies only when both ids are known; an id of 0 from either side lets
                // the failure through.
                if (id != 0 && _lastNavId != 0 && id != _lastNavId)
                {
                    Log.Write("nav: superseded navigation ended with {0} (http {1}); ignored", e.WebErrorStatus, status);
                    return;
                }
                // A failed shell page is only logged; showing a hint here could loop, because a
                // hint is itself a shell page.
                if (_lastNavShell) { Log.Write("nav: shell page not loaded: {0} (http {1})", e.WebErrorStatus, status); return; }
                Log.Write("nav: failed {0}: {1} (http {2})", _wv.Source, e.WebErrorStatus, status);
                string detail = e.WebErrorStatus + (status > 0 ? " / HTTP " + status : "");
                // An aborted connection waits for HintIfStillAborted to see whether it was
                // replaced. Other failures show a hint at once, unless the current source is a
                // shell page.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
                    HintIfStillAborted(_lastRequestedPage, detail);    // may be superseded
                else if (!AppWeb.IsShellUri(cur))
                    ShowHint(HintKind.LoadFailed, _lastRequestedPage, detail);
                return;
            }
            if (AppWeb.IsAppUri(cur))
            {
                // A completed load with an HTTP error still gets a hint: 404 shows NotFound and
                // any other error shows LoadFailed.
                if (status >= 400)
                {
                    Log.Write("nav: http {0} for {1}", status, _wv.Source);
                    ShowHint(status == 404 ? HintKind.NotFound : HintKind.LoadFailed, _lastRequestedPage, "HTTP " + status);
                    return;
                }
                // Only successful app pages are saved as LastPage.
                _set.LastPage = AppWeb.RelativePageOf(cur);
                Log.Write("nav: loaded {0}", _wv.Source);
            }
        }

        void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Write("webview: process failed: {0} ({1})", e.ProcessFailedKind, e.Reason);
            // Renderer exit or hang shows the Crashed hint on the UI thread. A browser process
            // exit is only logged, because the WebView cannot be used again.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                BeginInvoke(new Action(delegate
                {
                    ShowHint(HintKind.Crashed, _lastRequestedPage, e.ProcessFailedKind.ToString());
                }));
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Log.Write("webview: browser process exited; the window must be reopened");
            }
        }

        // ---------------- bridge ----------------

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            try { json = e.WebMessageAsJson; }
            catch { Log.Write("bridge: unreadable message ignored"); return; }
            // File paths are collected only if the bridge calls the supplied function.
            _bridge.OnMessage(e.Source, json, () => DropPaths(e));
        }

        /// <summary>
        /// Only CoreWebView2File objects contribute their paths; any other additional object is
        /// skipped.
        /// </summary>
        static System.Collections.Generic.IList<string> DropPaths(CoreWebView2WebMessageReceivedEventArgs e)
        {
            var list = new System.Collections.Generic.List<string>();
            var objs = e.AdditionalObjects;
            if (objs == null) return list;
            foreach (var o in objs)
            {
                var f = o as CoreWebView2File;
                if (f != null) list.Add(f.Path);
            }
            return list;
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself through BeginInvoke.
        /// Once the window is disposed or closing, messages are dropped.
        /// </summary>
        public void PostJson(string json)
        {
            if (IsDisposed || _closing) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string>(PostJson), json); } catch { }
                return;
            }
            if (_wv == null) return;
            Post(json);
        }

        /// <summary>
        /// Unknown actions are ignored. Close is deferred so it does not run inside the bridge
        /// call.
        /// </summary>
        public void WinAction(string a)
        {
            if (a == "minimize") WindowState = FormWindowState.Minimized;
            else if (a == "toggleMax") WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            else if (a == "close") BeginInvoke(new Action(Close));
            else if (a == "drag") StartNativeDrag();
        }

        public void SetLangFromPage(string v)
        {
            _lang = v;
            // The setting is saved only when it changes. The title is re-rendered because the
            // attention prefix depends on the language.
            if (_set.Lang != v) { _set.Lang = v; _set.Save(); }
            if (_attention != null) ApplyTitle();   // re-translate the prefix
        }

        /// <summary>
        /// The page learns the window state as soon as it reports that it is ready.
        /// </summary>
        public void PageReady()
        {
            _pageReady = true;
            SendWinState();
        }

        public void ShellAction(string a)
        {
            // Retry goes through Reload, which on a shell page retries the config or reopens the
            // last requested page.
            if (a == "retry") Reload();          // offline page: Retry reloads
            else if (a == "gallery") GoGallery();
            else if (a == "exit")
            {
                // The window's own Close, so the confirm-before-close path applies
                // exactly as for any other close.
                Log.Write("window: quit from the hint page");
                BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Posts {"t":"winstate","maximized":true|false} and records the value so OnResize can skip
        /// a repeat.
        /// </summary>
        void SendWinState()
        {
            if (_wv == null) return;
            bool maxed = WindowState == FormWindowState.Maximized;
            _haveSentMax = true; _sentMax = maxed;
            Post("{\"t\":\"winstate\",\"maximized\":" + (maxed ? "true" : "false") + "}");
        }

        void Post(string json)
        {
            try { _wv.PostWebMessageAsJson(json); }
            catch (Exception ex) { Log.Write("bridge: post failed: {0}", ex.Message); }
        }

        void StartNativeDrag()
        {
            Native.ReleaseCapture();
            // Releasing capture and sending a left-button-down on the caption starts the system
            // move loop, as a title-bar drag would.
            Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
        }

        // ---------------- attention ----------------

        public void SetAttention(string reason)
        {
            // The reason "none" clears attention. When the window is already in front and not
            // minimized, nothing is shown and an old reason is cleared.
            if (reason == "none") { ClearAttention("none"); return; }
            if (IsHandleCreated && Native.GetForegroundWindow() == Handle && WindowState != FormWindowState.Minimized)
            {
                Log.Write("attention: {0} (window is in front, nothing to do)", reason);
                if (_attention != null) ClearAttention("window in front");
                return;
            }
            _attention = reason;
            ApplyTitle();
            // The title prefix is set whether or not the taskbar flash succeeds.
            bool flashed = IsHandleCreated && Native.FlashTaskbar(Handle, true);
            Log.Write("attention: {0} (title prefix{1})", reason, flashed ? ", taskbar flash" : "");
        }

        /// <summary>
        /// Always resets the title and stops flashing, but logs only when a reason was actually
        /// pending.
        /// </summary>
        void ClearAttention(string why)
        {
            bool was = _attention != null;
            _attention = null;
            ApplyTitle();
            if (IsHandleCreated) Native.FlashTaskbar(Handle, false);
            if (was) Log.Write("attention: cleared ({0})", why);
        }

        void ApplyTitle()
        {
            string t = _baseTitle;
            // For example, the reason "done" with the title "Notes" gives "· Done — Notes" in
            // English.
            if (_attention != null) t = AttentionPrefix(_attention) + " — " + t;
            if (Text != t) Text = t;
        }

        string AttentionPrefix(string reason)
        {
            if (reason == "answer") return T("· 等你回答", "· Waiting for your answer", "· Ждёт вашего ответа");
            if (reason == "done") return T("· 做好了", "· Done", "· Готово");
            // Any reason other than "answer" or "done" gets the failure text.
            return T("· 没做成", "· Didn't work out", "· Не получилось");
        }

        // ---------------- external links ----------------

        public void OpenExternal(string url, string why)
        {
            // The same URL within 1.5 seconds of its last launch is dropped silently. Only
            // launches the gate allowed are recorded.
            if (url == _lastExternalUrl && (DateTime.UtcNow - _lastExternalAt).TotalMilliseconds < 1500)
                return;
            Uri u = AppWeb.TryUri(url);
            OpenGate.Verdict v = _gate.Check(u);
            if (v != OpenGate.Verdict.Allow)
            {
                Log.Write("open: refused ({0}): {1} ({2})", v == OpenGate.Verdict.Rate ? "more than " + OpenGate.PerMinute + " per minute" : v == OpenGate.Verdict.Host ? "host not allowed" : "scheme", url, why);
                return;
            }
            _lastExternalUrl = url; _lastExternalAt = DateTime.UtcNow;
            Log.Write("open: {0} ({1}){2}", url, why, _testMode ? " [test mode: not launched]" : "");
            // Test mode logs the URL but never launches it.
            if (_testMode) return;
            // The normalized AbsoluteUri is passed to the shell, which opens it with the system's
            // default handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("open: failed: {0}", ex.Message); }
        }

        // ---------------- keyboard ----------------

        void OnAcceleratorKey(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            // Only key-down events are handled. WasKeyDown marks auto-repeat, and the modifiers
            // come from the live key state because the event does not carry them.
            if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown &&
                e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown) return;
            bool repeat = false;
            try { repeat = e.PhysicalKeyStatus.WasKeyDown != 0; } catch { }
            // Setting Handled keeps a consumed hotkey from reaching the page.
            Keys key = (Keys)(int)e.VirtualKey;
            if (HandleHotkey(key, Native.KeyDown(Native.VK_CONTROL), Native.KeyDown(Native.VK_SHIFT),
                             Native.KeyDown(Native.VK_MENU), repeat))
                e.Handled = true;
        }

        /// <summary>
        /// Catches the same hotkeys while focus is in the host rather than in the WebView.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            if (HandleHotkey(key, (keyData & Keys.Control) != 0, (keyData & Keys.Shift) != 0, (keyData & Keys.Alt) != 0, false))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns true for a recognized combination even on repeat, so the key is consumed, but
        /// its action runs only on the first press. F5 reloads with or without Ctrl or Shift.
        /// </summary>
        bool HandleHotkey(Keys key, bool ctrl, bool shift, bool alt, bool repeat)
        {
            // The gallery hotkey exists only in dev builds.
            if (Build.Dev && ctrl && shift && !alt && key == Keys.G) { if (!repeat) GoGallery(); return true; }
            if (ctrl && shift && !alt && key == Keys.L) { if (!repeat) CycleLang(); return true; }
            if (!alt && key == Keys.F5) { if (!repeat) Reload(); return true; }
            // Alt+F4 goes through Close, so OnFormClosing's confirmation applies.
            if (alt && !ctrl && key == Keys.F4) { if (!repeat) Close(); return true; }
            // The DevTools keys are consumed only in dev builds started with the DevTools option;
            // otherwise they pass through.
            if (Build.Dev && _opt.DevTools && (key == Keys.F12 || (ctrl && shift && key == Keys.I)))
            { if (!repeat && _wv != null) { try { _wv.OpenDevToolsWindow(); } catch { } } return true; }
            return false;
        }

        void GoGallery()
        {
            Log.Write("hotkey: gallery");
            NavigateApp(Options.DefaultPage(_rootKind), null, null);
        }

        void CycleLang()
        {
            string cur = _lang ?? Options.SystemLang();
            // Languages cycle zh → en → ru → zh, and any other value moves to zh.
            string next = cur == "zh" ? "en" : cur == "en" ? "ru" : "zh";
            _lang = next;
            _set.Lang = next; _set.Save();
            Log.Write("hotkey: lang {0} -> {1} (page ready={2})", cur, next, _pageReady);
            if (_wv == null) return;
            Uri u = AppWeb.TryUri(_wv.Source);
            // The app listens for the bridge message itself; the URL is also updated when it has a lang parameter.
            if (_pageReady && AppWeb.IsAppUri(u))
            {
                // A ready app page is told about the change by message, and its URL lang parameter
                // is replaced in place without a reload, but only when one is present.
                Post("{\"t\":\"lang\",\"v\":\"" + next + "\"}");
                if (AppWeb.GetParam(_wv.Source, "lang") != null)
                    ExecSilently("try{var u=new URL(location.href);u.searchParams.set('lang'," + AppWeb.JsonString(next) + ");history.replaceState(history.state,'',u.toString());}catch(e){}");
            }
            else if (AppWeb.IsAppUri(u)) _wv.Navigate(AppWeb.WithParam(_wv.Source, "lang", next));
            else if (AppWeb.IsShellUri(u)) Reload();
        }

        void Reload()
        {
            if (_wv == null) return;
            Uri u = AppWeb.TryUri(_wv.Source);
            // An app page whose lang parameter differs from _lang is reopened with _lang;
            // otherwise it reloads as is.
            if (AppWeb.IsAppUri(u))
            {
                // A page whose lang parameter differs from the current language is reopened with the new one.
                string uiNow = AppWeb.GetParam(_wv.Source, "lang");
                if (uiNow != null && _lang != null && uiNow != _lang)
                    _wv.Navigate(AppWeb.WithParam(_wv.Source, "lang", _lang));
                else { Log.Write("hotkey: reload {0}", _wv.Source); _wv.Reload(); }
            }
            else
            {
                // From a shell page: if config is missing, the injection is retried; if the root
                // is gone, its hint is shown; otherwise the last requested page reopens with the
                // root checked again.
                if (!_configReady) { RetryConfig(); return; }
                if (!Directory.Exists(_root)) ShowHint(HintKind.RootMissing, null, null);
                else { _rootMapped = false; NavigateApp(_lastRequestedPage ?? Options.DefaultPage(_rootKind), null, null); }
            }
        }

        /// <summary>
        /// Errors from the script or the call are ignored.
        /// </summary>
        async void ExecSilently(string js)
        {
            try { await _wv.ExecuteScriptAsync(js); } catch { }
        }

        // ---------------- second instance ----------------

        void OnSecondInstance(string[] args)
        {
            // A minimized window is restored to the state it had before minimizing, and brought
            // forward unless in test mode.
            var o = Options.Parse(args, Build.Dev);
            Log.Write("instance: activated by a second launch ({0} argument(s))", args.Length);
            if (WindowState == FormWindowState.Minimized)
                WindowState = _wasMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
            if (_testMode) Log.Write("instance: test mode, not taking the foreground");
            else { Native.SetForegroundWindow(Handle); Activate(); }
            // Release builds only bring the window forward; the arguments that would have acted
            // are logged as ignored.
            if (!Build.Dev)
            {
                var ign = new System.Collections.Generic.List<string>(o.Ignored);
                if (o.Lang != null) ign.Add("--lang");
                if (o.SizeGiven) ign.Add("--size");
                if (ign.Count > 0)
                    Log.Write("instance: ignored {0} (release build: a second launch only brings the window to the front)",
                        string.Join(" ", ign.ToArray()));
                return;
            }
            if (_wv == null) return;
            if (o.Root != null)
            {
                RootKind kind;
                string newRoot = Options.ResolveRoot(o.Root, true, out kind);
                // Paths are compared case-insensitively. A different root resets _rootMapped, so
                // NavigateApp checks it.
                if (!String.Equals(newRoot, _root, StringComparison.OrdinalIgnoreCase)) { _root = newRoot; _rootKind = kind; _rootMapped = false; }
            }
            if (o.Lang != null) _lang = o.Lang;
            // A navigation happens only when the launch gave a page, query, language or root.
            if (o.Page != null || o.Query != null || o.Lang != null || o.Root != null)
                NavigateApp(o.Page ?? Options.DefaultPage(_rootKind), o.Query, o.Lang);
        }

        // ---------------- exit ----------------

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The local service decides whether closing may go ahead.
            if (!LocalService.ConfirmClose(_ctx, e.CloseReason == CloseReason.UserClosing)) { e.Cancel = true; return; }
            // _closing is set only after the close is confirmed, so a cancelled close leaves the
            // async setup running.
            _closing = true;
            try
            {
                // A window minimized from maximized is saved as maximized.
                bool maxed = WindowState == FormWindowState.Maximized ||
                    (WindowState == FormWindowState.Minimized && _wasMaximized);
                // The last Normal bounds and their DPI are saved, so InitialBounds can rescale
                // them on another monitor.
                if (_haveNormalBounds)
                {
                    _set.X = _normalBounds.X; _set.Y = _normalBounds.Y;
                    _set.W = _normalBounds.Width; _set.H = _normalBounds.Height;
                    _set.Dpi = (int)_normalDpi; _set.HasBounds = true;
                }
                _set.Maximized = maxed;
                _set.Save();
                Log.Write("window: closing, saved {0} maximized={1}", _normalBounds, maxed);
            }
            catch (Exception ex) { Log.Write("window: save failed: {0}", ex.Message); }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The controller is closed and the window property removed. Failures are ignored,
            // because the window is going away anyway.
            try { if (_ctl != null) _ctl.Close(); } catch { }
            try { Native.RemoveProp(Handle, WindowPropPrefix + _profileKey); } catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Picks the text for _lang: "zh" and "ru" get their own strings, and every other value
        /// gets English.
        /// </summary>
        string T(string zh, string en, string ru)
        {
            return _lang == "zh" ? zh : _lang == "ru" ? ru : en;
        }
    }
}
