using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;

namespace FenviZa.Client
{
    /// <summary>
    /// Bounded, redacted file logger. Every line is routed through
    /// the shared recursive redactor before it reaches disk or stderr, so bearer
    /// tokens, third-party credentials, OAuth/API secrets, authorized URLs/query
    /// strings and user-profile paths cannot leak from the client.
    ///
    /// Patterns are compiled without <c>ExplicitCapture</c>: with it,
    /// <c>Regex.Replace(string, MatchEvaluator)</c> does not expose capture groups
    /// and the <c>$1</c>-retaining redactions below would silently drop the
    /// delimiter/scheme.
    /// </summary>
    internal static class Log
    {
        public const long MaxBytes = 1048576; // 1 MiB soft cap
        public const int Keep = 3;

        private static readonly object Gate = new object();
        private static string _file;
        private static bool _stderr;
        private static LogLevel _min = LogLevel.Info;
        private static int _writesSinceCheck;

        public static string FilePath { get { return _file; } }
        public static LogLevel MinLevel { get { return _min; } set { _min = value; } }

        private static readonly int Pid = Process.GetCurrentProcess().Id;

        private static readonly Regex TokenRx = new Regex(
            @"wtm[cg]1_[A-Za-z0-9_\-]*", RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookbehind keeps matches from starting inside a longer identifier. Both the header
        /// and the payload need at least 8 characters.
        /// </summary>
        private static readonly Regex JwtRx = new Regex(
            @"(?<![A-Za-z0-9_-])eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]*", RegexOptions.CultureInvariant);
        private static readonly Regex JsonSecretRx = new Regex(
            @"(?i)(""(?:access_token|id_token|refresh_token)""\s*:\s*"")[^""]*", RegexOptions.CultureInvariant);
        private static readonly Regex AuthRx = new Regex(
            @"(?i)(authorization""?\s*[:=]\s*""?)(?:(?:bearer|basic|token|digest)\s+)?[^\s""',;}]+", RegexOptions.CultureInvariant);
        private static readonly Regex BearerRx = new Regex(
            @"(?i)\b(bearer\s+)[A-Za-z0-9._~+/=\-]+", RegexOptions.CultureInvariant);
        private static readonly Regex QueryRx = new Regex(
            @"(?i)\b((?:https?|wss?|file)://[^\s?#""'<>]*)\?[^\s#""'<>]*", RegexOptions.CultureInvariant);
        /// <summary>
        /// Stops at the next separator, so only the user folder is replaced: "C:\Users\ab\x.txt"
        /// becomes "%USERPROFILE%\x.txt".
        /// </summary>
        private static readonly Regex UserDirRx = new Regex(
            @"(?i)\b[a-z]:[\\/]+users[\\/]+[^\\/\r\n""'<>|:*?]+", RegexOptions.CultureInvariant);
        private static readonly Regex NamesRx = new Regex(
            @"(?i)chatgpt|openai|codex", RegexOptions.CultureInvariant);

        // SafeProfile never throws; a throw in this static initializer would
        // poison Log forever.
        private static readonly string Profile = SafeProfile();

        public static void InitFile(string path)
        {
            lock (Gate)
            {
                // Set before the try, so a failure creating the directory still leaves file
                // logging enabled.
                _file = path;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    RotateIfNeededLocked(true);
                }
                catch { }
            }
        }

        public static void InitStderr(bool on) { _stderr = on; }

        public static void Write(string msg) { Emit(LogLevel.Info, msg); }

        /// <summary>Formatting placeholders are honoured here; the redactor runs after
        /// formatting and before any sink touches the string.</summary>
        public static void Write(string fmt, params object[] args) { Emit(LogLevel.Info, Format(fmt, args)); }

        public static void Debug(string fmt, params object[] args)
        {
            if (_min > LogLevel.Debug) { return; }
            Emit(LogLevel.Debug, Format(fmt, args));
        }

        public static void Warn(string fmt, params object[] args) { Emit(LogLevel.Warn, Format(fmt, args)); }
        public static void Error(string fmt, params object[] args) { Emit(LogLevel.Error, Format(fmt, args)); }

        private static string Format(string fmt, object[] args)
        {
            if (args == null || args.Length == 0) { return fmt; }
            // The invariant culture keeps numbers and dates identical across user locales.
            try { return string.Format(CultureInfo.InvariantCulture, fmt, args); }
            catch { return fmt; } // bad format shape must never crash the logging caller
        }

