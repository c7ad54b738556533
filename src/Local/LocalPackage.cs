/*
 * Builds a task package from a parsed JSON object, checks its fields and throws FormatException
 * naming the first field that fails. A lite parse stops after run_id, the gateway block and
 * limits. A full parse also requires job, round, kernel, prompts, t1 files, target and templates.
 * The gateway token is taken out of the input into a private field that TakeToken hands out once.
 * MergeLimits lets a lite package's limit values override those of a full one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Task package. 토큰은 메모리에 보관하고 TakeToken()으로 한 번만 꺼낸다, 검증은 Parse() 본문에서만.
    /// </summary>
    public sealed class LocalPackage
    {
        public const string RunIdRx = @"^[0-9a-f]{32}$";
        /// <summary>
        /// A fixed prefix followed by exactly 43 characters drawn from letters, digits, underscore
        /// and hyphen.
        /// </summary>
        public const string TaskTokenRx = @"^wtmg1_[A-Za-z0-9_-]{43}$";
        public const string UuidRx = "^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$";

        public Dictionary<string, object> Raw;
        public bool Lite;
        public string RunId, JobId, PackRef, ServerRef;
        public int Round;
        public DateTime IssuedAt = DateTime.MinValue, HardExpiresAt = DateTime.MinValue;
        // gateway
        public string GatewayBaseUrl;
        private string _token;
        /// <summary>
        /// Returns the token and clears it, so a second call yields null and HasToken turns false.
        /// </summary>
        public string TakeToken() { string t = _token; _token = null; return t; }
        public bool HasToken { get { return _token != null; } }
        // kernel
        public string KernelVersion, Model, Effort, Summary, CatalogJson, CatalogSha256, Flavor,
            ThreadMode, ThreadId, DeveloperInstructions, TurnPrompt, TurnPromptNew, ResumePrompt, AgentsMd;
        public readonly List<T1File> T1 = new List<T1File>();
        public readonly List<RootFile> RootFiles = new List<RootFile>();
        public readonly List<InputSpec> Inputs = new List<InputSpec>();
        public string Game, Mode, ArtifactExt;
        public readonly Dictionary<string, long> Limits = new Dictionary<string, long>(StringComparer.Ordinal);
        public string TplSteer, TplContinue, TplContinueEmpty;
        public readonly List<string> ScrubTerms = new List<string>();

        /// <summary>
        /// Non-positive or missing values fall back to dflt: with Limits["x"] = 0, Limit("x", 5)
        /// returns 5.
        /// </summary>
        public long Limit(string key, long dflt)
        {
            long v;
            return Limits.TryGetValue(key, out v) && v > 0 ? v : dflt;
        }

        public static LocalPackage Parse(Dictionary<string, object> d, bool lite)
        {
            if (d == null) throw new FormatException("task package: not an object");
            var p = new LocalPackage();
            p.Lite = lite;
            p.RunId = Str(d, "run_id");
            // A missing or malformed run_id throws, and this check runs before the lite cut-off,
            // so lite parses reject it too.
            if (p.RunId == null || !RpcArgs.FullMatch(RunIdRx, p.RunId)) throw new FormatException("task package: run_id");
            var gw = KJson.Obj(KJson.At(d, "gateway"));
            if (gw == null) throw new FormatException("task package: gateway");
            string token = KJson.Str(KJson.At(gw, "token"));
            // The token entry in the gateway object is blanked before validation, so it is cleared
            // even when the token is rejected and the exception propagates.
            gw["token"] = null;
            if (token == null || !RpcArgs.FullMatch(TaskTokenRx, token))
                throw new FormatException("task package: gateway.token");
            p._token = token;
            p.GatewayBaseUrl = KJson.Str(KJson.At(gw, "base_url"));
            // Neither base_url nor hard_expires_at is required; an absent or unparseable expiry
            // leaves HardExpiresAt at DateTime.MinValue.
            p.HardExpiresAt = Time(KJson.Str(KJson.At(gw, "hard_expires_at")));
            var lm = KJson.Obj(KJson.At(d, "limits"));
            if (lm != null)
                foreach (var kv in lm)
                {
                    long? n = KJson.Long(kv.Value);
                    // Entries that KJson.Long cannot read as a number, or whose key exceeds 40
                    // characters, are skipped without failing the parse.
                    if (n.HasValue && kv.Key != null && kv.Key.Length <= 40) p.Limits[kv.Key] = n.Value;
                }
            p.Raw = d;
            // Lite packages return here with Raw and Limits set; every later field keeps its
            // default.
            if (lite) return p;
            p.JobId = Str(d, "job_id");
            if (p.JobId == null || !RpcArgs.FullMatch(RunIdRx, p.JobId)) throw new FormatException("task package: job_id");
            // A missing round reads as 0 and fails the 1 to 10000 range, which also keeps the int
            // cast in range.
            long r = KJson.Long(KJson.At(d, "round"), 0L);
            if (r < 1 || r > 10000) throw new FormatException("task package: round");
            p.Round = (int)r;
            p.IssuedAt = Time(Str(d, "issued_at"));
            p.PackRef = Str(d, "pack_ref");
            p.ServerRef = Str(d, "server_ref");
            // Unlike the other fields, a server_ref that is not 64 lowercase hex characters
            // becomes null instead of throwing.
            if (p.ServerRef != null && !RpcArgs.FullMatch(@"^[0-9a-f]{64}$", p.ServerRef)) p.ServerRef = null;
            var kn = KJson.Obj(KJson.At(d, "kernel"));
            if (kn == null) throw new FormatException("task package: kernel");
            p.KernelVersion = KJson.Str(KJson.At(kn, "version"));
            p.Model = KJson.Str(KJson.At(kn, "model"));
            p.Effort = KJson.Str(KJson.At(kn, "effort"));
            p.Summary = KJson.Str(KJson.At(kn, "summary"));
            p.CatalogJson = KJson.Str(KJson.At(kn, "catalog_json"));
            p.CatalogSha256 = KJson.Str(KJson.At(kn, "catalog_sha256"));
            // Only the two listed model names pass; effort and summary must be 1 to 16 lowercase
            // letters, while version and the catalog fields are stored unchecked.
            if (p.Model != "wtm-std" && p.Model != "wtm-pro") throw new FormatException("task package: kernel.model");
            if (p.Effort == null || !RpcArgs.FullMatch("^[a-z]{1,16}$", p.Effort)) throw new FormatException("task package: kernel.effort");
            if (p.Summary == null || !RpcArgs.FullMatch("^[a-z]{1,16}$", p.Summary)) throw new FormatException("task package: kernel.summary");
            p.Flavor = Str(d, "flavor");
            if (p.Flavor != "build" && p.Flavor != "followup") throw new FormatException("task package: flavor");
            p.ThreadMode = KJson.Str(KJson.At(d, "thread", "mode"));
            if (p.ThreadMode != "new" && p.ThreadMode != "resume") throw new FormatException("task package: thread.mode");
            p.ThreadId = KJson.Str(KJson.At(d, "thread", "id"));
            // thread.id is optional but, when present, must be a UUID in 8-4-4-4-12 hex form; its
            // presence is not tied to thread.mode here.
            if (p.ThreadId != null && !RpcArgs.FullMatch(UuidRx, p.ThreadId)) throw new FormatException("task package: thread.id");
            p.DeveloperInstructions = Str(d, "developer_instructions");
            p.TurnPrompt = Str(d, "turn_prompt");
            p.TurnPromptNew = Str(d, "turn_prompt_new");
            p.ResumePrompt = Str(d, "resume_prompt");
            p.AgentsMd = Str(d, "agents_md");
            // developer_instructions, turn_prompt and resume_prompt must be non-empty, agents_md
            // may be empty but not null, and turn_prompt_new is not checked.
            if (string.IsNullOrEmpty(p.DeveloperInstructions) || string.IsNullOrEmpty(p.TurnPrompt)
                || string.IsNullOrEmpty(p.ResumePrompt) || p.AgentsMd == null)
                throw new FormatException("task package: prompts");
            var t1 = KJson.Arr(KJson.At(d, "t1_files"));
            // t1_files must be an array, possibly empty; entries are copied without checking path,
            // text or hash, and absent members become null.
            if (t1 == null) throw new FormatException("task package: t1_files");
            foreach (var o in t1)
                p.T1.Add(new T1File { Path = KJson.Str(KJson.At(o, "path")), Text = KJson.Str(KJson.At(o, "text")),
                    Sha256 = KJson.Str(KJson.At(o, "sha256")) });
            var rf = KJson.Arr(KJson.At(d, "root_files"));
            if (rf != null)
                foreach (var o in rf)
                    p.RootFiles.Add(new RootFile { Path = KJson.Str(KJson.At(o, "path")), Content = KJson.Str(KJson.At(o, "content")),
                        Sha256 = KJson.Str(KJson.At(o, "sha256")) });
            // inputs and root_files are optional; an input without a readable size gets Size -1.
            var ins = KJson.Arr(KJson.At(d, "inputs"));
            if (ins != null)
                foreach (var o in ins)
                    p.Inputs.Add(new InputSpec { Name = KJson.Str(KJson.At(o, "name")), Dest = KJson.Str(KJson.At(o, "dest")),
                        Sha256 = KJson.Str(KJson.At(o, "sha256")), Url = KJson.Str(KJson.At(o, "url")),
                        Size = KJson.Long(KJson.At(o, "size"), -1L) });
            p.Game = KJson.Str(KJson.At(d, "target", "game"));
            // The game must appear in RpcArgs.Games; artifact_ext below is stored unchecked.
            if (p.Game == null || Array.IndexOf(RpcArgs.Games, p.Game) < 0)
                throw new FormatException("task package: target.game");
            p.Mode = KJson.Str(KJson.At(d, "target", "mode"));
            if (p.Mode != "scratch" && p.Mode != "upload") throw new FormatException("task package: target.mode");
            p.ArtifactExt = KJson.Str(KJson.At(d, "target", "artifact_ext"));
            p.TplSteer = KJson.Str(KJson.At(d, "templates", "steer"));
            p.TplContinue = KJson.Str(KJson.At(d, "templates", "continue"));
            p.TplContinueEmpty = KJson.Str(KJson.At(d, "templates", "continue_empty"));
            if (p.TplSteer == null || p.TplContinue == null || p.TplContinueEmpty == null)
                throw new FormatException("task package: templates");
            var st = KJson.Arr(KJson.At(d, "scrub_terms"));
            if (st != null)
                foreach (object o in st)
                {
                    string s = o as string;
                    // Keeps at most 64 non-empty string terms of up to 64 characters each;
                    // non-strings, longer terms and anything past the 64th are dropped.
                    if (!string.IsNullOrEmpty(s) && s.Length <= 64 && p.ScrubTerms.Count < 64) p.ScrubTerms.Add(s);
                }
            return p;
        }

        public void MergeLimits(LocalPackage lite)
        {
            if (lite == null) return;
            // Lite values overwrite matching keys and add new ones; keys absent from lite keep
            // their current values.
            foreach (var kv in lite.Limits) Limits[kv.Key] = kv.Value;
        }

        private static string Str(IDictionary<string, object> d, string k) { return KJson.Str(KJson.At(d, k)); }
        /// <summary>
        /// A string with no offset is taken as UTC, and one with +02:00 is shifted back two hours;
        /// null or unparseable input gives DateTime.MinValue.
        /// </summary>
        private static DateTime Time(string iso)
        {
            DateTime t;
            return iso != null && DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)
                ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : DateTime.MinValue;
        }
    }
}
