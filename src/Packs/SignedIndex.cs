using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Packs
{
    // The client's one copy of packs/index.json.
    //
    // It is the only place the worker's signature is checked and the only place
    // the cache is kept (local/index.json, one atomic snapshot). The cache is
    // checked again when it is loaded — at startup nothing asks the network — so
    // a swapped cache dies on the signature the worker already made.
    //
    // Signature before meaning: nothing is stored or used until the signature is good.
    public sealed class SignedIndex
    {
        public const string Purpose = "packs";
        public const string Alg = "ES256-P1363";
        // Upper bound on the length of an envelope, in chars.
        public const int MaxEnvelopeBytes = 6 * 1024 * 1024;
        public const string CacheFile = "index.json";

        // Why a cached index was thrown out — shown in the issue report.
        public const string WhySig = "sig";
        public const string WhyExpired = "expired";
        public const string WhyVersion = "version";
        public const string WhyMissing = "missing";

        // Every rx, and the index grammar, are the worker's in index.ts.
        const string Sha256Rx = "^[0-9a-f]{64}$";
        const string VersionRx = @"^[A-Za-z0-9._-]{1,64}$";
        const string SemVerRx = @"^(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,5})$";
        const string IsoRx = @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\+00:00$";
        const string IndexPathRx = @"^(?:runtime|packs)/[a-z0-9_-]{1,32}/[A-Za-z0-9_-][A-Za-z0-9._-]{0,63}/[A-Za-z0-9_-][A-Za-z0-9._-]{0,127}$";
        const string PackRefRx = @"^[a-z0-9]+@[A-Za-z0-9._-]{1,64}\+[0-9a-f]{64}$";
        const string RequireRx = @"^(?:kernel|pyrt|rpfm|luacheck|mecha|dotnet)@[A-Za-z0-9._-]{1,64}$";
        const string ValidatorRefRx = @"^[a-z0-9]+-validator@sha256:[0-9a-f]{64}$";
        const string SigRx = @"^[A-Za-z0-9+/]{86}==$";
        const int MaxPayloadChars = 4 * 1024 * 1024;
        static readonly string[] EnvelopeKeys = { "payload", "sig", "key_id", "alg" };
        static readonly string[] PayloadKeys = { "purpose", "format", "seq", "issued_at", "expires", "min_client", "runtime", "packs" };
        static readonly string[] RuntimeKeys = { "name", "version", "platform", "label", "file", "unpacked_size", "files_json_sha256", "authenticode", "license", "min_client" };
        static readonly string[] PackKeysList = { "game", "version", "pack_ref", "label", "file", "unpacked_size", "pack_json_sha256", "requires", "validator_ref", "min_client", "state" };
        static readonly string[] ComponentNames = { "kernel", "pyrt", "rpfm", "luacheck", "mecha", "dotnet" };
        static readonly string[] PackStates = { "current", "deprecated", "revoked" };
        // The worker refuses a seq this far ahead of the seq already held
        // (index.ts MAX_SEQ_JUMP): a wrong maxSeq must not strand the client on
        // an old index.
        public const long MaxSeqJump = 1000000;

        readonly Func<string> _root;
        readonly Func<CancellationToken, Task<KeyValuePair<int, byte[]>>> _fetch;
        readonly Func<string> _clientVersion;
        readonly object _gate = new object();
        readonly SemaphoreSlim _refresh = new SemaphoreSlim(1, 1);
        bool _loaded;
        IndexDoc _doc;
        long _maxSeq;
        DateTime? _fetchedAt;
        string _lastWhy;

        // Raised on the thread that accepted a new index from the network — the
        // cached one does not raise it.
        public event Action<IndexDoc> Changed;

        // Utc time; overridable so tests can move the expiries of an index.
        public Func<DateTime> Now = () => DateTime.UtcNow;

        public SignedIndex(Func<string> root, Func<CancellationToken, Task<KeyValuePair<int, byte[]>>> fetch, Func<string> clientVersion)
        {
            if (root == null) { throw new ArgumentNullException("root"); }
            if (fetch == null) { throw new ArgumentNullException("fetch"); }
            _root = root;
            _fetch = fetch;
            // With no version source every client is 0.0.0, so any index whose min_client is above
            // 0.0.0 fails with version.
            _clientVersion = clientVersion ?? delegate { return "0.0.0"; };
        }

        // data/local/index.json. The folder is created only when a fetch
        // actually saves, so merely reading the index creates nothing.
        public string CachePath { get { return SafePath.Under(_root(), "local", CacheFile); } }

        // Why the last index this client tried was not used; null while a good one
        // is in hand. It goes into the issue report.
        public string LastWhy { get { lock (_gate) { return _lastWhy; } } }
        public DateTime? FetchedAt { get { lock (_gate) { return _fetchedAt; } } }

        // The frozen max_seq: the highest seq this client has ever accepted.
        public long MaxSeq
        {
            get
            {
                // Loads the cache first, so the signed seq from disk is counted.
                EnsureLoaded();
                lock (_gate) { return _maxSeq; }
            }
        }

        // The index in hand, or null. An expired one is no index at all: a machine
        // that has been asleep a long time fetches again instead of holding on to
        // one that no longer means anything.
        public IndexDoc Cached()
        {
            EnsureLoaded();
            lock (_gate)
            {
                if (_doc != null && _doc.Expires <= Now())
                {
                    _doc = null;
                    _lastWhy = WhyExpired;
                    Log.Write("packs: the signed index expired");
                }
                return _doc;
            }
        }

        // null when the index has nothing to say about the game.
        public PackEntry Current(string game)
        {
            IndexDoc doc = Cached();
            return doc == null ? null : doc.Current(game);
        }

        // null when the index has nothing for that version component.
        public RuntimeEntry Runtime(string name, string version)
        {
            IndexDoc doc = Cached();
            return doc == null ? null : doc.FindRuntime(name, version);
        }

        // Fetch unless the index in hand is younger than maxAge, so a client that
        // has been running for a long time still learns of a revocation.
        public Task<IndexDoc> RefreshIfOlderAsync(TimeSpan maxAge, CancellationToken ct)
        {
            IndexDoc cached = Cached();
            DateTime? at = FetchedAt;
            // No index, or no known fetch time, always fetches.
            if (cached != null && at.HasValue && Now() - at.Value < maxAge) { return Task.FromResult(cached); }
            return RefreshAsync(ct);
        }

        // One fetch → check → save round, serialised: concurrent callers wait
        // their turn rather than fetching at the same time.
        public async Task<IndexDoc> RefreshAsync(CancellationToken ct)
        {
            EnsureLoaded();
            // A cancelled wait throws before the try, so Release runs only for a semaphore that
            // was actually taken.
            await _refresh.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                KeyValuePair<int, byte[]> got;
                BridgeError netError = null;
                // Only BridgeError falls back to the cache; any other exception from the fetch
                // propagates.
                try { got = await _fetch(ct).ConfigureAwait(false); }
                catch (BridgeError e) { netError = e; got = default(KeyValuePair<int, byte[]>); }
                if (netError != null)
                {
                    // Cached() may itself drop an index that expired meanwhile, so this can still
                    // be null.
                    IndexDoc keep = Cached();
                    if (keep != null) { Log.Write("packs: index refresh failed ({0}); keeping the cached one", netError.Code); return keep; }
                    throw netError;
                }
                if (got.Key != 200 || got.Value == null)
                {
                    IndexDoc keep = Cached();
                    Log.Write("packs: index refresh -> HTTP {0}", got.Key);
                    // The cache is returned before a 401 is turned into not_signed_in, so a
                    // signed-out client keeps a good cached index.
                    if (keep != null) { return keep; } // a bad answer must not throw away a good cache
                    if (got.Key == 401) { throw new BridgeError("not_signed_in"); }
                    // An earlier, more specific reason (sig, expired, version) is kept; missing
                    // only fills an empty slot.
                    lock (_gate) { if (_lastWhy == null) { _lastWhy = WhyMissing; } }
                    throw Why(WhyMissing);
                }
                string envelope;
                try { envelope = StrictJson.DecodeUtf8(got.Value); }
                catch (FormatException) { envelope = null; }
                long seen;
                // max_seq is read once here and the check runs outside the lock; Accept takes the
                // max again, so the floor never goes down.
                lock (_gate) { seen = _maxSeq; }
                IndexDoc doc = null;
                // Bytes that are not valid UTF-8 count as a bad signature.
                string why = envelope == null ? WhySig : Check(envelope, Now(), seen, _clientVersion(), PackKeys.Keys(), out doc);
                if (why != null)
                {
                    lock (_gate) { _lastWhy = why; }
                    Log.Warn("packs: signed index rejected ({0})", why);
                    IndexDoc keep = Cached();
                    if (keep != null) { return keep; }
                    throw Why(why);
                }
                Accept(envelope, doc);
                return doc;
            }
            finally { _refresh.Release(); }
        }

        // Accept a signed index: it is in hand, it is the copy that is cached, and
        // max_seq is the highest seq this client has ever seen. The save is one
        // atomic snapshot; a failed save is a warning, not a failed login — memory
        // decides the answer and the next run fetches again.
        void Accept(string envelope, IndexDoc doc)
        {
            DateTime now = Now();
            long seq;
            lock (_gate)
            {
                // max_seq never goes down, even when a lower seq is accepted.
                _maxSeq = Math.Max(_maxSeq, doc.Seq);
                seq = _maxSeq;
                _doc = doc;
                _fetchedAt = now;
                _lastWhy = null;
            }
            try
            {
                var snap = new Dictionary<string, object>(StringComparer.Ordinal);
                snap["format"] = 1;
                snap["envelope"] = envelope;
                snap["maxSeq"] = seq;
                snap["fetchedAt"] = Iso(now);
                string path = CachePath;
                // The only place the cache folder is created.
                ComponentStore.EnsurePrivateDir(Path.GetDirectoryName(path));
                AtomicFile.WriteAllText(path, Bridge.Serialize(snap));
            }
            catch (Exception e)
            {
                Log.Warn("packs: could not save the signed index ({0})", e.GetType().Name);
            }
            Log.Write("packs: signed index seq {0} accepted ({1} component(s), {2} pack(s))", doc.Seq, doc.Runtime.Count, doc.Packs.Count);
            // Taken into a local so a handler removed after the null check is not called through a
            // null reference.
            Action<IndexDoc> h = Changed;
            if (h != null)
            {
                // A failing handler is logged and does not undo the accept or reach the caller.
                try { h(doc); }
                catch (Exception e) { Log.Error("packs: index change handler failed: {0}: {1}", e.GetType().Name, e.Message); }
            }
        }

        // The cached snapshot, checked exactly like a fresh index (against
        // max_seq and its own expires, not against itself) — at startup nothing
        // asks the network, and a file the user or another program can both
        // reach earns no more trust than one from the network.
        void EnsureLoaded()
        {
            lock (_gate)
            {
                if (_loaded) { return; }
                // Set before any work, so a cache that fails to load is not retried; the next good
                // fetch replaces it.
                _loaded = true;
                string path;
                // A path that cannot be built is treated like no cache.
                try { path = CachePath; } catch (Exception) { return; }
                if (!File.Exists(path)) { return; }
                try
                {
                    var snap = StrictJson.ParseObject(StrictJson.DecodeUtf8(File.ReadAllBytes(path)), CacheFile);
                    object env, max, at;
                    snap.TryGetValue("envelope", out env);
                    snap.TryGetValue("maxSeq", out max);
                    snap.TryGetValue("fetchedAt", out at);
                    // Kept only for the mismatch warning below.
                    long stored = max is long ? (long)max : 0;
                    var envelope = env as string;
                    if (envelope == null) { return; }
                    IndexDoc found;
                    // The first pass checks only signature, grammar, purpose and format, with
                    // max_seq 0, to learn the signed seq; the maxSeq written beside the envelope
                    // is never trusted as the floor.
                    string why = CheckCore(envelope, Now(), 0, _clientVersion(), PackKeys.Keys(), false, out found);
                    if (why != null)
                    {
                        _lastWhy = why;
                        Log.Write("packs: cached signed index unusable ({0})", why);
                        return;
                    }
                    // The floor is raised before expiry and min_client are checked, so an expired
                    // cache, or one needing a newer client, still keeps an older index from being
                    // accepted later.
                    _maxSeq = Math.Max(0, found.Seq);
                    if (stored != found.Seq) { Log.Warn("packs: the cached maxSeq does not match its signed index; the signed seq is used"); }
                    IndexDoc doc;
                    // With maxSeq equal to the index's own seq the seq rules always pass, so this
                    // pass can fail only on expiry or min_client.
                    string full = CheckCore(envelope, Now(), found.Seq, _clientVersion(), PackKeys.Keys(), true, out doc);
                    if (full != null)
                    {
                        _lastWhy = full;
                        Log.Write("packs: cached signed index unusable ({0})", full);
                        return;
                    }
                    _doc = doc;
                    DateTime t;
                    // A missing or unparsable fetchedAt leaves FetchedAt null, so the next
                    // RefreshIfOlderAsync fetches.
                    if (at is string && DateTime.TryParseExact((string)at, "yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) { _fetchedAt = t; }
                }
                catch (Exception e)
                {
                    Log.Warn("packs: cached signed index unreadable ({0})", e.GetType().Name);
                }
            }
        }

        static BridgeError Why(string why)
        {
            return BridgeError.With("local_runtime", "why", why);
        }

        // null exactly where the worker accepts the index, otherwise the reason.
        // Signature first, then expiry, then max_seq, then min_client.
        public static string Check(string envelopeJson, DateTime nowUtc, long maxSeq, string clientVersion, out IndexDoc doc)
        {
            return Check(envelopeJson, nowUtc, maxSeq, clientVersion, PackKeys.Keys(), out doc);
        }
        public static string Check(string envelopeJson, DateTime nowUtc, long maxSeq, string clientVersion, IList<KeyValuePair<string, byte[]>> keys, out IndexDoc doc)
        {
            return CheckCore(envelopeJson, nowUtc, maxSeq, clientVersion, keys, true, out doc);
        }
        static string CheckCore(string envelopeJson, DateTime nowUtc, long maxSeq, string clientVersion, IList<KeyValuePair<string, byte[]>> keys, bool full, out IndexDoc doc)
        {
            doc = null;
            byte[] payload;
            string keyId;
            try
            {
                if (envelopeJson == null || envelopeJson.Length > MaxEnvelopeBytes) { return WhySig; }
                JsonObject env = StrictJson.ParseObject(envelopeJson, "envelope");
                R.Keys(env, EnvelopeKeys);
                if (R.Str(env, "alg", 32) != Alg) { return WhySig; }
                keyId = R.Str(env, "key_id", 16, "^[a-z0-9]{1,16}$");
                string payloadB64 = R.Str(env, "payload", MaxPayloadChars);
                if (!IsBase64(payloadB64)) { return WhySig; }
                string sigB64 = R.Str(env, "sig", 88, SigRx);
                // IsBase64 already checked the shape; a FormatException here still ends as sig.
                payload = Convert.FromBase64String(payloadB64);
                byte[] sig = Convert.FromBase64String(sigB64);
                // ES256 in P1363 form is r||s, 32 bytes each. SigRx's 86 chars plus "==" are 88
                // chars, which decode to exactly 64 bytes.
                if (sig.Length != 64) { return WhySig; }
                bool trusted = false;
                if (keys != null)
                {
                    foreach (KeyValuePair<string, byte[]> k in keys)
                    {
                        // Every key with this key_id is tried; a matching id that fails to verify,
                        // or no matching id, is a bad signature.
                        if (k.Key == keyId && Verify.Ecdsa(payload, sig, k.Value)) { trusted = true; break; }
                    }
                }
                if (!trusted) { return WhySig; }
            }
            catch (FormatException) { return WhySig; }
            IndexDoc read;
            string purpose;
            long format;
            try
            {
                JsonObject p = StrictJson.ParseObject(StrictJson.DecodeUtf8(payload), "payload");
                R.Keys(p, PayloadKeys);
                purpose = R.Str(p, "purpose", 16);
                // Any non-negative integer parses; only 1 is accepted below.
                format = R.Int(p, "format", 0, long.MaxValue);
                read = Read(p);
                read.KeyId = keyId;
            }
            catch (FormatException) { return WhySig; }
            // Purpose and format are only looked at after the signature is good, and a mismatch
            // still counts as a bad signature.
            if (purpose != Purpose || format != 1) { return WhySig; }
            if (full)
            {
                // An expires equal to now already counts as expired, the same boundary Cached()
                // uses.
                if (read.Expires <= nowUtc) { return WhyExpired; }
                // An equal seq is accepted, so fetching the same index again succeeds.
                if (read.Seq < maxSeq) { return WhySig; }
                // A jump is measured from max(0, maxSeq). Held 5: seq 1000005 passes, 1000006 (a
                // jump of 1000001) is refused. With nothing held, seq may go up to 1000000.
                if (read.Seq - Math.Max(0, maxSeq) > MaxSeqJump) { return WhySig; }
                if (CompareVersion(clientVersion, read.MinClient) < 0) { return WhyVersion; }
            }
            doc = read;
            return null;
        }

        // The index grammar, with the worker's own rx and limits. Any deviation is
        // a bad signature — the whole index dies.
        static IndexDoc Read(JsonObject o)
        {
            var doc = new IndexDoc
            {
                Seq = R.Int(o, "seq", 1, long.MaxValue),
                IssuedAt = R.Time(o, "issued_at"),
                Expires = R.Time(o, "expires"),
                MinClient = R.Str(o, "min_client", 32, SemVerRx),
            };
            var versions = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (object raw in R.Arr(o, "runtime", 16))
            {
                var rt = R.Obj(raw);
                R.Keys(rt, RuntimeKeys);
                var e = new RuntimeEntry();
                e.Name = R.Str(rt, "name", 16);
                if (Array.IndexOf(ComponentNames, e.Name) < 0) { throw R.Fail("runtime.name"); }
                e.Version = R.Str(rt, "version", 64, VersionRx);
                // VersionRx alone admits names such as "..", so the folder-name check is applied
                // too.
                if (!SafePath.IsSafeSegment(e.Version)) { throw R.Fail("runtime.version is not a folder name"); }
                e.Platform = R.Str(rt, "platform", 16);
                if (e.Platform != "win-x64") { throw R.Fail("runtime.platform"); }
                e.Label = R.Label(rt);
                e.File = R.File(rt, "runtime/");
                e.UnpackedSize = R.Int(rt, "unpacked_size", 0, long.MaxValue);
                e.FilesJsonSha256 = R.Str(rt, "files_json_sha256", 64, Sha256Rx);
                foreach (object a in R.Arr(rt, "authenticode", 16))
                {
                    var au = R.Obj(a);
                    R.Keys(au, new[] { "file", "subject" });
                    var signed = new IndexAuthenticode();
                    signed.File = R.Str(au, "file", 180);
                    if (PackPaths.Check(signed.File) != null) { throw R.Fail("authenticode.file"); }
                    signed.Subject = R.Str(au, "subject", 128);
                    e.Authenticode.Add(signed);
                }
                e.License = R.Str(rt, "license", 64);
                e.MinClient = R.Str(rt, "min_client", 32, SemVerRx);
                string key = e.Name + "@" + e.Version;
                if (versions.ContainsKey(key)) { throw R.Fail("runtime listed twice"); }
                versions[key] = true;
                doc.Runtime.Add(e);
            }
            // Only one current pack per game is allowed; any number of deprecated or revoked
            // entries may sit beside it.
            var states = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Reused as the key set for game@version of the packs, the same way it was used for
            // name@version of the runtime.
            versions.Clear();
            // Purpose is "packs", which is also the payload key of the pack list.
            foreach (object raw in R.Arr(o, Purpose, 64))
            {
                var pk = R.Obj(raw);
                R.Keys(pk, PackKeysList);
                var e = new PackEntry();
                e.Game = R.Str(pk, "game", 16);
                if (Array.IndexOf(RpcArgs.Games, e.Game) < 0) { throw R.Fail("packs.game"); }
                e.Version = R.Str(pk, "version", 64, VersionRx);
                if (!SafePath.IsSafeSegment(e.Version)) { throw R.Fail("packs.version is not a folder name"); }
                e.PackRef = R.Str(pk, "pack_ref", 200, PackRefRx);
                e.Label = R.Label(pk);
                e.File = R.File(pk, "packs/");
                e.UnpackedSize = R.Int(pk, "unpacked_size", 0, long.MaxValue);
                e.PackJsonSha256 = R.Str(pk, "pack_json_sha256", 64, Sha256Rx);
                if (e.PackRef != e.Game + "@" + e.Version + "+" + e.PackJsonSha256) { throw R.Fail("pack_ref"); }
                var required = new Dictionary<string, bool>(StringComparer.Ordinal);
                List<object> reqs = R.Arr(pk, "requires", 8);
                // A pack with no required component is refused; at most 8, one version per
                // component.
                if (reqs.Count < 1) { throw R.Fail("requires"); }
                foreach (object rq in reqs)
                {
                    string r = rq as string;
                    if (r == null || !RpcArgs.FullMatch(RequireRx, r)) { throw R.Fail("requires"); }
                    string c = r.Substring(0, r.IndexOf('@'));
                    if (required.ContainsKey(c)) { throw R.Fail("requires: component twice"); }
                    required[c] = true;
                    e.Requires.Add(r);
                }
                e.ValidatorRef = R.Str(pk, "validator_ref", 200, ValidatorRefRx);
                e.MinClient = R.Str(pk, "min_client", 32, SemVerRx);
                e.State = R.Str(pk, "state", 16);
                if (Array.IndexOf(PackStates, e.State) < 0) { throw R.Fail("packs.state"); }
                string key = e.Game + "@" + e.Version;
                if (versions.ContainsKey(key)) { throw R.Fail("pack listed twice"); }
                versions[key] = true;
                if (e.State == "current")
                {
                    if (states.ContainsKey(e.Game)) { throw R.Fail("two current packs for one game"); }
                    states[e.Game] = true;
                }
                doc.Packs.Add(e);
            }
            return doc;
        }

        // Base64 shape on an untrusted string: the alphabet only, at most two '='
        // at the end, and a length that is a multiple of 4.
        static bool IsBase64(string s)
        {
            if (s == null || s.Length < 4 || s.Length % 4 != 0) { return false; }
            int pads = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '=') { pads++; if (pads > 2) { return false; } continue; }
                if (pads > 0) { return false; }
                if (!((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '+' || ch == '/')) { return false; }
            }
            return pads < s.Length;
        }

        // -1 / 0 / 1, on the three numeric parts (index.ts compareVersion). Anything
        // off the grammar counts as 0.0.0 — an index promising an unparsable
        // minimum is then not believed.
        public static int CompareVersion(string a, string b)
        {
            int[] x = ParseVersion(a), y = ParseVersion(b);
            for (int i = 0; i < 3; i++)
            {
                // Parts compare as numbers: 1.10.0 is above 1.9.0.
                if (x[i] != y[i]) { return x[i] < y[i] ? -1 : 1; }
            }
            return 0;
        }
        static int[] ParseVersion(string v)
        {
            var p = new int[3];
            // SemVerRx caps the parts at 4, 5 and 6 digits, so int.Parse cannot overflow; the
            // largest is 9999.99999.999999.
            if (v == null || !RpcArgs.FullMatch(SemVerRx, v)) { return p; }
            string[] s = v.Split('.');
            for (int i = 0; i < 3; i++) { p[i] = int.Parse(s[i], CultureInfo.InvariantCulture); }
            return p;
        }

        internal static string Iso(DateTime t)
        {
            // Same shape as IsoRx and the parse in EnsureLoaded, so a saved time reads back.
            return t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture);
        }

        static class R
        {
            public static FormatException Fail(string what) { return new FormatException("index: " + what); }

            public static void Keys(JsonObject o, string[] names)
            {
                // Both directions are checked: no key outside the list and none of the list
                // missing.
                foreach (string k in o.Order) { if (Array.IndexOf(names, k) < 0) { throw Fail("unexpected key"); } }
                foreach (string k in names) { if (!o.ContainsKey(k)) { throw Fail("missing " + k); } }
            }
            public static JsonObject Obj(object v)
            {
                var o = v as JsonObject;
                if (o == null) { throw Fail("not an object"); }
                return o;
            }
            public static List<object> Arr(JsonObject o, string k, int max)
            {
                var a = o[k] as List<object>;
                if (a == null || a.Count > max) { throw Fail(k); }
                return a;
            }
            public static string Str(JsonObject o, string k, int maxCodePoints)
            {
                object v;
                if (!o.TryGetValue(k, out v)) { throw Fail("missing " + k); }
                var s = v as string;
                if (s == null) { throw Fail(k + " is not a string"); }
                int n = CodePoints(s);
                // An empty string is refused for every field.
                if (n < 1 || n > maxCodePoints) { throw Fail(k + " length"); }
                return s;
            }
            public static string Str(JsonObject o, string k, int maxCodePoints, string rx)
            {
                string s = Str(o, k, maxCodePoints);
                if (rx != null && !RpcArgs.FullMatch(rx, s)) { throw Fail(k + " pattern"); }
                return s;
            }
            public static long Int(JsonObject o, string k, long min, long max)
            {
                object v;
                // Only values that are already a long pass; a fractional number or a numeric
                // string is refused.
                if (!o.TryGetValue(k, out v) || !(v is long)) { throw Fail(k + " is not an integer"); }
                long n = (long)v;
                if (n < min || n > max) { throw Fail(k + " range"); }
                return n;
            }
            public static DateTime Time(JsonObject o, string k)
            {
                // yyyy-MM-ddTHH:mm:ss+00:00 is exactly 25 chars, and only the +00:00 offset is
                // accepted.
                string s = Str(o, k, 25, IsoRx);
                DateTime t;
                if (!DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) { throw Fail(k); }
                return t;
            }
            public static string Label(JsonObject o) { return Str(o, "label", 16); }
            public static IndexFile File(JsonObject o, string kindPrefix)
            {
                object fv;
                if (!o.TryGetValue("file", out fv)) { throw Fail("missing file"); }
                JsonObject f = Obj(fv);
                Keys(f, new[] { "path", "sha256", "size" });
                var file = new IndexFile
                {
                    Path = Str(f, "path", 300, IndexPathRx),
                    Sha256 = Str(f, "sha256", 64, Sha256Rx),
                    Size = Int(f, "size", 1, long.MaxValue),
                };
                // IndexPathRx admits both kinds, so this ties the path to the list it came from.
                if (!file.Path.StartsWith(kindPrefix, StringComparison.Ordinal)) { throw Fail("file.path kind"); }
                return file;
            }
            // Code points, approximating the worker's code-unit .length.
            static int CodePoints(string s)
            {
                int n = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    // A surrogate pair counts once: "a" plus one pair is 3 chars but 2 code
                    // points.
                    if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { i++; }
                    n++;
                }
                return n;
            }
        }
    }
}
