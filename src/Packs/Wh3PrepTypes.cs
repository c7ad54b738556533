/*
 * Reads and checks the two files the wh3 preparation relies on. Wh3Acf reads the game's Steam app
 * manifest, and its Verdict turns it into null or a stable reason. Wh3Build strictly parses a
 * prepared tree's BUILD.json into the build id, the schema commit and one Wh3PackStamp per vanilla
 * pack, whose SameTime compares a recorded modification time with a file's. Both readers cap the
 * size on disk and the bytes read, and turn any failure into an unreadable result (Wh3Acf) or null
 * (Wh3Build) instead of an exception. Wh3PrepDeps carries the optional overrides GamePrep_wh3
 * consults before its default lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FenviZa.Client.Packs
{
    // THE ACF READER. A game is installed iff its appmanifest says so.
    internal sealed class Wh3Acf
    {
        /// <summary>
        /// Size cap of 1 MiB, checked on the text length in Parse and on the file and stream
        /// lengths in Read.
        /// </summary>
        public const int MaxBytes = 1048576;

        /// <summary>
        /// Set only once AppState is a dictionary; Verdict reports game_missing while it is false,
        /// so a default instance stands for any unreadable manifest.
        /// </summary>
        public bool Readable;
        /// <summary>
        /// Raw string values from AppState, null when a key is absent or not a string; Verdict
        /// trims them before comparing.
        /// </summary>
        public string AppId, BuildId, StateFlags, TargetBuildId, InstallDir;

        // AppState MUST be a dictionary. `"AppState" "x"` / `"AppState" [0]` are well-formed VDF and must
        // read as unreadable, NOT throw out to the caller.
        public static Wh3Acf Parse(string text)
        {
            var a = new Wh3Acf();
            // Text.Length counts UTF-16 characters, so this bounds the character count; null or
            // oversized text gives an unreadable result.
            if (text == null || text.Length > MaxBytes) return a;
            var root = Vdf.Parse(text);
            if (root == null) return a;
            object v;
            var s = root.TryGetValue("AppState", out v) ? v as System.Collections.Generic.Dictionary<string, object> : null;
            if (s == null) return a;                         // root absent, OR present but the wrong type
            a.Readable = true;
            a.AppId = Str(s, "appid"); a.BuildId = Str(s, "buildid"); a.StateFlags = Str(s, "StateFlags");
            a.TargetBuildId = Str(s, "TargetBuildID"); a.InstallDir = Str(s, "installdir");
            return a;
        }

        // Bounded on disk AND on the bytes actually read.
        public static Wh3Acf Read(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length <= 0 || fi.Length > MaxBytes) return new Wh3Acf();
                byte[] b;
                // Shared read, write and delete access lets the manifest be opened while another
                // process holds it open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Rechecked on the open stream, since the file can grow between the FileInfo
                    // check and the open.
                    if (fs.Length > MaxBytes) return new Wh3Acf();
                    b = new byte[(int)fs.Length]; int off = 0;
                    while (off < b.Length) { int n = fs.Read(b, off, b.Length - off); if (n <= 0) break; off += n; }
                    // A stream that ends before the buffer is full leaves off short, and the
                    // manifest counts as unreadable.
                    if (off != b.Length) return new Wh3Acf();
                }
                // Skips a UTF-8 byte order mark so the decoded text starts at the first VDF token.
                int start = (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) ? 3 : 0;
                // With throwOnInvalidBytes false, malformed byte sequences decode to replacement
                // characters instead of throwing.
                return Parse(new UTF8Encoding(false, false).GetString(b, start, b.Length - start));
            }
            catch (Exception) { return new Wh3Acf(); }
        }

        // THE READINESS RULE: installed, fully updated, and at the expected build.
        public string Verdict(string expectedBuildId, string folderName)
        {
            if (!Readable) return "game_missing";
            // A present appid must equal 1142710 after trimming; an absent one is not checked. The
            // same holds for installdir against the folder name, compared case-insensitively.
            if (AppId != null && AppId.Trim() != GamePrep_wh3.SteamAppId.ToString(CultureInfo.InvariantCulture)) return "game_missing";
            if (folderName != null && InstallDir != null && !string.Equals(InstallDir.Trim(), folderName, StringComparison.OrdinalIgnoreCase))
                return "game_missing";
            int fl;
            // NumberStyles.None accepts only plain digits, so "+4" or "0x4" fail; a missing value
            // or anything other than exactly 4 reports game_updating.
            if (StateFlags == null || !int.TryParse(StateFlags.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out fl) || fl != 4)
                return "game_updating";
            // A TargetBuildID that is non-empty and not "0" after trimming also reports
            // game_updating, even when StateFlags is 4.
            if (TargetBuildId != null && TargetBuildId.Trim().Length > 0 && TargetBuildId.Trim() != "0")
                return "game_updating";
            var build = BuildId == null ? null : BuildId.Trim();
            // The checks run in the order missing, updating, version, so a manifest that is both
            // updating and on the wrong build reports game_updating.
            if (build == null || !RpcArgs.FullMatch("^[0-9]{1,12}$", build)) return "game_version";
            // A null expectedBuildId skips the comparison and accepts any well-formed build id.
            if (expectedBuildId != null && build != expectedBuildId) return "game_version";
            return null;                                     // null ⇒ READY
        }

        private static string Str(System.Collections.Generic.Dictionary<string, object> d, string k)
        { object v; return d.TryGetValue(k, out v) ? v as string : null; }
    }

    /// <summary>
    /// One vanilla pack's entry from BUILD.json: its size, its sha256 and the modification time
    /// kept in the JSON type it arrived as.
    /// </summary>
    internal sealed class Wh3PackStamp
    {
        public long Size;
        public object Mtime;
        public string Sha256;

        // A long is nanoseconds (19 digits), milliseconds (12+ digits) or seconds since the epoch; a double is
        // seconds; a string is a parsed instant, exact to a microsecond when it has a fraction, else to the second.
        // Negative values are refused. Absent / wrong type → false.
        private static readonly long EpochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        public bool SameTime(DateTime fileUtc)
        {
            // got is the file's time in 100 ns ticks since the Unix epoch; for example, 1.5 s
            // after the epoch gives 15000000, which matches a seconds stamp of 1 because 15000000
            // / 10000000 truncates to 1.
            long got = fileUtc.ToUniversalTime ().Ticks - EpochTicks, want;
            if (Mtime is long)
            {
                var o = (long)Mtime;
                if (o < 0) return false;
                // Nanosecond stamps drop their last two digits to reach ticks, so they must match
                // to the tick; millisecond and second stamps are compared with got truncated to
                // that unit.
                if (o >= 100000000000000000L) return o / 100 == got;   // nanoseconds
                return o >= 100000000000L ? o == got / 10000L : o == got / 10000000L;  // ms / s
            }
            if (Mtime is double)                                  // a DOUBLE is seconds since the epoch
            {
                var o = (double)Mtime;
                if (double.IsNaN(o) || double.IsInfinity(o) || o < 0) return false;
                // The tolerance of 0.000002 s is 2 microseconds, or 20 ticks.
                return Math.Abs(o - (double)got / TimeSpan.TicksPerSecond) <= 0.000002;
            }
            DateTime parsed;
            var s = Mtime as string;
            if (s == null || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
                return false;                                   // absent / wrong type / garbage
            // An unspecified kind is taken as UTC so that ToUniversalTime does not shift it by the
            // local offset.
            if (parsed.Kind == DateTimeKind.Unspecified) parsed = DateTime.SpecifyKind(parsed, DateTimeKind.Utc); // no offset = UTC
            want = parsed.ToUniversalTime().Ticks - EpochTicks;
            // Any '.' in the text selects the fractional rule, a difference of at most 10 ticks (1
            // microsecond); otherwise both sides are truncated to whole seconds.
            return s.IndexOf('.') >= 0 ? Math.Abs(want - got) <= 10 : want / TimeSpan.TicksPerSecond == got / TimeSpan.TicksPerSecond;
        }
    }

    // THE STAMP READER: BUILD.json describing the game's vanilla packs.
    internal sealed class Wh3Build
    {
        /// <summary>
        /// Size cap of 64 KiB, applied to the file, to the open stream and to the byte array handed
        /// to Parse.
        /// </summary>
        public const int MaxBytes = 65536;

        public string SteamBuildId, SchemaCommit, GameVersion;
        public readonly Dictionary<string, Wh3PackStamp> Packs = new Dictionary<string, Wh3PackStamp>(StringComparer.Ordinal);

        /// <summary>
        /// Throws FormatException on any deviation instead of returning partial data; Read is the
        /// caller that turns that into null.
        /// </summary>
        public static Wh3Build Parse(byte[] utf8)
        {
            if (utf8 == null || utf8.Length == 0 || utf8.Length > MaxBytes) throw new FormatException("BUILD.json: size");
            var root = StrictJson.ParseObject(StrictJson.DecodeUtf8(utf8), "BUILD.json");
            if (root.Count > 40) throw new FormatException("BUILD.json: too many keys");                 // count BEFORE per-key work
            var b = new Wh3Build();
            object v;
            // format must be a long equal to 1; any other type or value rejects the file.
            if (!root.TryGetValue("format", out v) || !(v is long) || (long)v != 1) throw new FormatException("BUILD.json: format");
            b.SteamBuildId = Req(root, "steam_buildid", "^[0-9]{1,12}$");
            b.SchemaCommit = Req(root, "schema_commit", "^[0-9a-f]{7,40}$");
            // Walks every key in document order, so unknown keys are validated too and not only
            // the ones that are stored.
            foreach (var k in root.Order)
            {
                var val = root[k];
                switch (k)
                {
                    case "format": case "steam_buildid": case "schema_commit": case "packs": continue;   // known + already checked
                    case "game_version": b.GameVersion = Text(val, k, 32); continue;   // advisory, never compared
                    // The default label sits before later cases, but a C# switch matches by label,
                    // so it applies only to keys that no named case covers.
                    default:
                        // An unknown key must be a lowercase identifier of at most 40 characters
                        // and hold a scalar value.
                        if (!RpcArgs.FullMatch("^[a-z][a-z0-9_]{0,39}$", k)) throw new FormatException("BUILD.json: bad key");
                        if (val is JsonObject || val is List<object>) throw new FormatException("BUILD.json: unexpected structure");
                        if (val is string) Text(val, k, 200);   // advisory free text still bounds & controls
                        break;                                       // advisory, never compared
                    case "schema_sha256": case "prepare_sha256":
                        if (!(val is string) || !RpcArgs.FullMatch("^[0-9a-f]{64}$", (string)val)) throw new FormatException("BUILD.json: " + k);
                        break;                                       // advisory, never compared
                    case "rpfm": if (!(val is string) || !RpcArgs.FullMatch("^[0-9A-Za-z._+-]{1,48}$", (string)val))
                            throw new FormatException("BUILD.json: rpfm"); break;
                    case "counts":
                        var cnt = val as JsonObject;
                        if (cnt == null || cnt.Count > 16) throw new FormatException("BUILD.json: counts");
                        foreach (var ck in cnt.Order) if (!RpcArgs.FullMatch("^[a-z][a-z0-9_]{0,39}$", ck) || !(cnt[ck] is long) || (long)cnt[ck] < 0)
                                throw new FormatException("BUILD.json: counts");
                        break;
                    case "files": case "bytes":
                        if (!(val is long) || (long)val < 0) throw new FormatException("BUILD.json: " + k); break;
                    case "elapsed_s":
                        if (!(val is long && (long)val >= 0) && !(val is double && (double)val >= 0)) throw new FormatException("BUILD.json: elapsed_s"); break;
                }
            }
            var packsV = root.TryGetValue("packs", out v) ? v as JsonObject : null;
            // packs must have exactly as many entries as VanillaPacks (five); together with the
            // per-name lookup below, any missing or unexpected name fails.
            if (packsV == null || packsV.Count != GamePrep_wh3.VanillaPacks.Length) throw new FormatException("BUILD.json: packs");
            foreach (var pn in GamePrep_wh3.VanillaPacks)
            {
                object er;
                var o = packsV.TryGetValue(pn, out er) ? er as JsonObject : null;
                // Each pack object holds at most 8 keys; keys other than size, sha256 and mtime
                // are not inspected.
                if (o == null || o.Count > 8) throw new FormatException("BUILD.json: packs");
                var st = new Wh3PackStamp(); object val;
                if (!o.TryGetValue("size", out val) || !(val is long) || (long)val < 0) throw new FormatException("BUILD.json: packs.size");
                st.Size = (long)val;
                if (!o.TryGetValue("sha256", out val) || !(val is string) || !RpcArgs.FullMatch("^[0-9a-f]{64}$", (string)val)) throw new FormatException("BUILD.json: packs.sha256");
                st.Sha256 = (string)val;                          // checked well-formed, never compared
                if (!o.TryGetValue("mtime", out val)) throw new FormatException("BUILD.json: packs.mtime");
                // A string mtime is capped at 40 characters, and numbers must be long or double;
                // negative numbers pass here and are refused later by SameTime.
                if (val is string) { if (((string)val).Length > 40) throw new FormatException("BUILD.json: packs.mtime"); }
                else if (!(val is long) && !(val is double)) throw new FormatException("BUILD.json: packs.mtime");
                st.Mtime = val; b.Packs[pn] = st;
            }
            return b;
        }

        // null ⇒ the stamp is absent, a reparse point, oversized or malformed.
        public static Wh3Build Read(string path)
        {
            try { if (SafeTree.IsReparsePoint(path)) return null;             // before opening, not after
                  var fi = new FileInfo(path); if (!fi.Exists || fi.Length <= 0 || fi.Length > MaxBytes) return null;
                  // Bounded on the bytes read: `fs.Length`, not `fi.Length` — a file that grew since the Exists check trips it too.
                  byte[] b; using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                  { if (fs.Length > MaxBytes) return null;
                    b = new byte[(int)fs.Length]; int off = 0;                  // a progressive read loop, not one Read()
                    while (off < b.Length) { int n = fs.Read(b, off, b.Length - off); if (n <= 0) break; off += n; }
                    if (off != b.Length) return null; }
                  // A FormatException from Parse is logged with its message, while other exception
                  // types log only their type name.
                  return Parse(b); }
            catch (Exception e) { Log.Warn("wh3-prep: BUILD.json not usable ({0}: {1})", e.GetType().Name, e is FormatException ? e.Message : ""); return null; }
        }

        /// <summary>
        /// Returns a required string key's value when it fully matches rx, and otherwise throws a
        /// FormatException naming the key.
        /// </summary>
        private static string Req(JsonObject o, string k, string rx)
        { object v; if (!o.TryGetValue(k, out v) || !(v is string) || !RpcArgs.FullMatch(rx, (string)v)) throw new FormatException("BUILD.json: " + k); return (string)v; }

        /// <summary>
        /// Accepts only strings of at most max characters with no character below space and no DEL;
        /// a non-string throws too.
        /// </summary>
        private static string Text(object x, string k, int max)
        {
            var s = x as string;
            if (s == null || s.Length > max) throw new FormatException("BUILD.json: " + k);
            foreach (var c in s) if (c < ' ' || c == 0x7F) throw new FormatException("BUILD.json: " + k);
            return s;
        }
    }

    // Injected dependencies of the preparation route.
    internal sealed class Wh3PrepDeps
    {
        /// <summary>
        /// When left null, GamePrep_wh3 fills it on first use, so later calls reuse the same
        /// LocalPaths.
        /// </summary>
        public Local.LocalPaths Paths;
        /// <summary>
        /// Returns the game folder itself; GamePrep_wh3 still normalizes the result and requires
        /// the directory to exist.
        /// </summary>
        public Func<string> Locate;
        public Func<bool> MachineReady;
        /// <summary>
        /// True keeps old trees from being deleted; GamePrep_wh3 also treats a probe that throws as
        /// in use.
        /// </summary>
        public Func<bool> InUse;
        /// <summary>
        /// A negative result, like the -1 the default returns on failure, skips the free-space
        /// check.
        /// </summary>
        public Func<string, long> FreeBytes;
        /// <summary>
        /// Returning null makes EnsureAsync throw local_busy instead of preparing.
        /// </summary>
        public Func<IDisposable> AcquireLock;
        public Func<Local.SandboxCall, System.Threading.CancellationToken, System.Threading.Tasks.Task<SandboxRun>> Run;
        public Local.KernelConfig Config;
        /// <summary>
        /// Gives the folder handed to RpfmConfigDirs.Ensure; a delegate that throws passes null
        /// instead.
        /// </summary>
        public Func<string> Roaming;
    }
}
