/*
 * Keeps local copies of runtime components and game packs, recorded per version in installed.json.
 * EnsureRuntimeSetAsync and EnsurePackAsync start one shared operation per runtime set or game,
 * and later callers join it: bring the signed index up to date, download into a resumable .part
 * file, extract into a .new- folder, compare it with files.json or pack.json, move it into place,
 * then write the record. A new pack stays marked bad with "health" until its health commands pass;
 * then its game data is prepared where the game has a preparation step. Preflight rechecks
 * components before use and holds their executables open. Evict and the removal methods delete
 * unwanted versions; _gate guards shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using FenviZa.Client.Local;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// Local copies of the runtime components and of game packs.
    ///
    /// A download is only used once its bytes match the signed index: the archive hash, the
    /// manifest hash, every listed file, the Authenticode subjects and, for packs, the health
    /// commands. A failed check removes the unfinished folder and the downloaded archive; after
    /// a network failure the partial download is kept for the next try.
    /// </summary>
    public sealed class ComponentStore
    {
        /// <summary>
        /// Name of the records file inside LocalDir. LoadLocked reads it once and SaveLocked
        /// rewrites all of it after every change.
        /// </summary>
        public const string InstalledFile = "installed.json";
        /// <summary>
        /// Added to every space need in CheckSpace. For example, a need of 100 MiB requires 164 MiB
        /// free before an install may start.
        /// </summary>
        public const long MarginBytes = 64L * 1024 * 1024;
        /// <summary>
        /// FetchToPartAsync throws "offline" once this many tries in a row have failed. A try that
        /// added bytes resets the count to zero before it is counted, so only tries without
        /// progress add up.
        /// </summary>
        public const int MaxNetFailures = 5;
        /// <summary>
        /// Seconds a single body read may wait for data in CopyAsync before the download counts as
        /// broken off.
        /// </summary>
        public const int StallSeconds = 60;

        /// <summary>
        /// The components that make up the runtime set. Their order fixes the order of RuntimeSet's
        /// result, and so which entry's label RuntimeStatus shows. DoPackAsync never installs these
        /// itself; a missing one fails the pack with "missing".
        /// </summary>
        public static readonly string[] RuntimeSetNames = { "kernel", "pyrt" };

        /// <summary>
        /// Wait after the n-th failure in a row is entry n-1, clamped to the last entry. Because
        /// the fifth failure throws before waiting, the waits in use are 1, 2, 4 and 8 seconds.
        /// </summary>
        private static readonly int[] RetryDelaysMs = { 1000, 2000, 4000, 8000, 16000 };

        /// <summary>
        /// Static, so one count covers every store in the process; CheckComponent updates it with
        /// Interlocked each time it hashes an executable in full.
        /// </summary>
        private static long _hashCount;

        /// <summary>
        /// Internal and writable, so code in the same assembly can shorten the cache lifetime and
        /// the wait used by PrepVerdict.
        /// </summary>
        internal static int PrepStatusTtlMs = 2000;
        internal static int PrepStatusWaitMs = 5000;

        private readonly ShellContext _ctx;
        private readonly SignedIndex _index;
        private readonly IPackFetch _net;
        /// <summary>
        /// Guards the record lists, every dictionary below except _prepSeen, the operation objects
        /// and the holds. Nothing awaits while holding it; installed.json is read and written under
        /// it, while downloads, extraction and most hashing happen outside.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// One semaphore per "rt:name@version" or "pk:game@version", created on first use by
        /// ComponentLock and kept for the life of the store, so installs of one version never
        /// overlap.
        /// </summary>
        private readonly Dictionary<string, SemaphoreSlim> _componentLocks =
            new Dictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        /// <summary>
        /// Present for a game only while its EnsurePackAsync operation runs. PackStatus reports
        /// progress from it, and Evict, RemovePack and CleanLeftovers back off while it exists.
        /// </summary>
        private readonly Dictionary<string, PackOp> _packOps =
            new Dictionary<string, PackOp>(StringComparer.Ordinal);
        /// <summary>
        /// The running task of each game; EnsurePackAsync hands it to Join for callers that arrive
        /// while it runs.
        /// </summary>
        private readonly Dictionary<string, Task<InstalledPack>> _packTasks =
            new Dictionary<string, Task<InstalledPack>>(StringComparer.Ordinal);
        /// <summary>
        /// Reason of the last failed pack operation per game. Only a local_pack error sets it, a
        /// success or RemovePack clears it, and other failures such as cancellation leave the
        /// earlier value.
        /// </summary>
        private readonly Dictionary<string, string> _packLastWhy =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, EventThrottle> _packEvents =
            new Dictionary<string, EventThrottle>(StringComparer.Ordinal);
        /// <summary>
        /// Lease counts per "game@version" from UsePack. Evict skips any version with an entry here
        /// and RemovePack refuses the game.
        /// </summary>
        private readonly Dictionary<string, int> _packUses =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the full path of an executable; holds the file's identity and its last good
        /// hash, so CheckComponent can skip hashing an unchanged file.
        /// </summary>
        private readonly Dictionary<string, HashMemo> _hashMemo =
            new Dictionary<string, HashMemo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When each "name@version" last had every executable hashed; CheckComponent forces a full
        /// pass once this is 24 hours old.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastFull =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Component versions whose Authenticode has passed in this process. InstallRuntimeAsync
        /// and CheckComponent set it, and RemoveRuntimeVersion clears it.
        /// </summary>
        private readonly Dictionary<string, bool> _authChecked =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Parsed InstalledPack per pack folder. Any change to a pack record removes the folder's
        /// entry so the next InstalledPack reads it again.
        /// </summary>
        private readonly Dictionary<string, InstalledPack> _parsed =
            new Dictionary<string, InstalledPack>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every live PreflightHold, including one still being filled. A non-empty list keeps Evict
        /// from removing runtime versions and makes RemoveRuntime refuse.
        /// </summary>
        private readonly List<PreflightHold> _holds = new List<PreflightHold>();
        /// <summary>
        /// Separate lock for _prepSeen, so the cache of game data checks never waits on _gate; the
        /// check itself runs outside both locks.
        /// </summary>
        private readonly object _prepSeenGate = new object();
        /// <summary>
        /// Per game, the Environment.TickCount when the check finished and its verdict, which may
        /// be null.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<long, GamePrepState>> _prepSeen =
            new Dictionary<string, KeyValuePair<long, GamePrepState>>(StringComparer.Ordinal);
        /// <summary>
        /// Null until the first LoadLocked; each access to _rt or _pk follows a LoadLocked call
        /// under _gate.
        /// </summary>
        private List<Rec> _rt;
        private List<Rec> _pk;
        /// <summary>
        /// The hold kept by the two-argument Preflight until its next call or ReleasePreflight.
        /// </summary>
        private PreflightHold _lastHold;
        /// <summary>
        /// _rtOp and _rtTask are set together in EnsureRuntimeSetAsync and cleared together in
        /// RunRuntimeSetAsync.
        /// </summary>
        private RuntimeOp _rtOp;
        private Task<RuntimeInfo> _rtTask;
        private string _rtLastWhy;
        private EventThrottle _rtEvents;

        /// <summary>
        /// Clock used for record times, the 24-hour full-hash rule and the age of .part files; it
        /// defaults to UTC and can be replaced.
        /// </summary>
        public Func<DateTime> Now = () => DateTime.UtcNow;

        /// <summary>
        /// Win32 call that fills BY_HANDLE_FILE_INFORMATION for an open handle; GetId uses it to
        /// tell whether an executable changed since it was last hashed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

        /// <summary>How many executable files have been hashed in full so far.</summary>
        public static long HashCount { get { return Interlocked.Read(ref _hashCount); } }

        public SignedIndex Index { get { return _index; } }
        public string Root { get { return _ctx.Paths.Root; } }
        /// <summary>
        /// Each read creates the folder if needed and checks its access list again, so DlDir,
        /// LoadLocked and SaveLocked all pass through EnsurePrivateDir.
        /// </summary>
        public string LocalDir { get { return EnsurePrivateDir(SafePath.Under(Root, "local")); } }
        public string RuntimeRoot { get { return SafePath.Under(Root, "runtime"); } }
        public string PacksRoot { get { return SafePath.Under(Root, "packs"); } }
        public string KernelHome { get { return SafePath.Under(Root, "kernel-home"); } }

        /// <summary>
        /// Component folders are runtime/&lt;name&gt;/&lt;version&gt; and pack folders
        /// packs/&lt;game&gt;/&lt;version&gt; under Root; a version string is one path segment.
        /// </summary>
        public string RuntimeDir(string name, string version)
        { return SafePath.Under(Root, "runtime", name, version); }
        public string PackDir(string game, string version)
        { return SafePath.Under(Root, "packs", game, version); }
        /// <summary>
        /// Holds the .part downloads, named after the expected SHA-256 of each file. Reading this
        /// property creates the folder.
        /// </summary>
        private string DlDir
        {
            get
            {
                string d = SafePath.Under(LocalDir, "dl");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// Creates the folder and makes it private to this account when it is not private yet.
        /// A failure to protect it is logged, the folder is still returned.
        /// </summary>
        public static string EnsurePrivateDir(string dir)
        {
            Directory.CreateDirectory(dir);
            try
            {
                if (!FenviZa.Client.Local.AclGuard.IsPrivate(dir))
                    FenviZa.Client.Local.AclGuard.ProtectPrivate(dir);
            }
            catch (Exception ex)
            {
                Log.Warn("packs: could not protect the local folder ({0})", ex.GetType().Name);
            }
            return dir;
        }

        /// <summary>
        /// Internal, so stores are built only within this assembly. The runtime event throttle is
        /// made here, while pack throttles are made per game on first use in EmitPack.
        /// </summary>
        internal ComponentStore(ShellContext ctx, SignedIndex index, IPackFetch net)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            if (index == null) throw new ArgumentNullException("index");
            if (net == null) throw new ArgumentNullException("net");
            _ctx = ctx;
            _index = index;
            _net = net;
            // From here on every index change runs OnIndexChanged, which removes local copies of
            // pack versions the index now lists as revoked.
            _index.Changed += OnIndexChanged;
            _rtEvents = new EventThrottle(d => _ctx.Emit("runtime", d), LocalConfig.EventThrottleMs);
        }

        // ----------------------------------------------------------- state

        /// <summary>Reads installed.json once; an unreadable file leaves the store empty.</summary>
        private void LoadLocked()
        {
            // The lists are created before any read, so a missing or broken file still counts as
            // loaded. It is not read again, and the next SaveLocked replaces it with what is in
            // memory.
            if (_rt != null) return;
            _rt = new List<Rec>();
            _pk = new List<Rec>();
            string path;
            // If the path cannot be built the store stays empty for this process.
            try { path = SafePath.Under(LocalDir, InstalledFile); }
            catch (Exception) { return; }
            if (!File.Exists(path)) return;
            try
            {
                JsonObject o = StrictJson.ParseObject(StrictJson.DecodeUtf8(File.ReadAllBytes(path)), InstalledFile);
                // The two lists use different key names: runtime entries carry "name" and
                // "files_json_sha256", pack entries "game" and "pack_json_sha256". The "format"
                // value is not looked at on reading.
                ReadRecs(o, "runtime", "name", "files_json_sha256", _rt);
                ReadRecs(o, "packs", "game", "pack_json_sha256", _pk);
            }
            catch (Exception ex)
            {
                Log.Warn("packs: {0} unreadable ({1}); starting empty", InstalledFile, ex.GetType().Name);
            }
        }

        private static void ReadRecs(JsonObject o, string list, string nameKey,
            string shaKey, List<Rec> into)
        {
            object v;
            if (!o.TryGetValue(list, out v)) return;
            List<object> arr = v as List<object>;
            if (arr == null) return;
            foreach (object x in arr)
            {
                JsonObject e = x as JsonObject;
                if (e == null) continue;
                Rec r = new Rec();
                // Both kinds go through the same reader; runtime records are saved without
                // pack_ref and pack records without authenticode, so those fields stay empty on
                // the other kind.
                r.Name = S(e, nameKey);
                r.Version = S(e, "version");
                r.Sha = S(e, shaKey);
                r.PackRef = S(e, "pack_ref");
                r.Label = S(e, "label");
                r.At = S(e, "at");
                r.Bad = S(e, "bad");
                // An entry is dropped, not fatal, when a key is missing or a value fails its
                // pattern. Version "1.2.0" passes and "1.2 beta" fails on the space; name "pyrt"
                // passes and "Kernel" fails on the capital letter.
                if (r.Name == null || r.Version == null || r.Sha == null) continue;
                if (!RpcArgs.FullMatch(@"^[A-Za-z0-9._-]{1,64}$", r.Version)) continue;
                if (!RpcArgs.FullMatch("^[a-z0-9]{2,16}$", r.Name)) continue;
                object av;
                // A pair missing its file or subject, or whose path PackPaths.Check rejects with a
                // non-null result, is left out while the record itself is kept.
                List<object> auth = e.TryGetValue("authenticode", out av) ? av as List<object> : null;
                if (auth != null)
                    foreach (object ax in auth)
                    {
                        JsonObject ae = ax as JsonObject;
                        if (ae == null) continue;
                        IndexAuthenticode a = new IndexAuthenticode();
                        a.File = S(ae, "file");
                        a.Subject = S(ae, "subject");
                        if (a.File == null || a.Subject == null) continue;
                        if (PackPaths.Check(a.File) != null) continue;
                        r.Auth.Add(a);
                    }
                into.Add(r);
            }
        }

        /// <summary>
        /// A key whose value is not a string reads as null, so a numeric version makes ReadRecs
        /// drop the entry.
        /// </summary>
        private static string S(JsonObject o, string k)
        {
            object v;
            return o.TryGetValue(k, out v) ? v as string : null;
        }

        /// <summary>
        /// Builds the whole document from memory on each call. A failed write is only logged, so
        /// memory and disk can differ until the next save succeeds.
        /// </summary>
        private void SaveLocked()
        {
            List<object> rt = new List<object>();
            List<object> pk = new List<object>();
            foreach (Rec r in _rt)
            {
                Dictionary<string, object> e = new Dictionary<string, object>(StringComparer.Ordinal);
                e["name"] = r.Name;
                e["version"] = r.Version;
                e["files_json_sha256"] = r.Sha;
                e["label"] = r.Label;
                e["at"] = r.At;
                e["bad"] = r.Bad;
                List<object> au = new List<object>();
                foreach (IndexAuthenticode a in r.Auth)
                {
                    Dictionary<string, object> ae = new Dictionary<string, object>(StringComparer.Ordinal);
                    ae["file"] = a.File;
                    ae["subject"] = a.Subject;
                    au.Add(ae);
                }
                e["authenticode"] = au;
                rt.Add(e);
            }
            foreach (Rec r in _pk)
            {
                Dictionary<string, object> e = new Dictionary<string, object>(StringComparer.Ordinal);
                e["game"] = r.Name;
                e["version"] = r.Version;
                e["pack_ref"] = r.PackRef;
                e["pack_json_sha256"] = r.Sha;
                e["label"] = r.Label;
                e["at"] = r.At;
                e["bad"] = r.Bad;
                pk.Add(e);
            }
            Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
            // Written as format 1; LoadLocked does not check this value.
            o["format"] = 1;
            o["runtime"] = rt;
            o["packs"] = pk;
            try { AtomicFile.WriteAllText(SafePath.Under(LocalDir, InstalledFile), Bridge.Serialize(o)); }
            catch (Exception ex)
            {
                Log.Error("packs: could not save {0} ({1})", InstalledFile, ex.GetType().Name);
            }
        }

        /// <summary>
        /// Exact ordinal match on name and version. The caller must hold _gate; the first call also
        /// loads the records.
        /// </summary>
        private Rec FindRtLocked(string name, string version)
        {
            LoadLocked();
            foreach (Rec r in _rt)
                if (r.Name == name && r.Version == version) return r;
            return null;
        }

        private Rec FindPkLocked(string game, string version)
        {
            LoadLocked();
            foreach (Rec r in _pk)
                if (r.Name == game && r.Version == version) return r;
            return null;
        }

        /// <summary>
        /// Marks one installed component version bad; the records of the other components stay
        /// as they are.
        /// </summary>
        private void MarkRuntimeBad(string name, string version, string why)
        {
            Rec r;
            lock (_gate)
            {
                r = FindRtLocked(name, version);
                // A record that already carries this reason is left alone: no write, no log, no
                // event. A different reason replaces the old one.
                if (r == null || r.Bad == why) return;
                r.Bad = why;
                SaveLocked();
            }
            Log.Warn("packs: component {0}@{1} marked bad ({2})", name, version, why);
            EmitRuntime(true);
        }

        /// <summary>
        /// Unlike MarkRuntimeBad this sends no event; pack callers send their own.
        /// </summary>
        private void MarkPackBad(string game, string version, string why)
        {
            Rec r;
            lock (_gate)
            {
                r = FindPkLocked(game, version);
                if (r == null || r.Bad == why) return;
                r.Bad = why;
                SaveLocked();
            }
            Log.Warn("packs: pack {0}@{1} marked bad ({2})", game, version, why);
        }

        /// <summary>
        /// Clears the bad mark once the health check passed. A record that is marked bad for
        /// another reason keeps that mark.
        /// </summary>
        private void ClearPackBad(string game, string version, string why)
        {
            Rec r;
            lock (_gate)
            {
                r = FindPkLocked(game, version);
                // Only the mark given as why is cleared. For example, a record that became "hash"
                // while the health check ran keeps "hash".
                if (r == null || r.Bad != why) return;
                r.Bad = null;
                SaveLocked();
            }
            Log.Write("packs: pack {0}@{1} passed its health check", game, version);
        }

        /// <summary>
        /// Drops the record of a pack version whose health check was cancelled, so the pack does
        /// not count as installed.
        /// </summary>
        private void ForgetPackRecord(string game, string version)
        {
            int n;
            lock (_gate)
            {
                LoadLocked();
                // The parse cache entry goes as well, so InstalledPack cannot return the forgotten
                // version from memory.
                n = _pk.RemoveAll(x => x.Name == game && x.Version == version);
                if (n > 0) SaveLocked();
                _parsed.Remove(PackDir(game, version));
            }
        }

        private string ClientVersion { get { return _ctx.Version; } }

        /// <summary>
        /// The runtime components named in <see cref="RuntimeSetNames"/> that the current packs
        /// this client can use require. <paramref name="missing"/> lists required references the
        /// index does not offer.
        /// </summary>
        private List<RuntimeEntry> RuntimeSet(IndexDoc doc, out List<string> missing)
        {
            // Collects the refs ("name@version") of set components that current packs, usable with
            // this client version, require. Then, for each set name in order, it adds index
            // entries of that name: all of them when no pack needs any, otherwise only the needed
            // refs. Example: packs need kernel@2 and pyrt@3; the index lists kernel@1, kernel@2
            // and pyrt@3, so the result is kernel@2 then pyrt@3. A needed pyrt@4 the index lacks
            // lands in missing.
            missing = new List<string>();
            List<RuntimeEntry> r = new List<RuntimeEntry>();
            Dictionary<string, bool> needed = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (PackEntry p in doc.Packs)
            {
                if (p.State != "current") continue;
                if (SignedIndex.CompareVersion(ClientVersion, p.MinClient) < 0) continue;
                foreach (string rq in p.Requires)
                {
                    // The component name is the part of the ref before '@'.
                    string n = rq.Substring(0, rq.IndexOf('@'));
                    if (Array.IndexOf(RuntimeSetNames, n) < 0) continue;
                    needed[rq] = true;
                }
            }
            foreach (string n in RuntimeSetNames)
                foreach (RuntimeEntry e in doc.Runtime)
                {
                    if (e.Name != n) continue;
                    // An empty needed set lets every listed version of the component through.
                    if (needed.Count != 0 && !needed.ContainsKey(e.Ref)) continue;
                    r.Add(e);
                }
            // A needed ref with no matching entry in the result is reported as missing.
            foreach (string ln in needed.Keys)
            {
                bool found = false;
                foreach (RuntimeEntry e in r) if (e.Ref == ln) found = true;
                if (!found) missing.Add(ln);
            }
            return r;
        }

        /// <summary>
        /// Status of the runtime set from the cached index and the records on disk. Nothing here
        /// reaches for the network and nothing is hashed.
        /// </summary>
        public RuntimeInfo RuntimeStatus()
        {
            // Decides in this order: no cached index; a running operation; an empty set; missing
            // refs; a bad record in the set; everything matching; the last failure; another good
            // version; nothing.
            RuntimeInfo r = new RuntimeInfo();
            IndexDoc doc = _index.Cached();
            if (doc == null)
            {
                string w = _index.LastWhy;
                // Without an index only a signature, expiry or version failure of the index shows
                // as bad; any other reason shows as none.
                if (w == "sig" || w == "expired" || w == "version") { r.State = "bad"; r.Why = w; }
                else r.State = "none";
                return r;
            }
            List<string> missing;
            List<RuntimeEntry> set = RuntimeSet(doc, out missing);
            string label = null;
            foreach (RuntimeEntry e in set)
            {
                // Sizes add up over the whole set, installed or not.
                r.Size += e.File.Size;
                r.DiskSize += e.UnpackedSize;
                // The label comes from the first set entry, which is the kernel entry whenever the
                // index lists one.
                if (label == null) label = e.Label;
            }
            lock (_gate)
            {
                if (_rtOp != null)
                {
                    r.State = _rtOp.State;
                    r.Label = label;
                    r.Got = _rtOp.Got; r.Total = _rtOp.Total;
                    return r;
                }
                if (set.Count == 0) { r.State = "none"; return r; }
                if (missing.Count > 0) { r.State = "bad"; r.Why = "missing"; return r; }
                bool ready = true;
                string badWhy = null;
                string avail = null;
                bool present = false;
                foreach (RuntimeEntry e in set)
                {
                    Rec rec = FindRtLocked(e.Name, e.Version);
                    if (rec != null) present = true;
                    // A record whose files.json hash differs from the index, or that carries a bad
                    // mark, makes the set not ready.
                    if (rec == null || rec.Sha != e.FilesJsonSha256 || rec.Bad != null)
                    {
                        ready = false;
                        if (rec != null && rec.Bad != null) badWhy = rec.Bad;
                        // The first other good version of the same component offers an "update"
                        // with its own label, or with the set label if it has none.
                        foreach (Rec o in _rt)
                            if (o.Name == e.Name && o.Version != e.Version && o.Bad == null && avail == null)
                            { avail = o.Label != null ? o.Label : label; present = true; }
                    }
                }
                if (badWhy != null)
                {
                    r.State = "bad"; r.Label = label;
                    // A stored reason outside RuntimeInfo.Whys is reported as "hash".
                    r.Why = Array.IndexOf(RuntimeInfo.Whys, badWhy) >= 0 ? badWhy : "hash";
                    return r;
                }
                if (ready) { r.State = "ready"; r.Label = label; return r; }
                // present is true once any record of a set component exists; only then does the
                // failure carry a label.
                if (_rtLastWhy != null)
                { r.State = "bad"; r.Label = present ? label : null; r.Why = _rtLastWhy; return r; }
                if (avail != null) { r.State = "update"; r.Label = avail; return r; }
                r.State = "none";
                return r;
            }
        }

        public PackInfo PackStatus(string game)
        {
            // Decides in this order: no current pack, or a client too old for it; a running
            // operation; a record matching the current pack.json hash (bad, or ready subject to
            // the game data check); then the last failure, any other good version, or none.
            PackInfo r = new PackInfo();
            r.Game = game;
            IndexDoc doc = _index.Cached();
            PackEntry cur = doc == null ? null : doc.Current(game);
            if (cur == null) { r.State = "unavailable"; return r; }
            r.Size = cur.File.Size;
            r.DiskSize = cur.UnpackedSize;
            if (SignedIndex.CompareVersion(ClientVersion, cur.MinClient) < 0)
            { r.State = "unavailable"; r.Why = "outdated"; return r; }
            bool ready = false;
            lock (_gate)
            {
                PackOp op;
                if (_packOps.TryGetValue(game, out op))
                {
                    r.State = op.State;
                    r.Label = cur.Label;
                    r.Got = op.Got; r.Total = op.Total;
                    // The stage is reported only while preparing, so a stage left over from
                    // preparation does not show during a download.
                    r.Stage = (op.State == "preparing") ? op.Stage : null;
                    return r;
                }
                Rec rec = FindPkLocked(game, cur.Version);
                if (rec != null && rec.Sha == cur.PackJsonSha256)
                {
                    r.Label = cur.Label;
                    if (rec.Bad == null) { r.State = "ready"; ready = true; }
                    else
                    {
                        r.State = "bad";
                        // A stored reason outside PackInfo.Whys is reported as "hash".
                        r.Why = Array.IndexOf(PackInfo.Whys, rec.Bad) >= 0 ? rec.Bad : "hash";
                        return r;
                    }
                }
            }
            // PrepVerdict runs outside _gate because it can block for up to PrepStatusWaitMs on
            // the game data check.
            if (ready)
            {
                GamePrepState prep = PrepVerdict(game);
                if (prep != null && prep.State == "unavailable")
                {
                    r.State = "unavailable";
                    // A ready pack whose game data check says "unavailable" is reported as
                    // unavailable, with its reason if PackInfo.Whys knows it and "prepare"
                    // otherwise.
                    r.Why = (prep.Why != null && Array.IndexOf(PackInfo.Whys, prep.Why) >= 0)
                        ? prep.Why : "prepare";
                }
                return r;
            }
            lock (_gate)
            {
                Rec have = null;
                // have is the first good record of the game in any version, including the current
                // version when only its pack.json hash changed.
                foreach (Rec r0 in _pk)
                    if (r0.Name == game && r0.Bad == null) { have = r0; break; }
                string lastWhy;
                if (_packLastWhy.TryGetValue(game, out lastWhy) && lastWhy != null)
                { r.State = "bad"; r.Label = have != null ? have.Label : null; r.Why = lastWhy; return r; }
                if (have != null) { r.State = "update"; r.Label = have.Label; return r; }
                r.State = "none";
                return r;
            }
        }

        /// <summary>
        /// The result of the game data check for an installed pack. It is cached for
        /// <see cref="PrepStatusTtlMs"/>, and a check that takes longer than
        /// <see cref="PrepStatusWaitMs"/> leaves the status as it was.
        /// </summary>
        private GamePrepState PrepVerdict(string game)
        {
            // Games without a preparation step, or whose lookup throws, get no verdict and keep
            // their record state.
            IGamePrep prep;
            try { prep = GamePrep.For(game, _ctx); }
            catch (Exception) { prep = null; }
            if (prep == null) return null;
            // TickCount is in milliseconds and wraps. A cached result counts only for a
            // non-negative difference below the lifetime: stored at 1000 and asked at 2500 is 1500
            // ms, under 2000, so it is reused.
            long now = Environment.TickCount;
            lock (_prepSeenGate)
            {
                KeyValuePair<long, GamePrepState> seen;
                if (_prepSeen.TryGetValue(game, out seen)
                    && now - seen.Key >= 0 && now - seen.Key < PrepStatusTtlMs)
                    return seen.Value;
            }
            // The verdict stays null when the pack is not installed, the check is slow or it
            // throws. A null result is cached too, so for the lifetime the pack simply stays
            // ready.
            GamePrepState verdict = null;
            try
            {
                InstalledPack ip = InstalledPack(game);
                if (ip != null)
                {
                    // The check gets no cancellation token, so after a timeout it keeps running in
                    // the background and its result is dropped.
                    Task<GamePrepState> t = prep.CheckAsync(ip, CancellationToken.None);
                    // Wait blocks the calling thread, so a status request can take up to
                    // PrepStatusWaitMs.
                    if (t.Wait(PrepStatusWaitMs)) verdict = t.Result;
                    else Log.Warn("packs: the game data check of {0} took too long; status left as it was",
                        game);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("packs: the game data check of {0} failed ({1})", game,
                    ex is AggregateException && ex.InnerException != null
                        ? ex.InnerException.GetType().Name : ex.GetType().Name);
            }
            // The time stored is taken after the check, so the lifetime counts from when the
            // result came in.
            lock (_prepSeenGate)
                _prepSeen[game] = new KeyValuePair<long, GamePrepState>(Environment.TickCount, verdict);
            return verdict;
        }

        /// <summary>Drops the cached game data check result of a game.</summary>
        internal void ForgetPrepVerdict(string game)
        {
            // A null game becomes "", so it removes nothing instead of throwing.
            lock (_prepSeenGate) _prepSeen.Remove(game ?? "");
        }

        public IList<PackInfo> PackStatusAll()
        {
            List<PackInfo> r = new List<PackInfo>();
            // One status per game in RpcArgs.Games order; each ready game may run its game data
            // check.
            foreach (string g in RpcArgs.Games) r.Add(PackStatus(g));
            return r;
        }

        // --------------------------------------------------- progress events

        /// <summary>
        /// Progress events are throttled per kind; a final event is sent right away.
        /// </summary>
        private void EmitRuntime(bool final)
        {
            // The throttle gets a builder, not a status, so the status is built by EventThrottle
            // rather than here.
            Func<object> build = () => RuntimeStatus().ToBridge();
            if (final) { _rtEvents.Flush(build); return; }
            _rtEvents.Post(build);
        }

        private void EmitPack(string game, bool final)
        {
            EventThrottle t;
            // The throttle for a game is made on its first event under _gate and reused after
            // that.
            lock (_gate)
                if (!_packEvents.TryGetValue(game, out t))
                { t = new EventThrottle(d => _ctx.Emit("packs", d), LocalConfig.EventThrottleMs); _packEvents[game] = t; }
            Func<object> build = () => PackStatus(game).ToBridge();
            if (final) { t.Flush(build); return; }
            t.Post(build);
        }

        // ------------------------------------------------------------ runtime

        /// <summary>
        /// Makes sure the whole runtime set is installed. A call while the set is already being
        /// installed joins that operation.
        /// </summary>
        public Task<RuntimeInfo> EnsureRuntimeSetAsync(IProgress<StoreProgress> progress, CancellationToken ct)
        {
            // Checking and starting under _gate means two callers cannot both start an operation.
            // A joining caller's token only cancels its own wait.
            lock (_gate)
            {
                if (_rtTask != null) return Join(_rtTask, ct);
                RuntimeOp op = new RuntimeOp();
                // The op is linked to the first caller's token, so that caller or CancelRuntime
                // can stop it for everyone; later joiners cannot.
                op.Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _rtOp = op;
                // The first await in RunRuntimeSetAsync is Task.Yield, so no work runs on this
                // thread while _gate is held, and _rtTask is stored before the task can finish and
                // clear it.
                _rtTask = RunRuntimeSetAsync(op, progress);
                return _rtTask;
            }
        }

        public void CancelRuntime()
        {
            RuntimeOp op;
            lock (_gate) op = _rtOp;
            if (op != null)
            {
                // The operation may finish and dispose its source between reading _rtOp and this
                // call; that case is ignored.
                try { op.Cts.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        private async Task<RuntimeInfo> RunRuntimeSetAsync(RuntimeOp op, IProgress<StoreProgress> progress)
        {
            await Task.Yield();
            Exception err = null;
            try { await DoRuntimeSetAsync(op, progress).ConfigureAwait(false); }
            catch (Exception ex) { err = ex; }
            lock (_gate)
            {
                _rtOp = null;
                _rtTask = null;
                // Success clears the last failure. A local_runtime error stores its reason, or
                // null if RuntimeInfo.Whys does not know it. Other errors, such as cancellation,
                // offline or no space, leave the earlier reason.
                BridgeError be = err as BridgeError;
                if (err == null) _rtLastWhy = null;
                else if (be != null && be.Code == "local_runtime") _rtLastWhy = WhyOf(be, RuntimeInfo.Whys);
            }
            // The source is disposed only after _rtOp is cleared, so later CancelRuntime calls no
            // longer find it.
            op.Cts.Dispose();
            // The final event goes out after the state is cleared, so it shows the resting status
            // rather than the operation.
            EmitRuntime(true);
            if (err != null)
            {
                // Cancellation is rethrown as a plain OperationCanceledException without the
                // linked token; any other error is rethrown with its original stack.
                if (err is OperationCanceledException) throw new OperationCanceledException();
                ExceptionDispatchInfo.Capture(err).Throw();
            }
            return RuntimeStatus();
        }

        private async Task DoRuntimeSetAsync(RuntimeOp op, IProgress<StoreProgress> progress)
        {
            CancellationToken ct = op.Cts.Token;
            EmitRuntime(false);
            // Works on a freshly refreshed index; an index failure ends the operation with that
            // error.
            IndexDoc doc = await _index.RefreshAsync(ct).ConfigureAwait(false);
            List<string> missing;
            List<RuntimeEntry> set = RuntimeSet(doc, out missing);
            // An empty set, a missing ref or any entry that needs a newer client ends the
            // operation before anything is downloaded.
            if (set.Count == 0 || missing.Count > 0) throw RuntimeErr("missing");
            foreach (RuntimeEntry e in set)
                if (SignedIndex.CompareVersion(ClientVersion, e.MinClient) < 0) throw RuntimeErr("version");
            List<RuntimeEntry> todo = new List<RuntimeEntry>();
            lock (_gate)
                foreach (RuntimeEntry e in set)
                {
                    Rec rec = FindRtLocked(e.Name, e.Version);
                    // A version is fetched again when it has no record, a changed files.json hash,
                    // a bad mark, or its folder is gone.
                    if (rec == null || rec.Sha != e.FilesJsonSha256 || rec.Bad != null
                        || !Directory.Exists(RuntimeDir(e.Name, e.Version)))
                        todo.Add(e);
                }
            long need = 0;
            long total = 0;
            foreach (RuntimeEntry e in todo)
            {
                total += e.File.Size;
                // Need is the bytes still to download plus the unpacked size. An archive of 100
                // MiB with 40 MiB already in its .part and 300 MiB unpacked needs 360 MiB, so
                // CheckSpace asks for 424 MiB free.
                need += Math.Max(0, e.File.Size - PartBytes(e.File)) + e.UnpackedSize;
            }
            // With nothing to install no space is asked for, and the loop below does no work.
            if (todo.Count > 0) CheckSpace(need);
            lock (_gate)
            {
                op.Total = total;
                op.Got = 0;
                op.State = "downloading";
            }
            EmitRuntime(false);
            long done = 0;
            foreach (RuntimeEntry e in todo)
            {
                // Download progress covers the whole set: entries already done count at full
                // archive size. With a 50 MiB kernel finished and pyrt at 10 MiB, Got is 60 MiB of
                // Total.
                long baseGot = done;
                await InstallRuntimeAsync(e, (stage, got, tot) =>
                {
                    lock (_gate)
                    {
                        // Every stage other than download shows as verifying, and Got keeps its
                        // last download value.
                        op.State = stage == "download" ? "downloading" : "verifying";
                        if (stage == "download") op.Got = baseGot + got;
                    }
                    if (progress != null)
                        progress.Report(new StoreProgress(stage,
                            stage == "download" ? baseGot + got : got,
                            stage == "download" ? total : tot));
                    EmitRuntime(false);
                }, ct).ConfigureAwait(false);
                done += e.File.Size;
            }
            // A failed eviction is only logged; the set install still counts as a success.
            try { Evict(); }
            catch (Exception ex) { Log.Warn("packs: evict failed ({0})", ex.GetType().Name); }
        }

        /// <summary>Makes sure one runtime component version is installed and returns its folder.</summary>
        public async Task<string> EnsureRuntimeAsync(string name, string version,
            IProgress<StoreProgress> progress, CancellationToken ct)
        {
            IndexDoc doc = _index.Cached();
            // Uses the cached index when there is one and refreshes only when there is none.
            if (doc == null) doc = await _index.RefreshAsync(ct).ConfigureAwait(false);
            RuntimeEntry e = doc.FindRuntime(name, version);
            if (e == null) throw RuntimeErr("missing");
            if (SignedIndex.CompareVersion(ClientVersion, e.MinClient) < 0) throw RuntimeErr("version");
            bool have;
            lock (_gate)
            {
                Rec rec = FindRtLocked(name, version);
                have = rec != null && rec.Sha == e.FilesJsonSha256 && rec.Bad == null
                    && Directory.Exists(RuntimeDir(name, version));
            }
            // Space is checked only when the version is not installed; InstallRuntimeAsync checks
            // again under the component lock and returns early if another caller finished it
            // meanwhile.
            if (!have) CheckSpace(Math.Max(0, e.File.Size - PartBytes(e.File)) + e.UnpackedSize);
            return await InstallRuntimeAsync(e, (stage, got, tot) =>
            {
                if (progress != null) progress.Report(new StoreProgress(stage, got, tot));
            }, ct).ConfigureAwait(false);
        }

        private async Task<string> InstallRuntimeAsync(RuntimeEntry e, Action<string, long, long> report,
            CancellationToken ct)
        {
            // The lock key is the ref, so the set operation and pack operations installing the
            // same version take turns; waiting for it can be cancelled.
            SemaphoreSlim one = ComponentLock("rt:" + e.Ref);
            await one.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string dir = RuntimeDir(e.Name, e.Version);
                lock (_gate)
                {
                    Rec rec = FindRtLocked(e.Name, e.Version);
                    // Checked again after the lock is taken, because the caller that held it may
                    // have just installed this version.
                    if (rec != null && rec.Sha == e.FilesJsonSha256 && rec.Bad == null && Directory.Exists(dir))
                        return dir;
                }
                // A download failure leaves the .part file for the next try; the catch below only
                // covers steps after the download.
                string zip = await DownloadAsync(e.File, "local_runtime",
                    got => report("download", got, e.File.Size), ct).ConfigureAwait(false);
                report("verify", 0, 0);
                // Eight random hex characters keep temporary folders apart; CleanLeftovers deletes
                // unrecorded ".new-" folders when nothing is running.
                string tmp = dir + ".new-" + Hex8();
                try
                {
                    Extract(zip, tmp, RuntimeLimits(), "local_runtime");
                    report("extract", 0, 0);
                    string fj = SafePath.Under(tmp, "files.json");
                    if (!File.Exists(fj)) throw RuntimeErr("hash");
                    byte[] raw = File.ReadAllBytes(fj);
                    // files.json is matched byte for byte against the index before it is parsed; a
                    // missing file also counts as "hash".
                    if (Sha256Hex(raw) != e.FilesJsonSha256) throw RuntimeErr("hash");
                    ComponentFiles files;
                    try { files = ComponentFiles.Parse(raw); }
                    catch (FormatException fx)
                    {
                        Log.Warn("packs: {0}: {1}", e.Ref, fx.Message);
                        throw RuntimeErr("hash");
                    }
                    // files.json must describe the same component and version as the index entry.
                    if (files.Name != e.Name || files.Version != e.Version) throw RuntimeErr("hash");
                    // Every listed file is hashed, files.json itself must be present, and any
                    // extra file, case difference or reparse point fails the install.
                    if (CompareTree(tmp, ToWant(files), "files.json", true, "install " + e.Ref) != null)
                        throw RuntimeErr("hash");
                    // The pairs come from the index entry and are checked in the temporary folder,
                    // before anything is moved.
                    foreach (IndexAuthenticode a in e.Authenticode)
                    {
                        string why;
                        if (!Authenticode.Check(SafePath.Under(tmp, a.File), a.Subject, out why))
                        {
                            Log.Warn("packs: {0}: Authenticode of one listed file failed ({1})", e.Ref, why);
                            throw RuntimeErr("authenticode");
                        }
                    }
                    report("install", 0, 0);
                    // The folder is moved into place only after every check passed.
                    MoveIntoPlace(tmp, dir);
                }
                catch
                {
                    // Any failure after the download removes the temporary folder and the archive,
                    // so the next try downloads from scratch.
                    SafeDelete(tmp);
                    TryDeleteFile(zip);
                    throw;
                }
                TryDeleteFile(zip);
                lock (_gate)
                {
                    LoadLocked();
                    // Any older record of the same version is replaced, which also drops a bad
                    // mark.
                    _rt.RemoveAll(x => x.Name == e.Name && x.Version == e.Version);
                    Rec r = new Rec();
                    r.Name = e.Name;
                    r.Version = e.Version;
                    r.Sha = e.FilesJsonSha256;
                    r.Label = e.Label;
                    r.At = SignedIndex.Iso(Now());
                    r.Auth.AddRange(e.Authenticode);
                    _rt.Add(r);
                    SaveLocked();
                    // Authenticode was just checked, so CheckComponent skips it for this version
                    // in this process.
                    _authChecked[e.Ref] = true;
                    // Hash memos of files under this folder are dropped, so the next preflight
                    // hashes the new files.
                    ClearMemoLocked(dir);
                }
                Log.Write("packs: component {0} installed", e.Ref);
                return dir;
            }
            finally
            {
                one.Release();
            }
        }

        // --------------------------------------------------------------- packs

        /// <summary>
        /// Makes sure the current pack of a game is installed, healthy and its game data
        /// prepared. A call while the game is already being prepared joins that operation.
        /// </summary>
        public Task<InstalledPack> EnsurePackAsync(string game, IProgress<StoreProgress> progress, CancellationToken ct)
        {
            // The game must be one of RpcArgs.Games; this is checked before taking the lock.
            if (game == null || Array.IndexOf(RpcArgs.Games, game) < 0) throw BridgeError.BadArgs("game");
            lock (_gate)
            {
                Task<InstalledPack> t;
                if (_packTasks.TryGetValue(game, out t)) return Join(t, ct);
                PackOp op = new PackOp();
                op.Game = game;
                op.Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The PackOp starts in state "downloading" and is in _packOps before the task
                // runs, so PackStatus reports the operation at once.
                _packOps[game] = op;
                t = RunPackAsync(op, progress);
                _packTasks[game] = t;
                return t;
            }
        }

        public bool PackBusy(string game)
        {
            lock (_gate) return _packOps.ContainsKey(game ?? "");
        }

        public void CancelPack(string game)
        {
            PackOp op;
            lock (_gate) _packOps.TryGetValue(game ?? "", out op);
            if (op != null)
            {
                try { op.Cts.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        private async Task<InstalledPack> RunPackAsync(PackOp op, IProgress<StoreProgress> progress)
        {
            await Task.Yield();
            Exception err = null;
            InstalledPack result = null;
            try { result = await DoPackAsync(op, progress).ConfigureAwait(false); }
            catch (Exception ex) { err = ex; }
            lock (_gate)
            {
                _packOps.Remove(op.Game);
                _packTasks.Remove(op.Game);
                BridgeError be = err as BridgeError;
                // Same bookkeeping as RunRuntimeSetAsync, per game: success clears the last
                // failure and a local_pack error stores its reason.
                if (err == null) _packLastWhy.Remove(op.Game);
                else if (be != null && be.Code == "local_pack") _packLastWhy[op.Game] = WhyOf(be, PackInfo.Whys);
            }
            // The cached game data verdict is dropped, so the next PackStatus runs a fresh check
            // after install or preparation.
            ForgetPrepVerdict(op.Game);
            op.Cts.Dispose();
            EmitPack(op.Game, true);
            if (err != null)
            {
                if (err is OperationCanceledException) throw new OperationCanceledException();
                ExceptionDispatchInfo.Capture(err).Throw();
            }
            return result;
        }

        private async Task<InstalledPack> DoPackAsync(PackOp op, IProgress<StoreProgress> progress)
        {
            CancellationToken ct = op.Cts.Token;
            string game = op.Game;
            EmitPack(game, false);
            IndexDoc doc;
            // The index is refreshed only when older than an hour. Its local_runtime failures
            // become pack reasons: "version" turns into "outdated", "missing" into "not_offered",
            // and anything else into "sig".
            try { doc = await _index.RefreshIfOlderAsync(TimeSpan.FromHours(1), ct).ConfigureAwait(false); }
            catch (BridgeError be)
            {
                if (be.Code != "local_runtime") throw;
                string w = WhyOf(be, RuntimeInfo.Whys);
                throw PackErr(w == "version" ? "outdated" : w == "missing" ? "not_offered" : "sig");
            }
            PackEntry cur = doc.Current(game);
            if (cur == null) throw PackErr("not_offered");
            if (SignedIndex.CompareVersion(ClientVersion, cur.MinClient) < 0) throw PackErr("outdated");
            // Each required ref must be in the index. An installed, matching, good version is used
            // as is; a missing set component fails the pack; any other component is installed here
            // without progress reports.
            foreach (string rq in cur.Requires)
            {
                string name = rq.Substring(0, rq.IndexOf('@'));
                string version = rq.Substring(rq.IndexOf('@') + 1);
                RuntimeEntry re = doc.FindRuntime(name, version);
                if (re == null) throw PackErr("missing");
                bool have;
                lock (_gate)
                {
                    Rec rec = FindRtLocked(name, version);
                    have = rec != null && rec.Sha == re.FilesJsonSha256 && rec.Bad == null
                        && Directory.Exists(RuntimeDir(name, version));
                }
                if (have) continue;
                if (Array.IndexOf(RuntimeSetNames, name) >= 0) throw PackErr("missing");
                try { await EnsureRuntimeAsync(name, version, null, ct).ConfigureAwait(false); }
                catch (BridgeError be)
                {
                    if (be.Code != "local_runtime") throw;
                    string w = WhyOf(be, RuntimeInfo.Whys);
                    // Only hash, unzip, sig and missing keep their reason; every other component
                    // failure is reported as "download". Errors with other codes, such as offline
                    // or no space, pass through unchanged.
                    throw PackErr(w == "hash" || w == "unzip" || w == "sig" || w == "missing" ? w : "download");
                }
            }
            string dir = PackDir(game, cur.Version);
            bool install;
            lock (_gate)
            {
                Rec rec = FindPkLocked(game, cur.Version);
                // Same test as for components: no record, a changed pack.json hash, a bad mark, or
                // a missing folder means install.
                install = rec == null || rec.Sha != cur.PackJsonSha256 || rec.Bad != null || !Directory.Exists(dir);
            }
            if (install)
            {
                CheckSpace(Math.Max(0, cur.File.Size - PartBytes(cur.File)) + cur.UnpackedSize);
                await InstallPackAsync(cur, op, progress, ct).ConfigureAwait(false);
            }
            // Reads the installed pack back, checking pack.json and runtime.json hashes again;
            // null here is reported as "hash".
            InstalledPack ip = InstalledPack(game);
            if (ip == null) throw PackErr("hash");
            // Games without a preparation step skip straight to eviction.
            IGamePrep prep = GamePrep.For(game, _ctx);
            if (prep != null)
            {
                lock (_gate)
                {
                    // The state is set to preparing at stage "locate" before the check, so status
                    // shows preparation while the game is being found.
                    op.State = "preparing";
                    op.Stage = "locate";
                    op.Got = 0;
                    op.Total = 0;
                }
                EmitPack(game, false);
                GamePrepState st = await prep.CheckAsync(ip, ct).ConfigureAwait(false);
                // Only "needs_prepare" leads to EnsureAsync; any end state other than "ready"
                // fails with its reason if PackInfo.Whys knows it, otherwise "prepare".
                if (st != null && st.State == "needs_prepare")
                {
                    IProgress<StoreProgress> sp = new FenviZa.Client.Net.SyncProgress<StoreProgress>(p =>
                    {
                        if (p == null) return;
                        lock (_gate)
                        {
                            op.State = "preparing";
                            // A stage outside PackInfo.Stages keeps the previous stage, and
                            // negative counts are shown as 0.
                            if (p.Stage != null && Array.IndexOf(PackInfo.Stages, p.Stage) >= 0) op.Stage = p.Stage;
                            op.Got = Math.Max(0, p.Got);
                            op.Total = Math.Max(0, p.Total);
                        }
                        if (progress != null) progress.Report(p);
                        EmitPack(game, false);
                    });
                    st = await prep.EnsureAsync(ip, sp, ct).ConfigureAwait(false);
                }
                if (st == null || st.State != "ready")
                {
                    string w = st == null ? null : st.Why;
                    throw PackErr(w != null && Array.IndexOf(PackInfo.Whys, w) >= 0 ? w : "prepare");
                }
            }
            // Eviction runs only after a successful operation; its failure is only logged.
            try { Evict(); }
            catch (Exception ex) { Log.Warn("packs: evict failed ({0})", ex.GetType().Name); }
            return ip;
        }

        private async Task InstallPackAsync(PackEntry cur, PackOp op, IProgress<StoreProgress> progress,
            CancellationToken ct)
        {
            string game = cur.Game;
            // One install per game version at a time, shared with any other operation on the same
            // version.
            SemaphoreSlim one = ComponentLock("pk:" + game + "@" + cur.Version);
            await one.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                lock (_gate)
                {
                    // Progress restarts at zero with the archive size as total.
                    op.State = "downloading";
                    op.Got = 0;
                    op.Total = cur.File.Size;
                }
                EmitPack(game, false);
                string zip = await DownloadAsync(cur.File, "local_pack", got =>
                {
                    lock (_gate) op.Got = got;
                    if (progress != null) progress.Report(new StoreProgress("download", got, cur.File.Size));
                    EmitPack(game, false);
                }, ct).ConfigureAwait(false);
                lock (_gate)
                {
                    op.State = "verifying";
                    op.Got = 0;
                    op.Total = 0;
                }
                EmitPack(game, false);
                if (progress != null) progress.Report(new StoreProgress("verify", 0, 0));
                string dir = PackDir(game, cur.Version);
                // The temporary folder sits next to the final one, so the move stays within the
                // packs folder.
                string tmp = dir + ".new-" + Hex8();
                PackManifest man;
                RuntimeJson rt;
                try
                {
                    Extract(zip, tmp, PackLimits(), "local_pack");
                    if (progress != null) progress.Report(new StoreProgress("extract", 0, 0));
                    string pj = SafePath.Under(tmp, "pack.json");
                    if (!File.Exists(pj)) throw PackErr("hash");
                    byte[] raw = File.ReadAllBytes(pj);
                    // pack.json is matched byte for byte against the index before it is parsed.
                    if (Sha256Hex(raw) != cur.PackJsonSha256) throw PackErr("hash");
                    try { man = PackManifest.Parse(raw); }
                    catch (FormatException fx)
                    {
                        Log.Warn("packs: pack.json of {0}: {1}", game, fx.Message);
                        throw PackErr("hash");
                    }
                    // The manifest must name this game and version and require the same refs as
                    // the index, in any order: ["kernel@2","pyrt@3"] matches
                    // ["pyrt@3","kernel@2"].
                    if (man.Game != game || man.Version != cur.Version || !SameSet(man.Requires, cur.Requires))
                        throw PackErr("hash");
                    Dictionary<string, Want> want = new Dictionary<string, Want>(StringComparer.OrdinalIgnoreCase);
                    // Only client files are expected, so a file listed as not for the client but
                    // present in the archive fails as an extra file.
                    foreach (PackFile pf in man.Files)
                        if (pf.IsClient) want[pf.Path] = new Want(pf.Path, pf.Size, pf.Sha256);
                    if (CompareTree(tmp, want, "pack.json", true, "install " + game) != null) throw PackErr("hash");
                    PackFile rf = man.Find("runtime.json");
                    // runtime.json must be listed under exactly that name and be a client file; it
                    // was already hashed by CompareTree.
                    if (rf == null || !rf.IsClient || rf.Path != "runtime.json") throw PackErr("bad_runtime");
                    try { rt = RuntimeJson.Parse(File.ReadAllBytes(SafePath.Under(tmp, "runtime.json"))); }
                    catch (FormatException fx)
                    {
                        Log.Warn("packs: runtime.json of {0}: {1}", game, fx.Message);
                        throw PackErr("bad_runtime");
                    }
                    if (rt.Game != game) throw PackErr("bad_runtime");
                    // The expansion uses the final folder and a fixed job path and its result is
                    // dropped. Any exception from it goes to the catch below, which removes the
                    // temporary folder and archive.
                    CommandEnv.Expand(rt, ExpandFor(game, dir, man.Requires, PlaceholderJob(), true));
                    if (progress != null) progress.Report(new StoreProgress("install", 0, 0));
                    MoveIntoPlace(tmp, dir);
                }
                catch
                {
                    SafeDelete(tmp);
                    TryDeleteFile(zip);
                    throw;
                }
                TryDeleteFile(zip);
                lock (_gate)
                {
                    LoadLocked();
                    _pk.RemoveAll(x => x.Name == game && x.Version == cur.Version);
                    Rec r = new Rec();
                    r.Name = game;
                    r.Version = cur.Version;
                    r.Sha = cur.PackJsonSha256;
                    r.PackRef = cur.PackRef;
                    r.Label = cur.Label;
                    r.At = SignedIndex.Iso(Now());
                    // The record is written with the bad mark "health", so InstalledPack and
                    // PackStatus treat the pack as not ready until the check clears it.
                    r.Bad = "health";
                    _pk.Add(r);
                    SaveLocked();
                    _parsed.Remove(dir);
                }
                Log.Write("packs: pack {0}@{1} installed; health check pending", game, cur.Version);
                // The health total is the number of health commands.
                if (progress != null) progress.Report(new StoreProgress("health", 0, rt.Health.Count));
                bool ok;
                // On cancellation the record is removed, so the pack does not count as installed;
                // the folder stays until the next install replaces it.
                try { ok = await HealthAsync(game, dir, rt, man.Requires, ct).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    ForgetPackRecord(game, cur.Version);
                    Log.Write("packs: health check of {0}@{1} cancelled; the pack is not registered",
                        game, cur.Version);
                    throw;
                }
                // A failed check leaves the record marked "health", which PackStatus shows as bad.
                if (!ok)
                {
                    Log.Warn("packs: pack {0}@{1} marked bad (health)", game, cur.Version);
                    throw PackErr("health");
                }
                ClearPackBad(game, cur.Version, "health");
            }
            finally
            {
                one.Release();
            }
        }

        /// <summary>
        /// The installed current pack of a game, or null when it is missing, bad or does not
        /// match its record. The parsed copy is cached per folder.
        /// </summary>
        public InstalledPack InstalledPack(string game)
        {
            // Uses the current entry of the index's cached state; without one the pack counts as
            // not installed.
            PackEntry cur = _index.Current(game);
            if (cur == null) return null;
            string dir = PackDir(game, cur.Version);
            Rec rec;
            lock (_gate)
            {
                rec = FindPkLocked(game, cur.Version);
                if (rec == null || rec.Sha != cur.PackJsonSha256 || rec.Bad != null || !Directory.Exists(dir))
                    return null;
                InstalledPack seen;
                // The cached parse is reused as long as it was built from the same pack.json hash.
                if (_parsed.TryGetValue(dir, out seen) && seen.PackJsonSha256 == rec.Sha) return seen;
            }
            try
            {
                // Files are read outside _gate; a pack.json that no longer matches its record
                // marks the pack bad.
                byte[] raw = File.ReadAllBytes(SafePath.Under(dir, "pack.json"));
                if (Sha256Hex(raw) != rec.Sha)
                {
                    MarkPackBad(game, cur.Version, "hash");
                    return null;
                }
                InstalledPack ip = new InstalledPack();
                ip.Game = game;
                ip.Version = cur.Version;
                ip.PackRef = cur.PackRef;
                ip.Label = cur.Label;
                ip.Dir = dir;
                ip.PackJsonSha256 = rec.Sha;
                ip.Manifest = PackManifest.Parse(raw);
                byte[] rtRaw = File.ReadAllBytes(SafePath.Under(dir, "runtime.json"));
                PackFile rf = ip.Manifest.Find("runtime.json");
                // runtime.json is checked against its hash in pack.json on every uncached read.
                if (rf == null || !rf.IsClient || rf.Sha256 == null || Sha256Hex(rtRaw) != rf.Sha256)
                {
                    Log.Warn("packs: runtime.json of the installed {0} pack does not match pack.json", game);
                    MarkPackBad(game, cur.Version, "hash");
                    return null;
                }
                ip.Runtime = RuntimeJson.Parse(rtRaw);
                // Only a fully checked pack goes into the cache.
                lock (_gate) _parsed[dir] = ip;
                return ip;
            }
            catch (Exception ex)
            {
                // Any read or parse error, such as a missing file, marks the version bad with
                // "hash".
                Log.Warn("packs: installed pack {0} unreadable ({1})", game, ex.GetType().Name);
                MarkPackBad(game, cur.Version, "hash");
                return null;
            }
        }

        /// <summary>Keeps a pack version from being removed until the returned lease is disposed.</summary>
        public IDisposable UsePack(string game, string version)
        {
            string key = game + "@" + version;
            lock (_gate)
            {
                int n;
                // A missing key reads as 0, so the first lease sets the count to 1.
                _packUses.TryGetValue(key, out n);
                _packUses[key] = n + 1;
            }
            // Disposing the lease lowers the count once; at the last lease the key is removed, and
            // Evict may remove the version again.
            return new Lease(() =>
            {
                lock (_gate)
                {
                    int n;
                    if (_packUses.TryGetValue(key, out n))
                    {
                        if (n <= 1) _packUses.Remove(key);
                        else _packUses[key] = n - 1;
                    }
                }
            });
        }

        public ExpandContext ExpandFor(string game, string packDir, IList<string> requires, string job, bool placeholders)
        {
            ExpandContext c = new ExpandContext();
            c.Root = Root;
            c.Job = job;
            c.Pack = packDir;
            c.CodexHome = KernelHome;
            // Each "name@version" ref maps name to its component folder. Refs without '@' or
            // starting with it are skipped, and a later ref with the same name replaces an earlier
            // one.
            if (requires != null)
                foreach (string rq in requires)
                {
                    int at = rq.IndexOf('@');
                    if (at > 0) c.Runtimes[rq.Substring(0, at)] = RuntimeDir(rq.Substring(0, at), rq.Substring(at + 1));
                }
            // Game folders come from the game's preparation step when it has one.
            IGamePrep prep = GamePrep.For(game, _ctx);
            if (prep != null)
            {
                c.GameRoot = prep.GameRoot;
                c.GameData = prep.GameDataDir;
                c.Staging = prep.StagingDir;
                // With placeholders set, empty game folders are filled with fixed paths under
                // gamedata/<game>, so expansion can go ahead before the game is found.
                if (placeholders)
                {
                    if (string.IsNullOrEmpty(c.GameRoot)) c.GameRoot = SafePath.Under(Root, "gamedata", game, "_game-root");
                    if (string.IsNullOrEmpty(c.GameData)) c.GameData = SafePath.Under(Root, "gamedata", game, "_check");
                    if (string.IsNullOrEmpty(c.Staging)) c.Staging = SafePath.Under(Root, "gamedata", game, "_staging");
                }
            }
            return c;
        }

        private string PlaceholderJob()
        {
            // A fixed job folder used only for the install-time expansion; nothing here creates
            // it.
            return SafePath.Under(Root, "work", "00000000000000000000000000000000");
        }

        // -------------------------------------------------------------- health

        /// <summary>
        /// Runs every health command of a pack in a scratch job folder. The required components
        /// are checked and held open for the whole run.
        /// </summary>
        private async Task<bool> HealthAsync(string game, string packDir, RuntimeJson rt, IList<string> requires,
            CancellationToken ct)
        {
            // A pack with no health commands passes without starting anything.
            if (rt.Health.Count == 0) return true;
            // A fresh scratch job under work, with its own tmp folder; the finally below deletes
            // it whether the check passes or fails.
            string job = SafePath.Under(Root, "work", "_probe-" + Hex8());
            string tmp = SafePath.Under(job, "tmp");
            Directory.CreateDirectory(tmp);
            PreflightHold hold = null;
            try
            {
                // This expansion uses the real scratch job and no fixed game folders.
                Expanded x = CommandEnv.Expand(rt, ExpandFor(game, packDir, requires, job, false));
                string why;
                // The components are checked first and stay held while every command runs. A
                // failed component is marked bad inside Preflight, and the pack keeps its "health"
                // mark.
                if (!Preflight(requires, out why, out hold))
                {
                    Log.Warn("packs: health check of {0} not run: a component failed its check ({1})", game, why);
                    return false;
                }
                // Commands run in the order runtime.json lists them; the first failure stops the
                // run.
                for (int i = 0; i < x.HealthArgv.Count; i++)
                {
                    bool ok = await RunHealthOneAsync(x.HealthArgv[i], x.HealthExpect[i], x.HealthTimeoutS[i],
                        packDir, tmp, x, ct).ConfigureAwait(false);
                    if (!ok)
                    {
                        Log.Warn("packs: health check {0} of {1} failed", i + 1, game);
                        return false;
                    }
                }
                Log.Write("packs: health check of {0} passed ({1} item(s))", game, x.HealthArgv.Count);
                return true;
            }
            finally
            {
                if (hold != null) hold.Dispose();
                SafeDelete(job);
            }
        }

        /// <summary>
        /// Runs one health command in the sandbox; it passes when the last non-empty line it
        /// writes equals <paramref name="expect"/>.
        /// </summary>
        private async Task<bool> RunHealthOneAsync(IList<string> argv, string expect, int timeoutS, string cwd,
            string tmp, Expanded x, CancellationToken ct)
        {
            // The program must exist as a file before any process is started.
            if (argv.Count == 0 || !File.Exists(argv[0])) return false;
            KernelLaunch launch = new KernelLaunch();
            launch.Exe = argv[0];
            launch.Args = new List<string>();
            for (int i = 1; i < argv.Count; i++) launch.Args.Add(argv[i]);
            launch.Cwd = cwd;
            launch.KernelHome = KernelHome;
            launch.TempDir = tmp;
            launch.PathPrepend = new List<string>(x.PathPrepend);
            launch.Env = new List<KeyValuePair<string, string>>(x.Env);
            launch.Kind = KernelProcessKind.Sandbox;
            KernelProcess kp;
            // A process that cannot start fails the check instead of throwing.
            try { kp = KernelProcess.Start(launch); }
            catch (BridgeError) { return false; }
            catch (ArgumentException ex)
            {
                Log.Warn("packs: health check not started ({0})", ex.Message);
                return false;
            }
            // Cancelling kills the process; errors from Kill are ignored.
            using (kp)
            using (ct.Register(() => { try { kp.Kill("cancelled"); } catch { } }))
            {
                // Standard input is closed at once, so the command gets no input.
                kp.CloseStdin();
                string last = null;
                // Standard output is read on its own task. The last non-blank line is kept with
                // its trailing CR removed and cut to 4096 characters: output "ok\r\n\r\n" leaves
                // "ok".
                Task outTask = Task.Run(() =>
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(kp.Stdout, new UTF8Encoding(false), false))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                string t = line.TrimEnd('\r');
                                if (t.Trim().Length > 0) last = t.Length > 4096 ? t.Substring(0, 4096) : t;
                            }
                        }
                    }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                });
                // Standard error is read and discarded, so the process is not held up by a full
                // pipe.
                Task errTask = Task.Run(() =>
                {
                    try
                    {
                        byte[] buf = new byte[8192];
                        while (kp.Stderr.Read(buf, 0, buf.Length) > 0) { }
                    }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                });
                // The timeout is at least one second; a null code means the process had not
                // exited.
                int? code = await kp.WaitExitAsync(TimeSpan.FromSeconds(Math.Max(1, timeoutS))).ConfigureAwait(false);
                if (!code.HasValue)
                {
                    kp.Kill("health timeout");
                    // If the timeout came from a cancellation kill, the caller gets
                    // OperationCanceledException rather than a plain failure.
                    ct.ThrowIfCancellationRequested();
                    Log.Warn("packs: health check timed out after {0} s", timeoutS);
                    return false;
                }
                // Waits up to five seconds for both readers to finish, then calls Kill anyway. The
                // exit code is not compared.
                await Task.WhenAny(Task.WhenAll(outTask, errTask), Task.Delay(5000)).ConfigureAwait(false);
                kp.Kill("health done");
                ct.ThrowIfCancellationRequested();
                // Ordinal equality without trimming: expecting "ok" fails on " ok".
                return last != null && string.Equals(last, expect, StringComparison.Ordinal);
            }
        }

        // ----------------------------------------------------------- preflight

        /// <summary>
        /// Checks the required components and keeps them held until the next call or
        /// <see cref="ReleasePreflight"/>.
        /// </summary>
        public bool Preflight(IList<string> requires, out string why)
        {
            PreflightHold hold;
            // The new hold replaces the stored one; the old hold is disposed outside the lock.
            // After a failure nothing is stored, yet the old hold is still released.
            bool ok = Preflight(requires, out why, out hold);
            PreflightHold old;
            lock (_gate)
            {
                old = _lastHold;
                _lastHold = ok ? hold : null;
            }
            if (old != null) old.Dispose();
            return ok;
        }

        public void ReleasePreflight()
        {
            PreflightHold old;
            lock (_gate)
            {
                old = _lastHold;
                _lastHold = null;
            }
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Checks every required component; on success the executables stay open in
        /// <paramref name="hold"/>, on failure the hold is null.
        /// </summary>
        public bool Preflight(IList<string> requires, out string why, out PreflightHold hold)
        {
            why = null;
            // The hold is listed in _holds from the start, so eviction and RemoveRuntime treat the
            // runtime as in use during the check itself.
            hold = new PreflightHold(OnHoldDisposed);
            lock (_gate) _holds.Add(hold);
            bool ok = false;
            try
            {
                if (requires != null)
                    foreach (string rq in requires)
                    {
                        // A null ref, a ref without '@' or one that starts with '@' fails as
                        // "missing" without marking anything.
                        int at = rq == null ? -1 : rq.IndexOf('@');
                        if (at <= 0)
                        {
                            why = "missing";
                            return false;
                        }
                        string name = rq.Substring(0, at);
                        string version = rq.Substring(at + 1);
                        why = CheckComponent(name, version, hold);
                        if (why != null)
                        {
                            // Every reason except "missing" marks the component bad, so the next
                            // ensure installs it again.
                            if (why != "missing") MarkRuntimeBad(name, version, why);
                            return false;
                        }
                        // The ref is added only after its component passed.
                        hold.AddRef(rq);
                    }
                ok = true;
                return true;
            }
            finally
            {
                // On failure the hold is disposed, which closes the executables opened so far and
                // takes it off _holds through OnHoldDisposed.
                if (!ok)
                {
                    hold.Dispose();
                    hold = null;
                }
            }
        }

        private void OnHoldDisposed(PreflightHold h)
        {
            lock (_gate) _holds.Remove(h);
        }

        public bool RuntimeInUse
        {
            get { lock (_gate) return _holds.Count > 0; }
        }

        /// <summary>
        /// Checks one installed component: files.json against its record, the folder against
        /// files.json, and each executable by size and hash. A hash is remembered per file
        /// identity and taken again at least once a day or in full mode. Authenticode is checked
        /// once per version.
        /// </summary>
        private string CheckComponent(string name, string version, PreflightHold hold)
        {
            // Steps in order: record and folder, bad mark, files.json against the record, folder
            // by size, executables by size and hash, Authenticode, then the kernel's .sandbox-bin.
            // The first failure returns its reason.
            Rec rec;
            string dir = RuntimeDir(name, version);
            lock (_gate)
            {
                rec = FindRtLocked(name, version);
                if (rec == null || !Directory.Exists(dir)) return "missing";
                // A stored bad reason is returned without checking files; a reason outside
                // RuntimeInfo.Whys becomes "hash".
                if (rec.Bad != null) return Array.IndexOf(RuntimeInfo.Whys, rec.Bad) >= 0 ? rec.Bad : "hash";
            }
            string fj = SafePath.Under(dir, "files.json");
            ComponentFiles files;
            try
            {
                using (FileStream fs = new FileStream(fj, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A files.json larger than ComponentFiles.MaxBytes is refused before it is
                    // read.
                    if (fs.Length > ComponentFiles.MaxBytes) return "hash";
                    byte[] raw = new byte[fs.Length];
                    int n = 0;
                    // Read may return fewer bytes than asked, so it loops; a file that ends early
                    // fails as "hash".
                    while (n < raw.Length)
                    {
                        int k = fs.Read(raw, n, raw.Length - n);
                        if (k <= 0) break;
                        n += k;
                    }
                    if (n != raw.Length || Sha256Hex(raw) != rec.Sha) return "hash";
                    files = ComponentFiles.Parse(raw);
                }
            }
            catch (Exception) { return "hash"; }
            // The folder is compared by size only; hashes are reserved for the executables below.
            if (CompareTree(dir, ToWant(files), "files.json", false, "preflight " + name) != null) return "hash";
            LocalPreflightMode mode = LocalConfig.PreflightMode;
            string key = name + "@" + version;
            DateTime now = Now();
            bool full = mode == LocalPreflightMode.Full;
            lock (_gate)
            {
                DateTime last;
                // A version never hashed in full, or last hashed 24 hours or more ago, gets a full
                // pass. Last full pass at 08:00: at 07:59 the next day memos count, at 08:00
                // everything is hashed.
                if (!full && (!_lastFull.TryGetValue(key, out last) || now - last >= TimeSpan.FromHours(24)))
                    full = true;
            }
            foreach (ComponentFile f in files.Files)
            {
                if (!f.Exec) continue;
                string p = SafePath.Under(dir, f.Path);
                FileStream fs;
                try { fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 65536); }
                catch (Exception) { return "hash"; }
                // The stream joins the hold before its size is checked, so failures are closed by
                // disposing the hold, and passing files stay open.
                hold.Add(fs);
                if (fs.Length != f.Size) return "hash";
                FileId id;
                // Identity is size, last write time, file index and volume serial, read from the
                // open handle.
                bool haveId = GetId(fs, out id);
                bool known = false;
                // A memo counts only outside a full pass, when the identity could be read, and
                // when all five values match, including the expected hash from files.json, so a
                // new files.json forces a rehash.
                if (!full && haveId)
                    lock (_gate)
                    {
                        HashMemo m;
                        if (_hashMemo.TryGetValue(p, out m) && m.Size == id.Size && m.WriteTime == id.WriteTime
                            && m.FileId == id.Index && m.Volume == id.Volume && m.Sha == f.Sha256)
                            known = true;
                    }
                if (known) continue;
                string sha;
                try { sha = HashStream(fs); }
                catch (Exception) { return "hash"; }
                Interlocked.Increment(ref _hashCount);
                // A wrong hash drops the memo, so the file is hashed again next time.
                if (sha != f.Sha256)
                {
                    lock (_gate) _hashMemo.Remove(p);
                    return "hash";
                }
                if (haveId)
                {
                    HashMemo m = new HashMemo();
                    m.Size = id.Size;
                    m.WriteTime = id.WriteTime;
                    m.FileId = id.Index;
                    m.Volume = id.Volume;
                    m.Sha = sha;
                    lock (_gate) _hashMemo[p] = m;
                }
            }
            // The full-pass time is stored only when every executable passed, since any failure
            // has returned before this.
            if (full)
                lock (_gate) _lastFull[key] = now;
            bool authDone;
            lock (_gate) authDone = _authChecked.ContainsKey(key);
            if (!authDone)
            {
                // The pairs come from the stored record, not from the index.
                foreach (IndexAuthenticode a in rec.Auth)
                {
                    string why;
                    if (!Authenticode.Check(SafePath.Under(dir, a.File), a.Subject, out why))
                    {
                        Log.Warn("packs: {0}: Authenticode of one listed file failed ({1})", key, why);
                        return "authenticode";
                    }
                }
                lock (_gate) _authChecked[key] = true;
            }
            // Only a passing kernel version triggers the cleanup of .sandbox-bin.
            if (name == "kernel") CleanSandboxBin(files);
            return null;
        }

        public bool CheckAuthenticode(string name, string version, out string why)
        {
            // Unlike CheckComponent, this checks every pair on each call and does not set
            // _authChecked. A failure marks the version bad; a missing version is not marked.
            why = null;
            Rec rec;
            lock (_gate) rec = FindRtLocked(name, version);
            string dir = RuntimeDir(name, version);
            if (rec == null || !Directory.Exists(dir))
            {
                why = "missing";
                return false;
            }
            foreach (IndexAuthenticode a in rec.Auth)
            {
                string detail;
                if (!Authenticode.Check(SafePath.Under(dir, a.File), a.Subject, out detail))
                {
                    why = "authenticode";
                    MarkRuntimeBad(name, version, why);
                    return false;
                }
            }
            return true;
        }

        public int CleanSandboxBin(string kernelVersion)
        {
            Rec k = null;
            // With no version given, the first kernel record in list order is used; a read or
            // parse failure is logged and counts as nothing removed.
            lock (_gate)
            {
                LoadLocked();
                foreach (Rec r in _rt)
                    if (r.Name == "kernel")
                        if (kernelVersion == null || r.Version == kernelVersion)
                        { k = r; break; }
            }
            if (k == null) return 0;
            try { return CleanSandboxBin(ComponentFiles.Parse(File.ReadAllBytes(
                SafePath.Under(RuntimeDir("kernel", k.Version), "files.json")))); }
            catch (Exception ex)
            {
                Log.Warn("packs: .sandbox-bin check skipped ({0})", ex.GetType().Name);
                return 0;
            }
        }

        /// <summary>
        /// Removes copies in the kernel home's .sandbox-bin folder whose hash differs from the
        /// kernel's files.json. Only the file names of the kernel's files and their versioned
        /// form (base name, "-", kernel version, extension) are looked at; other files stay.
        /// Returns how many copies were removed.
        /// </summary>
        internal int CleanSandboxBin(ComponentFiles kernel)
        {
            string dir = SafePath.Under(KernelHome, ".sandbox-bin");
            // A missing folder or one that is a reparse point is left alone.
            if (!Directory.Exists(dir) || SafeTree.IsReparsePoint(dir)) return 0;
            Dictionary<string, string> want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Bare file names of the kernel's files; when two files share a name, the first one's
            // hash is kept.
            foreach (ComponentFile f in kernel.Files)
            {
                int s = f.Path.LastIndexOf('/');
                string nm = s >= 0 ? f.Path.Substring(s + 1) : f.Path;
                if (!want.ContainsKey(nm)) want[nm] = f.Sha256;
            }
            if (!string.IsNullOrEmpty(kernel.Version) && SafePath.IsSafeSegment(kernel.Version))
                foreach (ComponentFile f in kernel.Files)
                {
                    int s = f.Path.LastIndexOf('/');
                    string nm = s >= 0 ? f.Path.Substring(s + 1) : f.Path;
                    string ext = Path.GetExtension(nm);
                    string baseOnly = nm.Substring(0, nm.Length - ext.Length);
                    if (baseOnly.Length == 0) continue;
                    // Path "bin/shell.exe" at version "2.1" also adds "shell-2.1.exe". A name that
                    // is only an extension, such as ".env", has an empty base and is skipped.
                    string versioned = baseOnly + "-" + kernel.Version + ext;
                    if (!want.ContainsKey(versioned)) want[versioned] = f.Sha256;
                }
            int removed = 0;
            // Names not in the list are skipped. A file that cannot be read gets no hash, so it
            // counts as different and is removed.
            foreach (string f in SafeTree.Files(dir))
            {
                string name = Path.GetFileName(f);
                string wantSha;
                if (!want.TryGetValue(name, out wantSha)) continue;
                string have = null;
                try { have = Sha256File(f); } catch (Exception) { }
                if (have == wantSha) continue;
                // The read-only attribute is cleared first so the delete can go through.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); removed++; }
                catch (Exception ex) { Log.Warn("packs: a stale .sandbox-bin copy could not be removed ({0})", ex.GetType().Name); }
            }
            if (removed > 0)
                Log.Write("packs: {0} stale .sandbox-bin cop{1} removed", removed, removed == 1 ? "y" : "ies");
            return removed;
        }

        // ------------------------------------------------------------ eviction

        /// <summary>
        /// Removes pack versions that are not current, keeping only the newest deprecated one
        /// that is not bad, and runtime component versions the index no longer lists. A pack
        /// version in use or a game being prepared is not touched; runtime versions are only
        /// removed while nothing holds or installs the runtime.
        /// </summary>
        public void Evict()
        {
            IndexDoc doc = _index.Cached();
            if (doc == null) return;
            List<string> evict = new List<string>();
            lock (_gate)
            {
                LoadLocked();
                // Pack records are grouped per game; the current version is never a removal
                // candidate.
                Dictionary<string, List<Rec>> by = new Dictionary<string, List<Rec>>(StringComparer.Ordinal);
                foreach (Rec r in _pk)
                {
                    List<Rec> l;
                    if (!by.TryGetValue(r.Name, out l)) { l = new List<Rec>(); by[r.Name] = l; }
                    l.Add(r);
                }
                foreach (KeyValuePair<string, List<Rec>> g in by)
                {
                    PackEntry cur = doc.Current(g.Key);
                    Rec keep = null;
                    foreach (Rec r in g.Value)
                    {
                        PackEntry ie = doc.FindPack(r.Name, r.Version);
                        if (cur != null && r.Version == cur.Version) continue;
                        if (ie == null || ie.State != "deprecated" || r.Bad != null) continue;
                        // Among the remaining good deprecated versions, the later install time
                        // wins by ordinal text compare, with a missing time read as "". On a tie
                        // the first one seen stays.
                        if (keep != null && string.CompareOrdinal(r.At ?? "", keep.At ?? "") <= 0) continue;
                        keep = r;
                    }
                    foreach (Rec r in g.Value)
                    {
                        if (cur != null && r.Version == cur.Version) continue;
                        if (r == keep) continue;
                        // Versions held by a lease, and every version of a game with a running
                        // operation, stay.
                        if (_packUses.ContainsKey(r.Name + "@" + r.Version) || _packOps.ContainsKey(r.Name)) continue;
                        evict.Add("pk|" + r.Name + "|" + r.Version);
                    }
                }
                // Component versions the index no longer lists go, but only while no hold exists
                // and no set operation runs.
                if (_holds.Count == 0 && _rtOp == null)
                    foreach (Rec r in _rt)
                    {
                        if (doc.FindRuntime(r.Name, r.Version) != null) continue;
                        evict.Add("rt|" + r.Name + "|" + r.Version);
                    }
            }
            // Removals run after _gate is released; each one takes the lock again for its own
            // record.
            foreach (string s in evict)
            {
                string[] p = s.Split('|');
                if (p[0] == "pk") RemovePackVersion(p[1], p[2]);
                else RemoveRuntimeVersion(p[1], p[2]);
            }
            CleanLeftovers();
        }

        /// <summary>Removes .part files older than a day and unfinished .new- folders.</summary>
        private void CleanLeftovers()
        {
            bool busy;
            // Skipped while any operation runs, because their .new- folders and .part files are in
            // use.
            lock (_gate) { busy = _packOps.Count > 0 || _rtOp != null; }
            if (busy) return;
            try
            {
                string dl = SafePath.Under(Root, "local", "dl");
                // A .part file is kept for resuming until its last write is more than 24 hours
                // old.
                if (Directory.Exists(dl))
                    foreach (string f in SafeTree.Files(dl))
                        if (f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                            try { if (Now() - File.GetLastWriteTimeUtc(f) > TimeSpan.FromHours(24)) TryDeleteFile(f); }
                            catch { }
                foreach (string sub in new string[] { "runtime", "packs" })
                {
                    string top = SafePath.Under(Root, sub);
                    if (!Directory.Exists(top)) continue;
                    // Walks runtime/<name>/<version> and packs/<game>/<version>. Only folders
                    // without a record whose name contains ".new-" are deleted; other unrecorded
                    // folders stay.
                    foreach (string dir in Directory.GetDirectories(top))
                        foreach (string ver in Directory.GetDirectories(dir))
                        {
                            string v = Path.GetFileName(ver);
                            bool inUse;
                            lock (_gate)
                                inUse = (sub == "runtime"
                                    ? FindRtLocked(Path.GetFileName(dir), v) != null
                                    : FindPkLocked(Path.GetFileName(dir), v) != null);
                            if (inUse) continue;
                            if (v.IndexOf(".new-", StringComparison.Ordinal) >= 0) SafeDelete(ver);
                        }
                }
            }
            catch (Exception ex) { Log.Warn("packs: leftover cleanup failed ({0})", ex.GetType().Name); }
        }

        private void OnIndexChanged(IndexDoc doc)
        {
            // Revoked pack versions are collected under the lock and removed after it, each
            // followed by a final event. Component versions are not touched here.
            List<string> revoked = new List<string>();
            lock (_gate)
            {
                LoadLocked();
                foreach (Rec r in _pk)
                {
                    PackEntry e = doc.FindPack(r.Name, r.Version);
                    if (e != null && e.State == "revoked") revoked.Add(r.Name + "|" + r.Version);
                }
            }
            foreach (string s in revoked)
            {
                string[] p = s.Split('|');
                Log.Warn("packs: pack {0}@{1} was revoked; removing the local copy", p[0], p[1]);
                RemovePackVersion(p[0], p[1]);
                EmitPack(p[0], true);
            }
        }

        private long RemovePackVersion(string game, string version)
        {
            string dir = PackDir(game, version);
            long b = 0;
            // The folder is deleted before the record; the count comes from SafeTree.Delete.
            try { b = SafeTree.Delete(dir); }
            catch (Exception ex)
            {
                Log.Warn("packs: could not remove pack {0}@{1} ({2})", game, version, ex.GetType().Name);
                // If the folder cannot be deleted, the record stays and is marked bad with
                // "outdated", and 0 is returned.
                MarkPackBad(game, version, "outdated");
                return 0;
            }
            lock (_gate)
            {
                LoadLocked();
                _pk.RemoveAll(x => x.Name == game && x.Version == version);
                _parsed.Remove(dir);
                SaveLocked();
            }
            return b;
        }

        private long RemoveRuntimeVersion(string name, string version)
        {
            string dir = RuntimeDir(name, version);
            long b = 0;
            // A failed delete keeps the record without a bad mark; a successful one also forgets
            // Authenticode, full-pass time and hash memos of the version.
            try { b = SafeTree.Delete(dir); }
            catch (Exception ex)
            {
                Log.Warn("packs: could not remove component {0}@{1} ({2})", name, version, ex.GetType().Name);
                return 0;
            }
            lock (_gate)
            {
                LoadLocked();
                _rt.RemoveAll(x => x.Name == name && x.Version == version);
                _authChecked.Remove(name + "@" + version);
                _lastFull.Remove(name + "@" + version);
                ClearMemoLocked(dir);
                SaveLocked();
            }
            return b;
        }

        /// <summary>
        /// Set by the owner; while it returns true, removal is refused. A check that throws
        /// counts as busy.
        /// </summary>
        public Func<bool> BuildRunning;

        private bool Busy()
        {
            // The delegate is read once into a local; a missing delegate means not busy, and one
            // that throws means busy.
            Func<bool> b = BuildRunning;
            try { return b != null && b(); } catch (Exception) { return true; }
        }

        // -------------------------------------------------------- removal

        /// <summary>Removes every local version of a pack, its folder and its game data folder.</summary>
        public long RemovePack(string game)
        {
            if (game == null || Array.IndexOf(RpcArgs.Games, game) < 0) throw BridgeError.BadArgs("game");
            List<string> vers = new List<string>();
            lock (_gate)
            {
                // Refused while a build runs, the game has an operation, or any version of it is
                // leased. This is decided under _gate.
                if (Busy() || _packOps.ContainsKey(game))
                    throw new BridgeError("local_busy", null);
                foreach (string k in _packUses.Keys)
                    if (k.StartsWith(game + "@", StringComparison.Ordinal))
                        throw new BridgeError("local_busy", null);
                LoadLocked();
                // After the recorded versions, the whole packs/<game> folder, including unrecorded
                // versions, and gamedata/<game> are deleted.
                foreach (Rec r in _pk) if (r.Name == game) vers.Add(r.Version);
                _packLastWhy.Remove(game);
            }
            long b = 0;
            foreach (string v in vers) b += RemovePackVersion(game, v);
            string top = SafePath.Under(Root, "packs", game);
            try { if (Directory.Exists(top)) b += SafeTree.Delete(top); }
            catch (Exception ex) { Log.Warn("packs: could not clear the {0} pack folder ({1})", game, ex.GetType().Name); }
            string gd = SafePath.Under(Root, "gamedata", game);
            try { if (Directory.Exists(gd)) b += SafeTree.Delete(gd); }
            catch (Exception ex) { Log.Warn("packs: could not clear the {0} game data ({1})", game, ex.GetType().Name); }
            Log.Write("packs: pack {0} removed ({1} byte(s))", game, b);
            EmitPack(game, true);
            return b;
        }

        /// <summary>Removes every downloaded runtime component copy.</summary>
        public long RemoveRuntime()
        {
            List<Rec> vers;
            lock (_gate)
            {
                // Refused while a build runs, any hold exists or a set operation runs.
                if (Busy() || _holds.Count > 0 || _rtOp != null)
                    throw new BridgeError("local_busy", null);
                LoadLocked();
                // A copy of the list is taken because RemoveRuntimeVersion edits _rt.
                vers = new List<Rec>(_rt);
                _rtLastWhy = null;
            }
            long b = 0;
            foreach (Rec r in vers) b += RemoveRuntimeVersion(r.Name, r.Version);
            string top = RuntimeRoot;
            try { if (Directory.Exists(top)) b += SafeTree.Delete(top); }
            catch (Exception ex) { Log.Warn("packs: could not clear the runtime folder ({0})", ex.GetType().Name); }
            Log.Write("packs: runtime components removed ({0} byte(s))", b);
            EmitRuntime(true);
            return b;
        }

        // --------------------------------------------------------- disk space

        private long PartBytes(IndexFile f)
        {
            try
            {
                // The path is built from Root directly instead of DlDir, so this never creates the
                // folder. No file or any error gives 0.
                string p = SafePath.Under(Root, "local", "dl", f.Sha256 + ".part");
                return File.Exists(p) ? new FileInfo(p).Length : 0;
            }
            catch (Exception) { return 0; }
        }

        private void CheckSpace(long need)
        {
            long free = FreeBytes();
            long required = need + MarginBytes;
            // Free space that cannot be read (-1) skips the check.
            if (free >= 0 && free < required)
            {
                Log.Write("packs: not enough disk space ({0} byte(s) short)", required - free);
                throw BridgeError.With("local_no_space", "need", required - free);
            }
        }

        private long FreeBytes()
        {
            string root = Root;
            // Space of the drive holding Root; any failure gives -1.
            try { return new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }

        // ----------------------------------------------------------- download

        /// <summary>
        /// Downloads a file into its .part copy and checks the hash; a mismatch is downloaded
        /// once more from scratch before giving up.
        /// </summary>
        private async Task<string> DownloadAsync(IndexFile f, string code, Action<long> got, CancellationToken ct)
        {
            // The .part name is the expected hash, so a later call for the same file resumes the
            // same partial download.
            string part = SafePath.Under(DlDir, f.Sha256 + ".part");
            bool retried = false;
            while (true)
            {
                await FetchToPartAsync(f, part, code, got, ct).ConfigureAwait(false);
                string sha;
                // An unreadable file counts as a mismatch.
                try { sha = Sha256File(part); }
                catch (IOException) { sha = null; }
                if (sha == f.Sha256) return part;
                TryDeleteFile(part);
                Log.Warn("packs: downloaded bytes do not match the index ({0})",
                    retried ? "again; giving up" : "downloading once more");
                // The second mismatch gives up with reason "hash" under the caller's code; the
                // first deletes the file and downloads it from scratch.
                if (retried) throw BridgeError.With(code, "why", "hash");
                retried = true;
            }
        }

        /// <summary>
        /// Fills the .part file, resuming where it stopped. Network failures are retried with a
        /// growing delay; a try that added bytes resets the count.
        /// </summary>
        private async Task FetchToPartAsync(IndexFile f, string part, string code, Action<long> got, CancellationToken ct)
        {
            int failures = 0;
            int restarts = 0;
            while (true)
            {
                // Each round reads the current .part size and asks the server for the rest.
                ct.ThrowIfCancellationRequested();
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A file longer than expected is deleted and fetched from the start; one of
                // exactly the expected size ends the download without a request.
                if (have > f.Size)
                {
                    TryDeleteFile(part);
                    have = 0;
                }
                if (have == f.Size) return;
                got(have);
                bool failed = false;
                bool progressed = false;
                PackDownload d = null;
                // Only an "offline" error counts as a retryable failure; every other error ends
                // the download.
                try { d = await _net.OpenAsync(f.Path, have, ct).ConfigureAwait(false); }
                catch (BridgeError be)
                {
                    if (be.Code != "offline") throw;
                    failed = true;
                }
                if (d != null)
                {
                    using (d)
                    {
                        if (d.Status == 200 || d.Status == 206)
                        {
                            bool append = false;
                            // 200 rewrites the file from byte 0. A 206 is accepted only if it
                            // starts at the current size and any stated total equals the expected
                            // size; then it appends.
                            if (d.Status == 206)
                            {
                                if (d.RangeStart != have || (d.RangeTotal >= 0 && d.RangeTotal != f.Size))
                                {
                                    Log.Write("packs: unexpected Content-Range; starting the download over");
                                    TryDeleteFile(part);
                                    // A bad Content-Range or a 416 deletes the file and starts
                                    // over. After more than three restarts it fails with
                                    // "download" for packs and "missing" for components.
                                    if (++restarts > 3)
                                        throw BridgeError.With(code, "why", code == "local_pack" ? "download" : "missing");
                                    continue;
                                }
                                append = true;
                            }
                            long start = append ? have : 0;
                            try { await CopyAsync(d, part, append, start, f.Size, got, ct).ConfigureAwait(false); }
                            catch (BridgeError be)
                            {
                                if (be.Code != "offline") throw;
                                failed = true;
                            }
                            // progressed records whether this try grew the file past its starting
                            // size.
                            long size = File.Exists(part) ? new FileInfo(part).Length : 0;
                            if (size > start) progressed = true;
                            // A complete file returns. One that is too long is deleted, and one
                            // that is short counts as a failure.
                            if (!failed)
                            {
                                if (size == f.Size) return;
                                if (size > f.Size) TryDeleteFile(part);
                                failed = true;
                            }
                        }
                        else if (d.Status == 416)
                        {
                            TryDeleteFile(part);
                            if (++restarts > 3)
                                throw BridgeError.With(code, "why", code == "local_pack" ? "download" : "missing");
                            continue;
                        }
                        else if (d.Status == 429 || d.Status >= 500 || d.Status == 408)
                        {
                            failed = true;
                        }
                        else
                        {
                            // 401 becomes "not_signed_in"; any other status not handled above ends
                            // the download.
                            if (d.Status == 401) throw new BridgeError("not_signed_in", null);
                            Log.Warn("packs: download -> HTTP {0}", d.Status);
                            throw BridgeError.With(code, "why", code == "local_pack" ? "download" : "missing");
                        }
                    }
                }
                if (!failed) continue;
                // No progress: waits of 1 s, then 2 s. A try that added bytes resets the count, so
                // it waits 1 s again. Five failed tries in a row without progress throw "offline"
                // and keep the .part file.
                if (progressed) failures = 0;
                failures++;
                if (failures >= MaxNetFailures)
                {
                    Log.Write("packs: download failed {0} time(s) in a row; the partial file is kept for the next try",
                        failures);
                    throw new BridgeError("offline", null);
                }
                int[] delays = RetryDelaysMs;
                // Index is the failure count minus one, clamped to the table: failure 3 waits 4000
                // ms.
                int delay = delays == null || delays.Length == 0 ? 1000 : delays[Math.Min(failures - 1, delays.Length - 1)];
                Log.Write("packs: download broken off, retrying in {0} ms (attempt {1}/{2})",
                    delay, failures + 1, MaxNetFailures);
                // The wait ends early on cancellation.
                await Task.Delay(Math.Max(0, delay), ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies the response body into the .part file. A read that stalls for
        /// <see cref="StallSeconds"/> counts as a network failure.
        /// </summary>
        private static async Task CopyAsync(PackDownload d, string part, bool append, long already, long size,
            Action<long> got, CancellationToken ct)
        {
            Stream body;
            // A body that cannot be opened counts as offline, unless the caller cancelled.
            try { body = await d.OpenBody().ConfigureAwait(false); }
            catch (Exception)
            {
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                throw new BridgeError("offline", null);
            }
            long have = already;
            // The stall timer restarts before each read; 60 seconds without data cancels the
            // linked token, which disposes the download and ends a blocked read. The read error
            // becomes "offline", or OperationCanceledException when the caller cancelled.
            using (body)
            using (CancellationTokenSource stall = new CancellationTokenSource())
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stall.Token))
            using (linked.Token.Register(() => { try { d.Dispose(); } catch { } }))
            using (FileStream fs = new FileStream(part, append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read, 65536, true))
            {
                byte[] buf = new byte[65536];
                while (true)
                {
                    stall.CancelAfter(TimeSpan.FromSeconds(StallSeconds));
                    int n;
                    try { n = await body.ReadAsync(buf, 0, buf.Length, linked.Token).ConfigureAwait(false); }
                    catch (Exception)
                    {
                        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                        throw new BridgeError("offline", null);
                    }
                    if (n <= 0) break;
                    // A write failure becomes "io_error", which FetchToPartAsync does not retry.
                    try { await fs.WriteAsync(buf, 0, n).ConfigureAwait(false); }
                    catch (IOException) { throw new BridgeError("io_error", null); }
                    have += n;
                    // Progress never passes the expected size.
                    got(Math.Min(have, size));
                    // Reading stops once past the expected size; FetchToPartAsync then deletes the
                    // file.
                    if (have > size) break;
                }
                await fs.FlushAsync().ConfigureAwait(false);
            }
        }

        // ------------------------------------------------------------ helpers

        private static SafeZipLimits RuntimeLimits()
        {
            // Runtime archives get higher entry, per-file and total limits than packs; SafeZip
            // applies them.
            return new SafeZipLimits
            {
                MaxEntries = 20000,
                MaxFileBytes = 512L * 1024 * 1024,
                MaxTotalBytes = 800L * 1024 * 1024,
                MaxRatio = 200
            };
        }

        private static SafeZipLimits PackLimits()
        {
            return new SafeZipLimits
            {
                MaxEntries = 5000,
                MaxFileBytes = 64L * 1024 * 1024,
                MaxTotalBytes = 256L * 1024 * 1024,
                MaxRatio = 200
            };
        }

        private static void Extract(string zip, string target, SafeZipLimits limits, string code)
        {
            // Anything already at the target is removed first.
            SafeDelete(target);
            try
            {
                SafeZip.ExtractToDirectory(zip, target, limits);
            }
            catch (BridgeError be)
            {
                // Refusals and I/O or access errors all become "unzip" under the caller's code;
                // other exception types pass through unchanged.
                string reason = SafeZip.ReasonOf(be);
                Log.Warn("packs: archive refused ({0}{1})", be.Code, reason == null ? "" : ": " + reason);
                throw BridgeError.With(code, "why", "unzip");
            }
            catch (IOException ex)
            {
                Log.Warn("packs: archive could not be extracted ({0})", ex.GetType().Name);
                throw BridgeError.With(code, "why", "unzip");
            }
            catch (UnauthorizedAccessException)
            {
                throw BridgeError.With(code, "why", "unzip");
            }
        }

        private static Dictionary<string, Want> ToWant(ComponentFiles cf)
        {
            Dictionary<string, Want> r = new Dictionary<string, Want>(StringComparer.OrdinalIgnoreCase);
            // Keys ignore case, so CompareTree can find a file whose name differs only in case and
            // report "case" instead of "extra".
            foreach (ComponentFile f in cf.Files) r[f.Path] = new Want(f.Path, f.Size, f.Sha256);
            return r;
        }

        /// <summary>
        /// Compares a folder with its manifest: no reparse points, no file outside or beyond the
        /// list, exact case, sizes and optionally hashes, every listed file and the manifest file
        /// itself present. Returns null or the reason.
        /// </summary>
        private static string CompareTree(string dir, Dictionary<string, Want> want, string skip, bool hashAll, string what)
        {
            string root = Path.GetFullPath(dir).TrimEnd('\\');
            // Reparse points are removed and still fail the check.
            int rp = SafeTree.RemoveReparsePoints(root);
            if (rp > 0)
            {
                Log.Warn("packs: {0}: {1} reparse point(s) found and removed", what, rp);
                return "reparse";
            }
            int seen = 0;
            bool sawSkip = false;
            foreach (string f in SafeTree.Files(root))
            {
                // Each file path must lie under the folder followed by a backslash.
                if (!f.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn("packs: {0}: a file outside the folder", what);
                    return "outside";
                }
                // C:\x\bin\a.exe under C:\x becomes "bin/a.exe", the form used in the manifests.
                string rel = f.Substring(root.Length + 1).Replace('\\', '/');
                // The manifest file is matched exactly and never counted, so it must not appear in
                // its own list or the count comes up short.
                if (string.Equals(rel, skip, StringComparison.Ordinal))
                {
                    sawSkip = true;
                    continue;
                }
                Want w;
                if (!want.TryGetValue(rel, out w))
                {
                    Log.Warn("packs: {0}: a file that is not in the manifest", what);
                    return "extra";
                }
                // The listed name must match case exactly: "bin/a.exe" listed but "bin/A.exe" on
                // disk fails with "case".
                if (!string.Equals(w.Path, rel, StringComparison.Ordinal))
                {
                    Log.Warn("packs: {0}: a file name differs in case", what);
                    return "case";
                }
                long len;
                try { len = new FileInfo(f).Length; }
                catch (Exception) { return "io"; }
                if (len != w.Size)
                {
                    Log.Warn("packs: {0}: a file has the wrong size", what);
                    return "size";
                }
                if (hashAll)
                {
                    string sha;
                    try { sha = Sha256File(f); }
                    catch (Exception) { return "io"; }
                    if (sha != w.Sha256)
                    {
                        Log.Warn("packs: {0}: a file has the wrong SHA-256", what);
                        return "sha";
                    }
                }
                seen++;
            }
            // Each listed file must have been seen: with three listed and two found, "missing" is
            // returned. The manifest file itself must also be present.
            if (seen != want.Count || !sawSkip)
            {
                Log.Warn("packs: {0}: {1} of {2} listed file(s) present", what, seen, want.Count);
                return "missing";
            }
            return null;
        }

        private static bool SameSet(IList<string> a, IList<string> b)
        {
            // Counts must match and each item of a must be in b; order does not matter.
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (string s in a)
                if (!b.Contains(s)) return false;
            return true;
        }

        private void MoveIntoPlace(string tmp, string fin)
        {
            // Whatever is at the final path is removed first; if a folder is still there, the move
            // is not tried.
            if (Directory.Exists(fin) || File.Exists(fin)) SafeDelete(fin);
            if (Directory.Exists(fin)) throw new BridgeError("io_error", null);
            Directory.CreateDirectory(Path.GetDirectoryName(fin));
            for (int i = 0; ; i++)
            {
                try
                {
                    Directory.Move(tmp, fin);
                    return;
                }
                catch (IOException)
                {
                    if (i >= 8) throw new BridgeError("io_error", null);
                    // The move is tried nine times, sleeping 50, 100, … 400 ms between tries (1.8
                    // s in all) on the calling thread, then fails with "io_error".
                    Thread.Sleep(50 * (i + 1));
                }
                catch (UnauthorizedAccessException)
                {
                    if (i >= 8) throw new BridgeError("io_error", null);
                    Thread.Sleep(50 * (i + 1));
                }
            }
        }

        private SemaphoreSlim ComponentLock(string key)
        {
            // Made under _gate so two callers with the same key get the same semaphore.
            lock (_gate)
            {
                SemaphoreSlim s;
                if (!_componentLocks.TryGetValue(key, out s))
                {
                    s = new SemaphoreSlim(1, 1);
                    _componentLocks[key] = s;
                }
                return s;
            }
        }

        private void ClearMemoLocked(string dir)
        {
            // A trailing backslash on the prefix keeps runtime\kernel\2 from matching files under
            // runtime\kernel\20.
            string prefix = dir.TrimEnd('\\') + "\\";
            List<string> drop = new List<string>();
            foreach (string k in _hashMemo.Keys)
                if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) drop.Add(k);
            foreach (string k in drop) _hashMemo.Remove(k);
        }

        /// <summary>Waits for a running operation; cancelling stops only the wait.</summary>
        private static async Task<T> Join<T>(Task<T> t, CancellationToken ct)
        {
            // Without a cancellable token the task is awaited directly. Otherwise whichever ends
            // first, the operation or the cancellation, decides; a cancel throws for this caller
            // only, and the operation keeps running.
            if (ct.CanBeCanceled)
            {
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                using (ct.Register(() => tcs.TrySetResult(true)))
                {
                    Task first = await Task.WhenAny(t, tcs.Task).ConfigureAwait(false);
                    if (first != t) throw new OperationCanceledException(ct);
                }
            }
            // The operation's own result or exception reaches the caller through this await.
            return await t.ConfigureAwait(false);
        }

        private static string WhyOf(BridgeError e, string[] allowed)
        {
            object v;
            // The reason is returned only if the error has a "why" string that appears in allowed;
            // otherwise null.
            string why = e.Params != null && e.Params.TryGetValue("why", out v) ? v as string : null;
            if (why == null || Array.IndexOf(allowed, why) < 0) return null;
            return why;
        }

        private static BridgeError RuntimeErr(string why) { return BridgeError.With("local_runtime", "why", why); }
        private static BridgeError PackErr(string why) { return BridgeError.With("local_pack", "why", why); }

        private static string Hex8()
        {
            // Four random bytes give an eight-character lowercase hex suffix.
            byte[] b = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Hex(b);
        }

        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Two lowercase digits per byte: 0x0a gives "0a". Hashes are compared as ordinal
            // strings in this form.
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256Cng sha = new SHA256Cng()) return Hex(sha.ComputeHash(data));
        }

        public static string Sha256File(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                return HashStream(fs);
        }

        private static string HashStream(FileStream fs)
        {
            // Rewinding lets CheckComponent hash a stream it has already opened, from the first
            // byte.
            fs.Position = 0;
            using (SHA256Cng sha = new SHA256Cng()) return Hex(sha.ComputeHash(fs));
        }

        private static void SafeDelete(string dir)
        {
            try
            {
                // A reparse point at the path is deleted too, even when Directory.Exists is false
                // for it.
                if (Directory.Exists(dir) || SafeTree.IsReparsePoint(dir)) SafeTree.Delete(dir);
            }
            catch (Exception ex)
            {
                Log.Warn("packs: could not delete a folder ({0})", ex.GetType().Name);
            }
        }

        private static void TryDeleteFile(string p)
        {
            // Delete errors are ignored.
            try { if (p != null && File.Exists(p)) File.Delete(p); }
            catch { }
        }

        private static bool GetId(FileStream fs, out FileId id)
        {
            id = default(FileId);
            BY_HANDLE_FILE_INFORMATION info;
            // Returns false when the handle's information cannot be read; the caller then hashes
            // the file without a memo.
            if (!GetFileInformationByHandle(fs.SafeFileHandle, out info)) return false;
            // Each value joins its high and low halves: FileSizeHigh 1 with FileSizeLow 0 gives
            // 4294967296 bytes.
            id.Size = (long)info.FileSizeHigh << 32 | info.FileSizeLow;
            id.WriteTime = (long)info.WriteHigh << 32 | info.WriteLow;
            id.Index = (ulong)info.FileIndexHigh << 32 | info.FileIndexLow;
            id.Volume = info.VolumeSerialNumber;
            return true;
        }

        // -------------------------------------------------------------- types

        private sealed class Rec
        {
            /// <summary>
            /// One installed version. Name is the component name or the game, and Sha is the hash
            /// of files.json or pack.json.
            /// </summary>
            public string Name;
            public string Version;
            public string Sha;
            public string PackRef;
            public string Label;
            public string At;
            /// <summary>
            /// Null when the version is good; otherwise the reason it was marked bad, such as
            /// "health" or "hash".
            /// </summary>
            public string Bad;
            public List<IndexAuthenticode> Auth = new List<IndexAuthenticode>();
        }

        private sealed class PackOp
        {
            public string Game;
            public string Stage;
            public long Got;
            public long Total;
            public CancellationTokenSource Cts;
            /// <summary>
            /// Starts as "downloading", so a new operation reports that state before its first
            /// step.
            /// </summary>
            public string State = "downloading";
        }

        private sealed class RuntimeOp
        {
            public long Got;
            public long Total;
            public CancellationTokenSource Cts;
            public string State = "downloading";
        }

        private sealed class HashMemo
        {
            public long Size;
            public long WriteTime;
            public ulong FileId;
            public uint Volume;
            public string Sha;
        }

        private sealed class Lease : IDisposable
        {
            private Action _a;
            public Lease(Action a) { _a = a; }
            public void Dispose()
            {
                // Exchange makes the release run once, even if Dispose is called twice or from two
                // threads.
                Action a = Interlocked.Exchange(ref _a, null);
                if (a != null) a();
            }
        }

        private sealed class Want
        {
            public string Path;
            public string Sha256;
            public long Size;
            public Want(string path, long size, string sha)
            {
                Path = path;
                Size = size;
                Sha256 = sha;
            }
        }

        private struct BY_HANDLE_FILE_INFORMATION
        {
            /// <summary>
            /// Field order and sizes follow the Win32 structure: attributes, three time stamps as
            /// low and high halves, volume serial, size, link count, file index.
            /// </summary>
            public uint FileAttributes;
            public uint CreationLow;
            public uint CreationHigh;
            public uint AccessLow;
            public uint AccessHigh;
            public uint WriteLow;
            public uint WriteHigh;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        private struct FileId
        {
            public long Size;
            public long WriteTime;
            public ulong Index;
            public uint Volume;
        }
    }
}
