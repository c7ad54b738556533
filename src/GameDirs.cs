using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace FenviZa.Client
{
    // Game document-folder detection and the manual-selection memory.
    //
    //     games.json       { "<game id>": { "path": "...", "manual": false, "detectedAt": "<ISO>" } }
    //
    // Reads and writes go through a locked read-modify-write cycle, so a save
    // while a detection runs can never lose a manual choice.
    internal sealed class GameDirs : IGameDirs
    {
        private readonly IStore _store;
        private readonly Func<GameEnv> _env;
        private readonly object _gate = new object();

        public GameDirs(IStore store, Func<GameEnv> env)
        {
            if (store == null) throw new ArgumentNullException("store");
            _store = store;
            // Without an environment factory, every detection reads the real system (known folders
            // and the registry) afresh through FromSystem.
            _env = env ?? (() => GameEnv.FromSystem(null));
        }

        sealed class Entry
        {
            public string Path; public bool Manual; public string DetectedAt;
        }

        // Only one detection at a time: a game page starting one while another
        // is still running shares that run's answer, so no clicks are lost and
        // no two scans race. Each waiter wakes on its own event and reads the
        // captured result, so a waiter that starts its look after the owner has
        // finished never blocks on an event that is never set again.
        SharedRun _detect;

        // Milliseconds a write probe keeps its answer: rule paths live in the
        // user's folders, and every file system access may reach the network.
        const int ProbeCacheMs = 30000;
        readonly Dictionary<string, KeyValuePair<DateTime, bool>> _probeCache =
            new Dictionary<string, KeyValuePair<DateTime, bool>>(StringComparer.OrdinalIgnoreCase);

        // Tests point the document folder anywhere and break it like a network share.
        Func<Environment.SpecialFolder, string> _special = GameEnv.DefaultSpecial;
        internal Func<Environment.SpecialFolder, string> SpecialFolders
        {
            get { return _special; }
            // Assigning null restores the real known-folder lookup rather than leaving IsRejected
            // without one.
            set { _special = value ?? GameEnv.DefaultSpecial; }
        }

        // The stored record for one game, with the folder checked right now.
        public GameDir Get(string game)
        {
            var r = Rule(game);
            Entry e;
            // The lock covers only the read; Check and any write probe run outside it, so a slow
            // share never holds up another caller.
            lock (_gate) { Load().TryGetValue(r.Id, out e); }
            return Describe(r, e);
        }

        // One entry per game in record order.
        public IList<GameDir> All()
        {
            Dictionary<string, Entry> map;
            lock (_gate) { map = Load(); }
            var list = new List<GameDir>();
            foreach (var r in GameRules.All)
            {
                Entry e; map.TryGetValue(r.Id, out e);
                list.Add(Describe(r, e));
            }
            return list;
        }

        // Remembers a folder the user chose. The path must already hold the
        // game; a mod folder is never created before a file comes from it.
        public GameDir SetManual(string game, string path)
        {
            var r = Rule(game);
            var v = Check(r, path);
            // Stricter than detection: a manual folder must exist now, while a detected one may
            // still be missing if its anchor exists.
            if (!v.Ok || !v.Exists)
            {
                Log.Write("games: {0} manual folder refused ({1})", r.Id, v.Exists ? v.Why : "missing");
                throw new BridgeError("bad_dir");
            }
            Dictionary<string, Entry> map;
            lock (_gate)
            {
                map = Load();
                // The normalized path is stored, not the one the user typed.
                map[r.Id] = new Entry { Path = v.Path, Manual = true, DetectedAt = GameFs.IsoNow() };
                Save(map);
            }
            Log.Write("games: {0} manual folder set", r.Id);
            return new GameDir { Game = r.Id, Path = v.Path, Manual = true, Detected = false,
                Valid = true, Writable = Writable(v, true) };
        }

        // Looks for every game's documents folder, reads the Steam libraries,
        // and saves what it finds together with the manual selections, which
        // always win. onGame(game, done, found) reports each pass: (null, 0, 0)
        // when the pass starts.
        public int Detect(Action<string, int, int> onGame)
        {
            // One detection at a time: a second one (the picker asked while the
            // startup one is still running) shares that run's answer.
            SharedRun run = null;
            SharedRun shared;
            lock (_gate)
            {
                shared = _detect;
                if (shared == null) { run = new SharedRun(); _detect = run; shared = run; }
            }
            // Only the caller that installed the run scans; every other caller blocks here until
            // the owner calls Set.
            if (run == null) return shared.Wait();
            int result;
            try
            {
                result = DetectCore(onGame);
                // The result is published before the finally clears _detect, so a caller that
                // already holds this run never waits on an unset event.
                run.Set(result, null);
                return result;
            }
            catch (Exception ex) { run.Set(0, ex); throw; }
            finally { lock (_gate) _detect = null; }
        }

        int DetectCore(Action<string, int, int> onGame)
        {
            var env = _env();
            Log.Write("games: detection started ({0} Steam root(s){1})",
                env.SteamRoots.Count, env.UsedRegistry ? ", from the registry" : "");
            // An empty announcement opens the pass.
            if (onGame != null) onGame(null, 0, 0);
            IList<string> libs = null;
            Dictionary<string, Entry> stored;
            // Loaded under the lock, then scanned without it, so SetManual can run during a long
            // scan; the merge below catches up.
            lock (_gate) { stored = Load(); }
            int found = 0;
            int done = 0;
            foreach (var r in GameRules.All)
            {
                Entry e;
                stored.TryGetValue(r.Id, out e);
                // A manual entry is never replaced or removed by detection; it only counts as
                // found while it still passes Check.
                if (e != null && e.Manual)
                {
                    if (Check(r, e.Path).Ok) found++;
                }
                else
                {
                    // Steam libraries are read at most once per pass, and only when the first
                    // Steam rule needs them.
                    if (r.Locate == "steam" && libs == null) libs = SteamLibraries.Libraries(env.SteamRoots);
                    var p = Locate(r, env, libs);
                    if (p != null)
                    {
                        // A detected folder gets a fresh timestamp on every pass; a game no longer
                        // found loses its entry.
                        stored[r.Id] = new Entry { Path = p, Manual = false, DetectedAt = GameFs.IsoNow() };
                        found++;
                    }
                    else stored.Remove(r.Id);
                }
                done++;
                if (onGame != null) onGame(r.Id, done, found);
            }
            // Under the lock: re-read the manual folders the user chose while the
            // scan ran, and never let a manual choice lose its folder.
            lock (_gate)
            {
                // Anything marked manual on disk now overrides the scan's entry for that game,
                // including choices made after the scan loaded its copy.
                var now = Load();
                foreach (var kv in now)
                    if (kv.Value.Manual) stored[kv.Key] = kv.Value;
                Save(stored);
            }
            Log.Write("games: detection done, {0} of {1}", found, GameRules.All.Length);
            return found;
        }

        // The game's folder under Documents, AppData, or the first Steam
        // library that holds it; appmanifest files name the install folder.
        string Locate(GameRule r, GameEnv env, IList<string> libs)
        {
            // Rules with another Locate value fall through to the Steam libraries; with no
            // libraries loaded they find nothing.
            if (r.Locate == "documents") return Candidate(r, env.Documents);
            if (r.Locate == "appdata") return Candidate(r, env.AppData);
            if (libs == null) return null;
            foreach (var lib in libs)
            {
                var names = new List<string>();
                // The appmanifest's installdir is tried first, then each rule folder name not
                // already listed, compared without case.
                var install = SteamLibraries.InstallDir(lib, r.SteamAppId);
                if (install != null) names.Add(install);
                foreach (var n in r.FolderNames)
                    if (!SteamLibraries.ContainsIgnoreCase(names, n)) names.Add(n);
                foreach (var n in names)
                {
                    string baseDir;
                    // SafePath.Under throwing means the name cannot be used as a folder, so the
                    // next name is tried.
                    try { baseDir = SafePath.Under(lib, "steamapps", "common", n); }
                    catch (BridgeError) { continue; }
                    catch (ArgumentException) { continue; }
                    if (!Directory.Exists(baseDir)) continue;
                    var folder = Candidate(r, baseDir);
                    if (folder != null) return folder;
                }
            }
            return null;
        }

        // The rule's known way to the game inside one folder, or null when the
        // path is rejected, fails the criteria, or does not end at the game.
        string Candidate(GameRule r, string baseDir)
        {
            // A root that could not be resolved (Documents or AppData null) yields nothing.
            if (baseDir == null) return null;
            string full;
            try { full = SafePath.Under(baseDir, r.SubPath); }
            catch (BridgeError) { return null; }
            catch (ArgumentException) { return null; }
            var v = Check(r, full);
            return v.Ok ? v.Path : null;
        }

        // A folder's verdict: usable now, or already usable by the mod folder's
        // own safety parent (which may not exist yet).
        internal sealed class Verdict
        {
            public string Path; public bool Ok; public bool Exists; public string Why;
        }

        // Is this folder acceptable as a game document folder? Rejected sets
        // are compared with the path itself and, when it exists, with the path
        // the disk really holds, so a link that leads there is rejected as
        // well; the game at the end must then meet the rule's criteria.
        internal Verdict Check(GameRule r, string path)
        {
            var v = new Verdict();
            v.Path = GameFs.NormalizeDir(path);
            if (v.Path == null) { v.Why = "bad_path"; return v; }
            // A folder whose existence cannot be checked counts as missing.
            try { v.Exists = Directory.Exists(v.Path); } catch (Exception) { v.Exists = false; }
            // The resolved path is compared only when the folder exists, so a link or junction
            // into a rejected folder is caught as well.
            if (IsRejected(v.Path) || (v.Exists && IsRejected(GameFs.FinalPath(v.Path))))
            {
                v.Why = "rejected";
                return v;
            }
            // Criteria first: a chosen existing folder may be rejected without
            // any further file system check.
            if (!r.Criteria.Eval(v.Path))
            {
                v.Why = "criteria";
                return v;
            }
            if (!v.Exists)
            {
                // A missing folder is acceptable only when the anchor above the game's own levels
                // exists and is neither rejected nor linked into a rejected folder.
                var anchor = Anchor(r, v.Path);
                if (anchor == null || !Directory.Exists(anchor) || IsRejected(anchor) ||
                    IsRejected(GameFs.FinalPath(anchor)))
                {
                    v.Why = "anchor";
                    return v;
                }
            }
            v.Ok = true;
            return v;
        }

        // The highest ancestor the write probe may create: the path with its
        // last CreateDepth levels (the game's own folders) removed; null when
        // the path is too short to contain them.
        internal static string Anchor(GameRule r, string full)
        {
            // With SubPath {"My Games","Game","Mods"}, CreateDepth 2 and full "D:\Docs\My
            // Games\Game\Mods", the leaves must be "Mods" then "Game", giving "D:\Docs\My Games".
            if (r.CreateDepth <= 0 || r.SubPath.Length < r.CreateDepth) return null;
            var cur = full;
            for (var i = 0; i < r.CreateDepth; i++)
            {
                var expect = r.SubPath[r.SubPath.Length - 1 - i];
                if (!string.Equals(Crit.Leaf(cur), expect, StringComparison.OrdinalIgnoreCase)) return null;
                cur = Crit.Up(cur, 1);
                if (cur == null) return null;
            }
            return cur;
        }

        // Drive roots and the rejected folders; the folders are read anew on
        // every call, so a folder the user moves is rejected where it now lives.
        internal bool IsRejected(string full)
        {
            if (full == null) return false;
            // Drive roots are rejected whatever the rule lists.
            if (GameFs.IsRoot(full)) return true;
            foreach (var rd in GameRules.RejectDirs)
            {
                // Rule entries without a special folder are ignored here.
                if (rd.SpecialFolder == null) continue;
                string root = null;
                // A lookup that throws leaves root null, and that entry rejects nothing.
                try { root = _special(rd.Folder); }
                catch (Exception) { }
                root = GameFs.NormalizeDir(root);
                if (root != null && GameFs.SameOrUnder(full, root, rd.Descendants)) return true;
            }
            return false;
        }

        // The folder a mutation of this game should use right now, with the
        // error the UI is told to show ('no_dir', 'bad_dir'); everything that
        // touches a game folder goes through here first.
        internal Verdict CheckForWrite(string game)
        {
            var r = Rule(game);
            Entry e;
            lock (_gate) { Load().TryGetValue(r.Id, out e); }
            // No stored entry, or one with no path, reports no_dir with the game id.
            if (e == null || e.Path == null) throw BridgeError.With("no_dir", "game", r.Id);
            var v = Check(r, e.Path);
            if (!v.Ok)
            {
                Log.Write("games: {0} folder unusable ({1})", r.Id, v.Why);
                // A folder that exists but fails Check is bad_dir; a missing one is no_dir, so the
                // UI offers detection or selection instead.
                if (v.Exists) throw new BridgeError("bad_dir");
                throw BridgeError.With("no_dir", "game", r.Id);
            }
            // The path limits: the folder and the probe's file (the longest
            // path of any later write beside it).
            PathLimit.RequireDir(v.Path, "the mod folder");
            // The probe file is the longest path written beside the folder, so if it fits, the
            // probe itself will not fail on length.
            PathLimit.RequireFile(SafePath.Under(v.Path, ".wtm-write-test"),
                "the write probe in the mod folder");
            if (!Writable(v, false)) throw new BridgeError("no_permission");
            return v;
        }

        // CheckForWrite, plus the mod folder itself when the game has none yet.
        // Every directory the probe creates is recorded for rolling back when
        // the mutation after it never writes a file.
        internal string EnsureForWrite(string game, List<string> created)
        {
            var v = CheckForWrite(game);
            // An existing folder needs no creation; CheckForWrite has already probed it.
            if (v.Exists) return v.Path;
            var r = Rule(game);
            // For "D:\Docs\My Games\Game\Mods" with anchor "D:\Docs\My Games", the chain is the
            // Mods folder, then the Game folder; the anchor itself is never created.
            var anchor = Anchor(r, v.Path); // the path is proven; non-null here
            var chain = new List<string>();
            for (var cur = v.Path; cur != null &&
                 !string.Equals(cur, anchor, StringComparison.OrdinalIgnoreCase); cur = Crit.Up(cur, 1))
                chain.Add(cur);
            // Created parent first; only directories this call actually made are added to created,
            // in that order.
            for (var i = chain.Count - 1; i >= 0; i--)
            {
                if (!Directory.Exists(chain[i]))
                {
                    try { Directory.CreateDirectory(chain[i]); }
                    catch (Exception ex) { throw GameFs.Map(ex, false); }
                    if (created != null) created.Add(chain[i]);
                }
            }
            Log.Write("games: {0} mod folder created before writing", r.Id);
            // A folder created this instant must be probed, not answered from
            // a probe this path may have cached just now.
            ForgetProbe(v.Path);
            // The first real probe of a new folder; a folder that cannot be written is reported,
            // with its new directories left in created.
            if (!Probe(v.Path)) throw new BridgeError("no_permission");
            return v.Path;
        }

        // The stored folder checked once right now: null when nothing is
        // stored, otherwise the verdict.
        internal Verdict Current(string game)
        {
            var r = Rule(game);
            Entry e;
            lock (_gate) { Load().TryGetValue(r.Id, out e); }
            return e != null && e.Path != null ? Check(r, e.Path) : null;
        }

        // An existing folder gets the write probe; one that does not exist yet
        // is judged writable while its nearest existing ancestor accepts it.
        // The probe answers are cached briefly: rule paths sit in the user's
        // folders, and a network share makes every file system call a round
        // trip, which the page opening this answer must not pay.
        bool Writable(Verdict v, bool fresh)
        {
            var probeDir = v.Path;
            if (!v.Exists)
            {
                probeDir = null;
                // The nearest existing ancestor stands in for the missing folder, since that is
                // where its first directory would be created.
                for (var cur = Crit.Up(v.Path, 1); cur != null; cur = Crit.Up(cur, 1))
                    if (Directory.Exists(cur)) { probeDir = cur; break; }
                if (probeDir == null) return false;
            }
            // SetManual passes fresh, so a folder the user just picked is never judged from an
            // answer up to 30 seconds old.
            if (fresh) ForgetProbe(probeDir);
            return Probe(probeDir);
        }

        // Drops one path's answer so the next probe goes to the file system.
        void ForgetProbe(string dir)
        {
            // The cache dictionary is its own lock, separate from _gate, so probes never wait on
            // the games record.
            lock (_probeCache) _probeCache.Remove(dir);
        }

        // ProbeNow cached briefly: rule paths are files in the user's game
        // folder, which may be a network share.
        internal bool Probe(string dir)
        {
            lock (_probeCache)
            {
                KeyValuePair<DateTime, bool> c;
                // An answer stored at 12:00:00.000 UTC is reused until 12:00:29.999 UTC; after
                // that the folder is probed again.
                if (_probeCache.TryGetValue(dir, out c) &&
                    (DateTime.UtcNow - c.Key).TotalMilliseconds < ProbeCacheMs) return c.Value;
            }
            // The probe runs outside the lock, so two callers may probe the same folder at once;
            // the later answer overwrites the earlier one.
            var ok = ProbeNow(dir);
            lock (_probeCache) _probeCache[dir] = new KeyValuePair<DateTime, bool>(DateTime.UtcNow, ok);
            return ok;
        }

        // The write probe proper: a file this process creates and deletes, so
        // the verdict requires the write permission to the folder itself (not
        // just the directory attribute). The probe's name is reserved in every
        // game folder, so the real write never targets this exact file.
        static bool ProbeNow(string dir)
        {
            string probe;
            // A probe path that SafePath refuses counts as not writable.
            try { probe = SafePath.Under(dir, ".wtm-write-test"); }
            catch (Exception) { return false; }
            // A leftover probe file is deleted and the open retried once; any
            // other failure reports the folder as not writable for this pass.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // CreateNew fails if the file exists, and DeleteOnClose removes it when the
                    // stream closes, so a successful probe leaves nothing behind.
                    using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                                          FileOptions.DeleteOnClose))
                    {
                    }
                    return true;
                }
                catch (UnauthorizedAccessException) { return false; }
                catch (IOException)
                {
                    // The IOException may be a leftover probe file; it is deleted once and the
                    // open retried, and a second failure reports not writable.
                    if (attempt == 0 && File.Exists(probe)) { GameFs.TryDeleteFile(probe); continue; }
                    return false;
                }
                catch (Exception) { return false; }
            }
            return false;
        }

        // A stored record as seen right now.
        GameDir Describe(GameRule r, Entry e)
        {
            var g = new GameDir { Game = r.Id };
            if (e == null || e.Path == null) return g;
            var v = Check(r, e.Path);
            // When the stored path no longer normalizes, the raw stored path is still shown.
            g.Path = v.Path ?? e.Path;
            g.Manual = e.Manual;
            g.Detected = !e.Manual;
            g.Valid = v.Ok;
            // A folder that fails Check is never probed and is reported not writable.
            g.Writable = v.Ok && Writable(v, false);
            return g;
        }

        static GameRule Rule(string game)
        {
            var r = GameRules.Get(game);
            if (r == null) throw BridgeError.BadArgs("game");
            return r;
        }

        // Schema-tolerant read of the games record; a corrupt file reads as
        // empty, which never wipes anything (the next save writes the map
        // built in memory).
        Dictionary<string, Entry> Load()
        {
            var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            string raw;
            try { raw = _store.Read("games"); }
            catch (Exception ex) { Log.Warn("games: games.json unreadable: {0}", ex.GetType().Name); return map; }
            // A missing or empty record is simply an empty map, with no warning logged.
            if (string.IsNullOrEmpty(raw)) return map;
            Dictionary<string, object> root;
            try { root = NewJs().DeserializeObject(raw) as Dictionary<string, object>; }
            catch (Exception) { Log.Warn("games: games.json is not valid JSON, ignored"); return map; }
            if (root == null) return map;
            // Only ids of known rules are read; any other key is dropped at the next save.
            foreach (var r in GameRules.All)
            {
                object o;
                var rec = root.TryGetValue(r.Id, out o) ? o as Dictionary<string, object> : null;
                if (rec == null) continue;
                var path = rec.TryGetValue("path", out o) ? GameFs.NormalizeDir(o as string) : null;
                if (path == null) continue;
                map[r.Id] = new Entry
                {
                    Path = path,
                    Manual = rec.TryGetValue("manual", out o) && o is bool && (bool)o,
                    DetectedAt = rec.TryGetValue("detectedAt", out o) ? o as string : null,
                };
            }
            return map;
        }

        static JavaScriptSerializer NewJs()
        {
            // Record texts larger than 1 MiB are refused by the serializer and then read as empty.
            return new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
        }

        void Save(Dictionary<string, Entry> map)
        {
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var r in GameRules.All)
            {
                Entry e;
                // Entries without a path are not written, and the file follows GameRules.All
                // order.
                if (!map.TryGetValue(r.Id, out e) || e.Path == null) continue;
                root[r.Id] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "path", e.Path },
                    { "manual", e.Manual },
                    { "detectedAt", e.DetectedAt ?? GameFs.IsoNow() },
                };
            }
            _store.Write("games", NewJs().Serialize(root));
        }
    }

    // One detection run many readers share: the picker may start its own while
    // the startup run is still reading the registry, and the click must not be
    // lost and the two scans must not race.
    internal sealed class SharedRun
    {
        readonly ManualResetEvent _done = new ManualResetEvent(false);
        int _result;
        Exception _error;
        /// <summary>
        /// Result and error are stored before the event is signalled; the event stays set, so every
        /// later Wait returns at once.
        /// </summary>
        public void Set(int result, Exception error) { _result = result; _error = error; _done.Set(); }
        // Each caller waits on its own copy of the outcome, never the owner's
        // local variables (those are out of scope by the time a late caller
        // reads them).
        public int Wait()
        {
            _done.WaitOne();
            if (_error != null)
            {
                var be = _error as BridgeError;
                // A fresh BridgeError with the same code and parameters is thrown to each waiter;
                // any other failure becomes io_error.
                if (be != null) throw new BridgeError(be.Code, be.Params);
                throw new BridgeError("io_error");
            }
            return _result;
        }
    }

    // Where the game folders live and which Steam libraries exist: the user's
    // documents and AppData through the known-folder API (Desktop and Documents
    // folders may live anywhere), Steam's install records from the registry.
    // Tests set a disposable root through the environment instead.
    internal sealed class GameEnv
    {
        public string Documents;                 // normalized Documents root or null
        public string AppData;                   // normalized AppData\Roaming root or null
        public IList<string> SteamRoots = new List<string>(); // normalized install roots
        public bool UsedRegistry;
        public Func<Environment.SpecialFolder, string> Special = DefaultSpecial;

        // The real known folders (DoNotVerify, so a vanished folder reads as
        // its path instead of throwing). API not found or unusable: null.
        public static string DefaultSpecial(Environment.SpecialFolder f)
        {
            try { return Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify); }
            catch (Exception) { return null; }
        }

        public static GameEnv FromSystem(Func<string, string> registry = null)
        {
            var e = new GameEnv();
            // Dev seam: documents-tree root and Steam install root. Values go
            // through NormalizeRoot like registry ones (a raw value may fail as
            // anything).
            string gr = DevEnv.Get("WTM_CLIENT_GAMEROOTS"), sr = DevEnv.Get("WTM_CLIENT_STEAM_ROOT");
            // With WTM_CLIENT_GAMEROOTS set, Documents and AppData\Roaming sit under that root; if
            // it does not normalize, both stay null.
            if (gr != null)
            {
                var g = SteamLibraries.NormalizeRoot(gr);
                if (g != null)
                {
                    e.Documents = System.IO.Path.Combine(g, "Documents");
                    e.AppData = System.IO.Path.Combine(g, "AppData", "Roaming");
                }
            }
            else
            {
                e.Documents = Clean(DefaultSpecial(Environment.SpecialFolder.Personal));
                e.AppData = Clean(DefaultSpecial(Environment.SpecialFolder.ApplicationData));
            }
            if (sr != null)
            {
                var r = SteamLibraries.NormalizeRoot(sr);
                if (r != null) e.SteamRoots.Add(r);
            }
            else if (gr == null)
            {
                // The registry is consulted only when neither development variable is set.
                e.UsedRegistry = true;
                var reg = registry ?? ReadRegistry;
                foreach (var spec in GameRules.SteamRegistry)
                {
                    string raw = null;
                    try { raw = reg(spec); } catch (Exception) { }
                    var r = SteamLibraries.NormalizeRoot(raw);
                    // Several registry values may name the same install; each root is kept once,
                    // compared without case.
                    if (r != null && !SteamLibraries.ContainsIgnoreCase(e.SteamRoots, r)) e.SteamRoots.Add(r);
                }
            }
            return e;
        }

        static string Clean(string p)
        {
            return string.IsNullOrEmpty(p) ? null : SteamLibraries.NormalizeRoot(p);
        }

        // Reads 'HKCU\Path\Value' / 'HKLM\...' through the Registry API.
        public static string ReadRegistry(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            var cut = spec.LastIndexOf('\\');
            // A spec with no backslash, or one only at the start, has no value name and reads as
            // null.
            if (cut <= 0) return null;
            var path = spec.Substring(0, cut);
            var name = spec.Substring(cut + 1);
            // Substring(4) keeps the backslash: "HKCU\Software\X" becomes
            // "HKEY_CURRENT_USER\Software\X".
            if (path.StartsWith("HKCU\\", StringComparison.Ordinal)) path = "HKEY_CURRENT_USER" + path.Substring(4);
            else if (path.StartsWith("HKLM\\", StringComparison.Ordinal)) path = "HKEY_LOCAL_MACHINE" + path.Substring(4);
            else return null;
            // A missing key, a missing value or a non-string value all yield null.
            try { return Registry.GetValue(path, name, null) as string; }
            catch (Exception) { return null; }
        }
    }

    // Steam library folders read from their own small text files: the install
    // record, and every library folder its libraryfolders.vdf index names.
    internal static class SteamLibraries
    {
        public const int MaxVdfBytes = 1024 * 1024; // both vdf files are a few KB

        // The registry record normalized to a comparison form: no surrounding
        // quotes and whitespace, no trailing separator, backslashes only, length
        // limit. Non-drive-letter values (UNC) stay: Steam's own records may be
        // network libraries, and the folder checks reject them.
        public static string NormalizeRoot(string raw)
        {
            if (raw == null) return null;
            var r = raw.Trim().Trim('"').Trim().Replace('/', '\\');
            // "C:\" is the shortest accepted form; anything longer than 520 characters is refused.
            if (r.Length < 3 || r.Length > GameFs.MaxPath) return null;
            var drive = IsLetter(r[0]) && r[1] == ':' && r[2] == '\\';
            // UNC paths need at least five characters, and the "\\?" and "\\." device prefixes are
            // refused.
            var unc = r.Length >= 5 && r[0] == '\\' && r[1] == '\\' && r[2] != '\\' && r[2] != '?' && r[2] != '.';
            if (!drive && !unc) return null;
            // Control characters and wildcard characters are refused before GetFullPath sees the
            // value.
            foreach (var c in r) if (c < 32 || "<>\"|?*".IndexOf(c) >= 0) return null;
            try
            {
                var n = System.IO.Path.GetFullPath(r);
                while (n.Length > 3 && n.EndsWith("\\", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 1);
                return n;
            }
            catch (Exception) { return null; }
        }

        static bool IsLetter(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        public static bool ContainsIgnoreCase(IList<string> list, string s)
        {
            foreach (var x in list) if (string.Equals(x, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Every Steam root expanded through its libraryfolders.vdf (a root
        // missing from its own list still appears).
        public static IList<string> Libraries(IList<string> steamRoots)
        {
            var libs = new List<string>();
            if (steamRoots == null) return libs;
            foreach (var root in steamRoots)
            {
                if (root == null) continue;
                // The root comes first even when its own libraryfolders.vdf is missing or does not
                // list it.
                if (!ContainsIgnoreCase(libs, root)) libs.Add(root);
                var text = ReadSmallText(System.IO.Path.Combine(
                    System.IO.Path.Combine(root, "steamapps"), "libraryfolders.vdf"));
                foreach (var lib in ParseLibraryFolders(text))
                    if (!ContainsIgnoreCase(libs, lib)) libs.Add(lib);
            }
            return libs;
        }

        // Library paths a libraryfolders.vdf parse yields; both formats are
        // read: the newer one (<index> { path }) and the older one (<index>
        // mapping straight to a path). Keys other than digit indexes, like
        // contentid, are skipped; indexes of up to four digits are accepted.
        // Non-drive-letter entries (UNC) are kept: the folder checks reject
        // what is not a real game folder.
        public static IList<string> ParseLibraryFolders(string text)
        {
            var libs = new List<string>();
            var root = Vdf.Parse(text);
            if (root == null) return libs;
            foreach (var o in root.Values)
            {
                var lf = o as Dictionary<string, object>;
                if (lf == null) continue;
                foreach (var kv in lf)
                {
                    // Only keys of one to four digits are library entries.
                    if (!IsDigits(kv.Key)) continue;
                    string path = kv.Value as string;
                    var entry = kv.Value as Dictionary<string, object>;
                    // Newer format: the entry is a block, and its "path" value is the library.
                    if (entry != null) { object p; path = entry.TryGetValue("path", out p) ? p as string : null; }
                    var norm = NormalizeRoot(path);
                    if (norm != null && !ContainsIgnoreCase(libs, norm)) libs.Add(norm);
                }
            }
            return libs;
        }

        // The game's installdir name recorded in its install record, rejected
        // unless it is one safe name (Crit checks the rest at the folder).
        public static string InstallDir(string library, int appId)
        {
            if (library == null || appId <= 0) return null;
            var text = ReadSmallText(System.IO.Path.Combine(
                System.IO.Path.Combine(library, "steamapps"), "appmanifest_" + appId + ".acf"));
            return ParseInstallDir(text);
        }

        // No slash or backslash (one name only), and nothing outside the
        // safe-segment set -- never ".", "" or a reserved/tricky leaf.
        public static string ParseInstallDir(string acfText)
        {
            var root = Vdf.Parse(acfText);
            if (root == null) return null;
            // Only the first block in the manifest is read; a bad installdir there ends the search
            // rather than trying the next block.
            foreach (var o in root.Values)
            {
                var app = o as Dictionary<string, object>;
                if (app == null) continue;
                object v;
                var d = app.TryGetValue("installdir", out v) ? v as string : null;
                if (d == null || d.IndexOf('/') >= 0 || d.IndexOf('\\') >= 0 || !SafePath.IsSafeSegment(d)) return null;
                return d;
            }
            return null;
        }

        static bool IsDigits(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 4) return false;
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        // A small text file read with full sharing; null when the file is
        // missing, too large, or unreadable.
        public static string ReadSmallText(string path)
        {
            try
            {
                var fi = new System.IO.FileInfo(path);
                // The size is checked before opening, so a file over 1 MiB is never read into
                // memory.
                if (!fi.Exists || fi.Length > MaxVdfBytes) return null;
                // Full sharing lets the read succeed while Steam has the file open for writing or
                // deletion.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                using (var sr = new System.IO.StreamReader(fs, new System.Text.UTF8Encoding(false), true))
                    return sr.ReadToEnd();
            }
            catch (Exception) { return null; }
        }
    }

}
