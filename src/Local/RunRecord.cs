/*
 * Keeps one job's state in its own folder: a kernel record replaced as a whole file, one file per
 * turn, and an activity feed that is appended to and trimmed once it passes a line cap. Writes are
 * strict. Every field must match a regex or a fixed set, and the serialized text must hold no
 * token-shaped string, or an ArgumentException is thrown before any file is touched. Reads are
 * lenient. A missing, oversized or malformed file or field becomes null or a default and is not
 * thrown. One lock object orders kernel access, activity appends, activity reads and file writes,
 * and each write first checks the folder chain for reparse points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// One job's on-disk record, under `&lt;jobId&gt;\` in the private folder:
    ///
    ///   kernel.json            — the whole kernel record (atomic replace, &lt; 1 MB)
    ///   activity.jsonl         — the activity feed (appended, trimmed when it grows too long)
    ///   turns\&lt;n&gt;.json          — one file per finished turn
    ///   turns\&lt;run&gt;-&lt;n&gt;.json    — one file per turn of a delivery run
    ///
    /// Nothing here keeps a token-shaped string, and activity lines are
    /// size/shape-checked as well as token-scanned.
    /// </summary>
    public sealed class RunRecord
    {
        /// <summary>
        /// These names are relative to the job folder given by Dir, and turn files sit in the
        /// TurnsDir subfolder.
        /// </summary>
        public const string KernelFile = "kernel.json";
        public const string ActivityFile = "activity.jsonl";
        public const string TurnsDir = "turns";

        /// <summary>
        /// The cached count is checked after each append. The 2001st line triggers TrimActivity,
        /// which leaves 1501, so the file stays between 1501 and 2000 lines.
        /// </summary>
        public const int MaxActivityLines = 2000;
        public const int TrimActivityLines = 500;            // drop the oldest ones past max
        /// <summary>
        /// Measured on the UTF-8 bytes of one line without its newline.
        /// </summary>
        public const int MaxActivityLineBytes = 512 * 1024;
        /// <summary>
        /// LoadTurn also uses this cap for turn files, and a file larger than it is read as absent.
        /// </summary>
        public const int MaxKernelFileBytes = 1024 * 1024;
        /// <summary>
        /// Bounds turn numbers to 1..MaxTurns for turn files and for entries in the kernel's Turns
        /// list.
        /// </summary>
        public const int MaxTurns = 1000;

        /// <summary>
        /// These are closed sets. Writing a value outside one throws, while reading one drops the
        /// field or skips the whole turn entry.
        /// </summary>
        public static readonly string[] TurnKinds = { "build","steer","continue","resume","watchdog_resume" };
        public static readonly string[] TurnStatuses = { "inProgress","completed","interrupted","failed","killed" };
        public static readonly string[] TurnChecks = { "ok","failed","not_ran" };

        /// <summary>
        /// The only keys allowed in TurnRecord.Counts. TurnToJson throws on any other key, and
        /// TurnFromJson ignores other keys.
        /// </summary>
        public static readonly string[] CountKeys = {
            "commands","commandsFailed","fileChanges","images","messages","steers",
            "serverRequests","badLines","oversize","orphans","skillChanged",
            "sanitized","suspicious","reaped","sandboxBroken"
        };
        /// <summary>
        /// ForwarderWhitelist writes a request count for each of these paths, using 0 where the
        /// snapshot has none.
        /// </summary>
        public static readonly string[] ForwarderPaths = { "responses","images_generations","images_edits","models" };
        /// <summary>
        /// ActivityLineOk accepts a line only if its "kind" is one of these.
        /// </summary>
        public static readonly string[] ActivityKinds = { "read","search","list","run","check","package","edit","draw","note","user" };

        private readonly LocalPaths _paths;
        private readonly string _jobId;
        /// <summary>
        /// Null until LoadKernel runs, and the Kernel getter loads it on first access.
        /// </summary>
        private KernelRecord _kernel;

        // Total hostile lines seen and dropped over this record's whole life.
        private int _rejected;
        // Cached line count of activity.jsonl; -1 until it is first counted.
        private int _activityLines = -1;

        /// <summary>
        /// Guards _kernel, _rejected and _activityLines, plus every file write and the activity
        /// read.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Used as a whole-string pattern for the job id, run ids and GatewayOkRun: exactly 32
        /// lowercase hex characters.
        /// </summary>
        private const string HexId = "^[0-9a-f]{32}$";
        private const string UidRx = "^[A-Za-z0-9_-]{1,64}$";
        private const string PackRefRx = @"^[a-z0-9]+@[A-Za-z0-9._-]{1,64}\+[0-9a-f]{64}$";
        private const string Sha256Rx = "^[0-9a-f]{64}$";
        private const string VersionRx = "^[A-Za-z0-9._-]{1,64}$";
        private const string ItemIdRx = "^[A-Za-z0-9._:-]{1,128}$";
        private const string CodeRx = "^[a-z_.]{1,40}$";
        private const string StatusWordRx = "^[A-Za-z_]{1,32}$";
        /// <summary>
        /// Built once. It is run over every text before it is written and over every activity line,
        /// and a match anywhere in the string rejects the whole text.
        /// </summary>
        private static readonly Regex SecretRx = new Regex(@"wtm[cg]1_|eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{4,}",
            RegexOptions.CultureInvariant);

        public RunRecord(LocalPaths paths, string jobId)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            // The job id becomes a folder name, so anything other than 32 lowercase hex characters
            // throws before any path is built.
            if (jobId == null || !RpcArgs.FullMatch(HexId, jobId))
                throw new ArgumentException("RunRecord: bad job id");
            _paths = paths; _jobId = jobId;
        }

        /// <summary>Load (or start) the record for this job id.</summary>
        public static RunRecord Load(LocalPaths paths, string jobId)
        {
            // LoadKernel does not throw, so a missing or unreadable kernel.json still gives a
            // usable record.
            RunRecord r = new RunRecord(paths, jobId);
            r.LoadKernel();
            return r;
        }

        public string JobId { get { return _jobId; } }

        public string Dir { get { return _paths.JobPrivate(_jobId); } }

        /// <summary>
        /// Only AppendActivity increments this; lines that ReadActivity skips are not counted.
        /// </summary>
        public int RejectedLines { get { lock (_gate) return _rejected; } }

        /// <summary>
        /// Returns the shared object itself. Save serializes this same instance, so changes made
        /// through it are what gets written.
        /// </summary>
        public KernelRecord Kernel { get { lock (_gate) { if (_kernel == null) LoadKernel(); return _kernel; } } }

        private void LoadKernel()
        {
            KernelRecord k = null;
            try {
                // A failure from SafePath.Under falls into the same catch as parse errors.
                string f = SafePath.Under(Dir, KernelFile);
                byte[] bytes = ReadSmall(f, MaxKernelFileBytes);
                // ReadSmall gives null for a missing, oversized, partly read or reparse-point
                // file, and each of these leads to a fresh record.
                if (bytes != null)
                    k = KernelFromJson(StrictJson.ParseObject(StrictJson.DecodeUtf8(bytes), KernelFile), _jobId);
            } catch (Exception e) {
                // Only the exception type name is logged, so file contents never reach the log.
                Log.Warn("run-record: kernel.json unreadable ({0}); starting a new one", e.GetType().Name);
            }
            if (k == null) k = new KernelRecord { JobId = _jobId };
            // Load calls this without holding the lock, and the Kernel getter calls it while
            // holding it. Monitor locks are reentrant, so the nested lock does not deadlock.
            lock (_gate) _kernel = k;
        }

        /// <summary>Atomic-replace kernel.json. A record with a malformed value, or one carrying something token-shaped, is refused and the old file stays.</summary>
        public void Save()
        {
            // Goes through the getter so that a record never loaded is first read from disk.
            KernelRecord k = Kernel;
            string text;
            lock (_gate) {
                // Forced back to this instance's id, so the saved file passes KernelFromJson's
                // jobId check on the next load.
                k.JobId = _jobId;
                k.UpdatedAt = Machine.NowMs(DateTime.UtcNow);
                // KernelToJson throws on any invalid field. UpdatedAt has already been changed on
                // the shared object by the time it does.
                text = Bridge.Serialize(KernelToJson(k)) + "\n";
            }
            // Throws before WriteFile is reached, so a refused record leaves the existing
            // kernel.json as it was.
            Guard(text, KernelFile);
            WriteFile(KernelFile, text);
        }

        public void SaveTurn(TurnRecord t)
        {
            if (t == null) throw new ArgumentNullException("t");
            // TurnFileName also throws if Run is set but is not a 32-character hex id.
            if (t.N < 1 || t.N > MaxTurns) throw new ArgumentException("TurnRecord.N");
            string name = TurnFileName(t.Run, t.N);
            string text = Bridge.Serialize(TurnToJson(t)) + "\n";
            Guard(text, TurnsDir);
            // The backslash is split again inside WriteFile into separate path segments.
            WriteFile(TurnsDir + "\\" + name, text);
        }

        public TurnRecord LoadTurn(int n) { return LoadTurn(null, n); }

        public TurnRecord LoadTurn(string run, int n)
        {
            // An out-of-range number returns null without touching the disk.
            if (n < 1 || n > MaxTurns) return null;
            try {
                string f = SafePath.Under(Dir, TurnsDir, TurnFileName(run, n));
                byte[] bytes = ReadSmall(f, MaxKernelFileBytes);
                if (bytes == null) return null;
                TurnRecord t = TurnFromJson(StrictJson.ParseObject(StrictJson.DecodeUtf8(bytes), TurnsDir));
                // The run id is not stored inside the turn file, so it is restored from the name
                // the caller asked for.
                if (t != null) t.Run = run;
                return t;
            } catch (Exception e) {
                Log.Warn("run-record: turn record unreadable ({0})", e.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// For example, run null and n 7 give "7.json", while a 32-hex run with n 7 gives
        /// "&lt;run&gt;-7.json".
        /// </summary>
        private static string TurnFileName(string run, int n)
        {
            string num = n.ToString(CultureInfo.InvariantCulture);
            if (run == null) return num + ".json";
            if (!RpcArgs.FullMatch(HexId, run)) throw new ArgumentException("TurnRecord.Run");
            return run + "-" + num + ".json";
        }

        /// <summary>
        /// Append one activity line. Returns false (and counts it in RejectedLines)
        /// when the line fails the shape/size/token checks — it is never written,
        /// so the file cannot accumulate noise from a bad server.
        /// </summary>
        public bool AppendActivity(string jsonLine)
        {
            // Validation runs before the lock is taken, and a rejected line never touches the
            // file.
            if (!ActivityLineOk(jsonLine)) {
                lock (_gate) _rejected++;
                return false;
            }
            lock (_gate) {
                string dir = EnsureDir();
                string f = SafePath.Under(dir, ActivityFile);
                if (SafeTree.IsReparsePoint(f)) throw new IOException("run-record: activity.jsonl is a reparse point");
                // The first append counts the existing newlines once, and later appends keep the
                // cached count in step by hand.
                if (_activityLines < 0) _activityLines = CountLines(f);

                // ActivityLineOk already ruled out CR and LF, so each record is exactly one line.
                byte[] bytes = Utf8.GetBytes(jsonLine + "\n");
                // FileShare.Read lets readers open the file while an append is in progress.
                using (FileStream fs = new FileStream(f, FileMode.Append, FileAccess.Write, FileShare.Read))
                    fs.Write(bytes, 0, bytes.Length);
                _activityLines++;
                // The trim runs while the lock is still held, so no other append can interleave
                // with the rewrite.
                if (_activityLines > MaxActivityLines) TrimActivity(f);
            }
            return true;
        }

        /// <summary>The newest lines, up to max, ordered oldest first so replaying them in order reproduces the timeline.</summary>
        public IList<string> ReadActivity(int max)
        {
            List<string> outp = new List<string>();
            lock (_gate) {
                string f;
                // A path failure, a missing file, or a reparse point anywhere up to the Local
                // folder all give an empty list.
                try { f = SafePath.Under(Dir, ActivityFile); } catch (Exception) { return outp; }
                if (!File.Exists(f) || SafeTree.AnyReparseUpTo(f, _paths.Local)) return outp;

                string[] lines;
                using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs, Utf8))
                    lines = sr.ReadToEnd().Split('\n');
                // Re-check shape/size from the file: it is harmless data, but
                // "nothing here came from the server unchecked" is the invariant.
                for (int i = lines.Length - 1; i >= 0 && outp.Count < Math.Max(0, max); i--) {
                    string ln = lines[i].TrimEnd('\r');
                    if (ln.Length == 0) continue;
                    if (ActivityLineOk(ln)) outp.Insert(0, ln);
                }
            }
            return outp;
        }

        /// <summary>
        /// Unlike the cached _activityLines, this recounts from disk on every call and returns 0 on
        /// any error.
        /// </summary>
        public int ActivityLines { get { lock (_gate) { try { return CountLines(SafePath.Under(Dir, ActivityFile)); } catch (Exception) { return 0; } } } }

        // ---- internals ------------------------------------------------------

        // Rewrite the file without its oldest TrimActivityLines lines; the
        // rewrite itself is bounded by the line count cap times the line cap.
        private void TrimActivity(string f)
        {
            string[] lines;
            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader sr = new StreamReader(fs, Utf8))
                lines = sr.ReadToEnd().Split('\n');
            List<string> keep = new List<string>();
            // Blank lines are dropped and trailing CR removed, so the rewritten file has no empty
            // lines.
            foreach (string l in lines) if (l.TrimEnd('\r').Length > 0) keep.Add(l.TrimEnd('\r'));
            // With 2001 kept lines, 500 are dropped and 1501 remain. With fewer than 500, all
            // lines are dropped.
            int drop = Math.Min(keep.Count, TrimActivityLines);
            StringBuilder sb = new StringBuilder();
            for (int i = drop; i < keep.Count; i++) sb.Append(keep[i]).Append('\n');
            AtomicFile.WriteAllText(f, sb.ToString());
            // Resets the cache from the lines actually kept, which can be fewer than the count
            // before the trim if the file held blank lines.
            _activityLines = keep.Count - drop;
        }

        /// <summary>
        /// Counts '\n' bytes, so a last line with no trailing newline is not counted, and a missing
        /// file counts as 0.
        /// </summary>
        private static int CountLines(string f)
        {
            if (!File.Exists(f)) return 0;
            int n = 0;
            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                byte[] buf = new byte[64 * 1024]; int r;
                while ((r = fs.Read(buf, 0, buf.Length)) > 0) for (int i = 0; i < r; i++) if (buf[i] == (byte)'\n') n++;
            }
            return n;
        }

        /// <summary>The gate for both writers and the reader. `{"id":"a3","kind":"edit"}`-shaped, ≤ 512 KiB, no secret-shaped strings.</summary>
        public static bool ActivityLineOk(string line)
        {
            // Rejecting CR and LF keeps exactly one record per line in the JSONL file.
            if (string.IsNullOrEmpty(line) || line.IndexOf('\n') >= 0 || line.IndexOf('\r') >= 0) return false;
            // The size is checked before the regex scan and the parse, so large input is refused
            // cheaply.
            if (Utf8.GetByteCount(line) > MaxActivityLineBytes) return false;
            if (LooksSecret(line)) return false;
            object o;
            try {
                // RecursionLimit caps nesting depth. MaxJsonLength is left unbounded because the
                // byte check above already bounds the size.
                o = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 32 }.DeserializeObject(line);
            } catch (Exception) { return false; }
            IDictionary<string, object> m = KJson.Obj(o);
            if (m == null) return false;
            string id = KJson.Str(KJson.At(m, "id"));
            string kind = KJson.Str(KJson.At(m, "kind"));
            // {"id":"a42","kind":"edit"} passes. An id with ten digits, or the kind "write",
            // fails. No other fields are inspected.
            return id != null && RpcArgs.FullMatch(@"^a[0-9]{1,9}$", id)
                && Array.IndexOf(ActivityKinds, kind) >= 0;
        }

        /// <summary>True when the string carries something that must never reach a file.</summary>
        public static bool LooksSecret(string s) { return s != null && SecretRx.IsMatch(s); }

        private static void Guard(string text, string what)
        {
            // The message names only the target, not the matching text.
            if (LooksSecret(text))
                throw new ArgumentException("RunRecord: refusing to write " + what + ": it contains a token-shaped string");
        }

        /// <summary>
        /// Creates Local and then the job folder. After each step it checks that no reparse point
        /// lies between that folder and the level above, and throws IOException if one does.
        /// </summary>
        private string EnsureDir()
        {
            string dir = Dir;
            Directory.CreateDirectory(_paths.Local);
            if (SafeTree.AnyReparseUpTo(_paths.Local, _paths.Root))
                throw new IOException("run-record: the private folder is a reparse point");
            Directory.CreateDirectory(dir);
            if (SafeTree.AnyReparseUpTo(dir, _paths.Local))
                throw new IOException("run-record: the job record folder is behind a reparse point");
            return dir;
        }

        private void WriteFile(string rel, string text)
        {
            lock (_gate) {
                string dir = EnsureDir();
                // rel is split into segments for SafePath.Under, so "turns\3.json" becomes
                // ["turns","3.json"].
                string f = SafePath.Under(dir, rel.Split('\\'));
                string sub = Path.GetDirectoryName(f);
                // Creates the turns subfolder on the first turn save, and the reparse check that
                // follows covers it as well.
                Directory.CreateDirectory(sub);
                if (SafeTree.AnyReparseUpTo(f, dir))
                    throw new IOException("run-record: reparse point on the way to " + rel);
                AtomicFile.WriteAllText(f, text);
            }
        }

        /// <summary>
        /// Returns null for a missing file, one behind a reparse point below Local, one longer than
        /// max, or one that reads short.
        /// </summary>
        private byte[] ReadSmall(string f, int max)
        {
            if (!File.Exists(f)) return null;
            if (SafeTree.AnyReparseUpTo(f, _paths.Local))
            {
                Log.Warn("run-record: a record file is behind a reparse point; ignored");
                return null;
            }
            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Checking the length before allocating keeps memory use at or below max bytes.
                if (fs.Length > max) return null;
                byte[] outp = new byte[fs.Length];
                int off = 0;
                while (off < outp.Length) {
                    int r = fs.Read(outp, off, outp.Length - off);
                    if (r <= 0) break;
                    off += r;
                }
                // A short read, such as a file truncated while it was being read, gives null
                // rather than partial bytes.
                return off == outp.Length ? outp : null;
            }
        }

        /// <summary>
        /// Null passes through unchanged, and a non-null value must fully match rx or an exception
        /// naming the field is thrown.
        /// </summary>
        private static string Opt(string v, string rx, string what)
        {
            if (v == null) return null;
            if (!RpcArgs.FullMatch(rx, v)) throw new ArgumentException("KernelRecord." + what);
            return v;
        }
        private static string OneOf(string v, string[] set, string what, bool nullable)
        {
            // When nullable, null is returned at once. Otherwise null is not found in the set and
            // the method throws.
            if (v == null) { if (nullable) return null; }
            if (Array.IndexOf(set, v) < 0) throw new ArgumentException("KernelRecord." + what);
            return v;
        }
        /// <summary>
        /// An unset timestamp is written as JSON null.
        /// </summary>
        private static object Ms(long? v) { return v.HasValue ? (object)v.Value : null; }

        // ---- (De)serialization ---------------------------------------------

        public static Dictionary<string, object> KernelToJson(KernelRecord k)
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            // Format version, and KernelFromJson rejects any value other than 1.
            d["v"] = 1;
            d["jobId"] = Opt(k.JobId, HexId, "JobId");
            d["uid"] = Opt(k.Uid, UidRx, "Uid");
            d["game"] = k.Game == null ? null : OneOf(k.Game, RpcArgs.Games, "Game", false);
            d["runId"] = Opt(k.RunId, HexId, "RunId");
            // Round must be 0..10000, and the reader clamps to the same range.
            if (k.Round < 0 || k.Round > 10000) throw new ArgumentException("KernelRecord.Round");
            d["round"] = k.Round;
            d["packRef"] = Opt(k.PackRef, PackRefRx, "PackRef");
            d["serverRef"] = Opt(k.ServerRef, Sha256Rx, "ServerRef");
            Dictionary<string, object> rt = new Dictionary<string, object>(StringComparer.Ordinal);
            rt["kernel"] = Opt(k.KernelVersion, VersionRx, "KernelVersion");
            rt["pyrt"] = Opt(k.PyrtVersion, VersionRx, "PyrtVersion");
            d["runtime"] = rt;
            d["threadId"] = Opt(k.ThreadId, ItemIdRx, "ThreadId");
            d["phase"] = OneOf(k.Phase, LocalPhases.All, "Phase", true);
            d["phaseAt"] = Ms(k.PhaseAt);
            d["lastStatus"] = Opt(k.LastStatus, StatusWordRx, "LastStatus");

            List<object> turns = new List<object>();
            // The count is checked before any entry is built.
            if (k.Turns.Count > MaxTurns) throw new ArgumentException("KernelRecord.Turns: too many");
            foreach (KernelTurn t in k.Turns) {
                if (t == null || t.N < 1 || t.N > MaxTurns) throw new ArgumentException("KernelRecord.Turns[].N");
                Dictionary<string, object> td = new Dictionary<string, object>(StringComparer.Ordinal);
                td["n"] = t.N;
                td["turnId"] = Opt(t.TurnId, ItemIdRx, "Turns[].TurnId");
                td["kind"] = OneOf(t.Kind, TurnKinds, "Turns[].Kind", false);
                td["cmid"] = Opt(t.Cmid, ItemIdRx, "Turns[].Cmid");
                td["startedAt"] = Ms(t.StartedAt);
                td["endedAt"] = Ms(t.EndedAt);
                td["status"] = OneOf(t.Status, TurnStatuses, "Turns[].Status", false);
                td["code"] = Opt(t.Code, CodeRx, "Turns[].Code");
                // The check and run keys are left out when null, while the other turn fields are
                // written as null.
                if (t.Check != null) td["check"] = OneOf(t.Check, TurnChecks, "Turns[].Check", false);
                if (t.Run != null) td["run"] = Opt(t.Run, HexId, "Turns[].Run");
                turns.Add(td);
            }
            d["turns"] = turns.ToArray();

            if (k.RunningMs < 0) throw new ArgumentException("KernelRecord.RunningMs");
            d["runningMs"] = k.RunningMs;
            if (k.Crashes < 0 || k.AutoResumes < 0) throw new ArgumentException("KernelRecord counters");
            d["crashes"] = k.Crashes;
            d["autoResumes"] = k.AutoResumes;
            d["updatedAt"] = Ms(k.UpdatedAt);
            if (k.GatewayOkRun != null) d["gatewayOkRun"] = Opt(k.GatewayOkRun, HexId, "GatewayOkRun");
            // Written only when true, and the reader treats a missing key as false.
            if (k.Deliver) d["deliver"] = true;
            if (k.Limits != null) d["deliverLimits"] = k.Limits.ToRecord();
            return d;
        }

        /// <summary>
        /// The reader's version of Opt: a missing, non-string or non-matching value becomes null
        /// instead of throwing.
        /// </summary>
        private static string Rd(IDictionary<string, object> o, string key, string rx)
        {
            string v = KJson.Str(KJson.At(o, key));
            if (v == null || !RpcArgs.FullMatch(rx, v)) return null;
            return v;
        }

        public static KernelRecord KernelFromJson(IDictionary<string, object> o, string jobId)
        {
            // A missing "v" reads as -1 and is rejected, as is a jobId that differs from the one
            // passed in.
            if (o == null || KJson.Long(KJson.At(o, "v"), -1) != 1) return null;
            if (KJson.Str(KJson.At(o, "jobId")) != jobId) return null;
            KernelRecord k = new KernelRecord();
            k.JobId = jobId;
            k.Uid = Rd(o, "uid", UidRx);
            string g = KJson.Str(KJson.At(o, "game"));
            k.Game = Array.IndexOf(RpcArgs.Games, g) >= 0 ? g : null;
            k.RunId = Rd(o, "runId", HexId);
            // Clamped, so 20000 becomes 10000 and -5 becomes 0. A missing round reads as 0.
            k.Round = (int)Math.Max(0, Math.Min(10000, KJson.Long(KJson.At(o, "round"), 0)));
            k.PackRef = Rd(o, "packRef", PackRefRx);
            k.ServerRef = Rd(o, "serverRef", Sha256Rx);
            IDictionary<string, object> rt = KJson.Obj(KJson.At(o, "runtime"));
            k.KernelVersion = rt == null ? null : Rd(rt, "kernel", VersionRx);
            k.PyrtVersion = rt == null ? null : Rd(rt, "pyrt", VersionRx);
            k.ThreadId = Rd(o, "threadId", ItemIdRx);
            string ph = KJson.Str(KJson.At(o, "phase"));
            k.Phase = Array.IndexOf(LocalPhases.All, ph) >= 0 ? ph : null;
            k.PhaseAt = KJson.Long(KJson.At(o, "phaseAt"));
            k.LastStatus = Rd(o, "lastStatus", StatusWordRx);
            // TurnsDir's value doubles as the JSON key of the turns array.
            System.Collections.IList tl = KJson.Arr(KJson.At(o, TurnsDir));
            if (tl != null) foreach (object it in tl) {
                IDictionary<string, object> td = KJson.Obj(it);
                // Non-object entries, and every entry after MaxTurns, are skipped.
                if (td == null || k.Turns.Count >= MaxTurns) continue;
                long n = KJson.Long(KJson.At(td, "n"), -1);
                string kind = KJson.Str(KJson.At(td, "kind"));
                string st = KJson.Str(KJson.At(td, "status"));
                // A bad n, kind or status skips the whole entry, while other bad fields only
                // become null.
                if (n < 1 || n > MaxTurns || Array.IndexOf(TurnKinds, kind) < 0 || Array.IndexOf(TurnStatuses, st) < 0) continue;
                KernelTurn t = new KernelTurn();
                t.N = (int)n;
                t.TurnId = Rd(td, "turnId", ItemIdRx);
                t.Kind = kind;
                t.Cmid = Rd(td, "cmid", ItemIdRx);
                t.StartedAt = KJson.Long(KJson.At(td, "startedAt"));
                t.EndedAt = KJson.Long(KJson.At(td, "endedAt"));
                t.Status = st;
                t.Code = Rd(td, "code", CodeRx);
                string ch = KJson.Str(KJson.At(td, "check"));
                t.Check = Array.IndexOf(TurnChecks, ch) >= 0 ? ch : null;
                t.Run = Rd(td, "run", HexId);
                k.Turns.Add(t);
            }
            k.RunningMs = Math.Max(0, KJson.Long(KJson.At(o, "runningMs"), 0));
            // Clamped to the int range before the cast, so a huge stored value cannot wrap around
            // to a negative number.
            k.Crashes = (int)Math.Max(0, Math.Min(int.MaxValue, KJson.Long(KJson.At(o, "crashes"), 0)));
            k.AutoResumes = (int)Math.Max(0, Math.Min(int.MaxValue, KJson.Long(KJson.At(o, "autoResumes"), 0)));
            k.UpdatedAt = KJson.Long(KJson.At(o, "updatedAt"));
            k.GatewayOkRun = Rd(o, "gatewayOkRun", HexId);
            object del = KJson.At(o, "deliver");
            // Only a real JSON true counts, so the string "true" reads as false.
            k.Deliver = del is bool && (bool)del;
            k.Limits = DeliveryLimits.FromRecord(KJson.Obj(KJson.At(o, "deliverLimits")));
            return k;
        }

        public static Dictionary<string, object> TurnToJson(TurnRecord t)
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["n"] = t.N;
            d["status"] = OneOf(t.Status, TurnStatuses, "TurnRecord.Status", false);
            if (t.Ms < 0) throw new ArgumentException("TurnRecord.Ms");
            d["ms"] = t.Ms;
            Dictionary<string, object> c = new Dictionary<string, object>(StringComparer.Ordinal);
            // Counts are written in CountKeys order. Any key outside CountKeys makes the loop
            // after this one throw.
            foreach (string key in CountKeys) {
                long v;
                if (t.Counts.TryGetValue(key, out v)) {
                    if (v < 0) throw new ArgumentException("TurnRecord.Counts." + key);
                    c[key] = v;
                }
            }
            foreach (string key in t.Counts.Keys) if (Array.IndexOf(CountKeys, key) < 0)
                throw new ArgumentException("TurnRecord.Counts: key not allowed: " + key);
            d["counts"] = c;
            Dictionary<string, object> u = new Dictionary<string, object>(StringComparer.Ordinal);
            u["input"] = NonNeg(t.UsageInput, "UsageInput");
            u["cached"] = NonNeg(t.UsageCached, "UsageCached");
            u["output"] = NonNeg(t.UsageOutput, "UsageOutput");
            u["reasoning"] = NonNeg(t.UsageReasoning, "UsageReasoning");
            d["kernelUsage"] = u;
            // The forwarder snapshot goes through the same whitelist on write as on read.
            d["forwarder"] = t.Forwarder == null ? null : ForwarderWhitelist(t.Forwarder);
            d["check"] = t.Check == null ? null : t.Check.ToRecord();
            return d;
        }

        private static long NonNeg(long v, string what)
        {
            if (v < 0) throw new ArgumentException("TurnRecord." + what);
            return v;
        }

        /// <summary>Returns null for anything that is not a readable turn record.</summary>
        public static TurnRecord TurnFromJson(IDictionary<string, object> o)
        {
            if (o == null) return null;
            long n = KJson.Long(KJson.At(o, "n"), -1);
            string st = KJson.Str(KJson.At(o, "status"));
            // n and status are required. The other fields fall back to 0 or are left unset.
            if (n < 1 || n > MaxTurns || Array.IndexOf(TurnStatuses, st) < 0) return null;
            TurnRecord t = new TurnRecord();
            t.N = (int)n;
            t.Status = st;
            // A negative or missing value becomes 0.
            t.Ms = Math.Max(0, KJson.Long(KJson.At(o, "ms"), 0));
            IDictionary<string, object> c = KJson.Obj(KJson.At(o, "counts"));
            if (c != null) foreach (string key in CountKeys) {
                long? v = KJson.Long(KJson.At(c, key));
                // Negative or non-number counts are dropped rather than clamped.
                if (v.HasValue && v.Value >= 0) t.Counts[key] = v.Value;
            }
            t.UsageInput = Math.Max(0, KJson.Long(KJson.At(o, "kernelUsage", "input"), 0));
            t.UsageCached = Math.Max(0, KJson.Long(KJson.At(o, "kernelUsage", "cached"), 0));
            t.UsageOutput = Math.Max(0, KJson.Long(KJson.At(o, "kernelUsage", "output"), 0));
            t.UsageReasoning = Math.Max(0, KJson.Long(KJson.At(o, "kernelUsage", "reasoning"), 0));
            IDictionary<string, object> fw = KJson.Obj(KJson.At(o, "forwarder"));
            if (fw != null) t.Forwarder = ForwarderWhitelist(fw);
            IDictionary<string, object> ch = KJson.Obj(KJson.At(o, "check"));
            if (ch != null) t.Check = CheckResult.FromRecord(ch);
            return t;
        }

        /// <summary>Keep only the known request paths, the HTTP status counts, the byte counts and the renewals of a forwarder snapshot.</summary>
        public static Dictionary<string, object> ForwarderWhitelist(IDictionary<string, object> s)
        {
            Dictionary<string, object> outp = new Dictionary<string, object>(StringComparer.Ordinal);
            Dictionary<string, object> req = new Dictionary<string, object>(StringComparer.Ordinal);
            IDictionary<string, object> reqs = KJson.Obj(KJson.At(s, "requests"));
            // Every path in ForwarderPaths gets an entry, and a missing or negative count becomes
            // 0.
            foreach (string p in ForwarderPaths)
                req[p] = Math.Max(0, KJson.Long(KJson.At(reqs, p), 0));
            outp["requests"] = req;
            Dictionary<string, object> st = new Dictionary<string, object>(StringComparer.Ordinal);
            IDictionary<string, object> stb = KJson.Obj(KJson.At(s, "status"));
            if (stb != null) foreach (KeyValuePair<string, object> kv in stb) {
                // Keys must be three-digit codes from 100 to 599, at most 64 are kept, and
                // negative values are dropped.
                if (st.Count >= 64 || kv.Key == null || !RpcArgs.FullMatch(@"^[1-5][0-9]{2}$", kv.Key)) continue;
                long? v = KJson.Long(kv.Value);
                if (v.HasValue && v.Value >= 0) st[kv.Key] = v.Value;
            }
            outp["status"] = st;
            outp["bytesUp"] = Math.Max(0, KJson.Long(KJson.At(s, "bytesUp"), 0));
            outp["bytesDown"] = Math.Max(0, KJson.Long(KJson.At(s, "bytesDown"), 0));
            outp["renewals"] = Math.Max(0, KJson.Long(KJson.At(s, "renewals"), 0));
            return outp;
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark, so appended lines and later reads see
        /// plain UTF-8.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    }
}