        private static void Emit(LogLevel level, string msg)
        {
            if (level < _min) { return; }
            // Redaction and the timestamp both happen outside the lock. Under contention, lines
            // can reach the file slightly out of timestamp order.
            string text = Redact(msg);
            text = Neutral(text);
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                          " [" + Pid + "] " + LevelTag(level) + " " + text;

            lock (Gate)
            {
                if (_stderr)
                {
                    try { Console.Error.WriteLine(line); } catch { }
                }
                if (_file == null) { return; }

                try
                {
                    // Size is checked only on every 200th write, so the file can grow past
                    // MaxBytes by up to 199 lines before it rotates.
                    if (++_writesSinceCheck >= 200) { _writesSinceCheck = 0; RotateIfNeededLocked(false); }
                    // No BOM, because every append would otherwise embed one mid-file.
                    byte[] bytes = new UTF8Encoding(false).GetBytes(line + Environment.NewLine);
                    // Closed immediately after the write: no file lock is held
                    // between lines. FILE_APPEND_DATA is requested directly:
                    // append-only, no truncate/overwrite semantics, still
                    // share Read|Write|Delete.
                    using (FileStream fs = new FileStream(_file, FileMode.Append,
                        FileSystemRights.AppendData, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.None))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                    }
                }
                catch { }
            }
        }

        private static string LevelTag(LogLevel l)
        {
            switch (l)
            {
                case LogLevel.Debug: return "DEBUG";
                case LogLevel.Warn: return "WARN";
                case LogLevel.Error: return "ERROR";
                default: return "INFO";
            }
        }

        // Called under Gate. Shift chain: .3 dies, .2->.3, .1->.2, live->.1.
        private static void RotateIfNeededLocked(bool atStart)
        {
            if (_file == null) { return; }
            try
            {
                FileInfo fi = new FileInfo(_file);
                if (!fi.Exists || fi.Length <= MaxBytes) { return; }
                string oldest = _file + "." + Keep;
                if (File.Exists(oldest)) { File.Delete(oldest); }
                // Shifts from the highest number down, so each move lands on a name already freed.
                // File.Move throws if the target exists, and the catch would then stop the chain
                // part-way.
                for (int i = Keep - 1; i >= 1; i--)
                {
                    string src = _file + "." + i;
                    if (File.Exists(src)) { File.Move(src, _file + "." + (i + 1)); }
                }
                // After this move the next append creates a fresh live file through
                // FileMode.Append.
                File.Move(_file, _file + ".1");
            }
            catch { }
        }

        // Apply the full redaction contract to an already-formatted string.
        // Order: client tokens -> JWT -> JSON tokens -> Authorization ->
        // Bearer -> query strings -> profile paths (the current profile, then
        // any other users folder path). Values are never
        // interpolated into replacement patterns.
        public static string Redact(string s)
        {
            // Null input comes back as "", never null.
            if (string.IsNullOrEmpty(s)) { return s ?? ""; }
            string t = TokenRx.Replace(s, "[token]");
            t = JwtRx.Replace(t, "[token]");
            t = JsonSecretRx.Replace(t, "$1[redacted]");
            t = AuthRx.Replace(t, "$1[redacted]");
            t = BearerRx.Replace(t, "$1[redacted]");
            // Scheme, host and path are kept. Everything from "?" up to "#", whitespace or a quote
            // is dropped.
            t = QueryRx.Replace(t, "$1?[query]");
            if (Profile != null)
            {
                // The exact current profile is replaced first, so a profile outside a users folder
                // is still hidden. UserDirRx then catches other users' folders.
                int i = t.IndexOf(Profile, StringComparison.OrdinalIgnoreCase);
                while (i >= 0)
                {
                    t = t.Substring(0, i) + "%USERPROFILE%" + t.Substring(i + Profile.Length);
                    // Resume after the inserted "%USERPROFILE%", which is 13 characters, so the
                    // search never re-scans the replacement. For example, a match at index 5
                    // continues the search at index 18.
                    i = t.IndexOf(Profile, i + 13, StringComparison.OrdinalIgnoreCase);
                }
            }
            t = UserDirRx.Replace(t, "%USERPROFILE%");
            return t;
        }

        /// <summary>
        /// Applied to every line after redaction. Vendor names are replaced
        /// with "engine".
        /// </summary>
        public static string Neutral(string s)
        {
            if (string.IsNullOrEmpty(s)) { return s ?? ""; }
            // There is no word boundary, so names inside longer words are replaced too, and
            // "openaiclient" becomes "engineclient".
            return NamesRx.Replace(s, "engine");
        }

        private static string SafeProfile()
        {
            try
            {
                string p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(p)) { return null; }
                // Trimming the trailing separator lets the profile match both with and without a
                // following separator.
                p = p.TrimEnd('\\', '/');
                // A root such as "C:\" trims to "C:" (length 2) and is rejected.
                return p.Length >= 4 ? p : null; // never redact short fragments of path text
            }
            catch { return null; }
        }
    }
}
