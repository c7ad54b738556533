using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// Reading Steam's appmanifest ("is the build intact?") and the probe stamps
// recorded in the build receipt.
namespace FenviZa.Client.Packs
{
    // ---- parsing: Steam appmanifest ---------------------------------------

    // Wraps Vdf.Parse, which has no size notion and no Steam semantics. It does
    // NOT decide a rejection – that is Verdict's job; here a malformed file is
    // Readable==false, and a well-formed file that is not an appmanifest is
    // Readable==false too.
    internal sealed class SteamAcf
    {
        public const int MaxBytes = 1048576;   // 1 MiB cap
        public bool Readable;
        public string AppId, BuildId, StateFlags, TargetBuildId, InstallDir;

        public static SteamAcf Parse(string text)
        {
            var a = new SteamAcf();
            // Here the cap counts string characters; in Read it counts file bytes.
            if (text == null || text.Length > MaxBytes) return a;
            var root = Vdf.Parse(text);
            if (root == null) return a;
            object am;
            var m = root.TryGetValue("AppState", out am) ? am as Dictionary<string, object> : null;
            // Only a top-level AppState object counts. Keys missing from it stay null and are
            // judged by Verdict.
            if (m == null) return a;           // well-formed VDF, but no AppState => not ours
            a.Readable = true;
            a.AppId = Str(m, "appid");
            a.BuildId = Str(m, "buildid");
            a.StateFlags = Str(m, "StateFlags");
            a.TargetBuildId = Str(m, "TargetBuildID");
            a.InstallDir = Str(m, "installdir");
            return a;
        }

        // Bounded whole read. A missing, empty, oversized or unreadable
        // manifest yields an unreadable result; a leading UTF-8 BOM is skipped.
        public static SteamAcf Read(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // The size is checked before opening and again inside ReadAllLimited, because the
                // file can change in between. An empty file is unreadable.
                if (!fi.Exists || fi.Length <= 0 || fi.Length > MaxBytes) return new SteamAcf();
                byte[] buf = ReadAllLimited(path, MaxBytes);
                if (buf == null) return new SteamAcf();
                int off = buf.Length >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF ? 3 : 0;
                // The decoder does not throw on invalid UTF-8; such bytes become replacement
                // characters.
                return Parse(new UTF8Encoding(false, false).GetString(buf, off, buf.Length - off));
            }
            catch (Exception)
            {
                return new SteamAcf();
            }
        }

        // null when the game is installed and up to date, else the reason.
        public string Verdict(int appId)
        {
            if (!Readable) return "game_missing";      // never written / not readable
            // A missing appid does not reject; only a present, different one does. For example, "
            // 440 " matches 440.
            if (AppId != null && AppId.Trim() != appId.ToString(CultureInfo.InvariantCulture))
                return "game_missing";
            int flags;
            // NumberStyles.None allows digits only, with no sign. Any value other than exactly 4
            // counts as still updating.
            if (StateFlags == null || !int.TryParse(StateFlags.Trim(), NumberStyles.None,
                     CultureInfo.InvariantCulture, out flags) || flags != 4)
                return "game_updating";                // includes empty/garbage: Steam has not finished writing
            string b = BuildId == null ? null : BuildId.Trim();
            if (b == null || !RpcArgs.FullMatch(@"^[0-9]{1,12}$", b)) return "game_updating";
            string tgt = TargetBuildId == null ? "" : TargetBuildId.Trim();
            // An empty or "0" target means nothing pending. For example, buildid 123 with
            // TargetBuildID 124 is updating.
            if (tgt.Length > 0 && tgt != "0" && tgt != b) return "game_updating";
            return null;
        }

        // installdir as a safe single path segment, or null.
        public string SafeInstallDir()
        {
            string x = InstallDir == null ? null : InstallDir.Trim();
            // Both separators are rejected here, in addition to the IsSafeSegment check.
            if (string.IsNullOrEmpty(x) || x.IndexOf('/') >= 0 || x.IndexOf('\\') >= 0
                || !SafePath.IsSafeSegment(x))
                return null;
            return x;
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) ? v as string : null;
        }

        // Whole-or-nothing bounded read under an explicit sharing mode.
        // Returns null if the file is over the cap or could not be read whole.
        internal static byte[] ReadAllLimited(string path, long max)
        {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                if (s.Length > max) return null;
                var buf = new byte[(int)s.Length];
                int off = 0;
                while (off < buf.Length)
                {
                    int n = s.Read(buf, off, buf.Length - off);
                    // If the stream ends early, off stays short and the result is null.
                    if (n <= 0) break;
                    off += n;
                }
                return off == buf.Length ? buf : null;
            }
        }
    }

    // Size and mtime (milliseconds since the Unix epoch) of one probed file,
    // as recorded in the build receipt.
    internal sealed class SteamProbeStamp
    {
        public long Size;
        public long MtimeMs;

        static readonly long EpochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        // Milliseconds since the Unix epoch of a UTC instant.
        public static long MillisOf(DateTime utc)
        {
            // An Unspecified kind is treated as local time. 1970-01-01 00:00:01 UTC gives 1000;
            // instants before the epoch truncate toward zero.
            return (utc.ToUniversalTime().Ticks - EpochTicks) / TimeSpan.TicksPerMillisecond;
        }
    }
}
