using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using FenviZa.Client.Local;

namespace FenviZa.Client
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Hardened before anything else opens a file or a window.
            string harden = AclGuard.HardenCurrentProcess();

            // Profile isolation happens here, before the first window: once WebView2 has
            // chosen its user data folder it cannot be moved between environments.
            // Scrubbed on release builds only.
            List<string> cleared = Build.Dev ? new List<string>() : AppWeb.ClearWebView2Environment();

            // Parsed in release builds too, so dev-only arguments that were dropped can be logged
            // below.
            Options opts = Options.Parse(args, Build.Dev);

            // Screenshots never need the settings slot or the directory lock, so the artifact
            // loop keeps working while a real window or a reltest process already holds them.
            if (opts.IsShot)
            {
                // Screenshot runs report to the console, so they need a usable one before running.
                AttachParentConsoleIfNeeded();
                try { return ShotRunner.Run(opts, cleared); }
                catch (Exception e)
                {
                    try { Console.Error.WriteLine("error: " + e.Message); } catch { }
                    // Exit code 1 for a failed screenshot run; 2 is kept for an unresolvable data
                    // root.
                    return 1;
                }
            }

            // One data root for the whole process.
            string dataRoot;
            // No log exists yet, so this failure can only go to stderr.
            try { dataRoot = ShellPaths.ResolveDataRoot(Build.Dev, Build.RelTest, null); }
            catch (Exception e)
            {
                try { Console.Error.WriteLine("error: " + e.Message); } catch { }
                return 2;
            }

            string settingsPath;
            if (opts.SettingsFile != null) settingsPath = opts.SettingsFile;
            else if (Build.RelTest) settingsPath = Path.Combine(dataRoot, "client.json");
            else settingsPath = Settings.DefaultPath();
            // A path that cannot be normalized is kept as given and handed to Settings.Load
            // unchanged.
            try { settingsPath = Path.GetFullPath(settingsPath); } catch { }

            // The log follows whatever settings file the run was pointed at, so a private
            // --settings argument never shares its log with a concurrent production window.
            string logPath = opts.SettingsFile != null
                ? Path.Combine(Path.GetDirectoryName(settingsPath) ?? ".", "client.log")
                : Path.Combine(dataRoot, "logs", "client.log");
            Log.InitFile(logPath);
            Log.InitStderr(opts.Verbose);
            Log.Write("harden: {0}", harden);

            string crash = AclGuard.QuietCrashes(Path.GetFileName(Application.ExecutablePath));
            if (crash != "ok") Log.Warn("crash reporting: {0}", crash);

            Log.Write("start: {0} build {1}, {2} argument(s)",
                Build.Flavor, ShellHost.ReadVersion(), args.Length);
            foreach (string err in opts.Errors) Log.Write("args: {0}", err);
            if (opts.Ignored.Count > 0) Log.Write("args: ignored {0} (release build)", string.Join(" ", opts.Ignored.ToArray()));
            if (cleared.Count > 0) Log.Write("env: cleared {0} (release build)", string.Join(", ", cleared.ToArray()));

            string profile = !string.IsNullOrEmpty(opts.Profile)
                ? Path.GetFullPath(opts.Profile)
                : Path.Combine(dataRoot, "WebView2");

            // One window per profile directory and logon session, keyed by a short hash of
            // the profile path.
            string lockKey = ShortHash(profile.TrimEnd('\\').ToLowerInvariant());
            bool owned;
            // "Local\" scopes the mutex to the logon session; it is created already owned when no
            // one else holds it.
            Mutex instanceLock = new Mutex(true, "Local\\FenviZaClient." + lockKey, out owned);
            if (!owned)
            {
                // A holder that released between the create and this check hands over here.
                // AbandonedMutexException means the previous owner exited without releasing, and
                // ownership still passes to this thread.
                try { owned = instanceLock.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
            }

            if (!owned)
            {
                // A running instance may not have put its window up yet (it is still creating
                // WebView2 or, on a fresh profile, unpacking the runtime). Hand off a relaunch's
                // own arguments and wait it out; an instance whose window never appears is
                // given up on after a few seconds.
                if (ForwardToRunningInstance(lockKey, Build.Dev ? args : new string[0])) return 0;
                // Reached only after the forward loop, about 6 seconds, found no window.
                Log.Write("instance: another instance holds the lock but has no window yet; exiting");
                return 0;
            }

            // The clone profiles are owned here, started only by the process that won the lock.
            ShotProfiles.StartCleanup();

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) { Log.Error("crash (ui): {0}", e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log.Error("crash: {0}", e.ExceptionObject); };

                Settings settings = Settings.Load(settingsPath);

                string root = Options.ResolveRoot(opts.Root, Build.Dev, out RootKind kind);

                string api = Build.Dev && opts.Api != null ? opts.Api : ShellConfig.DefaultApiBase;
                bool reltest = DevEnv.Get("WTM_CLIENT_TEST") == "1" || Build.RelTest;
                ShellConfig cfg = new ShellConfig(api, Build.Flavor, reltest);

                Log.Write("start: root={0} ({1}) profile={2} settings={3} data={4} api={5}", root, kind, profile, settings.PathOnDisk, dataRoot, api);
                Application.Run(new MainForm(opts, settings, root, kind, profile, lockKey, dataRoot, cfg));
            }
            finally
            {
                // ReleaseMutex throws when this thread does not own the mutex, so that failure is
                // swallowed and Dispose still runs.
                try { instanceLock.ReleaseMutex(); } catch { }
                instanceLock.Dispose();
            }
            return 0;
        }

        // With neither standard handle usable, borrow the parent's console; a handle redirected
        // to a file or a pipe gets a UTF-8 writer without a byte order mark.
        private static void AttachParentConsoleIfNeeded()
        {
            try
            {
                // -11 and -12 are STD_OUTPUT_HANDLE and STD_ERROR_HANDLE.
                IntPtr o = Native.GetStdHandle(-11);
                IntPtr e = Native.GetStdHandle(-12);
                if (!Usable(o) && !Usable(e))
                {
                    // -1 attaches to the parent process's console; returning skips the writer swap
                    // below.
                    Native.AttachConsole(-1);
                    return;
                }
                // AutoFlush, so output reaches the file or pipe even if the process ends abruptly.
                if (Redirected(o)) Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                if (Redirected(e)) Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            }
            catch { }
        }

        /// <summary>
        /// Null and INVALID_HANDLE_VALUE (-1) both mean no handle.
        /// </summary>
        private static bool Usable(IntPtr h) { return h != IntPtr.Zero && h != new IntPtr(-1); }

        private static bool Redirected(IntPtr h)
        {
            if (!Usable(h)) return false;
            uint t = Native.GetFileType(h); // FILE_TYPE_DISK / FILE_TYPE_PIPE
            return t == 1 || t == 3;
        }

        private static string ShortHash(string s)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // Only the first 6 of SHA-1's 20 bytes are kept, giving a 12-character hex key for
                // the mutex and property names.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // The running window carries a window property named after the lock key. The arguments
        // go over as one WM_COPYDATA message, NUL-separated UTF-16; up to 40 tries, 150 ms apart.
        private static bool ForwardToRunningInstance(string key, string[] args)
        {
            // Must match the property name the running window sets from the same lock key.
            string prop = MainForm.WindowPropPrefix + key;
            for (int attempt = 0; attempt < 40; attempt++)
            {
                IntPtr found = IntPtr.Zero;
                // Enumeration stops at the first window carrying the property.
                Native.EnumWindows(delegate(IntPtr h, IntPtr l)
                {
                    if (Native.GetProp(h, prop) != IntPtr.Zero)
                    {
                        found = h;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);

                if (found != IntPtr.Zero)
                {
                    // -1 (ASFW_ANY) lets the running window take the foreground when it handles
                    // the message.
                    Native.AllowSetForegroundWindow(-1);
                    // Release builds pass no arguments, so the message is an empty string holding
                    // only its terminator.
                    string joined = string.Join("\0", args ?? new string[0]);
                    IntPtr data = Marshal.StringToHGlobalUni(joined);
                    try
                    {
                        Native.COPYDATASTRUCT cds = new Native.COPYDATASTRUCT();
                        cds.dwData = new IntPtr(MainForm.CopyDataTag); // "WTM1"
                        // Byte count includes the terminating NUL: "a\0b" is 3 chars, so (3 + 1) *
                        // 2 = 8 bytes.
                        cds.cbData = (joined.Length + 1) * 2;
                        cds.lpData = data;
                        // SendMessage returns only after the receiver has handled WM_COPYDATA, so
                        // the buffer is freed after it is read.
                        Native.SendMessage(found, Native.WM_COPYDATA, IntPtr.Zero, ref cds);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(data);
                    }
                    Log.Write("instance: forwarded to running window");
                    return true;
                }
                // 40 tries at 150 ms give a running instance about 6 seconds to show its window.
                Thread.Sleep(150);
            }
            return false;
        }
    }
}
