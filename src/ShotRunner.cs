/*
 * Runs one --shot capture: it checks the options, resolves the UI root and page file, prepares the
 * output folder and the WebView2 profile path, then hosts a ShotForm on this thread's message loop
 * and returns its exit code. A stale-profile sweep starts on a background thread before a capture
 * slot is requested, so the sweep overlaps the wait. The slot mutex is held for the whole form run
 * and released in the finally block, which then joins the sweep for at most CleanupJoinMs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace FenviZa.Client
{
    internal static class ShotRunner
    {
        /// <summary>
        /// Run itself returns ExitBadArgs, ExitNotFound and ExitTimeout; any other value comes from
        /// the form's ExitCode.
        /// </summary>
        public const int ExitOk = 0;
        public const int ExitGeneric = 1;
        public const int ExitBadArgs = 2;
        public const int ExitNotFound = 3;
        public const int ExitWebView = 4;
        public const int ExitTimeout = 5;
        public const int ExitCapture = 6;

        // How long Run waits for the stale-profile cleanup thread before
        // returning.
        public const int CleanupJoinMs = 5000;

        // How long a --shot run may wait for a free capture slot.
        public const int SlotWaitMs = 300000;

        public static int Run(Options o)
        {
            return Run(o, null);
        }

        /// <summary>
        /// clearedEnv is only logged; null or empty skips that line.
        /// </summary>
        public static int Run(Options o, List<string> clearedEnv)
        {
            Log.InitStderr(o.Verbose);

            // Argument errors are all printed and end the run with code 2 before any file or
            // folder is touched.
            if (o.Errors.Count > 0)
            {
                foreach (string e in o.Errors) Console.Error.WriteLine("error: " + e);
                return ExitBadArgs;
            }
            if (o.Ignored.Count > 0)
                Log.Write("shot: ignored {0} (release build)", string.Join(" ", o.Ignored.ToArray()));
            if (clearedEnv != null && clearedEnv.Count > 0)
                Log.Write("shot: cleared {0} (release build)", string.Join(", ", clearedEnv.ToArray()));

            // Without an explicit size, any Width and Height already in the options are
            // overwritten with 1280x800.
            if (!o.SizeGiven) { o.Width = 1280; o.Height = 800; }

            RootKind kind;
            string root = Options.ResolveRoot(o.Root, Build.Dev, out kind);
            if (!Directory.Exists(root))
            {
                Console.Error.WriteLine("error: UI root not found: " + root);
                return ExitNotFound;
            }

            string page = o.Page ?? Options.DefaultPage(kind);
            // Only the path part of the page is used, with forward slashes turned into backslashes
            // before joining it to the root.
            string pageFile = Path.Combine(root, AppWeb.PagePathOnly(page).Replace('/', '\\'));
            if (!File.Exists(pageFile))
            {
                Console.Error.WriteLine("error: page not found: " + pageFile);
                return ExitNotFound;
            }

            string outPath;
            try
            {
                // Both a malformed path and a failure to create its parent folder end the run as
                // bad arguments.
                outPath = Path.GetFullPath(o.Shot);
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: bad --shot path '" + o.Shot + "': " + e.Message);
                return ExitBadArgs;
            }

            // An empty --shot profile gets a new pid-stamped temp folder, and ShotForm is told it
            // was generated.
            bool autoProfile = string.IsNullOrEmpty(o.Profile);
            string profile = autoProfile ? ShotProfiles.NewPath(Path.GetTempPath())
                                         : Path.GetFullPath(o.Profile);

            // Sweep stale profile folders left by earlier runs that did not
            // reach their own cleanup.
            Thread cleanup = ShotProfiles.StartCleanup();

            long waitedMs;
            Mutex slot = AcquireSlot(out waitedMs);
            // On timeout the cleanup thread is not joined; being a background thread, it does not
            // keep the process alive.
            if (slot == null)
            {
                Console.Error.WriteLine("error: no capture slot became free within "
                    + (SlotWaitMs / 1000) + " s (too many shots running at once)");
                return ExitTimeout;
            }
            // Only waits above 200 ms are logged.
            if (waitedMs > 200)
                Log.Write("shot: waited {0} ms for a capture slot", waitedMs);

            int code;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                ShotForm form = new ShotForm(o, root, page, outPath, profile, autoProfile);
                Application.Run(form);
                code = form.ExitCode;
            }
            finally
            {
                // Release the slot, then give the stale-profile sweep a bounded
                // chance to finish.
                try { slot.ReleaseMutex(); } catch { }
                // A failed release is swallowed so that Dispose and the bounded join still run.
                slot.Dispose();
                cleanup.Join(CleanupJoinMs);
            }
            return code;
        }

        // Multiple --shot processes may run in parallel: capacity is a ring of
        // named mutex slots (8 by default; WTM_SHOT_SLOTS overrides it within
        // 1..32), so extra shots wait for a slot up to SlotWaitMs. A slot left
        // abandoned by a crashed holder is taken over.
        private static Mutex AcquireSlot(out long waitedMs)
        {
            // WTM_SHOT_SLOTS of "12" gives 12 slots; "0", "40" or "abc" keep the default 8.
            int slots = 8;
            int v;
            string env = Environment.GetEnvironmentVariable("WTM_SHOT_SLOTS");
            if (!string.IsNullOrEmpty(env) && int.TryParse(env.Trim(), out v) && v >= 1 && v <= 32)
                slots = v;

            Mutex[] mx = new Mutex[slots];
            for (int i = 0; i < slots; i++)
                mx[i] = new Mutex(false, "Local\\FenviZaClient.ShotSlot." + i);

            Stopwatch sw = Stopwatch.StartNew();

            int idx;
            try
            {
                idx = WaitHandle.WaitAny(mx, SlotWaitMs);
            }
            catch (AbandonedMutexException ab)
            {
                // An abandoned mutex is still acquired by this thread, so its index is used like a
                // normal wait result.
                idx = ab.MutexIndex;
            }

            waitedMs = sw.ElapsedMilliseconds;
            // On timeout WaitAny returns WaitHandle.WaitTimeout (258), which is outside 0..31, so
            // held becomes null.
            Mutex held = (idx >= 0 && idx < slots) ? mx[idx] : null;
            // Every handle except the acquired one is disposed here; the caller releases and
            // disposes the held mutex.
            for (int i = 0; i < slots; i++)
                if (!ReferenceEquals(mx[i], held)) mx[i].Dispose();
            return held;
        }
    }
}
