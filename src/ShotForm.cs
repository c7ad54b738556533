/*
 * Renders one app page in an off-screen, never-activated WebView2 window and saves it as a PNG of
 * exactly the requested size. OnShown starts a watchdog timer and RunAsync. RunAsync creates the
 * browser, blocks foreign navigation, popups, downloads and permissions, pins the viewport over
 * DevTools, loads the page, waits for its ready attribute and fonts, then captures and checks the
 * image. Every outcome goes through Fail or Finish. These share the _finishing flag, so only the
 * first outcome sets ExitCode. Finish then tears the browser down, removes an owned profile and
 * closes the form.
 */
namespace FenviZa.Client {
    internal sealed class ShotForm : System.Windows.Forms.Form {
        /// <summary>
        /// How long Finish waits for BrowserProcessExited before it stops the browser itself; the
        /// stop message also reports this value.
        /// </summary>
        private const int BrowserExitWaitMs = 10000;
        private readonly Options _o;
        private readonly string _root;
        private readonly string _page;
        private readonly string _out;
        private readonly string _profile;
        /// <summary>
        /// True when the profile folder belongs to this shot alone; only then may Finish kill the
        /// browser and delete the folder.
        /// </summary>
        private readonly bool _ownProfile;
        private Microsoft.Web.WebView2.Core.CoreWebView2Environment _env;
        private Microsoft.Web.WebView2.Core.CoreWebView2Controller _ctl;
        private Microsoft.Web.WebView2.Core.CoreWebView2 _wv;
        /// <summary>
        /// Created just before Navigate. While it is null, the NavigationCompleted handler ignores
        /// completions, and TrySetResult keeps any later completion from throwing.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> _nav;
        /// <summary>
        /// Set once by Finish. RunAsync checks it after each await, so a watchdog timeout stops the
        /// pipeline, and it makes Fail and Finish one-shot.
        /// </summary>
        private bool _finishing;
        /// <summary>
        /// Stays 0 when the id cannot be read; StopOwnBrowser treats 0 as nothing to stop.
        /// </summary>
        private uint _browserPid;
        /// <summary>
        /// Stays ExitGeneric if the form closes without reaching Fail or the success path.
        /// </summary>
        public int ExitCode = ShotRunner.ExitGeneric;
        private readonly System.Windows.Forms.Timer _watchdog = new System.Windows.Forms.Timer();
        /// <summary>
        /// Completed by the environment's BrowserProcessExited event; TrySetResult tolerates the
        /// event arriving more than once.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource<bool> _browserExited = new System.Threading.Tasks.TaskCompletionSource<bool>();

