/*
 * Checks whether locally built data for one game still matches both the installed Steam game and
 * the pack's preparation descriptor, and rebuilds that data in a sandbox when it does not.
 * CheckAsync and EnsureAsync both go through CheckCore. CheckCore loads the descriptor (cached per
 * pack.json sha), finds the game folder through the Steam libraries, checks the game's version,
 * and compares any existing data folder with its BUILD.json record. EnsureAsync holds the _prep
 * semaphore and the sandbox lock, then calls PrepareAsync. PrepareAsync runs the pack's prepare
 * command into a random staging folder, validates the result and renames it into place. Fields
 * shared between these paths and the cleanup task are read and written under _gate, and cleanup of
 * old folders only runs while _prep is held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Local;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// Builds local game data for a pack's game from the Steam game files already on this computer (the
    /// card files only carry the rules). One build at a time per instance; a build also holds the shared
    /// sandbox lock.
    /// </summary>
    public abstract class GamePrepSteam : IGamePrep
    {
        /// <summary>
        /// Name of the build record inside each data folder; NotReadyReason and StagingProblem read
        /// it with SteamBuild.Read and compare its game, build id, prep id and probe stamps.
        /// </summary>
        public const string BuildFile = "BUILD.json";
        /// <summary>
        /// Descriptor location inside the pack; Descriptor requires pack.json to list exactly this
        /// path as a client file with a digest.
        /// </summary>
        public const string DescriptorPath = "prepare/prep.json";
        /// <summary>A data folder name: Steam build id, '-p' + 8 hex of the descriptor id, and an
        /// optional '.new-xxxx' (a build in progress) or '.old-xxxx' (the previous data, being removed).</summary>
        public const string TreeNameRx = @"^[0-9]{1,12}-p[0-9a-f]{8}(?:\.(?:new|old)-[0-9a-f]{8})?$";

        /// <summary>
        /// The three underscore names below are placeholders that CheckCore never produces, and
        /// they can never match TreeNameRx, so Candidates and DeleteLeftovers never list them.
        /// </summary>
        public const string NoGame = "_no-game";
        public const string NoData = "_none";
        public const string IdleStaging = "_staging";
        /// <summary>
        /// Joined with the game name in AcquireLock to form the sandbox lock name, for example
        /// "prepare-" plus the game id.
        /// </summary>
        public const string LockPrefix = "prepare-";
        /// <summary>The sandbox lock holder name of a build in progress.</summary>
        private const string BuildLockHolder = "build";

        /// <summary>
        /// PrepareEnv forces every proxy variable of the prepare command to this loopback address,
        /// whatever the runtime supplied.
        /// </summary>
        private const string DeadProxy = "http://127.0.0.1:9";

        // Why codes, script error codes and script stage names are fixed lists; nothing else the script
        // prints surfaces anywhere.
        public static readonly string[] Whys = new[] { "bad_runtime", "game_missing", "game_updating",
            "game_files", "game_version", "game_changed", "prepare" };
        /// <summary>
        /// Error codes a script "error" line may report; SteamPrepReader turns any other code into
        /// "prepare", and every entry is also in Whys.
        /// </summary>
        public static readonly string[] ScriptCodes = new[] { "game_version", "game_files", "game_changed", "prepare" };
        /// <summary>
        /// The only stage names SteamPrepReader passes on as progress; lines naming any other stage
        /// are ignored.
        /// </summary>
        public static readonly string[] ScriptStages = new[] { "verify", "extract", "derive" };

        /// <summary>SHA-256 over the sorted "sha256  path" lines of the pack's prepare/ files; null when
        /// there are none or one has no valid digest.</summary>
        public static string PrepId(PackManifest m)
        {
            // A missing manifest gives no id, the same as a pack without prepare/ files.
            if (m == null) return null;
            var mine = new List<PackFile>();
            // Only paths under "prepare/" count, so changing any other pack file leaves the id and
            // the data folder name unchanged.
            foreach (var f in m.Files) if (f.Path.StartsWith("prepare/", StringComparison.Ordinal)) mine.Add(f);
            if (mine.Count == 0) return null;
            // Ordinal by UTF-8 bytes rather than by UTF-16 units: the two disagree once a path holds a
            // character outside the Basic Multilingual Plane.
            mine.Sort((a, b) => CompareUtf8(a.Path, b.Path));
            var sb = new StringBuilder();
            foreach (var f in mine)
            {
                // A single entry without a 64-character lowercase hex digest makes the whole id
                // null rather than just skipping that file, so Descriptor reports "no prep_id".
                if (f.Sha256 == null || !RpcArgs.FullMatch(@"^[0-9a-f]{64}$", f.Sha256)) return null;
                // Each file adds one line such as "<64 hex>  prepare/prep.json\n", with two spaces
                // and a trailing newline, in byte-sorted path order.
                sb.Append(f.Sha256).Append("  ").Append(f.Path).Append('\n');
            }
            // The UTF-8 encoder writes no byte-order mark, so the hash covers only the line bytes;
            // the result is 64 lowercase hex characters, of which TreeDir uses the first 8.
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(new UTF8Encoding(false).GetBytes(sb.ToString())));
        }

        /// <summary>Ordinal byte comparison of two strings, the way the server's byte sort orders paths.</summary>
        private static int CompareUtf8(string a, string b)
        {
            // Both strings are encoded in full before they are compared, so the order follows the
            // byte values of the encoded text.
            var x = Encoding.UTF8.GetBytes(a);
            var y = Encoding.UTF8.GetBytes(b);
            int n = Math.Min(x.Length, y.Length);
            for (int i = 0; i < n; i++)
                if (x[i] != y[i]) return x[i] < y[i] ? -1 : 1;
            // When one string is a byte prefix of the other, the shorter one sorts first; for
            // example "prepare/a" comes before "prepare/ab".
            return x.Length.CompareTo(y.Length);
        }

        /// <summary>
        /// The shell context, used for the fallback data root and for looking up shell services in
        /// TryGet.
        /// </summary>
        private readonly ShellContext _ctx;
        private readonly string _game;
        /// <summary>
        /// Guards every mutable field below, including the cached descriptor; no lock is held while
        /// the disk is touched, except inside Paths.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Test seams; any member left null falls back to the real platform call in the seam
        /// methods at the end of the class.
        /// </summary>
        private readonly SteamPrepDeps _d;
        /// <summary>
        /// One build per instance: EnsureAsync waits on it, and the cleanup task takes it only with
        /// Wait(0), so the two never overlap.
        /// </summary>
        private readonly SemaphoreSlim _prep = new SemaphoreSlim(1, 1);

        private string _gameRoot;        // the game's install folder
        /// <summary>
        /// Set by CheckCore as soon as a build id is known, even when a later check fails, so
        /// cleanup keeps this folder as the one data folder that must stay.
        /// </summary>
        private string _expected;         // <game dir>\<build id>-p<8 hex>
        private string _ready;           // the tree that is live right now, when the check passed
        /// <summary>
        /// The staging folder of the build in progress, or null; Candidates skips it so cleanup
        /// never removes a build while it is being written.
        /// </summary>
        private string _staging;
        /// <summary>
        /// Starts as a completed task so the first ScheduleCleanup can start a run; it is replaced
        /// only when the previous run has finished.
        /// </summary>
        private Task<int> _cleanup = Task.FromResult(0);
        /// <summary>
        /// The cache of _desc and _prepId is valid only while a pack's PackJsonSha256 equals this
        /// value.
        /// </summary>
        private string _descFor;         // which pack.json sha the cached descriptor belongs to
        private PrepDescriptor _desc;
        private string _prepId;

        protected GamePrepSteam(ShellContext ctx, string game) : this(ctx, game, null) { }

        /// <summary>
        /// Callers pass deps to replace the platform seams; a null deps gives the real Steam, disk,
        /// lock and sandbox calls.
        /// </summary>
        internal GamePrepSteam(ShellContext ctx, string game, SteamPrepDeps deps)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            // Only games listed in RpcArgs.Games are accepted, so _game is always a known name
            // when it is used as a folder name under the data root.
            if (game == null || Array.IndexOf(RpcArgs.Games, game) < 0) throw new ArgumentException("GamePrepSteam: game");
            _ctx = ctx;
            _game = game;
            _d = deps ?? new SteamPrepDeps();
        }

        public string Game { get { return _game; } }
        // Placeholders sit under <data root>\<game> and count as not ready.
        public string GameRoot { get { lock (_gate) return _gameRoot ?? Placeholder(NoGame); } }
        /// <summary>
        /// The live tree comes first, then the expected tree, then the "_none" placeholder, so a
        /// caller can get a path before any data exists.
        /// </summary>
        public string GameDataDir { get { lock (_gate) return _ready ?? _expected ?? Placeholder(NoData); } }
        public string StagingDir { get { lock (_gate) return _staging ?? Placeholder(IdleStaging); } }

        public IDictionary<string, object> GameBuild() { return null; }

        /// <summary>
        /// The most recent scheduled cleanup task, read under the lock so a caller can await the
        /// run that is current at that moment.
        /// </summary>
        internal Task<int> LastCleanup { get { lock (_gate) return _cleanup; } }

        #region check

        /// <summary>
        /// The descriptor and its prep id are cached per pack.json sha, so repeated checks do not re-read
        /// prep.json; the verdict and the locator still run per call. Null plus a reason when the pack has
        /// none of this or it does not conform.
        /// </summary>
        private PrepDescriptor Descriptor(InstalledPack pack, out string prepId, out string why)
        {
            prepId = null; why = null;
            // A pack for another game is rejected before the cache is consulted, so a descriptor
            // cached for this game is never returned for another game's pack.
            if (pack == null || pack.Manifest == null || pack.Dir == null || pack.Game != _game)
            { why = "no pack"; return null; }
            lock (_gate)
            {
                // The cache is keyed only by the pack.json sha; the runtime and file checks below
                // are skipped on a hit, and failed loads are never cached, so they are re-read on
                // every call.
                if (_desc != null && _descFor == pack.PackJsonSha256) { prepId = _prepId; return _desc; }
            }
            // Without a prepare step in runtime.json there is nothing to run, so the descriptor is
            // rejected before the file is opened.
            if (pack.Runtime == null || pack.Runtime.Prepare == null) { why = "runtime.json has no prepare step"; return null; }
            var file = pack.Manifest.Find(DescriptorPath);
            // The manifest entry must be a client file with exactly this path and a digest; the
            // digest is what the bytes on disk must match below.
            if (file == null || !file.IsClient || file.Path != DescriptorPath || file.Sha256 == null)
            { why = "prep.json not in pack.json"; return null; }
            PrepDescriptor d;
            try
            {
                string path = SafePath.Under(pack.Dir, "prepare", "prep.json");
                // A link in place of prep.json is treated as missing, so the descriptor is never
                // read through a reparse point.
                if (SafeTree.IsReparsePoint(path) || !File.Exists(path)) { why = "prep.json missing"; return null; }
                // ReadAllLimited gives null when the file is larger than PrepDescriptor.MaxBytes,
                // which is reported as "prep.json too large".
                var bytes = SteamAcf.ReadAllLimited(path, PrepDescriptor.MaxBytes);
                if (bytes == null) { why = "prep.json too large"; return null; }
                // The hash of the bytes actually read has to equal the pack.json digest, so a
                // prep.json edited after installation is refused.
                if (Sha256Hex(bytes) != file.Sha256) { why = "prep.json does not match pack.json"; return null; }
                d = PrepDescriptor.Parse(bytes);
            }
            catch (FormatException ex) { why = ex.Message; return null; }
            catch (Exception ex) { why = ex.GetType().Name; return null; }
            // MismatchWith cross-checks the parsed descriptor against the manifest and returns a
            // reason when they disagree.
            string mismatch = d.MismatchWith(pack.Manifest);
            if (mismatch != null) { why = mismatch; return null; }
            string id = PrepId(pack.Manifest);
            if (id == null) { why = "no prep_id"; return null; }
            // The descriptor, the pack sha and the prep id are stored together under one lock, so
            // a later cache hit always returns the id that belongs to the descriptor.
            lock (_gate) { _desc = d; _descFor = pack.PackJsonSha256; _prepId = id; }
            prepId = id;
            return d;
        }

        public Task<GamePrepState> CheckAsync(InstalledPack pack, CancellationToken ct)
        {
            if (pack == null) throw new ArgumentNullException("pack");
            // The check runs on the thread pool; the token can stop it before it starts or at the
            // first step, but not while disk work is running.
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                Located loc;
                // CheckAsync discards the located state; only EnsureAsync goes on to use it.
                var state = CheckCore(pack, out loc);
                // A cleanup is scheduled after every check, whatever the verdict, because the
                // check may just have set _expected.
                ScheduleCleanup();
                return state;
            }, ct);
        }

        /// <summary>
        /// The check itself, with the located state handed back: a check that finds the pack has to
        /// prepare goes on to prepare from what it found, so locating and hashing everything a second
        /// time would only repeat the work.
        /// </summary>
        private GamePrepState CheckCore(InstalledPack pack, out Located loc)
        {
            loc = null;
            try
            {
                string prepId; string why;
                // Each failed step below clears _ready, so GameDataDir falls back to _expected or
                // the placeholder until a later check passes.
                PrepDescriptor d = Descriptor(pack, out prepId, out why);
                if (d == null)
                {
                    lock (_gate) _ready = null;
                    Log.Warn("steam-prep: {0}: the pack's preparation descriptor is not usable ({1})", _game, why ?? "?");
                    return State("unavailable", "bad_runtime");
                }

                SteamAcf acf;
                string root = Locate(d, out acf);
                if (root == null)
                {
                    // The install folder is forgotten as well, so GameRoot goes back to the
                    // "_no-game" placeholder.
                    lock (_gate) { _ready = null; _gameRoot = null; }
                    Log.Write("steam-prep: {0}: the Steam game folder was not found", _game);
                    return State("unavailable", "game_missing");
                }
                lock (_gate) _gameRoot = root;

                // The app manifest's verdict (a why code, or null when the install can be used) is
                // checked before the build id is trusted.
                string verdict = acf.Verdict(d.SteamAppId);
                if (verdict != null)
                {
                    lock (_gate) _ready = null;
                    Log.Write("steam-prep: {0}: the game is not usable for a local build ({1})", _game, verdict);
                    return State("unavailable", verdict);
                }

                string buildId = acf.BuildId.Trim();
                // For example, build id "12345678" and a prep id starting "ab12cd34" give "<data
                // root>\<game>\12345678-pab12cd34".
                string tree = TreeDir(buildId, prepId);
                lock (_gate)
                {
                    _expected = tree;
                    // A live tree from another build id or prep id stops being live at once; the
                    // same tree keeps its state until the checks below decide.
                    if (_ready != null && !string.Equals(_ready, tree, StringComparison.OrdinalIgnoreCase)) _ready = null;
                }

                // Checks that the required files exist and that the version string matches the one
                // recorded in the pack.
                string filesWhy = GameFilesVerdict(root, d, pack.Manifest);
                if (filesWhy != null)
                {
                    lock (_gate) _ready = null;
                    Log.Write("steam-prep: {0}: the game is not usable for a local build ({1})", _game, filesWhy);
                    return State("unavailable", filesWhy);
                }
                // loc is filled only after the game files pass, so EnsureAsync receives it for
                // "needs_prepare" and "ready" and for no other state.
                loc = new Located { Root = root, BuildId = buildId, PrepId = prepId, Tree = tree, Desc = d };
                // A null result means the existing tree matches the current game files, so no
                // build is needed.
                string problem = NotReadyReason(tree, root, d, buildId, prepId);
                if (problem != null)
                {
                    lock (_gate) _ready = null;
                    Log.Write("steam-prep: {0}: game data needs preparing ({1})", _game, problem);
                    return State("needs_prepare", null);
                }
                lock (_gate) _ready = tree;
                return State("ready", null);
            }
            catch (Exception ex)
            {
                lock (_gate) _ready = null;
                Log.Warn("steam-prep: {0}: the check failed ({1})", _game, ex.GetType().Name);
                // Any unexpected exception becomes "unavailable"/"prepare" instead of reaching the
                // caller.
                return State("unavailable", "prepare");
            }
        }

        /// <summary>The game folder in the first library whose appmanifest for the descriptor's app id is
        /// readable and whose install folder exists, with that manifest; null when there is none.</summary>
        private string Locate(PrepDescriptor d, out SteamAcf acfOut)
        {
            acfOut = null;
            IList<string> roots;
            // A failure while listing libraries is logged and treated as "not found", the same as
            // an empty list.
            try { roots = Libraries(); }
            catch (Exception ex) { Log.Warn("steam-prep: {0}: listing the Steam libraries failed ({1})", _game, ex.GetType().Name); return null; }
            if (roots == null) return null;
            // For example, app id 1234 gives "appmanifest_1234.acf", formatted with the invariant
            // culture so the digits are always ASCII.
            string file = "appmanifest_" + d.SteamAppId.ToString(CultureInfo.InvariantCulture) + ".acf";
            foreach (string lib in roots)
            {
                if (string.IsNullOrEmpty(lib)) continue;
                try
                {
                    string steamapps = Path.Combine(lib, "steamapps");
                    string acf = Path.Combine(steamapps, file);
                    if (!File.Exists(acf)) continue;
                    var a = SteamAcf.Read(acf);
                    // A manifest that exists but cannot be parsed skips this library, and the
                    // search moves on to the next one.
                    if (!a.Readable) continue;
                    // A manifest with no app id is still accepted; one that names a different app
                    // is skipped.
                    if (a.AppId != null && a.AppId.Trim() != d.SteamAppId.ToString(CultureInfo.InvariantCulture)) continue;
                    // The install folder named in the manifest is tried first, then the
                    // descriptor's folder names, with exact-match duplicates dropped.
                    var candidates = new List<string>();
                    string fromAcf = a.SafeInstallDir();
                    if (fromAcf != null) candidates.Add(fromAcf);
                    foreach (var folder in d.SteamFolders) if (!candidates.Contains(folder)) candidates.Add(folder);
                    foreach (string installdir in candidates)
                    {
                        string folder = Path.Combine(steamapps, "common", installdir);
                        if (!Directory.Exists(folder)) continue;
                        // The manifest from the library where the folder was found is the one
                        // returned, so its verdict and build id describe that install.
                        acfOut = a;
                        string full = Path.GetFullPath(folder);
                        // The trailing separator is removed except on a drive root: "C:\" has
                        // length 3 and is returned as it is.
                        return full.Length > 3 ? full.TrimEnd('\\') : full;
                    }
                }
                catch (Exception) { continue; }
            }
            return null;
        }

        /// <summary>Why this game folder is not the version the pack's rules were written against, or null
        /// when it is.</summary>
        internal static string GameFilesVerdict(string root, PrepDescriptor d, PackManifest pack)
        {
            foreach (string rel in d.MustExist)
            {
                // A trailing '/' means the entry must be a folder; without it the entry must be a
                // file.
                bool wantDir = rel.EndsWith("/", StringComparison.Ordinal);
                string p = GamePath(root, rel);
                if (p == null || !(wantDir ? Directory.Exists(p) : File.Exists(p))) return "game_files";
            }
            string version = ReadVersion(root, d);
            // An unreadable or empty version file counts as "game_files", the same as a missing
            // required file.
            if (version == null) return "game_files";
            Match m;
            // The compiled regex may time out or be invalid; either case is reported as
            // "game_files" instead of throwing.
            try { m = d.VersionRegexCompiled().Match(version); }
            catch (RegexMatchTimeoutException) { return "game_files"; }
            catch (ArgumentException) { return "game_files"; }
            // The regex has to cover the whole version string: a match that starts later or ends
            // early is rejected.
            if (!m.Success || m.Index != 0 || m.Length != version.Length) return "game_files";
            object want;
            // The pack must record the expected version under MatchKbKey; without that value no
            // version can be accepted.
            if (pack == null || pack.Kb == null || !pack.Kb.TryGetValue(d.MatchKbKey, out want))
                return "game_version";
            // "text_eq" compares the whole version string with the recorded string, ordinal and
            // case-sensitive.
            if (d.MatchKind == "text_eq")
                return (want is string && string.Equals((string)want, version, StringComparison.Ordinal))
                    ? null : "game_version";
            long n;
            // Otherwise capture group 1 must hold at most 18 unsigned digits, which always fit in
            // a long, and must equal the recorded long. For example, "build 4021" with regex
            // "build (\d+)" is accepted only when the pack records 4021.
            if (m.Groups.Count < 2 || !m.Groups[1].Success || m.Groups[1].Value.Length > 18
                || !long.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out n)
                || !(want is long) || (long)want != n)
                return "game_version";
            return null;
        }

        /// <summary>The version string from the game's version file, or null when it cannot be read or
        /// is empty.</summary>
        internal static string ReadVersion(string root, PrepDescriptor d)
        {
            try
            {
                // The file path goes through GamePath's checks, so a rejected relative path gives
                // null.
                string p = GamePath(root, d.VersionFile);
                if (p == null) return null;
                var fi = new FileInfo(p);
                // The size is checked before reading, and again by ReadAllLimited, so an oversized
                // file is never fully read.
                if (!fi.Exists || fi.Length > d.VersionMaxBytes) return null;
                byte[] b = SteamAcf.ReadAllLimited(p, d.VersionMaxBytes);
                if (b == null) return null;
                // A leading UTF-8 byte-order mark (EF BB BF) is skipped before decoding.
                int off = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                string all;
                // The decoder throws on invalid UTF-8, so a file that is not UTF-8 gives no
                // version instead of replacement characters.
                try { all = new UTF8Encoding(false, true).GetString(b, off, b.Length - off); }
                catch (ArgumentException) { return null; }
                if (d.VersionKind == "line1")
                {
                    int nl = all.IndexOf('\n');
                    // "line1" keeps only the first line, trimmed; "1.0.5\r\nmore" gives "1.0.5",
                    // because Trim also removes the '\r'.
                    string line = (nl >= 0 ? all.Substring(0, nl) : all).Trim();
                    return line.Length == 0 ? null : line;
                }
                JsonObject obj;
                try { obj = StrictJson.ParseObject(all, "version"); }
                catch (FormatException) { return null; }
                object v;
                // In any other mode the file must be a JSON object, and the value under VersionKey
                // must be a non-empty string.
                string s = obj.TryGetValue(d.VersionKey, out v) ? v as string : null;
                return string.IsNullOrEmpty(s) ? null : s;
            }
            catch (Exception) { return null; }
        }

        private static string GamePath(string root, string rel)
        {
            // An empty root or an empty relative path gives null, and callers treat null as
            // missing.
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(rel)) return null;
            string file = rel.EndsWith("/", StringComparison.Ordinal) ? rel.Substring(0, rel.Length - 1) : rel;
            // The descriptor's path, without its trailing '/', must pass PackPaths.Check; a
            // non-null reason rejects it.
            if (PackPaths.Check(file) != null) return null;
            // Forward slashes become backslashes and exactly one separator joins the parts:
            // "D:\Games\X\" with "data/" gives "D:\Games\X\data".
            return root.TrimEnd('\\') + "\\" + file.Replace('/', '\\');
        }

        /// <summary>Why a finished data folder is not the present game files (no_tree, buildid, prep_id,
        /// output_missing, probe_*, error_*), or null when it is.</summary>
        internal static string NotReadyReason(string tree, string root, PrepDescriptor d, string buildId, string prepId)
        {
            try
            {
                // The checks run from cheapest to most expensive, and the first failing one gives
                // the reason.
                if (!Directory.Exists(tree)) return "no_tree";
                // A reparse point in the way means some other tree's files might be served from under this
                // folder's name, so it is never used as what it looks like.
                if (SafeTree.IsReparsePoint(tree)) return "tree_is_a_link";
                SteamBuild b = SteamBuild.Read(SafePath.Under(tree, BuildFile));
                if (b == null) return "no_build_json";
                // The record must name the same game, the Steam build id located now and the
                // current prep id, so a game update or a pack change leads to a rebuild.
                if (b.Game != d.Game) return "game";
                if (b.SteamBuildId != buildId) return "buildid";
                if (b.PrepId != prepId) return "prep_id";
                string miss = MissingOutput(tree, d);
                if (miss != null) return miss;
                // Probes come last: a game file whose size or write time has changed fails the
                // check even when the build id is the same.
                return ProbeDiffers(b, root, d);
            }
            catch (Exception ex) { return "error_" + ex.GetType().Name; }
        }

        private static string MissingOutput(string tree, PrepDescriptor d)
        {
            foreach (string rel in d.Outputs)
            {
                bool wantDir = rel.EndsWith("/", StringComparison.Ordinal);
                // An output path ending in '/' is checked as a folder and any other as a file,
                // always under the tree through SafePath.Under.
                string p = SafePath.Under(tree, wantDir ? rel.Substring(0, rel.Length - 1) : rel);
                // A link at an output path fails before the existence check, so a link to outside
                // data never counts as present.
                if (SafeTree.IsReparsePoint(p)) return "output_is_a_link";
                if (!(wantDir ? Directory.Exists(p) : File.Exists(p))) return "output_missing";
            }
            return null;
        }

        private static string ProbeDiffers(SteamBuild b, string root, PrepDescriptor d)
        {
            // Equal counts plus every descriptor key present in the record means the record holds
            // no extra probe keys.
            if (b.Probe.Count != d.Probe.Count) return "probe_keys";
            foreach (string rel in d.Probe)
            {
                SteamProbeStamp s;
                if (!b.Probe.TryGetValue(rel, out s)) return "probe_keys";
                string p = GamePath(root, rel);
                var fi = p == null ? null : new FileInfo(p);
                // The probe stamps must match the current game file exactly: same size and the
                // same last-write time in milliseconds.
                if (fi == null || !fi.Exists) return "probe_missing";
                if (fi.Length != s.Size) return "probe_size";
                if (SteamProbeStamp.MillisOf(fi.LastWriteTimeUtc) != s.MtimeMs) return "probe_mtime";
            }
            return null;
        }

        #endregion

        #region ensure

        public async Task<GamePrepState> EnsureAsync(InstalledPack pack, IProgress<StoreProgress> progress, CancellationToken ct)
        {
            if (pack == null) throw new ArgumentNullException("pack");
            // "locate" is reported before waiting for the semaphore, so the caller gets a first
            // stage even while another build holds it.
            Report(progress, "locate", 0, 0);
            // Waiting can be cancelled; once the wait succeeds, the finally below always releases
            // the semaphore.
            await _prep.WaitAsync(ct).ConfigureAwait(false);
            bool cleanup = false;
            try
            {
                Located loc = null;
                var checked_ = await Task.Run(() => CheckCore(pack, out loc), ct).ConfigureAwait(false);
                // Only "needs_prepare" leads to a build; "ready" also lets the finally remove
                // older data folders.
                if (checked_.State != "needs_prepare")
                {
                    // Ready needs no work at all; unavailable says why in the state itself.
                    cleanup = checked_.State == "ready";
                    return checked_;
                }
                if (loc == null) return State("unavailable", "prepare");
                var paths = Paths();
                // MinFreeMb is in mebibytes: 500 gives 524,288,000 bytes.
                long need = loc.Desc.MinFreeMb * 1024L * 1024L;
                long free = FreeBytes(paths.Root);
                // An unknown free space (negative) does not block the build; only a known
                // shortfall does.
                if (free >= 0 && free < need)
                {
                    Log.Write("steam-prep: {0}: not enough disk space for the game data (no_space, {1} byte(s) short)",
                        _game, need - free);
                    return State("unavailable", "prepare");
                }
                // Without the prepared machine there is nothing for the build to run in, so wait until the
                // one-time setup has happened.
                if (!MachineReady())
                {
                    Log.Write("steam-prep: {0}: this computer is not prepared for local builds yet; " +
                        "game data not prepared", _game);
                    // The state stays "needs_prepare" but with why "prepare", so the caller can
                    // tell a setup that is still missing from a build that was never tried.
                    return State("needs_prepare", "prepare");
                }
                using (var busy = AcquireLock())
                {
                    // A busy sandbox is thrown as BridgeError "local_busy" rather than returned as
                    // a state; the finally still releases _prep.
                    if (busy == null)
                    {
                        Log.Write("steam-prep: {0}: the sandbox is busy; game data not prepared now", _game);
                        throw new BridgeError("local_busy");
                    }
                    checked_ = await PrepareAsync(pack, loc, progress, ct).ConfigureAwait(false);
                }
                cleanup = checked_.State == "ready";
                return checked_;
            }
            finally
            {
                // A ready state makes the older data folders removable right away.
                if (cleanup)
                {
                    try { CleanupOldTrees(); }
                    catch (Exception ex) { Log.Warn("steam-prep: {0}: old game data not removed ({1})", _game, ex.GetType().Name); }
                }
                _prep.Release();
            }
        }

        private async Task<GamePrepState> PrepareAsync(InstalledPack pack, Located loc,
            IProgress<StoreProgress> progress, CancellationToken ct)
        {
            var paths = Paths();
            // Creates <data root>\<game> when needed and refuses it when it or the data root is a
            // link.
            string dataRoot = GameDir(true);
            if (dataRoot == null) return State("unavailable", "prepare");
            string tree = loc.Tree;
            // The staging name is the tree name plus ".new-" and 8 random hex characters, for
            // example "12345678-pab12cd34.new-1f2e3d4c", which TreeNameRx accepts.
            string staging = SafePath.Under(dataRoot, Path.GetFileName(tree) + ".new-" + Hex8());
            string probeWork = null;
            bool promoted = false;
            // Published before any disk work, so a cleanup that runs now skips this folder.
            lock (_gate) _staging = staging;
            var sw = Stopwatch.StartNew();
            try
            {
                // Unfinished ".new-" folders from earlier builds are removed; ".old-" folders are
                // left to CleanupOldTrees.
                DeleteLeftovers(dataRoot, staging);
                // Creating staging\tmp also creates the staging folder; PrepareEnv points TEMP and
                // TMP at this tmp folder.
                Directory.CreateDirectory(SafePath.Under(staging, "tmp"));
                probeWork = paths.NewProbeWork();
                Expanded exp;
                // The runtime's placeholders are expanded with the game folder, the final tree and
                // staging, and the probe work folder serves as the job folder.
                try { exp = CommandEnv.Expand(pack.Runtime, Context(pack, paths, probeWork, loc.Root, tree, staging)); }
                catch (BridgeError ex)
                {
                    Log.Warn("steam-prep: {0}: runtime.json not expandable ({1})", _game, ex.Code);
                    return State("unavailable", "bad_runtime");
                }
                if (exp.PrepareArgv == null || exp.PrepareArgv.Count == 0)
                    return State("unavailable", "bad_runtime");
                var list = new List<string>(exp.PrepareArgv);
                // The located build id and prep id are always appended, after the runtime's own
                // arguments.
                list.Add("--buildid"); list.Add(loc.BuildId);
                list.Add("--prep-id"); list.Add(loc.PrepId);

                var env = PrepareEnv(exp.PrepareEnv, staging);
                var cfg = new KernelConfigInput { KernelHome = paths.KernelHome };
                var forSandbox = new Expanded();
                // The kernel config gets only the read-only paths and the forced environment of
                // the expansion, not its other settings.
                foreach (string r in exp.SandboxReadOnly) forSandbox.SandboxReadOnly.Add(r);
                forSandbox.PrepareEnv = env;
                cfg.Env = forSandbox;
                cfg.Deny = paths.DenyEntries();
                cfg.ExtraDeny = paths.ExtraDenyEntries();
                cfg.Staging = staging;
                var deniedNow = new List<string>(cfg.Deny);
                deniedNow.AddRange(cfg.ExtraDeny);
                // The deny entries in effect are recorded; a failure to record them is logged but
                // does not stop the build.
                try { DenyApplied.Merge(paths, deniedNow); }
                catch (Exception ex) { Log.Warn("steam-prep: {0}: targeted deny not recorded ({1})", _game, ex.GetType().Name); }
                var config = _d.Config ?? new KernelConfig();
                // The config is written to the kernel home before the sandbox is started, since
                // the run below reads it from there.
                config.WriteConfig(paths.KernelHome, config.RenderPrepare(cfg));

                var run = RunFn();
                if (run == null)
                {
                    Log.Warn("steam-prep: {0}: no sandbox runner in this shell", _game);
                    return State("unavailable", "prepare");
                }
                var reader = new SteamPrepReader(progress);
                var call = new SandboxCall
                {
                    Profile = "wtm_prepare",
                    Argv = list,
                    Cwd = probeWork,
                    Timeout = TimeSpan.FromSeconds(Math.Max(1, exp.PrepareTimeoutS)),
                    OnStdoutLine = reader.Line,
                    JobId = null
                };
                var callEnv = new Expanded();
                foreach (var kv in env) callEnv.Env.Add(kv);
                foreach (string p in exp.PathPrepend) callEnv.PathPrepend.Add(p);
                call.Env = callEnv;
                // Every required runtime except the "kernel@" entries is passed on to the sandbox
                // run.
                foreach (string r in pack.Manifest.Requires)
                    if (!r.StartsWith("kernel@", StringComparison.Ordinal)) call.Requires.Add(r);
                Log.Write("steam-prep: {0}: preparing the game data (build {1})", _game, loc.BuildId);

                SandboxRun res;
                try { res = await run(call, ct).ConfigureAwait(false); }
                catch (BridgeError ex)
                {
                    Log.Warn("steam-prep: {0}: the preparation did not start ({1})", _game, ex.Code);
                    return State("unavailable", "prepare");
                }
                if (res == null) return State("unavailable", "prepare");
                // A cancelled run leaves through the rethrow below; the finally still removes the
                // staging folder.
                if (res.Cancelled || ct.IsCancellationRequested)
                {
                    Log.Write("steam-prep: {0}: preparation cancelled after {1} ms", _game, sw.ElapsedMilliseconds);
                    throw new OperationCanceledException(ct);
                }
                if (res.StartError != null)
                {
                    Log.Warn("steam-prep: {0}: the preparation did not start ({1})", _game, res.StartError);
                    return State("unavailable", "prepare");
                }
                if (res.TimedOut)
                {
                    Log.Warn("steam-prep: {0}: the preparation timed out after {1} s and was stopped", _game, exp.PrepareTimeoutS);
                    return State("unavailable", "prepare");
                }
                string failure = reader.Error;
                // A run that reports no exit code counts as exit -1, which is always a failure.
                int code = res.ExitCode ?? -1;
                if (code != 0 || failure != null)
                {
                    Log.Warn("steam-prep: {0}: the preparation failed (exit {1}, {2})", _game,
                        code.ToString(CultureInfo.InvariantCulture), failure ?? "no reason given");
                    // A failure code may become the state's why token; anything else does not.
                    return State("unavailable", code == 1 && failure != null ? failure : "prepare");
                }
                // The output is checked in staging before anything is renamed, so a bad build
                // never replaces the live tree.
                string problem = StagingProblem(staging, loc);
                if (problem != null)
                {
                    Log.Warn("steam-prep: {0}: the prepared data is not usable ({1})", _game, problem);
                    return State("unavailable", "prepare");
                }
                // Links left in the output are removed after validation, so the tree that goes
                // live holds none.
                int removed = SafeTree.RemoveReparsePoints(staging);
                if (removed > 0) Log.Warn("steam-prep: {0}: {1} link(s) removed from the prepared data", _game, removed);
                SafeTree.Delete(SafePath.Under(staging, "tmp"));
                // The prepared tree's access control is reset before the rename.
                PrepTreeAcl.Result aclReset = PrepTreeAcl.Reset(staging);
                if (aclReset.Owners > 0 || aclReset.Resets > 0)
                    Log.Write("steam-prep: {0}: access control of the prepared data reset ({1} object(s), {2} owner(s), {3} with own entries)", _game, aclReset.Objects, aclReset.Owners, aclReset.Resets);
                // This is the last point where cancellation is honoured; after the swap the build
                // runs to its result.
                ct.ThrowIfCancellationRequested();
                SwapIn(staging, tree);
                // Once the swap has succeeded, the finally must not delete the staging path,
                // because that folder now lives at the final path.
                promoted = true;
                // The same check as CheckCore, run on the final path, so a game change during the
                // build still makes the result unavailable, even though the new tree stays in
                // place.
                string after = NotReadyReason(tree, loc.Root, loc.Desc, loc.BuildId, loc.PrepId);
                if (after != null)
                {
                    Log.Warn("steam-prep: {0}: the prepared data does not match the game files ({1})", _game, after);
                    lock (_gate) _ready = null;
                    return State("unavailable", "prepare");
                }
                lock (_gate) _ready = tree;
                Log.Write("steam-prep: {0}: game data ready after {1} ms ({2} stage event(s))", _game, sw.ElapsedMilliseconds, reader.Events);
                return State("ready", null);
            }
            catch (OperationCanceledException) { throw; }
            catch (BridgeError ex)
            {
                Log.Warn("steam-prep: {0}: the preparation failed ({1})", _game, ex.Code);
                return State("unavailable", "prepare");
            }
            catch (IOException ex)
            {
                Log.Warn("steam-prep: {0}: the preparation failed ({1})", _game, ex.GetType().Name);
                return State("unavailable", "prepare");
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Warn("steam-prep: {0}: the preparation failed ({1})", _game, ex.GetType().Name);
                return State("unavailable", "prepare");
            }
            catch (ArgumentException ex)
            {
                Log.Warn("steam-prep: {0}: the preparation failed ({1})", _game, ex.GetType().Name);
                return State("unavailable", "prepare");
            }
            finally
            {
                // Cleared first, so from here on cleanup may list the staging folder if it is left
                // behind.
                lock (_gate) _staging = null;
                // A staging folder that cannot be deleted, including one left by a failed swap, is
                // recorded with the janitor for a later pass.
                if (!promoted && !DeleteTree(staging))
                {
                    Log.Warn("steam-prep: {0}: an unfinished preparation folder was left behind (removed next time)", _game);
                    SandboxJanitor.RecordPending(paths, staging);
                }
                if (probeWork != null)
                {
                    // Errors while removing the probe work folder are ignored, since the result of
                    // the build has already been decided.
                    try { paths.DeleteProbeWork(probeWork); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>Why the freshly built staging folder is not what the build was asked for
        /// (no_build_json, game, buildid, prep_id, output_*, probe_*), or null when it is.</summary>
        private static string StagingProblem(string staging, Located loc)
        {
            // The same record, output and probe checks as NotReadyReason, applied to the staging
            // folder before it is promoted.
            SteamBuild b = SteamBuild.Read(SafePath.Under(staging, BuildFile));
            if (b == null) return "no_build_json";
            if (b.Game != loc.Desc.Game) return "game";
            if (b.SteamBuildId != loc.BuildId) return "buildid";
            if (b.PrepId != loc.PrepId) return "prep_id";
            string miss = MissingOutput(staging, loc.Desc);
            if (miss != null) return miss;
            return ProbeDiffers(b, loc.Root, loc.Desc);
        }

        /// <summary>Old first, then new: an aborted promotion puts the old tree back rather than leaving
        /// nothing at all. A rename failure surfaces as an ordinary preparation failure either way.</summary>
        private static void SwapIn(string staging, string final)
        {
            string old = null;
            // Anything at the final path, whether a folder, a file or a link, is moved aside
            // first.
            if (Directory.Exists(final) || File.Exists(final) || SafeTree.IsReparsePoint(final))
            {
                // The old tree gets a name like "12345678-pab12cd34.old-9a8b7c6d" that TreeNameRx
                // accepts, so a later cleanup removes it.
                old = final + ".old-" + Hex8();
                Move(final, old);
            }
            try { Move(staging, final); }
            catch
            {
                // The restore is best effort: a failed restore is swallowed, and the original
                // rename error is rethrown.
                if (old != null) { try { Move(old, final); } catch (Exception) { } }
                throw;
            }
        }

        private static void Move(string from, string to)
        {
            // A rename can fail while something still has the folder open, so it is retried.
            Exception last = null;
            // Ten tries, waiting 100 ms, 200 ms and up to 1000 ms after each failure, about 5.5 s
            // in all before giving up.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // A plain file is moved as a file; anything else, including a folder link, is
                    // moved with Directory.Move.
                    if (File.Exists(from) && !Directory.Exists(from)) File.Move(from, to);
                    else Directory.Move(from, to);
                    return;
                }
                catch (IOException ex) { last = ex; }
                catch (UnauthorizedAccessException ex) { last = ex; }
                Thread.Sleep(100 * (i + 1));
            }
            // The last error is kept as the inner exception; PrepareAsync catches this as an
            // IOException.
            throw new IOException("steam-prep: a folder could not be renamed", last);
        }

        /// <summary>Retried removal of a tree that may still be open; false when it could not go.</summary>
        private static bool DeleteTree(string dir)
        {
            for (int i = 0; i < 15; i++)
            {
                try { SafeTree.Delete(dir); return true; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // 50 ms to 750 ms between tries, about 6 s in total.
                Thread.Sleep(50 + 50 * i);
            }
            return false;
        }

        /// <summary>The prepare command's environment with the proxy, temp and Python settings the build
        /// needs forced over what the runtime gave; names keep their first spelling and order, and the
        /// forced ones that are missing are appended.</summary>
        internal static List<KeyValuePair<string, string>> PrepareEnv(IList<KeyValuePair<string, string>> from, string staging)
        {
            // TEMP and TMP point into the staging folder, so temporary files are removed with it.
            string tmp = SafePath.Under(staging, "tmp");
            var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] order = { "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY", "NO_PROXY", "DO_NOT_TRACK",
                "TEMP", "TMP", "PYTHONUTF8", "PYTHONIOENCODING",
                "PYTHONDONTWRITEBYTECODE", "PYTHONNOUSERSITE" };
            overrides["HTTPS_PROXY"] = DeadProxy;
            overrides["HTTP_PROXY"] = DeadProxy;
            overrides["ALL_PROXY"] = DeadProxy;
            // NO_PROXY is forced to an empty value so that no host skips the forced proxy.
            overrides["NO_PROXY"] = "";
            overrides["DO_NOT_TRACK"] = "1";
            overrides["TEMP"] = tmp;
            overrides["TMP"] = tmp;
            overrides["PYTHONUTF8"] = "1";
            overrides["PYTHONIOENCODING"] = "utf-8";
            overrides["PYTHONDONTWRITEBYTECODE"] = "1";   // no .pyc files
            overrides["PYTHONNOUSERSITE"] = "1";
            var outp = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For example, ("Path", a), ("temp", b), ("TEMP", c) gives Path=a and
            // temp=<staging>\tmp, drops the duplicate TEMP because names are compared
            // case-insensitively, and then appends the forced names still missing.
            if (from != null) foreach (var kv in from)
            {
                // Entries with a null name, and later duplicates of a name already seen, are
                // dropped.
                if (kv.Key == null || !seen.Add(kv.Key)) continue;
                string v; outp.Add(new KeyValuePair<string, string>(kv.Key, overrides.TryGetValue(kv.Key, out v) ? v : kv.Value));
            }
            // seen.Add fails for names the runtime already supplied, so each forced name appears
            // exactly once.
            foreach (string k in order) if (seen.Add(k)) outp.Add(new KeyValuePair<string, string>(k, overrides[k]));
            return outp;
        }

        private ExpandContext Context(InstalledPack pack, LocalPaths p, string job, string gameRoot,
            string gameData, string staging)
        {
            var ctx = new ExpandContext
            {
                Root = p.Root,
                Job = job,
                Pack = pack.Dir,
                CodexHome = p.KernelHome
            };
            foreach (string r in pack.Manifest.Requires)
            {
                int at = r.IndexOf('@');
                if (at > 0) ctx.Runtimes[r.Substring(0, at)] = p.Runtime(r.Substring(0, at), r.Substring(at + 1));
            }
            ctx.GameRoot = gameRoot;
            ctx.GameData = gameData;
            ctx.Staging = staging;

            return ctx;
        }

        #endregion

        #region cleanup

        /// <summary>Removes old data folders for this game, never the current one or the in-progress one.
        /// Failures are ignored; the next build tries again. At most one removal runs at a time.</summary>
        private void ScheduleCleanup()
        {
            // A cheap check outside the lock, so no task starts when there is nothing to remove.
            if (!HasCandidates()) return;
            lock (_gate)
            {
                // A run that has not finished yet means this request is dropped; the next check
                // schedules again.
                if (!_cleanup.IsCompleted) return;
                _cleanup = Task.Run(() =>
                {
                    // Never waits for the build lock; the next schedule retries.
                    if (!_prep.Wait(0)) return 0;
                    try { return CleanupOldTrees(); }
                    catch (Exception ex)
                    {
                        Log.Warn("steam-prep: {0}: old game data not removed ({1})", _game, ex.GetType().Name);
                        return 0;
                    }
                    finally { _prep.Release(); }
                });
            }
        }

        private bool HasCandidates()
        {
            // Any error while listing counts as nothing to remove.
            try { return Candidates().Count > 0; }
            catch (Exception) { return false; }
        }

        private List<string> Candidates()
        {
            var list = new List<string>();
            // Does not create the folder; a missing game folder gives an empty list.
            string dir = GameDir(false);
            if (dir == null || !Directory.Exists(dir)) return list;
            string expected, staging;
            // Both paths are copied under the lock, so the comparisons below use one consistent
            // pair.
            lock (_gate) { expected = _expected; staging = _staging; }
            foreach (string full in Directory.EnumerateFileSystemEntries(dir))
            {
                string name = Path.GetFileName(full);
                // Only entries that TreeNameRx accepts are considered, files as well as folders,
                // so placeholders and unrelated names are never touched.
                if (!RpcArgs.FullMatch(TreeNameRx, name)) continue;
                if (expected != null && string.Equals(full, expected, StringComparison.OrdinalIgnoreCase)) continue;
                if (staging != null && string.Equals(full, staging, StringComparison.OrdinalIgnoreCase)) continue;
                // Without an expected name (nothing locatable yet), an unsuffixed folder may be the data
                // in use; suffixed names are unambiguous leftovers of a build of this game.
                if (expected == null && name.IndexOf('.') < 0) continue;
                list.Add(full);
            }
            return list;
        }

        /// <summary>Deletes the old folders Candidates() lists unless a local build may be using them;
        /// returns how many were removed.</summary>
        internal int CleanupOldTrees()
        {
            var list = Candidates();
            if (list.Count == 0) return 0;
            // When a build may be using the data, or that cannot be told, every candidate is kept
            // this time.
            if (InUse())
            {
                Log.Write("steam-prep: {0}: {1} old game data folder(s) kept while a local build may use them", _game, list.Count);
                return 0;
            }
            int removed = 0;
            foreach (string p in list)
            {
                // Each folder gets DeleteTree's full retry series; a failure is logged and the
                // loop goes on to the next folder.
                if (DeleteTree(p)) { removed++; continue; }
                Log.Warn("steam-prep: {0}: an old game data folder could not be removed (retried next time)", _game);
            }
            if (removed > 0) Log.Write("steam-prep: {0}: {1} old game data folder(s) removed", _game, removed);
            return removed;
        }

        private void DeleteLeftovers(string gameDir, string current)
        {
            foreach (string full in Directory.EnumerateFileSystemEntries(gameDir))
            {
                string name = Path.GetFileName(full);
                if (!RpcArgs.FullMatch(TreeNameRx, name)) continue;
                // Only ".new-" folders are unfinished builds; ".old-" and unsuffixed trees are
                // left to CleanupOldTrees.
                if (name.IndexOf(".new-", StringComparison.Ordinal) < 0) continue;
                // The staging folder the current build has just named is never removed here.
                if (string.Equals(full, current, StringComparison.OrdinalIgnoreCase)) continue;
                if (DeleteTree(full)) continue;
                Log.Warn("steam-prep: {0}: a leftover preparation folder could not be removed", _game);
                // A folder that could not be removed is recorded with the janitor for a later
                // pass.
                SandboxJanitor.RecordPending(Paths(), full);
            }
        }

        #endregion

        #region platform seams

        private LocalPaths Paths()
        {
            lock (_gate)
            {
                // Resolved once and stored in the deps object, so every later call uses the same
                // paths as the first one.
                if (_d.Paths != null) return _d.Paths;
                var p = TryGet<LocalPaths>();
                // Without a shell service, the paths are derived from the context's root.
                if (p == null) p = new LocalPaths(_ctx.Paths.Root);
                _d.Paths = p; // remember what reads came from, so later ones agree
                return p;
            }
        }

        /// <summary>The shell's service of type T, or null when the shell cannot hand one out.</summary>
        private T TryGet<T>() where T : class
        {
            var host = _ctx as ShellHost;
            // A ShellHost is asked directly; any other context is asked through Get, and its "not
            // available" errors become null.
            if (host != null) return host.TryGet<T>();
            try { return _ctx.Get<T>(); }
            catch (BridgeError) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private IList<string> Libraries()
        {
            // The seam replaces both the library listing and the usable-library filter.
            if (_d.Libraries != null) return _d.Libraries();
            var all = SteamLibraries.Libraries(GameEnv.FromSystem().SteamRoots);
            // The development variable only switches off the private-folder filter; the drive
            // checks still apply.
            var usable = UsableLibraries(all, Paths().Root, DevEnv.Get("WTM_CLIENT_STEAM_ROOT") != null);
            // Only the number of libraries dropped is logged, never their paths.
            if (all != null && usable.Count < all.Count)
                Log.Warn("steam-prep: {0}: {1} Steam library path(s) not used for local builds (network, removable or private folders)",
                    _game, all.Count - usable.Count);
            return usable;
        }

        /// <summary>Keeps only library roots on local fixed drives with a drive letter, and drops any at or
        /// under the temp folder, the app data folders or the workspace root; with a development Steam
        /// root set, that last filter is skipped.</summary>
        internal static IList<string> UsableLibraries(IList<string> libs, string root)
            { return UsableLibraries(libs, root, false); }
        internal static IList<string> UsableLibraries(IList<string> libs, string root, bool devSteamRoot)
        {
            var outp = new List<string>();
            if (libs == null) return outp;
            var privateDirs = new List<string>();
            // The temp folder, the workspace root and both app data folders are normalised, and
            // any that cannot be resolved are skipped.
            foreach (string raw in new[] { Safe(() => Path.GetTempPath()), root,
                Safe(() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
                Safe(() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) })
            {
                string f = Full(raw);
                if (f != null) privateDirs.Add(f);
            }
            foreach (string raw in libs)
            {
                // The raw path must start with an ASCII drive letter, a colon and a separator, so
                // UNC and relative paths are dropped.
                if (raw == null || raw.Length < 3 || raw[0] >= 128 || !char.IsLetter(raw[0])) continue;
                if (raw[1] != ':' || (raw[2] != '\\' && raw[2] != '/')) continue;
                string f = Full(raw);
                // The normalised path is checked again, so a raw path that resolves to something
                // other than a drive path is dropped.
                if (f == null || f.Length < 3 || !char.IsLetter(f[0]) || f[1] != ':' || f[2] != '\\') continue;
                bool fixed_;
                // Only fixed drives are kept; a drive that cannot be queried is dropped.
                try { fixed_ = new DriveInfo(f.Substring(0, 1)).DriveType == DriveType.Fixed; }
                catch (Exception) { continue; }
                if (!fixed_) continue;
                // With a development Steam root, every fixed-drive library is kept, in its raw
                // form.
                if (devSteamRoot) { outp.Add(raw); continue; }
                bool isPrivate = false;
                foreach (string dir in privateDirs)
                    if (string.Equals(f, dir, StringComparison.OrdinalIgnoreCase)
                        || f.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    { isPrivate = true; break; }
                // The raw spelling is returned, not the normalised one.
                if (!isPrivate) outp.Add(raw);
            }
            return outp;
        }

        private static string Safe(Func<string> f) { try { return f(); } catch (Exception) { return null; } }

        /// <summary>The full path with backslashes and without a trailing separator, except for a drive
        /// root; a UNC path comes back as given apart from the slashes. Null when it cannot be formed.</summary>
        private static string Full(string p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            try
            {
                string norm = p.Replace('/', '\\');
                // UNC paths skip GetFullPath and keep any trailing separator.
                if (norm.StartsWith(@"\\", StringComparison.Ordinal)) return norm;
                string f = Path.GetFullPath(norm).TrimEnd('\\');
                // "D:/Games/" gives "D:\Games", while a three-character drive root such as "C:/"
                // gets its backslash back and gives "C:\".
                return f + (norm.Length == 3 ? @"\" : "");
            }
            catch (Exception) { return null; }
        }

        private bool MachineReady()
        {
            var seam = _d.MachineReady;
            try
            {
                if (seam != null) return seam();
                MachineRecord rec = Machine.Load(Paths());
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The setup must be recorded as "ready" and must not be in its reset cooldown at
                // the current time; a missing record means not ready.
                return rec != null && rec.State == "ready" && !Machine.InResetCooldown(rec, now);
            }
            catch (Exception ex)
            {
                Log.Warn("steam-prep: {0}: machine state unreadable ({1})", _game, ex.GetType().Name);
                return false;
            }
        }

        /// <summary>True when a local build may be running now, and also when that cannot be told.</summary>
        private bool InUse()
        {
            var seam = _d.InUse;
            try
            {
                if (seam != null) return seam();
                // A build counts as running when the sandbox lock holder is "build"; an error
                // while checking counts as in use.
                return KernelHomeLock.Holder == BuildLockHolder;
            }
            catch (Exception) { return true; }
        }

        /// <summary>Free bytes under <paramref name="path"/>'s root, negative when it cannot be determined.</summary>
        private long FreeBytes(string path)
        {
            var seam = _d.FreeBytes;
            try
            {
                if (seam != null) return seam(path);
                // The free space of the drive that holds the full path; any failure gives -1,
                // which EnsureAsync ignores.
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
            }
            catch (Exception) { return -1; }
        }

        private IDisposable AcquireLock()
        {
            var seam = _d.AcquireLock;
            // EnsureAsync treats a null result as a busy sandbox; the lock is held for as long as
            // the returned object is not disposed.
            return seam == null ? KernelHomeLock.TryEnter(LockPrefix + _game) : seam();
        }

        private Func<SandboxCall, CancellationToken, Task<SandboxRun>> RunFn()
        {
            if (_d.Run != null) return _d.Run;
            var module = TryGet<LocalModule>();
            var svc = module == null ? null : module.Service;
            // Null when the shell has no local module, no service or no setup, and PrepareAsync
            // reports that as "unavailable".
            return svc == null || svc.Setup == null ? (Func<SandboxCall, CancellationToken, Task<SandboxRun>>)null
                : svc.Setup.RunInSandboxAsync;
        }

        private string GameDir(bool create)
        {
            var paths = Paths();
            string dataRoot = paths.GameDataRoot;
            string dir = SafePath.Under(dataRoot, _game);
            try
            {
                // The data root is checked for a link before anything is created under it, and the
                // game folder is checked again after creation.
                if (SafeTree.IsReparsePoint(dataRoot)) { Log.Warn("steam-prep: {0}: the game data folder is a link; refused", _game); return null; }
                if (create) Directory.CreateDirectory(dir);
                if (SafeTree.IsReparsePoint(dir)) { Log.Warn("steam-prep: {0}: the game data folder is a link; refused", _game); return null; }
            }
            catch (Exception ex) { Log.Warn("steam-prep: {0}: the game data folder is not usable ({1})", _game, ex.GetType().Name); return null; }
            return dir;
        }

        private string TreeDir(string buildId, string prepId)
        {
            // Only the first 8 hex characters of the prep id go into the folder name, which
            // matches the "-p" part of TreeNameRx.
            return SafePath.Under(Paths().GameDataRoot, _game, buildId + "-p" + prepId.Substring(0, 8));
        }

        private string Placeholder(string name) { return SafePath.Under(Paths().GameDataRoot, _game, name); }

        private static GamePrepState State(string state, string why) { return new GamePrepState { State = state, Why = why }; }

        /// <summary>Progress to the caller; a failing callback is logged, never thrown.</summary>
        private static void Report(IProgress<StoreProgress> p, string stage, long got, long total)
        {
            if (p == null) return;
            // Negative counts are reported as 0, and an exception thrown by the callback is logged
            // instead of reaching the build.
            try { p.Report(new StoreProgress(stage, Math.Max(0L, got), Math.Max(0L, total))); }
            catch (Exception ex) { Log.Warn("steam-prep: progress callback failed ({0})", ex.GetType().Name); }
        }

        /// <summary>Random suffix for a folder that must not exist yet.</summary>
        private static string Hex8()
        {
            // Four random bytes give 8 lowercase hex characters, for the ".new-" and ".old-"
            // suffixes.
            byte[] r = new byte[4];
            using (var g = new RNGCryptoServiceProvider()) g.GetBytes(r);
            return Hex(r);
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, in byte order.
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static string Sha256Hex(byte[] b)
        {
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(b));
        }

        #endregion

        /// <summary>Reads the script's newline-delimited JSON stage lines.</summary>
        internal sealed class SteamPrepReader
        {
            private readonly IProgress<StoreProgress> _p;
            private string _error;
            private int _events;
            /// <summary>
            /// Error and Events are read and written only under this lock.
            /// </summary>
            private readonly object _g = new object();

            public SteamPrepReader(IProgress<StoreProgress> p) { _p = p; }

            public string Error { get { lock (_g) return _error; } }
            public int Events { get { lock (_g) return _events; } }

            public void Line(string line)
            {
                if (line == null) return;
                string s = line.Trim();
                // Only trimmed lines of 2 to 4096 characters that start with '{' are parsed; all
                // other output is ignored.
                if (s.Length < 2 || s.Length > 4096 || s[0] != '{') return;
                JsonObject obj;
                // A line that is not strict JSON is skipped without counting as an error.
                try { obj = StrictJson.ParseObject(s, "prepare"); }
                catch (FormatException) { return; }
                object v;
                string ev = obj.TryGetValue("ev", out v) ? v as string : null;
                string stage = obj.TryGetValue("stage", out v) ? v as string : null;
                switch (ev)
                {
                    case "stage":
                        if (stage == null || Array.IndexOf(ScriptStages, stage) < 0) return;
                        // Only "stage" events are counted; progress and error lines are not.
                        lock (_g) _events++;
                        Report(_p, stage, 0, 0);
                        break;
                    case "progress":
                    {
                        if (stage == null || Array.IndexOf(ScriptStages, stage) < 0) return;
                        long done = Num(obj, "done"), total = Num(obj, "total");
                        // done is clamped to total when total is known, so 120 of 100 is reported
                        // as 100 of 100.
                        if (total > 0 && done > total) done = total;
                        Report(_p, stage, done, total);
                        break;
                    }
                    case "error":
                    {
                        string code = obj.TryGetValue("code", out v) ? v as string : null;
                        // An unknown or missing code becomes "prepare", so no other script text
                        // can become a why.
                        string outp = code != null && Array.IndexOf(ScriptCodes, code) >= 0 ? code : "prepare";
                        // The first error line decides the result; later ones are ignored.
                        lock (_g) { if (_error == null) _error = outp; }
                        break;
                    }
                }
            }

            private static long Num(JsonObject o, string k)
            {
                object v;
                if (!o.TryGetValue(k, out v) || !(v is long)) return 0;
                long n = (long)v;
                // A missing value, a non-integer, a negative number or a number above one billion
                // gives 0.
                return n < 0 || n > 1000000000 ? 0 : n;
            }
        }

        /// <summary>
        /// The result of a successful locate in CheckCore, handed to PrepareAsync so the build uses
        /// the same root, build id, prep id, tree and descriptor that the check saw.
        /// </summary>
        private sealed class Located
        {
            public string Root;
            public string BuildId;
            public string PrepId;
            public string Tree;
            public PrepDescriptor Desc;
        }
    }
}
