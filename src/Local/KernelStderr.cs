using System;
using System.IO;
using System.Text;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Where a kernel's stderr is kept and how each line is cleaned. A job's runs share one log
    /// under the kernel home; probe runs (no job) share the probe log.
    /// </summary>
    public static class KernelStderr
    {
        public const int MaxLineChars = 16384;

        /// <summary>Set once at start (LocalModule.Init) to the scrubber's Text. Null falls back
        /// to the default scrubber.</summary>
        public static Func<string, string> Filter { get; set; }

        /// <summary>&lt;kernel home&gt;\log\wtm-stderr-&lt;job&gt;.log, or wtm-stderr-probe.log
        /// without a job.</summary>
        public static string LogPathFor(string kernelHome, string jobId)
        {
            if (string.IsNullOrEmpty(kernelHome)) throw new ArgumentException("kernelHome");
            if (jobId != null && !RpcArgs.FullMatch("^[0-9a-f]{32}$", jobId)) throw new ArgumentException("jobId");
            return SafePath.Under(kernelHome, "log", "wtm-stderr-" + (jobId ?? "probe") + ".log");
        }

        /// <summary>One line without control characters, through the filter. Never null; a
        /// throwing filter gives "".</summary>
        public static string Clean(string line, Func<string, string> filter)
        {
            if (string.IsNullOrEmpty(line)) return "";
            var sb = new StringBuilder(line.Length);
            foreach (char c in line)
            {
                if (c == '\t') { sb.Append(' '); continue; }
                if (c < ' ' || c == '\u007F') continue;
                sb.Append(c);
            }
            string s = sb.ToString().TrimEnd();
            if (s.Length == 0) return "";
            try
            {
                string f = filter != null ? filter(s) : Scrubber.Default.Text(s, MaxLineChars);
                return f == null ? "" : Scrubber.Truncate(f, MaxLineChars);
            }
            catch (Exception) { return ""; }
        }
    }

    /// <summary>
    /// Reads a child's stderr to its end and appends each cleaned line to a log capped at
    /// maxBytes. Reading goes on past the cap, so the child never blocks on a full pipe; a log
    /// that cannot be opened only loses the lines.
    /// </summary>
    public sealed class StderrSink
    {
        private const int MaxLineBytes = 65536;
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, false);

        private readonly string _path;
        private readonly long _max;
        private readonly Func<string, string> _filter;
        private FileStream _log;
        private long _size;
        private bool _full;

        public StderrSink(string logPath, long maxBytes, Func<string, string> filter)
        {
            _path = logPath;
            _max = Math.Max(0, maxBytes);
            _filter = filter;
        }

        public void Pump(Stream s)
        {
            if (s == null) throw new ArgumentNullException("s");
            Open();
            try
            {
                byte[] buf = new byte[8192];
                var line = new MemoryStream();
                while (true)
                {
                    int n;
                    try { n = s.Read(buf, 0, buf.Length); }
                    catch (IOException) { break; }
                    catch (ObjectDisposedException) { break; }
                    if (n <= 0) break;
                    int at = 0;
                    while (at < n)
                    {
                        int nl = Array.IndexOf(buf, (byte)10, at, n - at);
                        int took = (nl < 0 ? n : nl) - at;
                        int keep = Math.Min(took, Math.Max(0, MaxLineBytes - (int)line.Length));
                        if (keep > 0) line.Write(buf, at, keep);
                        if (nl < 0) break;
                        Emit(line);
                        line.SetLength(0);
                        at = nl + 1;
                    }
                }
                if (line.Length > 0) Emit(line);
            }
            catch (Exception ex)
            {
                try { Log.Warn("kernel: stderr reader stopped ({0})", ex.GetType().Name); } catch { }
            }
            finally
            {
                if (_log != null) { try { _log.Dispose(); } catch { } _log = null; }
            }
        }

        private void Open()
        {
            if (string.IsNullOrEmpty(_path) || _max == 0) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // A log already at its cap is moved aside once, so each pump starts with room.
                var fi = new FileInfo(_path);
                if (fi.Exists && fi.Length >= _max)
                {
                    string old = _path + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(_path, old);
                }
                _log = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
                _size = _log.Length;
            }
            catch (Exception ex)
            {
                _log = null;
                try { Log.Warn("kernel: stderr log not opened ({0})", ex.GetType().Name); } catch { }
            }
        }

        private void Emit(MemoryStream line)
        {
            string text = KernelStderr.Clean(Utf8.GetString(line.GetBuffer(), 0, (int)line.Length), _filter);
            if (text.Length == 0) return;
            if (_log == null || _full) return;
            byte[] b = Utf8.GetBytes(text + "\r\n");
            try
            {
                if (_size + b.Length > _max)
                {
                    // One marker line says the rest was dropped, if it still fits.
                    byte[] m = Utf8.GetBytes("[stderr log full]\r\n");
                    if (_size + m.Length <= _max) { _log.Write(m, 0, m.Length); _size += m.Length; }
                    _full = true;
                    _log.Flush();
                    return;
                }
                _log.Write(b, 0, b.Length);
                _size += b.Length;
                _log.Flush();
            }
            catch (Exception) { _full = true; }
        }
    }
}