        public ShotForm(Options o, string root, string page, string outPath, string profile, bool ownProfile) {
            _o = o; _root = root; _page = page; _out = outPath; _profile = profile; _ownProfile = ownProfile;
            // No title bar and no border, so the client area is exactly --size.
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = AppWeb.Background;
            Text = "FenviZa shot";
            // Placed off every screen, so the shot never flashes on the user's desktop.
            System.Drawing.Rectangle vs = System.Windows.Forms.SystemInformation.VirtualScreen;
            // With the virtual screen starting at 0 and a width of 1280, x is 0 - 1280 - 3000 =
            // -4280, so the whole window lies at least 3000 px outside every monitor.
            Location = new System.Drawing.Point(vs.Left - o.Width - 3000, vs.Top - o.Height - 3000);
            ClientSize = new System.Drawing.Size(o.Width, o.Height);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override System.Windows.Forms.CreateParams CreateParams {
            get {
                System.Windows.Forms.CreateParams p = base.CreateParams;
                // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW: never activated and kept off the taskbar.
                p.ExStyle |= 0x08000080;
                p.ExStyle &= ~0x00040000;  // never WS_EX_APPWINDOW
                return p;
            }
        }

        protected override void WndProc(ref System.Windows.Forms.Message m) {
            // A click can therefore neither activate the window nor reach the page.
            if (m.Msg == 0x21 /*WM_MOUSEACTIVATE*/) { m.Result = (System.IntPtr)3; return; }  // MA_NOACTIVATEANDEAT
            base.WndProc(ref m);
        }

        protected override void OnShown(System.EventArgs e) {
            base.OnShown(e);
            // With Wait 10000 and Settle 500 the limit is 55500 ms; the 1000 floor only matters if
            // Wait and Settle sum below -44000.
            _watchdog.Interval = System.Math.Max(1000, _o.Wait + _o.Settle + 45000);
            // Once Finish has started, Fail does nothing, and Finish also stops this timer.
            _watchdog.Tick += delegate { Fail(ShotRunner.ExitTimeout, "timed out after " + _watchdog.Interval + " ms"); };
            _watchdog.Start();
            RunAsync();
        }

        private async void RunAsync() {
            var total = System.Diagnostics.Stopwatch.StartNew();
            try {
                if (!Build.Dev) AppWeb.ClearWebView2Environment();
                // Set before the environment and controller exist, so the page starts on this
                // color rather than white.
                System.Environment.SetEnvironmentVariable(
                    "WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FF0A0C0F");
                // The window is off-screen and inactive, so these flags keep Chromium from
                // treating it as hidden and stopping paint or slowing timers.
                var eo = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                    "--disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling");
                _env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, _profile, eo);
                _env.BrowserProcessExited += delegate { _browserExited.TrySetResult(true); };
                // Reading Handle creates the form's window if needed, and the controller is hosted
                // in it.
                _ctl = await _env.CreateCoreWebView2ControllerAsync(Handle);
            } catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException ex) {
                Fail(ShotRunner.ExitWebView, "WebView2 runtime not found: " + ex.Message);
                return;
            } catch (System.Exception ex) {
                Fail(ShotRunner.ExitWebView, "WebView2 init failed: " + ex.Message);
                return;
            }
            // If the watchdog fired during setup, Finish has already begun and nothing more must
            // run.
            if (_finishing) return;
            try {
                _ctl.ShouldDetectMonitorScaleChanges = false;
                // With scale detection off and a fixed scale of 1, one CSS pixel maps to one
                // device pixel on any monitor, which the later "@1" viewport check relies on.
                _ctl.RasterizationScale = 1.0;
                _ctl.DefaultBackgroundColor = AppWeb.Background;
                _ctl.Bounds = new System.Drawing.Rectangle(0, 0, _o.Width, _o.Height);
                _ctl.IsVisible = true;
                _wv = _ctl.CoreWebView2;
                try { _browserPid = _wv.BrowserProcessId; } catch { _browserPid = 0; }
                AppWeb.ApplySettings(_wv.Settings, false);
                _wv.Settings.AreDefaultScriptDialogsEnabled = false;
                // Serves files under _root from this host name, which is how the app page is
                // loaded from disk.
                _wv.SetVirtualHostNameToFolderMapping("app.fenviza.example",
                    _root, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                _wv.NavigationStarting += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs a) {
                    System.Uri u0 = AppWeb.TryUri(a.Uri);
                    // Only app URIs and about:blank may load; anything else is cancelled and
                    // logged.
                    if (!AppWeb.IsAppUri(u0) && a.Uri != "about:blank") { Log.Write("shot: navigation to {0} blocked", a.Uri); a.Cancel = true; }
                };
                // Marking the request handled without supplying a window drops the popup.
                _wv.NewWindowRequested += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
                _wv.DownloadStarting += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs a) { a.Cancel = true; a.Handled = true; };
                _wv.PermissionRequested += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs a) { a.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny; };
                try { _wv.LaunchingExternalUriScheme += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2LaunchingExternalUriSchemeEventArgs a) { a.Cancel = true; }; } catch { }
                _wv.WebMessageReceived += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs a) {
                    // No reply and no state change.
                    Log.Write("shot: page message ({0} chars, not answered)", SafeLen(a));
                };
                _wv.NavigationCompleted += delegate (object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs a) {
                    if (_nav != null) _nav.TrySetResult(a);
                };
                // Pin the CSS viewport to --size.
                await Cdp("Emulation.setDeviceMetricsOverride", Metrics());
                string lang = _o.Lang ?? Options.SystemLang();
                string url = AppWeb.BuildAppUrl(_page, _o.Query, true, lang);
                Log.Write("shot: open {0}", url);
                _nav = new System.Threading.Tasks.TaskCompletionSource<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>();
                _wv.Navigate(url);
                // The load limit is at least 15 s, or Wait + 5 s when larger; for example, Wait
                // 20000 gives 25000 ms.
                System.Threading.Tasks.Task done = await System.Threading.Tasks.Task.WhenAny(_nav.Task,
                    System.Threading.Tasks.Task.Delay(System.Math.Max(15000, _o.Wait + 5000)));
                if (done != _nav.Task) { Fail(ShotRunner.ExitTimeout, "page did not finish loading: " + url); return; }
                Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs nav = _nav.Task.Result;
                int status = 0;
                // If reading the status throws, status stays 0 and only IsSuccess decides.
                try { status = nav.HttpStatusCode; } catch { }
                if (!nav.IsSuccess || status >= 400) {
                    Fail(ShotRunner.ExitNotFound, "navigation failed: " + nav.WebErrorStatus + (status > 0 ? " (HTTP " + status + ")" : "") + " " + url);
                    return;
                }
                var waited = System.Diagnostics.Stopwatch.StartNew();
                bool ready = false;
                while (!_finishing) {
                    // ExecuteScriptAsync returns JSON, so the attribute value 1 arrives as "\"1\""
                    // and a missing attribute arrives as "null".
                    string r = await _wv.ExecuteScriptAsync("document.documentElement.getAttribute('data-wtm-ready')");
                    if (r == "\"1\"") { ready = true; break; }
                    // Polls every 50 ms until the page is ready or Wait has elapsed; on timeout
                    // the shot is still taken, with a warning.
                    if (waited.ElapsedMilliseconds >= _o.Wait) break;
                    await System.Threading.Tasks.Task.Delay(50);
                }
                if (_finishing) return;
                long waitedMs = waited.ElapsedMilliseconds;
                if (!ready) System.Console.Error.WriteLine("warning: page did not set data-wtm-ready=\"1\" within " + _o.Wait + " ms; capturing anyway");
                // Cap the font wait too: it shares the ready cap.
                while (ready && !_finishing && waited.ElapsedMilliseconds < _o.Wait) {
                    // Pages without document.fonts report 'loaded', which ends the loop.
                    string f = await _wv.ExecuteScriptAsync("document.fonts ? document.fonts.status : 'loaded'");
                    if (f != "\"loading\"") break;
                    await System.Threading.Tasks.Task.Delay(50);
                }
                if (_finishing) return;
                await System.Threading.Tasks.Task.Delay(_o.Settle);
                if (_finishing) return;
                // For example "1280x720@1"; Trim removes the quotes that the JSON result puts
                // around the string.
                string viewport = (await _wv.ExecuteScriptAsync("innerWidth+'x'+innerHeight+'@'+devicePixelRatio")).Trim('"');
                string expected = _o.Width + "x" + _o.Height + "@1";
                if (viewport != expected) {
                    Log.Write("shot: viewport {0}, expected {1}; re-applying metrics", viewport, expected);
                    // The metrics are re-applied once, with 150 ms to relayout. There is no second
                    // check; the PNG size check below catches a wrong result.
                    await Cdp("Emulation.setDeviceMetricsOverride", Metrics());
                    await System.Threading.Tasks.Task.Delay(150);
                }
                // The clip at scale 1, taken from the surface and not beyond the viewport, should
                // yield exactly Width x Height pixels.
                string json = await Cdp("Page.captureScreenshot",
                    "{\"format\":\"png\",\"fromSurface\":true,\"captureBeyondViewport\":false,\"clip\":{\"x\":0,\"y\":0,\"width\":"
                    + _o.Width + ",\"height\":" + _o.Height + ",\"scale\":1}}");
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A base64 screenshot can exceed the serializer's default length limit.
                serializer.MaxJsonLength = int.MaxValue;
                var result = serializer.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                object data;
                if (result == null || !result.TryGetValue("data", out data) || !(data is string)) {
                    Fail(ShotRunner.ExitCapture, "capture returned no image");
                    return;
                }
                // Invalid base64 throws here, and the outer catch reports it as ExitCapture.
                byte[] png = System.Convert.FromBase64String((string)data);
                int w, h;
                if (!PngSize(png, out w, out h)) { Fail(ShotRunner.ExitCapture, "capture is not a PNG"); return; }
                if (w != _o.Width || h != _o.Height) {
                    Fail(ShotRunner.ExitCapture, "captured " + w + "x" + h + " but --size is " + _o.Width + "x" + _o.Height);
                    return;
                }
                // The file is written only after the size check passes, and it replaces any
                // existing file.
                System.IO.File.WriteAllBytes(_out, png);
                System.Console.Out.WriteLine("OK " + _out + " " + w + "x" + h);
                Log.Write("shot: saved {0} ({1}x{2}) ready={3} after {4} ms, total {5} ms", _out, w, h, ready, waitedMs, total.ElapsedMilliseconds);
                ExitCode = ShotRunner.ExitOk;
                Finish();
            } catch (System.Exception ex) {
                // Any other exception, including a failed DevTools call, becomes ExitCapture; Fail
                // ignores it if a timeout already finished the shot.
                Fail(ShotRunner.ExitCapture, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Only the message length is logged; if the message cannot be read, the length is 0.
        /// </summary>
        private static int SafeLen(Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs a) {
            try {
                string json = a.WebMessageAsJson;
                return json == null ? 0 : json.Length;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Built by string concatenation; all the values are integers, so nothing needs escaping.
        /// </summary>
        private string Metrics() {
            return "{\"width\":" + _o.Width + ",\"height\":" + _o.Height
                + ",\"deviceScaleFactor\":1,\"mobile\":false,\"screenWidth\":" + _o.Width
                + ",\"screenHeight\":" + _o.Height + "}";
        }

        /// <summary>
        /// Returns the DevTools result as a JSON string.
        /// </summary>
        private System.Threading.Tasks.Task<string> Cdp(string method, string args) {
            return _wv.CallDevToolsProtocolMethodAsync(method, args);
        }

        /// <summary>
        /// Reports to stderr and the log; the first outcome wins because later calls return at
        /// once.
        /// </summary>
        private void Fail(int code, string why) {
            if (_finishing) return;
            System.Console.Error.WriteLine("error: " + why);
            Log.Write("shot: failed ({0}): {1}", code, why);
            ExitCode = code;
            Finish();
        }

        /// <summary>
        /// Steps run in order: stop the watchdog, close the controller, wait up to 10 s for the
        /// browser to exit, stop it if it still runs and the profile is owned, then delete the
        /// profile and close the form. The profile can only be deleted once the browser has
        /// released its files.
        /// </summary>
        private async void Finish() {
            if (_finishing) return;
            _finishing = true;
            _watchdog.Stop();
            try {
                if (_ctl != null) _ctl.Close();
            } catch { }
            _ctl = null;
            if (_env != null) {
                System.Threading.Tasks.Task first = await System.Threading.Tasks.Task.WhenAny(_browserExited.Task,
                    System.Threading.Tasks.Task.Delay(BrowserExitWaitMs));
                // A browser that outlives the wait still holds the profile; stop it and its helpers.
                if (first != _browserExited.Task && _ownProfile && StopOwnBrowser(_browserPid)) {
                    await System.Threading.Tasks.Task.WhenAny(_browserExited.Task,
                        System.Threading.Tasks.Task.Delay(5000));
                }
            }
            // DeleteDir retries for about 20 s; a failure here is only logged.
            if (_ownProfile && !DeleteDir(_profile))
                Log.Write("shot: the temporary profile could not be removed yet; a later start of the shell removes it");
            Close();
        }

        /// <summary>
        /// Helpers are listed while the browser still runs. The process name is checked so that a
        /// reused id never kills an unrelated process. Returns true only when the browser itself
        /// was killed; failures on helpers are ignored.
        /// </summary>
        private static bool StopOwnBrowser(uint pid) {
            if (pid == 0) return false;
            try {
                System.Collections.Generic.List<int> helpers = ShotProfiles.ChildProcesses((int)pid, "msedgewebview2.exe");
                using (System.Diagnostics.Process browser = System.Diagnostics.Process.GetProcessById((int)pid)) {
                    if (browser.HasExited || !string.Equals(browser.ProcessName, "msedgewebview2", System.StringComparison.OrdinalIgnoreCase))
                        return false;
                    browser.Kill();
                }
                foreach (int id in helpers) {
                    try {
                        using (System.Diagnostics.Process helper = System.Diagnostics.Process.GetProcessById(id)) {
                            if (!helper.HasExited && string.Equals(helper.ProcessName, "msedgewebview2", System.StringComparison.OrdinalIgnoreCase))
                                helper.Kill();
                        }
                    } catch (System.Exception) { }
                }
                Log.Write("shot: the browser process had not exited after {0} ms; stopped it and {1} helper process(es) so the temporary profile can be removed", BrowserExitWaitMs, helpers.Count);
                return true;
            } catch (System.Exception) {
                return false;
            }
        }

        /// <summary>
        /// Makes up to 100 attempts 200 ms apart, about 20 s in all; returns true once the folder
        /// is gone.
        /// </summary>
        private static bool DeleteDir(string dir) {
            for (int i = 0; i < 100; i++) {
                try {
                    if (!System.IO.Directory.Exists(dir)) return true;
                    System.IO.Directory.Delete(dir, true);
                    return true;
                } catch {
                    System.Threading.Thread.Sleep(200);
                }
            }
            return !System.IO.Directory.Exists(dir);
        }

        /// <summary>
        /// Checks the first four signature bytes, then reads the big-endian width and height from
        /// IHDR at bytes 16–23, after the 8-byte signature and the chunk's 4-byte length and 4-byte
        /// type. For example, 00 00 05 00 gives 1280.
        /// </summary>
        private static bool PngSize(byte[] b, out int w, out int h) {
            w = h = 0;
            if (b == null || b.Length < 24 || b[0] != 0x89 || b[1] != 0x50 || b[2] != 0x4E || b[3] != 0x47) return false;
            w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
            h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            return true;
        }
    }
}
