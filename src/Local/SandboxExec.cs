using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Sandbox profile execution.
    ///
    ///  * Arguments(profile, argv) == ["sandbox","-P", profile, "--", <argv...>] — the
    ///    subcommand ALWAYS runs with -P (there is no no-profile path: V–1 refuses).
    ///  * Profile MUST be one of the two names; Argv required non-empty, else ArgumentException.
    ///  * Stdout line pump: each line is forwarded to the callback as it arrives, each
    ///    invocation isolated in try/catch, callback failures logged once (a broken callback
    ///    does not stop the drain). Overlong lines are truncated (the first 65 536 bytes are
    ///    kept, the remainder of the line discarded); LastLine keeps at most 4 096 chars.
    ///  * Stderr is pumped to the job log and simultaneously tee'd into a 4 KB ring tail.
    ///  * The child’s stdin is closed empty IMMEDIATELY after spawn, before the pumps start
    ///    drawing output (a kernel that wants input must fail on EOF).
    ///  * Deadline or cancellation: Level-2 kill; TimedOut when the deadline fired first,
    ///    otherwise Cancelled.
    ///  * StdoutLines counts lines (without terminators); LastLine is the last non-blank line;
    ///    StderrTail is the filtered tail with \r stripped, or null when empty.
    /// </summary>
    public static class SandboxExec
    {
        public static readonly string[] Profiles = new string[] { "wtm_local", "wtm_prepare" };
        public const string ProfileLocal = "wtm_local";
        public const string ProfilePrepare = "wtm_prepare";

        public const int MaxStdoutLineBytes = 65536;
        public const int MaxLastLineChars = 4096;
        public const int MaxStderrTailBytes = 4096;

        /// <summary>
        /// throwOnInvalidBytes is false, so malformed UTF-8 from the child decodes to U+FFFD
        /// instead of throwing inside a pump.
        /// </summary>
        private static readonly UTF8Encoding Utf8Lenient = new UTF8Encoding(false, false); // no BOM output
        private const int DrainWaitMs = 5000;

        /// <summary>Pure: ["sandbox","-P", profile, "--", argv...].</summary>
        public static List<string> Arguments(string profile, IList<string> argv)
        {
            List<string> a = new List<string>();
            a.Add("sandbox");
            a.Add("-P");
            a.Add(profile);
            a.Add("--");
            if (argv != null) a.AddRange(argv);
            return a;
        }

        /// <summary>Run one sandbox invocation.</summary>
        public static Task<SandboxRun> RunAsync(SandboxExecInput input, CancellationToken ct)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Paths are server job evidence (Evidence.KernelExe / KernelHome). The
            // sidecar's Path.GetFullPath only normalises syntax (`..`, drive case) and
            // resolves relative paths against the sidecar's OWN cwd — "-P wtm_local --
            // ..." would run the wrong executable while still passing the WTM_DATA
            // check. Enforce the contract at the public entry point.
            if (string.IsNullOrEmpty(input.KernelExe) || !Path.IsPathRooted(input.KernelExe))
                throw new ArgumentException("SandboxExecInput.KernelExe must be an absolute path");
            if (string.IsNullOrEmpty(input.KernelHome) || !Path.IsPathRooted(input.KernelHome))
                throw new ArgumentException("SandboxExecInput.KernelHome must be an absolute path");
            if (Array.IndexOf(Profiles, input.Profile) < 0)
                throw new ArgumentException(
                    "SandboxExecInput.Profile must be wtm_local or wtm_prepare "
                    + "(the sandbox subcommand always runs with -P, appendix G-15)");
            if (input.Argv == null || input.Argv.Count == 0)
                throw new ArgumentException("SandboxExecInput.Argv is empty");
            foreach (string a in input.Argv)
                if (a == null || a.IndexOf('\0') >= 0)
                    throw new ArgumentException("SandboxExecInput.Argv: null or NUL");
            if (string.IsNullOrEmpty(input.Cwd) || !Path.IsPathRooted(input.Cwd))
                throw new ArgumentException("SandboxExecInput.Cwd must be an absolute path");
            if (string.IsNullOrEmpty(input.TempDir) || !Path.IsPathRooted(input.TempDir))
                throw new ArgumentException("SandboxExecInput.TempDir must be an absolute path");
            // The upper bound is int.MaxValue milliseconds, about 24.8 days.
            if (input.Timeout <= TimeSpan.Zero || input.Timeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException("input", "SandboxExecInput.Timeout must be positive");

            KernelLaunch l = new KernelLaunch();
            l.Exe = input.KernelExe;
            l.Args = Arguments(input.Profile, input.Argv);
            l.Cwd = input.Cwd;
            l.KernelHome = input.KernelHome;
            l.TempDir = input.TempDir;
            // PathPrepend and Env are copied so the caller can reuse its lists after the call.
            l.PathPrepend = input.PathPrepend == null
                ? new List<string>() : new List<string>(input.PathPrepend);
            l.Env = input.Env == null
                ? new List<KeyValuePair<string, string>>() : new List<KeyValuePair<string, string>>(input.Env);
            l.Kind = KernelProcessKind.Sandbox;
            l.ForwarderPort = 0;   // sandbox kinds carry no SIDECAR_PORT

            // Compose eagerly so argv/OS-integrity problems throw synchronously rather
            // than surfacing as a faulted task the caller might not await.
            KernelProcess.CommandLine(l);
            KernelProcess.BuildEnvironment(l);

            return RunCoreAsync(input, l, ct);
        }

        private static async Task<SandboxRun> RunCoreAsync(SandboxExecInput input, KernelLaunch launch,
                                                           CancellationToken ct)
        {
            SandboxRun run = new SandboxRun();
            Stopwatch sw = Stopwatch.StartNew();

            // Already cancelled: no process is started, and the run reports Cancelled with no exit
            // code.
            if (ct.IsCancellationRequested)
            {
                run.Cancelled = true;
                run.ElapsedMs = sw.ElapsedMilliseconds;
                return run;
            }

            KernelProcess kp;
            try { kp = KernelProcess.Start(launch); }
            catch (BridgeError e)
            {
                object why;
                // A start failure is returned, not thrown. StartError holds the bridge's string
                // "why" parameter, or "start" when there is none, and ExitCode, TimedOut and
                // Cancelled stay unset.
                run.StartError = e.Params != null && e.Params.TryGetValue("why", out why) && why is string
                    ? (string)why : "start";
                run.ElapsedMs = sw.ElapsedMilliseconds;
                return run;
            }

            using (kp)
            {
                // Close stdin empty and immediately, BEFORE pumping output.
                kp.CloseStdin();

                // RunContinuationsAsynchronously keeps the awaiting continuation from running
                // inline on the pump thread that completes the source.
                TaskCompletionSource<bool> outDone =
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                TaskCompletionSource<bool> errDone =
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                StdoutReader reader = new StdoutReader(input.OnStdoutLine);

                // Blocking reads run on dedicated background threads, so a pipe that never closes
                // cannot keep the process alive. The finally completes outDone even if Pump
                // throws.
                Thread outThr = new Thread(delegate()
                {
                    try { reader.Pump(kp.Stdout); }
                    finally { outDone.TrySetResult(true); }
                }) { IsBackground = true, Name = "sandbox-stdout" };

                StderrSink sink = new StderrSink(
                    KernelStderr.LogPathFor(input.KernelHome, input.JobId),
                    KernelConnection.StderrLogMax, KernelStderr.Filter);
                // The sink reads stderr through this tee, so every byte it consumes also lands in
                // the tail ring.
                TailStream tail = new TailStream(kp.Stderr, MaxStderrTailBytes);
                Thread errThr = new Thread(delegate()
                {
                    try { sink.Pump(tail); }
                    finally { errDone.TrySetResult(true); }
                }) { IsBackground = true, Name = "sandbox-stderr" };

                outThr.Start();
                errThr.Start();

                TaskCompletionSource<bool> cancelled =
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Task<int?> waitTask = kp.WaitExitAsync(input.Timeout);
                using (ct.Register(delegate() { cancelled.TrySetResult(true); }))
                {
                    Task first = await Task.WhenAny(waitTask, cancelled.Task).ConfigureAwait(false);
                    // A null exit code from WaitExitAsync counts as the deadline passing. If exit
                    // and cancellation race, whichever task WhenAny returns decides the outcome.
                    if (ReferenceEquals(first, waitTask) && waitTask.Result.HasValue)
                    {
                        run.ExitCode = waitTask.Result;
                    }
                    else
                    {
                        // Deadline OR cancellation: Level-2 kill.
                        if (ReferenceEquals(first, waitTask)) run.TimedOut = true;
                        else run.Cancelled = true;
                        kp.Kill(ReferenceEquals(first, waitTask) ? "timeout" : "cancel");
                    }
                }

                // Bounded drain: a stuck grandchild can hold a pipe open past the kill.
                // Stuck pumps resolve on their own once the kill closes the pipes (or,
                // for an orphaned inheritor, once it finally does).
                await Task.WhenAny(Task.WhenAll(outDone.Task, errDone.Task), Task.Delay(DrainWaitMs))
                          .ConfigureAwait(false);

                // The pumps may still be running after the bounded wait. These reads take a
                // snapshot, so a drain that missed the 5000 ms window yields partial counts and a
                // partial tail.
                run.StdoutLines = reader.Lines;
                run.LastLine = reader.Last;
                run.StderrTail = tail.Text(KernelStderr.Filter);

                // One diagnostic line for a timeout or cancellation so the sidecar log
                // explains it.
                if (run.TimedOut || run.Cancelled)
                {
                    try
                    {
                        // Wrapped so a logging failure cannot fault the returned task.
                        Log.Warn("sandbox: {0} after {1} ms (profile {2})",
                            run.TimedOut ? "timed out" : "cancelled", sw.ElapsedMilliseconds,
                            input.Profile);
                    }
                    catch { }
                }
            }

            run.ElapsedMs = sw.ElapsedMilliseconds;
            return run;
        }

        /// <summary>Tees a stream into a ring buffer (size = the last max bytes) so the
        /// caller can build a tail when the sink consumed the pipe.</summary>
        private sealed class TailStream : Stream
        {
            private readonly Stream _s;
            private readonly byte[] _ring;
            private long _total;
            private readonly object _g = new object();

            /// <summary>
            /// Math.Max(1, max) keeps the modulo in Read and Text from dividing by zero.
            /// </summary>
            public TailStream(Stream s, int max) { _s = s; _ring = new byte[Math.Max(1, max)]; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _s.Read(buffer, offset, count);
                if (n > 0)
                {
                    // Locked because Read runs on the stderr thread while Text runs on the
                    // awaiting thread.
                    lock (_g)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            // _total is the absolute byte count and picks the slot. Example: with
                            // a 4096-byte ring after 5000 bytes, Text keeps 4096 bytes starting at
                            // absolute offset 904.
                            _ring[_total % _ring.Length] = buffer[offset + i];
                            _total++;
                        }
                    }
                }
                return n;
            }

            public string Text(Func<string, string> filter)
            {
                byte[] raw;
                lock (_g)
                {
                    int kept = (int)Math.Min(_total, _ring.Length);
                    if (kept == 0) return null;
                    raw = new byte[kept];
                    long start = _total - kept;
                    for (int i = 0; i < kept; i++) raw[i] = _ring[(start + i) % _ring.Length];
                }
                // The cut can fall inside a multi-byte character; the lenient decoder turns the
                // partial bytes into U+FFFD.
                string text = new UTF8Encoding(false, false).GetString(raw);
                StringBuilder sb = new StringBuilder();
                foreach (string raw_line in text.Split('\n'))
                {
                    string line = raw_line.TrimEnd('\r');
                    string cleaned = KernelStderr.Clean(line, filter);
                    // Lines the filter empties are dropped, not kept as blank lines.
                    if (cleaned.Length > 0)
                    {
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(cleaned);
                    }
                }
                string t = sb.ToString();
                if (t.Length == 0) return null;
                // This cap counts characters of the filtered text and keeps the end.
                return t.Length > MaxStderrTailBytes ? t.Substring(t.Length - MaxStderrTailBytes) : t;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            protected override void Dispose(bool disposing)
            {
                // Disposing the tee also disposes the wrapped stderr stream, swallowing any error.
                if (disposing) { try { _s.Dispose(); } catch { } }
                base.Dispose(disposing);
            }
        }

        /// <summary>Newline-framed stdout reader with per-line truncation, line counting,
        /// last-line capture, and core-first callback isolation.</summary>
        private sealed class StdoutReader
        {
            private readonly Action<string> _cb;
            private int _lines;                       // accessed via Interlocked / Volatile
            private string _last;                     // accessed via Volatile
            private bool _cbFailed;

            public StdoutReader(Action<string> cb) { _cb = cb; }

            public int Lines { get { return Volatile.Read(ref _lines); } }
            public string Last { get { return Volatile.Read(ref _last); } }

            public void Pump(Stream s)
            {
                // One read takes at most one line's worth of bytes.
                byte[] buf = new byte[MaxStdoutLineBytes];
                MemoryStream line = new MemoryStream();
                bool open = false;        // a line in progress (for the final
                                          // unterminated fragment below)
                try
                {
                    while (true)
                    {
                        int n;
                        try { n = s.Read(buf, 0, buf.Length); }
                        catch (IOException) { break; }
                        catch (ObjectDisposedException) { break; }
                        // A broken or disposed pipe, as after a kill, ends reading like EOF, so
                        // the pending fragment is still emitted.
                        if (n <= 0) break;                    // EOF
                        int at = 0;
                        while (at < n)
                        {
                            // 10 is the '\n' byte, and only LF frames lines; a CR before it is
                            // removed in Emit.
                            int nl = Array.IndexOf(buf, (byte)10, at, n - at);
                            int took = (nl < 0 ? n : nl) - at;
                            // Keep at most MaxStdoutLineBytes per line; discard the body remainder.
                            int room = MaxStdoutLineBytes - (int)line.Length;
                            // Example: with 65000 bytes held and 1000 more before the newline,
                            // room is 536. Those 536 are kept and the other 464 dropped, and the
                            // line still ends at the newline.
                            int keep = Math.Min(took, Math.Max(0, room));
                            if (keep > 0) line.Write(buf, at, keep);
                            // Bytes after the last newline form one more line at EOF. Output
                            // ending exactly on '\n' adds none.
                            open = true;
                            if (nl < 0) break;                 // partial line: keep reading
                            Emit(line);
                            line.SetLength(0);
                            open = false;
                            at = nl + 1;
                        }
                    }
                    // An unterminated final fragment still counts as a line.
                    if (open || line.Length > 0) Emit(line);
                }
                catch (Exception ex)
                {
                    try { Log.Warn("sandbox: stdout reader stopped ({0})", ex.GetType().Name); }
                    catch { }
                }
            }

            private void Emit(MemoryStream line)
            {
                // GetBuffer avoids a copy. Only the first Length bytes are valid, because the
                // stream is reused through SetLength(0).
                byte[] raw = line.GetBuffer();
                int len = (int)line.Length;
                if (len > 0 && raw[len - 1] == (byte)'\r') len--;   // tolerate CRLF from a child on Windows
                string text = Utf8Lenient.GetString(raw, 0, len);
                // Blank lines count toward Lines, but only a non-blank line replaces Last.
                Interlocked.Increment(ref _lines);
                if (text.Trim().Length > 0)
                {
                    Volatile.Write(ref _last,
                        text.Length > MaxLastLineChars ? text.Substring(0, MaxLastLineChars) : text);
                }
                if (_cb == null) return;
                // The callback runs synchronously on the stdout thread, so no further output is
                // read while it runs.
                try { _cb(text); }
                catch (Exception ex)
                {
                    // Only the first callback failure is logged. Later ones are swallowed and
                    // reading continues.
                    if (_cbFailed) return;
                    _cbFailed = true;
                    try { Log.Warn("sandbox: the stdout line callback threw {0}", ex.GetType().Name); }
                    catch { }
                }
            }
        }
    }
}
