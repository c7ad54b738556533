/*
 * Turns a finished job's folders into a deliverable result. Plan scans the output and preview
 * folders through Entries. It accepts exactly one artifact and one README, plus the valid PNG
 * previews and any manifest annotations for them. SelfCheckAsync runs the configured check command
 * through a caller-supplied sandbox runner and reads selfcheck.json into a CheckResult; every
 * outcome passes through Finish. UploadAsync sends the planned files in a fixed order and records
 * the returned ids in an UploadedResult, which can be passed back in to resume. ResultBody shapes
 * those ids into the request body, and SubmitAsync chains upload, body and send.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace FenviZa.Client.Local {
    public sealed class Delivery {
        /// <summary>
        /// Entries skips, without counting, any entry whose full path is longer than this.
        /// </summary>
        public const int MaxPathChars = 259;
        /// <summary>
        /// 1 &lt;&lt; 20 = 1,048,576 bytes; a larger manifest.json is marked bad rather than read.
        /// </summary>
        public const int MaxManifestBytes = 1 << 20;
        /// <summary>
        /// 1 &lt;&lt; 18 = 262,144 bytes; a larger selfcheck.json counts as a check that did not
        /// run.
        /// </summary>
        public const int MaxSelfCheckBytes = 1 << 18;
        /// <summary>
        /// Caps the entries in a self-check "hard" array; ResultBody also uses it as the upper
        /// clamp for turns.
        /// </summary>
        public const int MaxHard = 50;
        /// <summary>
        /// A shared cap: after Finish, the detected codes and the extra codes together never exceed
        /// this count.
        /// </summary>
        public const int MaxCodes = 20;
        public const int MaxUsedFor = 200;
        public const int MaxPrompt = 1000;
        public const string ReadmeName = "README.md";
        public const string SelfCheckFile = "selfcheck.json";
        /// <summary>
        /// Lowercase letters, underscore and dot only, 1 to 40 characters; for example
        /// "root.sanitized" matches and "Root-1" does not.
        /// </summary>
        public const string CodeRx = "^[a-z_.]{1,40}$";
        /// <summary>
        /// Thread ids must have the 8-4-4-4-12 hex layout in either case; anything else is sent as
        /// null.
        /// </summary>
        public const string UuidRx = "^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$";

        readonly LocalPaths _paths;
        readonly string _jobId;
        readonly DeliveryLimits _limits;

        public Delivery(LocalPaths paths, string jobId, DeliveryLimits limits) {
            if (paths == null) throw new ArgumentNullException("paths");
            if (limits == null) throw new ArgumentNullException("limits");
            // Plan matches artifacts by this suffix, so an empty one would make every file a
            // candidate.
            if (string.IsNullOrEmpty(limits.ArtifactExt)) throw new ArgumentException("DeliveryLimits.ArtifactExt");
            _paths = paths;
            _jobId = jobId;
            // The result is discarded, so anything _paths.Job throws for this jobId is thrown
            // here, before any other method runs.
            _paths.Job(jobId);
            _limits = limits;
        }

        public string JobDir { get { return _paths.Job(_jobId); } }

        /// <summary>
        /// The Why codes are set in priority order. An artifact problem (none, several, too large,
        /// bad name or magic) is kept when the README is also missing. "no_readme" is used only
        /// when the artifact passed or no earlier reason was set. For example, an artifact that is
        /// too large plus a missing README stays "too_large". Why is cleared once both files are
        /// present.
        /// </summary>
        public DeliveryPlan Plan() {
            DeliveryPlan r = new DeliveryPlan();
            string job = JobDir;
            string outp = SafePath.Under(job, "output");
            List<string> cand = new List<string>();
            string readmeCand = null;
            foreach (string p in Entries(outp, job, r)) {
                string nm = Path.GetFileName(p);
                // The match is ordinal, so "readme.md" is not taken as the README.
                if (string.Equals(nm, ReadmeName, StringComparison.Ordinal)) readmeCand = p;
                // The name must be longer than the suffix, so a file named exactly like the
                // extension is not a candidate; the suffix check ignores case.
                if (nm.Length > _limits.ArtifactExt.Length
                    && nm.EndsWith(_limits.ArtifactExt, StringComparison.OrdinalIgnoreCase)) cand.Add(p);
            }

            // Two or more candidates are refused as "multi_artifact" rather than one being picked.
            if (cand.Count == 0) r.Why = "no_artifact";
            else if (cand.Count > 1) r.Why = "multi_artifact";
            else {
                string p = cand[0];
                long size = Length(p);
                string clean = SafeName.Clean(Path.GetFileName(p), _limits.ArtifactExt);
                // Length returns -1 on failure and Clean returns null for a rejected name; both
                // count as no artifact. Size is checked before MagicOk, so an oversized file is
                // never opened.
                if (size < 0 || clean == null) r.Why = "no_artifact";
                else if (size > _limits.MaxArtifactBytes) r.Why = "too_large";
                else if (!MagicOk(p)) { r.Why = "no_artifact"; Log.Warn("delivery: the artifact does not start with an expected magic"); }
                else r.Artifact = new DeliveryFile { Slot = "artifact", Path = p, Name = clean, Size = size };
            }

            if (readmeCand != null) {
                long size = Length(readmeCand);
                // An unreadable or oversized README leaves Readme null, which later yields
                // "no_readme".
                if (size >= 0 && size <= _limits.MaxReadmeBytes)
                    r.Readme = new DeliveryFile { Slot = "readme", Path = readmeCand, Name = ReadmeName, Size = size };
            }
            if (r.Readme == null && r.Why == null) r.Why = "no_readme";
            if (r.Artifact != null && r.Readme == null) r.Why = "no_readme";

            // Previews are planned whatever the artifact outcome and never affect CanDeliver.
            PlanPreviews(r, job);
            r.CanDeliver = r.Artifact != null && r.Readme != null;
            if (r.CanDeliver) r.Why = null;
            return r;
        }

        void PlanPreviews(DeliveryPlan plan, string job) {
            string pdir = SafePath.Under(job, "preview");
            List<string> pngs = new List<string>();
            string manifest = null;
            foreach (string p in Entries(pdir, job, plan)) {
                string nm = Path.GetFileName(p);
                if (string.Equals(nm, "manifest.json", StringComparison.Ordinal)) manifest = p;
                else if (nm.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) pngs.Add(p);
            }
            // Ordinal sorting makes both the upload order and the files that survive the
            // MaxPreviews cap independent of directory listing order.
            pngs.Sort(StringComparer.Ordinal);
            foreach (string p in pngs) {
                string nm = Path.GetFileName(p);
                bool ok = RpcArgs.FullMatch(_limits.PreviewNameRe, nm);
                long size = ok ? Length(p) : -1;
                // A preview must be non-empty and within both MaxPreviewBytes and a fixed 8L << 20
                // = 8,388,608 byte ceiling.
                if (ok && (size <= 0 || size > _limits.MaxPreviewBytes || size > (8L << 20))) ok = false;
                if (ok) { try { ok = PngInfo.ReadFile(p) != null; } catch (Exception) { ok = false; } }
                // The cap is checked after validation, so only valid files use a slot; once the
                // cap is full, later files are counted as skipped.
                if (ok && plan.Previews.Count >= _limits.MaxPreviews) ok = false;
                if (!ok) { plan.SkippedPreviews++; continue; }
                plan.Previews.Add(new DeliveryFile { Slot = "preview", Path = p, Name = nm, Size = size });
            }
            // The manifest is applied last, so it can only annotate previews that were already
            // accepted.
            if (manifest != null) ApplyManifest(plan, manifest, job);
        }

        void ApplyManifest(DeliveryPlan plan, string manifest, string job) {
            IList entries = null;
            try {
                using (FileStream fs = SafeRead.OpenRead(manifest, job)) {
                    if (fs.Length <= MaxManifestBytes) {
                        byte[] b = new byte[fs.Length];
                        int o = 0;
                        // Read may return fewer bytes than asked. If the file ends early, o stays
                        // short and entries remain null.
                        while (o < b.Length) {
                            int n = fs.Read(b, o, b.Length - o);
                            if (n <= 0) break;
                            o += n;
                        }
                        if (o == b.Length) entries = KJson.Arr(StrictJson.Parse(StrictJson.DecodeUtf8(b)));
                    }
                }
            } catch (Exception) { entries = null; }
            // A bad manifest only sets ManifestBad; the accepted previews stay, just without
            // annotations.
            if (entries == null) { plan.ManifestBad = true; return; }

            Dictionary<string, DeliveryFile> byName = new Dictionary<string, DeliveryFile>(StringComparer.Ordinal);
            foreach (DeliveryFile f in plan.Previews) byName[f.Name] = f;
            foreach (object e in entries) {
                IDictionary<string, object> o = KJson.Obj(e);
                if (o == null) continue;
                string fileName = KJson.Str(KJson.At(o, "file"));
                DeliveryFile t;
                // The first entry that sets any field for a file wins; later duplicates are
                // ignored. Entries that are not objects or that name unknown files are skipped.
                if (fileName == null || !byName.TryGetValue(fileName, out t) || t.UsedFor != null || t.Prompt != null || t.Redrawn.HasValue) continue;
                string used = KJson.Str(KJson.At(o, "used_for"));
                string prompt = KJson.Str(KJson.At(o, "prompt"));
                t.UsedFor = used == null ? null : Clip(used, MaxUsedFor);
                t.Prompt = prompt == null ? null : Clip(prompt, MaxPrompt);
                t.Redrawn = KJson.Bool(KJson.At(o, "redrawn"));
            }
        }

        /// <summary>
        /// Lists only the files directly inside dir and counts every link-like entry in plan.Links.
        /// A reparse-point dir counts once and yields nothing. A missing dir, or one with a reparse
        /// point on the way up to job, yields nothing and is not counted.
        /// </summary>
        List<string> Entries(string dir, string job, DeliveryPlan plan) {
            List<string> r = new List<string>();
            if (SafeTree.IsReparsePoint(dir)) { plan.Links++; return r; }
            if (!Directory.Exists(dir) || SafeTree.AnyReparseUpTo(dir, job)) return r;
            IEnumerable<string> all;
            try { all = Directory.EnumerateFileSystemEntries(dir); }
            catch (Exception e) { Log.Warn("delivery: could not list a result folder ({0})", e.GetType().Name); return r; }
            foreach (string p in all) {
                if (p.Length > MaxPathChars) continue;
                if (SafeTree.IsReparsePoint(p)) { plan.Links++; continue; }
                if (SafeTree.AnyReparseUpTo(p, job)) { plan.Links++; continue; }
                // Subdirectories drop out here because File.Exists is false for them.
                if (!File.Exists(p)) continue;
                string wk = SafeRead.Probe(p, job);
                // These probe results count as links. "missing" and "not_file" are dropped
                // silently, and any other result is accepted.
                if (wk == "link" || wk == "hardlink" || wk == "moved" || wk == "outside") { plan.Links++; continue; }
                if (wk == "missing" || wk == "not_file") continue;
                r.Add(p);
            }
            return r;
        }

        /// <summary>
        /// Returns -1 as the failure value; callers treat any negative size as unusable.
        /// </summary>
        static long Length(string f) {
            try { return new FileInfo(f).Length; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// With no magic configured, every file passes. Otherwise the first 4 bytes are read, and a
        /// file shorter than that fails. The bytes 0x0A 0x1B 0xC2 0xFF become "0a1bc2ff", which
        /// also matches a configured "0A1BC2FF".
        /// </summary>
        bool MagicOk(string path) {
            if (_limits.ArtifactMagicHex == null || _limits.ArtifactMagicHex.Count == 0) return true;
            byte[] head = new byte[4];
            try {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    int o = 0;
                    while (o < 4) {
                        int n = fs.Read(head, o, 4 - o);
                        if (n <= 0) return false;
                        o += n;
                    }
                }
            } catch (Exception) { return false; }
            string got = string.Format(CultureInfo.InvariantCulture, "{0:x2}{1:x2}{2:x2}{3:x2}", head[0], head[1], head[2], head[3]);
            foreach (string m in _limits.ArtifactMagicHex) {
                if (string.Equals(m, got, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts to max UTF-16 units but never leaves a lone high surrogate at the end. For example,
        /// with max 5 and s[4] a high surrogate, 4 characters are returned. A null input is
        /// returned as is.
        /// </summary>
        public static string Clip(string s, int max) {
            if (s == null || s.Length <= max) return s;
            int n = max;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }

        /// <summary>
        /// Every failure before or during the run becomes NotRan and still passes through Finish,
        /// so Codes and Ms are always filled. Only cancellation escapes as an exception.
        /// </summary>
        public async Task<CheckResult> SelfCheckAsync(SelfCheckSpec spec, CancellationToken ct) {
            if (spec == null) throw new ArgumentNullException("spec");
            if (spec.Run == null) throw new ArgumentException("SelfCheckSpec.Run");
            if (spec.Env == null || spec.Env.SelfCheckArgv == null || spec.Env.SelfCheckArgv.Count == 0) throw new ArgumentException("SelfCheckSpec.Env.SelfCheckArgv");

            Stopwatch sw = Stopwatch.StartNew();
            List<string> extra = new List<string>();
            if (spec.ExtraCodes != null) extra.AddRange(spec.ExtraCodes);

            if (spec.Sanitize != null) {
                SanitizeResult s;
                try { s = spec.Sanitize(); }
                catch (Exception e) {
                    Log.Warn("delivery: task root not sanitized ({0}); self-check skipped", e.GetType().Name);
                    return Finish(CheckResult.NotRan(), extra, sw);
                }
                // The code is inserted at the front so that it keeps its place when Finish caps
                // the extra codes.
                if (s != null && s.Any) extra.Insert(0, "root.sanitized");
            }

            string job = JobDir;
            string logs = SafePath.Under(job, "logs");
            string result = SafePath.Under(logs, SelfCheckFile);
            try {
                // An old selfcheck.json is removed first, so a run that writes nothing can't be
                // scored with a stale result.
                if (SafeTree.IsReparsePoint(logs)) SafeTree.Delete(logs);
                Directory.CreateDirectory(logs);
                if (File.Exists(result) || SafeTree.IsReparsePoint(result)) SafeTree.Delete(result);
            }
            catch (Exception e) {
                Log.Warn("delivery: could not clear the previous self-check result ({0})", e.GetType().Name);
                return Finish(CheckResult.NotRan(), extra, sw);
            }

            SandboxCall call = new SandboxCall();
            call.Profile = "wtm_local";
            call.Argv = new List<string>(spec.Env.SelfCheckArgv);
            call.Cwd = SafePath.Under(job, "workspace");
            // Zero or negative configured timeouts become 1 second.
            call.Timeout = TimeSpan.FromSeconds(Math.Max(1, spec.Env.SelfCheckTimeoutS));
            call.JobId = _jobId;
            call.Env = spec.Env;
            if (spec.Requires != null) call.Requires = new List<string>(spec.Requires);

            SandboxRun run;
            // Cancellation is rethrown rather than turned into NotRan, so the caller sees it.
            try { run = await spec.Run(call, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (BridgeError e) {
                object why;
                CheckResult nr = CheckResult.NotRan();
                // Only a "local_unavailable" error with reason "reset" marks MachineReset; other
                // bridge errors are plain NotRan.
                if (e.Code == "local_unavailable" && e.Params != null && e.Params.TryGetValue("reason", out why)
                    && (why as string) == "reset") nr.MachineReset = true;
                Log.Warn("delivery: self-check not run ({0})", e.Code);
                return Finish(nr, extra, sw);
            }
            catch (Exception e) {
                Log.Warn("delivery: self-check not run ({0})", e.GetType().Name);
                return Finish(CheckResult.NotRan(), extra, sw);
            }
            ct.ThrowIfCancellationRequested();
            // A timeout, stop, start error or missing exit code means NotRan. A nonzero exit code
            // still goes on to read the result file; its value is not checked.
            if (run == null || run.TimedOut || run.Cancelled || run.StartError != null || !run.ExitCode.HasValue) {
                Log.Warn("delivery: self-check {0}", run == null ? "returned nothing" : run.TimedOut ? "timed out" : run.StartError != null ? "did not start" : "was stopped");
                return Finish(CheckResult.NotRan(), extra, sw);
            }
            return Finish(ReadSelfCheck(result, job), extra, sw);
        }

        /// <summary>
        /// The extra codes take priority for the MaxCodes budget, and detected codes get what
        /// remains. For example, 3 extra and 25 detected keep 3 extra plus 17 detected. Detected
        /// codes come first in the list. An extra code already among the detected ones is not added
        /// twice, so the list can be shorter than the cap.
        /// </summary>
        CheckResult Finish(CheckResult c, List<string> extra, Stopwatch sw) {
            List<string> detected = new List<string>(c.Codes);
            List<string> xtra = CleanCodes(extra, MaxCodes);
            int budget = Math.Max(0, MaxCodes - xtra.Count);
            List<string> det = CleanCodes(detected, budget);
            c.Codes.Clear();
            c.Codes.AddRange(det);
            foreach (string x in xtra) if (!c.Codes.Contains(x)) c.Codes.Add(x);
            c.Ms = sw.ElapsedMilliseconds;
            return c;
        }

        /// <summary>
        /// Any problem (missing file, link on the path, empty or oversized file, short read, bad
        /// JSON or shape) returns NotRan.
        /// </summary>
        public static CheckResult ReadSelfCheck(string path, string job) {
            CheckResult none = CheckResult.NotRan();
            try {
                if (!File.Exists(path) || SafeTree.AnyReparseUpTo(path, job)) return none;
                long len = Length(path);
                if (len <= 0 || len > MaxSelfCheckBytes) return none;
                byte[] b;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // The length is checked again on the open stream because the file can change
                    // after Length was read.
                    if (fs.Length > MaxSelfCheckBytes) return none;
                    b = new byte[fs.Length];
                    int o = 0;
                    while (o < b.Length) {
                        int n = fs.Read(b, o, b.Length - o);
                        if (n <= 0) break;
                        o += n;
                    }
                    if (o != b.Length) return none;
                }
                JsonObject doc = StrictJson.ParseObject(StrictJson.DecodeUtf8(b), SelfCheckFile);
                bool? ok = KJson.Bool(KJson.At(doc, "ok"));
                IList hard = KJson.Arr(KJson.At(doc, "hard"));
                if (!ok.HasValue || hard == null || hard.Count > MaxHard) return none;
                List<string> codes = new List<string>();
                foreach (object h in hard) {
                    string c = KJson.Str(KJson.At(h, "code"));
                    // One bad code rejects the whole file, not just that entry.
                    if (c == null || !RpcArgs.FullMatch(CodeRx, c)) return none;
                    codes.Add(c);
                }
                // Ok needs both "ok": true and an empty hard list, so "ok": true with hard entries
                // gives Ok false. Hard keeps the full count even though Codes is capped at
                // MaxCodes.
                CheckResult r = new CheckResult { Ran = true, Ok = ok.Value && hard.Count == 0, Hard = hard.Count };
                foreach (string c in codes) {
                    if (r.Codes.Count >= MaxCodes) break;
                    r.Codes.Add(c);
                }
                return r;
            }
            catch (Exception e) {
                Log.Warn("delivery: self-check result unreadable ({0})", e.GetType().Name);
                return none;
            }
        }

        /// <summary>
        /// Drops null and non-matching codes and removes duplicates, keeping the first. It stops
        /// once max are kept, so a max of zero or less returns an empty list.
        /// </summary>
        public static List<string> CleanCodes(IEnumerable<string> codes, int max) {
            List<string> r = new List<string>();
            if (codes == null) return r;
            foreach (string c in codes) {
                if (r.Count >= max) break;
                if (c != null && RpcArgs.FullMatch(CodeRx, c) && !r.Contains(c)) r.Add(c);
            }
            return r;
        }

        public Task<UploadedResult> UploadAsync(DeliveryPlan plan, string runId, IResultUploader uploader,
                                                IProgress<UploadProgress> progress, CancellationToken ct) {
            return UploadAsync(plan, runId, uploader, progress, ct, null);
        }

        /// <summary>
        /// Uploads the artifact, then the README, then the previews. When into is given, files it
        /// already has ids for are skipped and their sizes still count toward progress. If an
        /// upload fails, r keeps the ids gathered so far, so passing it back as into resumes the
        /// upload.
        /// </summary>
        public async Task<UploadedResult> UploadAsync(DeliveryPlan plan, string runId, IResultUploader uploader,
                                                      IProgress<UploadProgress> progress, CancellationToken ct, UploadedResult into) {
            if (plan == null) throw new ArgumentNullException("plan");
            if (uploader == null) throw new ArgumentNullException("uploader");
            if (runId == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", runId)) throw new ArgumentException("runId");
            // Throws a BridgeError carrying a normalised reason when the plan cannot deliver.
            if (!plan.CanDeliver) throw NoResult(plan.Why);

            List<DeliveryFile> files = new List<DeliveryFile>();
            files.Add(plan.Artifact);
            files.Add(plan.Readme);
            files.AddRange(plan.Previews);

            long total = plan.TotalBytes;
            long done = 0;
            UploadedResult r = into != null ? into : new UploadedResult();
            if (progress != null) progress.Report(new UploadProgress(0, total));
            foreach (DeliveryFile f in files) {
                // Math.Min keeps reported progress from exceeding total, even if file sizes and
                // TotalBytes disagree.
                if (r.IdOf(f) != null) { done += f.Size; if (progress != null) progress.Report(new UploadProgress(Math.Min(total, done), total)); continue; }
                // baseDone is captured for each file, so the callback reports that file's sent
                // bytes on top of earlier files; a negative sent counts as 0.
                long baseDone = done;
                SyncReport fileProgress = new SyncReport(delegate(long sent) {
                    if (progress != null) progress.Report(new UploadProgress(Math.Min(total, baseDone + Math.Max(0, sent)), total));
                });
                string id = await uploader.UploadResultAsync(f.Path, _jobId, runId, f.Slot, f.Name, fileProgress, ct).ConfigureAwait(false);
                // An id that is not 32 lowercase hex characters is refused as an internal error.
                if (id == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", id)) throw new BridgeError("internal", null);
                done += f.Size;
                if (f.Slot == "artifact") r.ArtifactId = id;
                else if (f.Slot == "readme") r.ReadmeId = id;
                else r.Previews.Add(new KeyValuePair<DeliveryFile, string>(f, id));
                if (progress != null) progress.Report(new UploadProgress(Math.Min(total, done), total));
            }
            return r;
        }

        /// <summary>
        /// Requires an artifact id; the readme id may be null. At most 40 preview entries are
        /// written. Texts are clipped again, and a missing redrawn value becomes false.
        /// </summary>
        public static Dictionary<string, object> ResultBody(string runId, UploadedResult up, DeliveryExit exit,
                                                            CheckResult check, string threadId) {
            if (up == null || up.ArtifactId == null) throw new ArgumentException("ResultBody: no artifact");
            if (exit == null) exit = new DeliveryExit();
            Dictionary<string, object> body = new Dictionary<string, object>(StringComparer.Ordinal);
            body["run_id"] = runId;
            body["artifact"] = up.ArtifactId;
            body["readme"] = up.ReadmeId;
            List<object> previews = new List<object>();
            foreach (KeyValuePair<DeliveryFile, string> kv in up.Previews) {
                if (previews.Count >= 40) break;
                Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.Ordinal);
                p["file"] = kv.Value;
                if (kv.Key.UsedFor != null) p["used_for"] = Clip(kv.Key.UsedFor, MaxUsedFor);
                if (kv.Key.Prompt != null) p["prompt"] = Clip(kv.Key.Prompt, MaxPrompt);
                p["redrawn"] = kv.Key.Redrawn.HasValue && kv.Key.Redrawn.Value;
                previews.Add(p);
            }
            body["previews"] = previews.ToArray();
            Dictionary<string, object> e = new Dictionary<string, object>(StringComparer.Ordinal);
            // Any status other than "interrupted", including null, is reported as "completed".
            e["status"] = exit.Status == "interrupted" ? "interrupted" : "completed";
            // Turns are clamped to 1..MaxHard, and the duration to 0..86400 seconds.
            e["turns"] = Math.Max(1, Math.Min(MaxHard, exit.Turns));
            e["duration_s"] = Math.Max(0L, Math.Min(86400L, exit.DurationS));
            body["exit"] = e;
            body["self_check"] = check == null ? null : check.ToL11();
            body["thread_id"] = threadId != null && RpcArgs.FullMatch(UuidRx, threadId) ? threadId : null;
            return body;
        }

        public Task<object> SubmitAsync(DeliveryPlan plan, CheckResult check, string runId, DeliveryExit exit,
                                        string threadId, IResultUploader uploader,
                                        Func<Dictionary<string, object>, CancellationToken, Task<object>> sendL11,
                                        IProgress<UploadProgress> progress, CancellationToken ct) {
            return SubmitAsync(plan, check, runId, exit, threadId, uploader, sendL11, progress, ct, null);
        }

        public async Task<object> SubmitAsync(DeliveryPlan plan, CheckResult check, string runId, DeliveryExit exit,
                                              string threadId, IResultUploader uploader,
                                              Func<Dictionary<string, object>, CancellationToken, Task<object>> sendL11,
                                              IProgress<UploadProgress> progress, CancellationToken ct, UploadedResult into) {
            // sendL11 is checked before anything is uploaded. An upload failure propagates, and
            // then nothing is sent.
            if (sendL11 == null) throw new ArgumentNullException("sendL11");
            UploadedResult up = await UploadAsync(plan, runId, uploader, progress, ct, into).ConfigureAwait(false);
            Dictionary<string, object> body = ResultBody(runId, up, exit, check, threadId);
            return await sendL11(body, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Unknown or null reasons are reported as "no_artifact", so the error carries only one of
        /// four known values.
        /// </summary>
        static BridgeError NoResult(string why) {
            Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.Ordinal);
            p["why"] = why == "multi_artifact" || why == "too_large" || why == "no_readme" ? why : "no_artifact";
            return new BridgeError("local_result", p);
        }

        /// <summary>
        /// Calls the callback on the reporting thread and swallows its exceptions, so a failing
        /// progress handler cannot abort an upload.
        /// </summary>
        sealed class SyncReport : IProgress<long> {
            readonly Action<long> _a;
            public SyncReport(Action<long> a) { _a = a; }
            public void Report(long v) { try { _a(v); } catch (Exception) { } }
        }
    }
}
