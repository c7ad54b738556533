/*
 * Installs mod packages into game folders, records what each install put on disk, and removes
 * those installs later. InstallArtifact and InstallArtifactSteps resolve a job from the server (or
 * from the cache when offline), ensure and hash-check the cached artifact, then call Install;
 * InstallFile does the same for a file the user picked. Install runs a fixed order: BuildPlan,
 * CheckPathLengths, Analyze (may prompt), staging beside each target, Commit with Rollback,
 * HashTargets, Register, then disposal of replaced copies and stale registry rows. Remove and
 * RemoveJob go through RemoveRec, which recycles a row's paths only after root, protection and
 * modification checks. Every install and removal runs under the one static Gate, so they never
 * overlap within the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenviZa.Client
{
    /// <summary>
    /// Holds no per-call state beyond the three injected services and Limits; per-install state
    /// lives in a Plan and its Targets, created fresh for each Install call.
    /// </summary>
    internal sealed class Installer : IInstaller
    {
        /// <summary>
        /// Progress fractions: the download covers 0 to FetchEnd, staging adds up to 0.25 more
        /// (reaching 0.85 after the last target), then copy, index and done are reported as fixed
        /// points.
        /// </summary>
        public const double FetchEnd = 0.6; public const double UnpackEnd = 0.85;
        public const double CopyAt = 0.9; public const double IndexAt = 0.95;
        /// <summary>
        /// One MiB cap on reading descriptor.mod from an archive; going over it is reported as
        /// bad_archive with reason "descriptor".
        /// </summary>
        public const int MaxDescriptorBytes = 1048576;
        /// <summary>
        /// Sixteen MiB cap on manifest.txt, also reused as the JSON length cap in NewJs.
        /// </summary>
        public const int MaxManifestBytes = 16777216;
        /// <summary>
        /// Fixed suffixes are used only by CheckPathLengths to measure names; real staging and
        /// holding names put GameFs.Rand8() after ".wtm-new-" and ".wtm-old-".
        /// </summary>
        private const string StageSuffix = ".wtm-new-00000000";
        private const string HoldSuffix = ".wtm-old-00000000";
        /// <summary>
        /// Static, so every Installer instance in the process shares one lock: at most one install
        /// or removal touches game folders at a time. Downloads and hashing happen before it is
        /// taken.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Passed to SafeZip.Open for every archive this instance opens.
        /// </summary>
        internal SafeZipLimits Limits;

        private readonly ShellContext _ctx;
        private readonly GameDirs _dirs;
        private readonly InstallRegistry _reg;

        /// <summary>
        /// All three services are required; a null throws immediately rather than failing later
        /// mid-install.
        /// </summary>
        public Installer(ShellContext ctx, GameDirs dirs, InstallRegistry reg)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            if (dirs == null) throw new ArgumentNullException("dirs");
            if (reg == null) throw new ArgumentNullException("reg");
            _ctx = ctx; _dirs = dirs; _reg = reg;
        }

        /// <summary>
        /// Adapter over InstallArtifactSteps that drops the step name and forwards only the
        /// fraction; a null progress sink is allowed.
        /// </summary>
        public Task<InstallResult> InstallArtifact(string jobId, bool mayAsk,
            IProgress<double> p, CancellationToken ct)
        {
            return InstallArtifactSteps(jobId, mayAsk,
                delegate(string step, double progress) { if (p != null) p.Report(progress); }, ct);
        }

        /// <summary>
        /// Validates the job, gets its facts and artifact, verifies the digest outside the lock,
        /// then runs Install under Gate. The step callback receives names such as "fetch",
        /// "unpack", "copy", "index" and "done".
        /// </summary>
        internal async Task<InstallResult> InstallArtifactSteps(string jobId, bool mayAsk,
            Action<string, double> onStep, CancellationToken ct)
        {
            // The id must be exactly 32 lowercase hex characters; an uppercase or 31-character id
            // is rejected before any network call.
            if (jobId == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", jobId))
                throw BridgeError.BadArgs("jobId");
            if (_ctx.Paths.UserRoot == null) throw new BridgeError("not_signed_in");

            IApi api = _ctx.Get<IApi>();
            IArtifactCache cache = _ctx.Get<IArtifactCache>();
            JobFacts facts = null; BridgeError offline = null;
            // Only an "offline" failure is absorbed; any other server or parse error propagates
            // unchanged.
            try { facts = await FetchJob(api, jobId, ct).ConfigureAwait(false); }
            catch (BridgeError fail) { if (fail.Code != "offline") throw; offline = fail; }
            if (facts == null)
            {
                // No connection: run from what the cache already holds.
                facts = OfflineFacts(cache.Cached(jobId));
                // With neither a server answer nor a usable cached artifact, the original offline
                // error is rethrown so the caller sees the real cause.
                if (facts == null) throw offline;
                Log.Write("install: offline, using the cached artifact");
            }
            // FetchJob and OfflineFacts both refuse a game GameRules.Get doesn't know, so rule is
            // non-null here.
            GameRule rule = GameRules.Get(facts.Game);
            _dirs.CheckForWrite(rule.Id);  // reject game folders before any download
            Step(onStep, "fetch", 0);

            // Receives {downloaded, total} byte counts; an unknown or zero total reports nothing.
            // Example: 30 of 60 bytes gives 0.5 × 0.6 = 0.3.
            var inlineProgress = new InlineProgress(delegate(long[] gt)
            {
                if (gt == null || gt.Length < 2 || gt[1] <= 0) return;
                double frac = Math.Max(0.0, Math.Min(1.0, (double)gt[0] / gt[1]));
                Step(onStep, "fetch", Math.Round(frac * FetchEnd, 4));
            });
            ArtifactInfo art = await cache.EnsureAsync(jobId, inlineProgress, ct)
                .ConfigureAwait(false);
            // The cache must hand back an existing file; anything else is io_error rather than a
            // bad archive.
            if (art == null || string.IsNullOrEmpty(art.Path) || !File.Exists(art.Path))
                throw new BridgeError("io_error");
            // Checked before taking the lock, so a corrupt or mismatched download never waits for
            // or blocks other installs.
            VerifySha(art.Path, art.Sha256);
            Step(onStep, "fetch", FetchEnd);
            // A cancel that arrives during the download or hash is honoured here, before the lock
            // is requested.
            ct.ThrowIfCancellationRequested();

            // WaitAsync sits outside the try, so Release in finally only runs once the lock was
            // actually acquired; a cancel while waiting throws without releasing.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The cached artifact's rev wins over the server's; Install keeps it only if it is
                // 16 lowercase hex.
                string rev = art.Rev ?? facts.Rev;
                // Install is synchronous and runs entirely inside the lock. Sha256 has already
                // passed VerifySha's 64-hex check, so lowercasing it gives the stored form.
                return Install(rule, "job", jobId, art.Path,
                    art.DisplayName ?? facts.ArtifactName,
                    art.Sha256.ToLowerInvariant(), rev, facts.Round,
                    mayAsk, onStep, ct);
            }
            finally { Gate.Release(); }
        }

        // Install an imported file chosen by the user. The dialog is the
        // consent: the directory criteria still constrain the target, and a
        // name clash still asks before replacing.
        public async Task<InstallResult> InstallFile(string game, string filePath,
            bool mayAsk, CancellationToken ct)
        {
            // An unknown game is a bad argument, checked before the file system is touched.
            GameRule rule = GameRules.Get(game);
            if (rule == null) throw BridgeError.BadArgs("game");
            if (_ctx.Paths.UserRoot == null) throw new BridgeError("not_signed_in");
            string path;
            // A malformed path string is reported as io_error, the same as a missing file.
            try { path = Path.GetFullPath(filePath); }
            catch (Exception) { throw new BridgeError("io_error"); }
            if (!File.Exists(path)) throw new BridgeError("io_error");
            // Compared in lowercase against the rule's list, so "MOD.ZIP" matches ".zip"; a file
            // without an extension gives "" and is refused unless listed.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (Array.IndexOf(rule.ImportExts, ext) < 0) throw Bad("import_ext");
            string sum;
            // Hashed before taking the lock; the digest is stored as the registry row's artifact
            // hash.
            try { sum = GameFs.Sha256File(path); }
            catch (Exception e) { throw GameFs.Map(e); }
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Imports have no job id, no rev, round 0 and no progress callback; without a job
                // id an existing name can never count as this install's own.
                return Install(rule, "import", null, path, Path.GetFileName(path),
                    sum, null, 0, mayAsk, null, ct);
            }
            finally { Gate.Release(); }
        }

        public async Task<int> Remove(string installId, bool mayAsk, CancellationToken ct)
        {
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // An unknown install id is not_found; nothing is touched.
                InstallRegistry.Rec r = _reg.Get(installId);
                if (r == null) throw new BridgeError("not_found");
                // Passes false, so a single removal writes no user-facing mod log entry.
                return RemoveRec(r, mayAsk, false);
            }
            finally { Gate.Release(); }
        }

        internal async Task<int> RemoveJob(string jobId, bool mayAsk, CancellationToken ct)
        {
            if (_ctx.Paths.UserRoot == null) throw new BridgeError("not_signed_in");
            // Rows are removed one by one; if a later row throws, rows already recycled stay
            // removed and the error propagates without a count.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Every registry row recorded for this job, possibly spread over several roots.
                List<InstallRegistry.Rec> recs = _reg.OfJob(jobId);
                if (recs.Count == 0) throw new BridgeError("not_found");
                int moved = 0;
                foreach (InstallRegistry.Rec r in recs) moved += RemoveRec(r, mayAsk, true);
                return moved;
            }
            finally { Gate.Release(); }
        }

        // --- install --------------------------------------------------------

        private InstallResult Install(GameRule rule, string source, string jobId,
            string srcPath, string displayName, string srcSha, string rev, int round,
            bool mayAsk, Action<string, double> onStep, CancellationToken ct)
        {
            // Re-checked inside the lock; the verdict's Path becomes the plan root for mod-folder
            // installs.
            GameDirs.Verdict v = _dirs.CheckForWrite(rule.Id);
            // Folders this run created, in creation order (ancestors first), so the failure
            // cleanup can remove them in reverse.
            var created = new List<string>();
            SafeZipArchive zip = null;
            Plan plan = null;
            // Set only after Commit succeeds. From then on the files are live, so a later failure
            // keeps created folders and logs that the registry may be behind.
            bool committed = false;
            try
            {
                // zip is passed by ref so an archive opened inside BuildPlan is still disposed by
                // the finally even if BuildPlan throws after opening it.
                plan = BuildPlan(rule, source, jobId, srcPath, displayName, v.Path, ref zip);
                ct.ThrowIfCancellationRequested();
                // Length checks and Analyze run before any folder or file is created; Analyze may
                // show a confirmation prompt.
                CheckPathLengths(plan, zip);
                Analyze(rule, plan, jobId, mayAsk);
                ct.ThrowIfCancellationRequested();

                // Datapack plans point at a world's datapacks folder, not the mod folder, so they
                // create the missing chain themselves and record it.
                if (plan.UsesModDir) _dirs.EnsureForWrite(rule.Id, created);
                else EnsureFolder(plan.Root, created);

                // Targets are staged in plan order, each in a temp beside its
                // target, so a rename at commit stays within one folder.
                int done = 0;
                foreach (Target t in plan.Targets)
                {
                    // For a target "MyMod" this gives ".MyMod.wtm-new-" plus a random part, a
                    // hidden sibling in the same root.
                    t.TempNew = SafePath.Under(plan.Root, "." + t.Rel + ".wtm-new-" + GameFs.Rand8());
                    // Each Stage delegate writes the whole target at the temp path; its failure
                    // aborts the install before anything is committed.
                    try { t.Stage(t.TempNew); }
                    catch (Exception e) { throw GameFs.Map(e); }
                    Fault("stage:" + t.Rel);
                    done++;
                    // With two targets the first reports 0.6 + 0.25 × 1 / 2 = 0.725 and the second
                    // 0.85.
                    Step(onStep, "unpack", Math.Round(FetchEnd + 0.25 * done / plan.Targets.Count, 4));
                }
                Step(onStep, "copy", CopyAt);
                // Commit unwinds its own moves on failure, so reaching the next line means every
                // target is in place.
                Commit(plan);
                committed = true;
                Step(onStep, "index", IndexAt);
                // Hashes the files at their final locations, so the registry describes exactly
                // what landed.
                var files = HashTargets(plan);
                Fault("index");

                var rec = new InstallRegistry.Rec();
                rec.Id = GameFs.NewId(); rec.Game = rule.Id; rec.Source = source;
                rec.JobId = jobId; rec.Name = plan.Name; rec.InstalledAt = GameFs.IsoNow();
                rec.Root = plan.Root;
                foreach (Target t in plan.Targets)
                {
                    var e = new InstallRegistry.EntryRec();
                    e.Rel = t.Rel; e.IsDir = t.IsDir;
                    rec.Entries.Add(e);
                }
                rec.Files = files;
                // The display name is clipped to 255 characters for the registry row.
                rec.ArtifactName = Clip(displayName, 255);
                rec.ArtifactSha256 = srcSha;
                // Anything other than 16 lowercase hex is stored as no rev.
                rec.Rev = rev != null && RpcArgs.FullMatch("^[0-9a-f]{16}$", rev) ? rev : null;
                rec.Round = round;
                // Updates the registry and returns earlier rows of the same job that still own
                // other entries in this root.
                List<InstallRegistry.Rec> stale = Register(rule, plan, rec);

                bool overwrite = false;
                // Any target that replaced this job's own registered entry turns the log line into
                // an overwrite message.
                foreach (Target t in plan.Targets) if (t.SameJob) overwrite = true;
                if (source == "job")
                {
                    var p = new Dictionary<string, object>(StringComparer.Ordinal);
                    p["game"] = ModLog.GameParam(rule.Id); p["name"] = plan.Name;
                    // Only the first eight characters of the job id go into the log parameters.
                    p["id"] = jobId.Substring(0, 8);
                    ModLog.Append(_ctx.Store, "ok", rule.Id,
                        overwrite ? "mods.log.overwrite" : "mods.log.installed_job", p);
                }

                // Disposal runs after the registry already describes the new install.
                DisposeOld(plan);
                DisposeStale(rule, stale, plan);

                var res = new InstallResult();
                // The first target's full path is reported; for top_dir with a descriptor this is
                // the mod folder, not the generated .mod file.
                res.Path = plan.Targets[0].Full; res.Name = plan.Name;
                // A rule's warning is only attached for mod-folder installs whose root satisfies
                // the rule's condition.
                if (rule.Warning != null && plan.UsesModDir && rule.WarningWhen != null
                    && rule.WarningWhen.Eval(plan.Root)) res.Warnings.Add(rule.Warning);
                // "entr" plus "y" or "ies" gives "entry" for one target and "entries" otherwise.
                Log.Write("install: {0} {1} -> {2} entr{3}{4}", rule.Id, source,
                    plan.Targets.Count, plan.Targets.Count == 1 ? "y" : "ies",
                    res.Warnings.Count > 0 ? " (" + string.Join(",", res.Warnings.ToArray()) + ")" : "");
                Step(onStep, "done", 1);
                return res;
            }
            catch (Exception e)
            {
                // Every failure reaches the caller as a BridgeError; the archive-specific reason,
                // when present, only goes to the log.
                BridgeError fail = GameFs.Map(e, true);
                string why = SafeZip.ReasonOf(e);
                Log.Write("install: {0} {1} failed: {2}{3}", rule.Id, source, fail.Code,
                    why != null ? " (" + why + ")" : "");
                if (committed)
                    Log.Error("install: {0} failed after the files were in place; registry may be behind", rule.Id);
                throw fail;
            }
            finally
            {
                // A failed install leaves nothing: no floating temp, no emptied
                // holding folder, no mod folder that only this run created.
                if (zip != null) zip.Dispose();
                // Runs on success and failure. Uncommitted temps are deleted and holding folders
                // left empty are removed; a holding folder still containing a replaced copy is
                // kept.
                if (plan != null)
                {
                    foreach (Target t in plan.Targets)
                    {
                        if (!t.Committed && t.TempNew != null && GameFs.Exists(t.TempNew))
                            GameFs.TryDelete(t.TempNew);
                        if (t.Holding != null && Directory.Exists(t.Holding) && IsEmptyDir(t.Holding))
                            TryRemoveDir(t.Holding);
                    }
                }
                // Only on failure before commit: walks created backwards so a child folder is
                // removed before its parent is tested for emptiness.
                if (!committed)
                {
                    for (int i = created.Count - 1; i >= 0; i--)
                        if (IsEmptyDir(created[i])) TryRemoveDir(created[i]);
                }
            }
        }

        /// <summary>
        /// Fields fill in by phase: Rel, IsDir, Stage and ZipTop in BuildPlan; Full, Existed,
        /// SameJob and Foreign in Analyze; TempNew during staging; Holding, Old and Committed in
        /// Commit.
        /// </summary>
        private sealed class Target
        {
            public string Rel; public bool IsDir;
            /// <summary>
            /// ZipTop keeps the archive's raw top folder name for extraction, while Rel is the
            /// cleaned name used on disk.
            /// </summary>
            public Action<string> Stage; public string ZipTop;
            public string Full; // where the finished target lands
            public string TempNew; // staged beside it
            public string Holding; // the replaced old copy waits here
            /// <summary>
            /// Path of the replaced copy inside Holding; non-null only for targets that existed.
            /// </summary>
            public string Old;
            /// <summary>
            /// Foreign marks a clash the user confirmed that this job didn't own; its old copy is
            /// recycled instead of deleted.
            /// </summary>
            public bool Existed; public bool SameJob; public bool Foreign;
            /// <summary>
            /// True while the new copy sits at Full; Rollback resets it so the finally deletes the
            /// moved-back temp.
            /// </summary>
            public bool Committed;
        }

        private sealed class Plan
        {
            public string Root;
            public string Name;
            /// <summary>
            /// False only for a Minecraft datapack, whose root is a world's datapacks folder rather
            /// than the game's mod folder.
            /// </summary>
            public bool UsesModDir = true;
            public readonly List<Target> Targets = new List<Target>();
        }

        private sealed class JobFacts
        {
            public string Game, ArtifactName, Rev;
            /// <summary>
            /// Stays 0 unless the server sends a positive integer.
            /// </summary>
            public int Round;
        }

        /// <summary>
        /// Calls the delegate synchronously on the reporting thread, unlike Progress&lt;T&gt;,
        /// which posts to a captured context.
        /// </summary>
        private sealed class InlineProgress : IProgress<long[]>
        {
            private readonly Action<long[]> _a;
            public InlineProgress(Action<long[]> a) { _a = a; }
            public void Report(long[] value) { if (_a != null) _a(value); }
        }

        // Turns the pack into the rule's planned targets. The whole shape is
        // checked before a byte is written.
        private Plan BuildPlan(GameRule rule, string source, string jobId,
            string srcPath, string displayName, string modDir, ref SafeZipArchive zip)
        {
            // Root starts as the mod folder; only the datapack branch moves it.
            var plan = new Plan(); plan.Root = modDir;
            string ext = (Path.GetExtension(srcPath) ?? "").ToLowerInvariant();
            bool imported = source == "import";

            // Single-file path: every pack_file rule, and any import that isn't a .zip, e.g. an
            // imported .jar is copied as is.
            if (rule.InstallKind == "pack_file" || (imported && ext != ".zip"))
            {
                // pack_file always ends in .pack; other imports keep their own extension.
                string d = rule.InstallKind == "pack_file" ? ".pack" : ext;
                string nm = SafeName.Clean(displayName, d);
                if (nm == null)
                {
                    // The fallback name exists only for job pack_file installs: the first eight
                    // hex of the job id plus ".pack". An import with an unusable name is refused.
                    if (imported || rule.InstallKind != "pack_file") throw Bad("name");
                    nm = jobId.Substring(0, 8) + ".pack";
                }
                plan.Name = nm;
                // File.Copy with overwrite false fails if the staging path already exists.
                AddFile(plan, nm, dest => File.Copy(srcPath, dest, false));
                return plan;
            }

            // Assigned to zip at once so Install's finally disposes the archive even if a later
            // check throws.
            SafeZipArchive archive = SafeZip.Open(srcPath, Limits);
            zip = archive;
            string top = archive.SingleTopDir(GameRules.IgnoreTopEntries);
            // Anything that doesn't resolve to a single top folder is refused as a wrong shape.
            if (top == null) throw Bad("shape");
            string topName = SafeName.Clean(top, "");
            if (topName == null) throw Bad("name");

            switch (rule.InstallKind)
            {
                case "top_dir":
                {
                    // Each required name must exist as a file directly under the top folder; a
                    // directory of that name doesn't count.
                    foreach (string req in rule.RequireInTop)
                    {
                        SafeZipEntry e = archive.Find(top + "\\" + req);
                        if (e == null || e.IsDirectory) throw Bad("require");
                    }
                    plan.Name = topName;
                    Target t = new Target(); t.Rel = topName; t.IsDir = true;
                    // Extracts the whole top folder's contents into the staging folder.
                    t.ZipTop = top; t.Stage = dest => archive.ExtractTo(dest, top);
                    plan.Targets.Add(t);
                    if (rule.WritesDotMod)
                    {
                        SafeZipEntry d = archive.Find(top + "\\descriptor.mod");
                        byte[] raw;
                        // Only an oversized descriptor is rewritten as a descriptor error; other
                        // read errors propagate unchanged.
                        try { raw = archive.ReadAllBytes(d, MaxDescriptorBytes); }
                        catch (BridgeError be) { if (be.Code == "too_large") throw Bad("descriptor"); throw; }
                        byte[] content = DotModContent(raw, topName);
                        // The .mod file is a second target beside the folder, written fresh with
                        // CreateNew.
                        AddFile(plan, topName + ".mod", dest => WriteNew(dest, content));
                    }
                    return plan;
                }
                case "tmod_in_top":
                {
                    // The .tmod must be named after the raw top folder and sit inside it, e.g.
                    // "Foo\\Foo.tmod".
                    SafeZipEntry tmod = archive.Find(top + "\\" + top + ".tmod");
                    if (tmod == null || tmod.IsDirectory) throw Bad("require");
                    plan.Name = topName;
                    AddFile(plan, topName + ".tmod", dest => archive.ExtractEntry(tmod, dest));
                    return plan;
                }
                case "minecraft":
                {
                    var jars = new List<SafeZipEntry>();
                    var dps = new List<SafeZipEntry>();
                    // Only direct files of the top folder count: "Pack\\a.jar" qualifies,
                    // "Pack\\libs\\b.jar" is ignored.
                    foreach (SafeZipEntry e in archive.Entries)
                        if (!e.IsDirectory && e.Path.StartsWith(top + "\\", StringComparison.OrdinalIgnoreCase)
                            && e.Path.IndexOf('\\', top.Length + 1) < 0)
                        {
                            if (e.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) jars.Add(e);
                            else if (e.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) dps.Add(e);
                        }
                    // Exactly one jar and no zip installs into the mod folder under the jar's own
                    // cleaned name.
                    if (jars.Count == 1 && dps.Count == 0)
                    {
                        SafeZipEntry jar = jars[0];
                        string nm = SafeName.Clean(jar.Name, ".jar");
                        if (nm == null) throw Bad("name");
                        plan.Name = nm;
                        AddFile(plan, nm, dest => archive.ExtractEntry(jar, dest)); // the archive's own name, not the folder's
                        return plan;
                    }
                    // Exactly one zip and no jar is a datapack, installed into a chosen world's
                    // datapacks folder.
                    if (dps.Count == 1 && jars.Count == 0)
                    {
                        SafeZipEntry dp = dps[0];
                        string nm = SafeName.Clean(dp.Name, ".zip");
                        if (nm == null) throw Bad("name");
                        string world = ChooseWorld(modDir);
                        plan.Root = SafePath.Under(world, "datapacks");
                        plan.UsesModDir = false;
                        plan.Name = nm;
                        AddFile(plan, nm, dest => archive.ExtractEntry(dp, dest));
                        return plan;
                    }
                    // Any other mix, such as two jars or one jar plus one zip, is refused.
                    throw Bad("minecraft_shape");
                }
                default: throw Bad("kind");
            }
        }

        private static void AddFile(Plan plan, string rel, Action<string> stage)
        {
            // File targets carry no ZipTop, so CheckPathLengths only measures their staging,
            // target and holding names.
            var t = new Target();
            t.Rel = rel; t.IsDir = false; t.Stage = stage;
            plan.Targets.Add(t);
        }

        private static void WriteNew(string dest, byte[] content)
        {
            // CreateNew fails if the path already exists; FileShare.None keeps others out while
            // writing.
            using (var fs = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                fs.Write(content, 0, content.Length);
        }

        // Normalized to LF: leading UTF-8 BOM off, a missing final line break
        // added, `path=` and `archive=` lines out, one maintained
        // `path="mod/{top}"` appended.
        internal static byte[] DotModContent(byte[] descriptor, string top)
        {
            // Invalid UTF-8 bytes become replacement characters instead of throwing. Example:
            // "name=\"X\"\r\npath=\"old\"" with top My Mod becomes "name=\"X\"\npath=\"mod/My
            // Mod\"\n".
            string s = new UTF8Encoding(false, false).GetString(descriptor ?? new byte[0]);
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            string[] lines = s.Split('\n');
            int n = lines.Length;
            // Drops the single empty piece after a final newline so it doesn't become a blank
            // line.
            if (n > 0 && lines[n - 1].Length == 0) n--;
            var sb = new StringBuilder();
            // Matches case-insensitively with leading spaces, so "  Path = x" is removed while
            // "paths=x" is kept.
            var stale = new Regex(@"^\s*(?:path|archive)\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            for (int i = 0; i < n; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (stale.IsMatch(line)) continue;
                sb.Append(line).Append('\n');
            }
            // Backslashes and quotes in the folder name are escaped for the quoted value; a"b
            // becomes a\"b.
            string t = top.Replace("\\", "\\\\").Replace("\"", "\\\"");
            sb.Append(("path=\"mod/{top}\"").Replace("{top}", t)).Append('\n');
            // Written as UTF-8 without a BOM.
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        private string ChooseWorld(string modDir)
        {
            // The parent of the mod folder is taken as the game folder; it must exist.
            string mc = Crit.Up(modDir, 1); // saves/<world>/datapacks
            if (mc == null || !Directory.Exists(mc)) throw BridgeError.With("no_dir", "game", "minecraft");
            string saves = SafePath.Under(mc, "saves");
            var worlds = new List<string>();
            try
            {
                // Candidates are direct subfolders of saves that meet the world criterion; a
                // missing saves folder gives none.
                if (Directory.Exists(saves))
                    foreach (string d in Directory.EnumerateDirectories(saves))
                        if (GameRules.DatapackWorldCriteria.Eval(d)) worlds.Add(d);
            }
            catch (Exception e) { throw GameFs.Map(e); }
            if (worlds.Count == 0) throw new BridgeError("needs_target");
            // One world is used without asking; with several the user picks, and a null from the
            // picker becomes cancelled.
            string pick = worlds.Count == 1 ? worlds[0] : PickWorld(saves);
            if (pick == null) throw new BridgeError("cancelled");
            string path = GameFs.NormalizeDir(pick);
            // The picked folder can be anything the dialog allows, so it is normalized and
            // re-checked: it must exist, still meet the world criterion, and be rejected neither
            // by its own path nor by its final resolved path.
            if (path == null || !Directory.Exists(path) || !GameRules.DatapackWorldCriteria.Eval(path)
                || _dirs.IsRejected(path) || _dirs.IsRejected(GameFs.FinalPath(path)))
                throw new BridgeError("bad_dir");
            return path;
        }

        // The picker is marshalled to the UI thread; with no window there's
        // nothing to ask.
        private string PickWorld(string saves)
        {
            // A disposed owner or one without a handle can't parent a dialog, so the pick is
            // abandoned.
            Form owner = _ctx.Owner;
            if (owner == null || owner.IsDisposed || !owner.IsHandleCreated)
            {
                Log.Warn("install: no window for the world picker");
                return null;
            }
            // chosen is written by the delegate and read after it returns.
            string lang = _ctx.Lang, chosen = null;
            Action run = delegate
            {
                using (var d = new FolderBrowserDialog())
                {
                    d.Description = lang == "zh" ? "选择要装入数据包的存档"
                        : lang == "ru" ? "Выберите мир, в который добавить датапак"
                        : "Choose the world to add the data pack to";
                    d.SelectedPath = saves;
                    d.ShowNewFolderButton = false;
                    if (d.ShowDialog(owner) == DialogResult.OK) chosen = d.SelectedPath;
                }
            };
            try
            {
                // Invoke is synchronous, so chosen is already set when it returns.
                if (owner.InvokeRequired) owner.Invoke(run);
                else run();
            }
            catch (Exception e)
            {
                // Any failure of the dialog is logged by type only and treated as no choice.
                Log.Warn("install: world picker failed: {0}", e.GetType().Name);
                return null;
            }
            return chosen;
        }

        // --- names and world -------------------------------------------------

        private static void CheckPathLengths(Plan plan, SafeZipArchive zip)
        {
            // Checks every path the install could create before anything is written, using
            // fixed-length suffixes for the staging and holding names.
            PathLimit.RequireDir(plan.Root, "the folder the mod goes into");
            foreach (Target t in plan.Targets)
            {
                string stage = SafePath.Under(plan.Root, "." + t.Rel + StageSuffix);
                if (t.IsDir) PathLimit.RequireDir(stage, "the staging folder");
                else PathLimit.RequireFile(stage, "the staging file");
                string full = SafePath.Under(plan.Root, t.Rel);
                // Holding paths only matter when a target is about to be replaced: the holding
                // folder and the old entry inside it.
                if (GameFs.Exists(full))
                {
                    string hold = SafePath.Under(plan.Root, "." + t.Rel + HoldSuffix);
                    PathLimit.RequireDir(hold, "the holding folder");
                    PathLimit.RequireFile(SafePath.Under(hold, t.Rel), "the replaced entry");
                }
                if (t.IsDir && zip != null && t.ZipTop != null)
                {
                    string prefix = t.ZipTop + "\\";
                    // Each archive entry under the top folder maps to a path inside the staging
                    // folder, e.g. "Top\\sub\\f.txt" to stage + "\\sub\\f.txt"; the top folder's
                    // own entry, whose path is just the prefix, is skipped.
                    foreach (SafeZipEntry e in zip.Entries)
                        if (e.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            && e.Path.Length != prefix.Length)
                        {
                            string dest = stage + "\\" + e.Path.Substring(prefix.Length);
                            if (e.IsDirectory) PathLimit.RequireDir(dest, "an unpacked folder");
                            else
                            {
                                PathLimit.RequireFile(dest, "an unpacked file");
                                int slash = dest.LastIndexOf('\\');
                                // A nested file's parent folder is checked too; a file directly in
                                // the staging folder needs no extra check.
                                if (slash > stage.Length) PathLimit.RequireDir(dest.Substring(0, slash), "an unpacked folder");
                            }
                        }
                }
            }
        }

        // Everything that can refuse an install without touching the disk.
        private void Analyze(GameRule rule, Plan plan, string jobId, bool mayAsk)
        {
            // The registry is loaded once and reused for every target's ownership test.
            List<InstallRegistry.Rec> recs = _reg.Load();
            // The manifest is read at most once, lazily, and only for rules that protect manifest
            // entries.
            System.Collections.Generic.HashSet<string> manifest = null;
            bool readManifest = false;
            var clashes = new List<Target>();
            foreach (Target t in plan.Targets)
            {
                // Full is fixed here and later used by Commit, DisposeOld and the result.
                t.Full = SafePath.Under(plan.Root, t.Rel);
                if (GameRules.IsProtectedName(rule, t.Rel)) throw new BridgeError("protected");
                if (rule.ProtectedManifest)
                {
                    if (!readManifest) { manifest = ReadManifest(plan.Root); readManifest = true; }
                    if (manifest != null && manifest.Contains(t.Rel)) throw new BridgeError("protected");
                }
                t.Existed = GameFs.Exists(t.Full);
                if (!t.Existed) continue;
                // SameJob means a registry row of this very job, game and root already owns this
                // name.
                t.SameJob = jobId != null && Registered(recs, rule.Id, plan.Root, t.Rel, jobId);
                // For manifest rules an existing name is refused outright when the manifest can't
                // be read, or when no registry row of any source owns it; prompting can't override
                // this.
                if (rule.ProtectedManifest)
                {
                    if (manifest == null)
                        throw BridgeError.With("name_conflict", "path", Clip(t.Full, GameFs.MaxPath));
                    if (!t.SameJob && !Registered(recs, rule.Id, plan.Root, t.Rel, null))
                        throw BridgeError.With("name_conflict", "path", Clip(t.Full, GameFs.MaxPath));
                }
                if (!t.SameJob)
                {
                    // A clash this job doesn't own needs consent; without permission to ask it
                    // fails at once, naming the path.
                    if (!mayAsk) throw BridgeError.With("name_conflict", "path", Clip(t.Full, GameFs.MaxPath));
                    clashes.Add(t);
                }
            }
            if (clashes.Count == 0) return;
            var paths = new List<string>();
            foreach (Target t in clashes) paths.Add(t.Full);
            // A single prompt lists all clashing paths; declining cancels the whole install.
            if (!_ctx.Confirm.Ask("overwrite", paths)) throw new BridgeError("cancelled");
            // Confirmed clashes are recycled rather than deleted once the new copy is in place.
            foreach (Target t in clashes) t.Foreign = true;
        }

        // A reinstall of the same job in the same game may replace what it
        // owns, matched by game, root and entry name.
        private static bool Registered(List<InstallRegistry.Rec> recs, string game,
            string root, string rel, string jobId)
        {
            // With jobId null, any row of the same game and root that owns the name counts, which
            // is how Analyze asks whether anyone registered it.
            foreach (InstallRegistry.Rec r in recs)
            {
                // The game compares exactly while the root ignores case.
                if (r.Game != game) continue;
                if (!string.Equals(r.Root, root, StringComparison.OrdinalIgnoreCase)) continue;
                // Only a job that registered ITS OWN root here may be replaced;
                // another row's jobId is not this install.
                if (jobId != null && (r.Source != "job" || r.JobId != jobId)) continue;
                if (r.HasEntry(rel)) return true;
            }
            return false;
        }

        // `manifest.txt` in the install root: the first tab field of each
        // line names a protected entry. Missing, oversized or unreadable gives
        // null. Invalid UTF-8 falls back to the Latin-1 byte reading.
        internal static System.Collections.Generic.HashSet<string> ReadManifest(string modDir)
        {
            // Any error reaching or sizing the file gives null, the same as a missing file.
            byte[] data;
            try
            {
                string path = SafePath.Under(modDir, "manifest.txt");
                var info = new FileInfo(path);
                if (!info.Exists || info.Length > MaxManifestBytes) return null;
                data = File.ReadAllBytes(path);
            }
            catch (Exception) { return null; }
            string text;
            // Strict UTF-8 throws on invalid bytes; the fallback reads each byte as one Latin-1
            // character.
            try { text = new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { text = Encoding.GetEncoding(28591).GetString(data); }
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            // Names compare case-insensitively, so "Core.pak" protects "core.pak" too.
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Split('\n'))
            {
                string l = line.TrimEnd('\r');
                // "Core.pak\tbase game" yields "Core.pak" after trimming.
                string[] f = l.Split(new[] { "\t" }, StringSplitOptions.None);
                if (f.Length == 0) continue;
                string rel = f[0].Trim();
                // A bare name; "no separator" is the whole check, and only
                // that one field is read — the rest of the line is unused text.
                if (rel.Length != 0 && rel.IndexOf('/') < 0 && rel.IndexOf('\\') < 0) names.Add(rel);
            }
            return names;
        }

        // --- commit -----------------------------------------------------------

        // Every target is staged in its own temp beside it. The old copies
        // only move out at commit; a loose file is never removed here. On
        // failure the movement is unwound; the floating temps and emptied
        // holding folders are the caller's `finally`.
        private void Commit(Plan plan)
        {
            // Targets commit in plan order; each existing copy moves into its own holding folder
            // first, then the temp moves into place and only then is the target marked committed.
            try
            {
                foreach (Target t in plan.Targets)
                {
                    if (t.Existed)
                    {
                        // For a target "MyMod" the holding folder is ".MyMod.wtm-old-" plus a
                        // random part, so the replaced copy sits at that folder plus "\\MyMod".
                        t.Holding = SafePath.Under(plan.Root, "." + t.Rel + ".wtm-old-" + GameFs.Rand8());
                        Directory.CreateDirectory(t.Holding);
                        t.Old = SafePath.Under(t.Holding, t.Rel);
                        Move(t.Full, t.Old);
                    }
                    Move(t.TempNew, t.Full);
                    t.Committed = true;
                    Fault("commit:" + t.Rel);
                }
            }
            catch (Exception e)
            {
                // Rollback runs before the error is rethrown, so the caller sees the disk as it
                // was before Commit.
                Rollback(plan);
                throw GameFs.Map(e, true);
            }
        }

        private static void Rollback(Plan plan)
        {
            // Reverse order undoes the latest move first. Example: target A committed, target B
            // failed moving its temp: B's old copy returns to its free Full, then A's new copy
            // goes back to its temp and A's old copy returns.
            for (int i = plan.Targets.Count - 1; i >= 0; i--)
            {
                Target t = plan.Targets[i];
                try
                {
                    // The new copy goes back to its temp path and is marked uncommitted, so
                    // Install's finally deletes it.
                    if (t.Committed && GameFs.Exists(t.Full)) { Move(t.Full, t.TempNew); t.Committed = false; }
                    // The old copy is restored only when Full is free, never over something else.
                    if (t.Old != null && GameFs.Exists(t.Old) && !GameFs.Exists(t.Full)) Move(t.Old, t.Full);
                }
                catch (Exception e)
                {
                    // Best effort: the rolled-back outcome is already the goal.
                    Log.Error("install: rollback of one entry failed: {0}", e.GetType().Name);
                }
            }
        }

        // Directory.Move takes a folder only; the file hop is File.Move.
        private static void Move(string from, string to)
        {
            // Picks the move call by whether the source is a folder, since each call takes only
            // its own kind.
            if (Directory.Exists(from) && (File.GetAttributes(from) & FileAttributes.Directory) != 0)
                Directory.Move(from, to);
            else File.Move(from, to);
        }

        // Every replaced old copy goes out of the way once the new one is in
        // place: recycled when it was never registered, removed when it was.
        // A finished install is never failed by the removal.
        private void DisposeOld(Plan plan)
        {
            // Only targets that actually replaced something and whose old copy is still there are
            // handled.
            foreach (Target t in plan.Targets)
            {
                if (t.Old == null || !GameFs.Exists(t.Old)) continue;
                if (t.Foreign)
                {
                    // A confirmed foreign copy goes to the recycle bin; if that fails it stays in
                    // its holding folder, which is then kept.
                    try { Recycle.Send(new List<string> { t.Old }); }
                    catch (Exception e)
                    {
                        Log.Warn("install: the replaced item could not go to the recycle bin ({0}); it stays in {1}",
                            GameFs.Map(e, true).Code, Path.GetFileName(t.Holding));
                        continue; // left in the holding folder
                    }
                }
                else GameFs.TryDelete(t.Old);
                if (t.Holding != null && IsEmptyDir(t.Holding)) TryRemoveDir(t.Holding);
            }
        }

        // --- index ------------------------------------------------------------

        // Hashes every file of each committed target, walking a directory
        // file by file.
        private List<InstallRegistry.FileRec> HashTargets(Plan plan)
        {
            // Directory targets are walked file by file; each record's Rel is the target name plus
            // the relative path, e.g. "MyMod\\data\\a.txt".
            var files = new List<InstallRegistry.FileRec>();
            foreach (Target t in plan.Targets)
            {
                if (t.IsDir)
                {
                    bool incomplete;
                    foreach (string sub in GameFs.WalkFiles(t.Full, out incomplete))
                        files.Add(FileRecOf(t.Rel + "\\" + sub, Path.Combine(t.Full, sub)));
                }
                else files.Add(FileRecOf(t.Rel, t.Full));
            }
            return files;
        }

        private static InstallRegistry.FileRec FileRecOf(string rel, string full)
        {
            // Stores size and SHA-256 for later comparison by Same.
            return new InstallRegistry.FileRec { Rel = rel, Size = new FileInfo(full).Length, Sha256 = GameFs.Sha256File(full) };
        }

        // --- registry ---------------------------------------------------------

        // Drops the entries just installed from older rows of this root and
        // prunes every row left empty. Stale same-job rows of this game come
        // back out to be moved to the recycle bin afterwards.
        private List<InstallRegistry.Rec> Register(GameRule rule, Plan plan, InstallRegistry.Rec rec)
        {
            // Only rows of the same game and root are touched; each loses the new target names as
            // entries and as files, including everything under them.
            var stale = new List<InstallRegistry.Rec>();
            _reg.Update(delegate(List<InstallRegistry.Rec> all)
            {
                foreach (InstallRegistry.Rec r in all)
                {
                    if (r.Game != rule.Id) continue;
                    if (!string.Equals(r.Root, plan.Root, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (Target t in plan.Targets)
                    {
                        string rel = t.Rel;
                        r.Entries.RemoveAll(e => string.Equals(e.Rel, rel, StringComparison.OrdinalIgnoreCase));
                        // For rel "MyMod" this drops "MyMod" and "MyMod\\a.txt" but keeps
                        // "MyMod2\\a.txt".
                        r.Files.RemoveAll(f => string.Equals(f.Rel, rel, StringComparison.OrdinalIgnoreCase)
                            || f.Rel.StartsWith(rel + "\\", StringComparison.OrdinalIgnoreCase));
                    }
                    // A row of the same job that still owns other names here is an earlier round;
                    // it is removed from the registry and its leftovers handed back for disposal.
                    if (rec.JobId != null && r.Source == "job" && r.JobId == rec.JobId && r.Entries.Count > 0)
                        stale.Add(r);
                }
                // Rows left empty and stale rows are dropped before the new row is appended.
                all.RemoveAll(r => r.Entries.Count == 0 || stale.Contains(r));
                all.Add(rec);
            });
            return stale;
        }

        private void DisposeStale(GameRule rule, List<InstallRegistry.Rec> stale, Plan plan)
        {
            // Stale rows are already out of the registry, so anything left in place here is no
            // longer tracked.
            foreach (InstallRegistry.Rec r in stale)
            {
                List<string> existing;
                // A path-length failure leaves that round in place and moves on.
                try { existing = ExistingPaths(r); }
                catch (BridgeError e) { Log.Warn("install: earlier round left in place ({0})", e.Code); continue; }
                if (existing.Count == 0) continue;
                // Changed files or a root no longer acceptable keep the leftovers on disk.
                if (IsModified(r) || !RootAcceptable(rule, r.Root))
                {
                    // Forgetting a round may never orphan a changed file.
                    Log.Warn("install: {0} entr(ies) of an earlier round were changed or are outside the game folder; left in place",
                        existing.Count);
                    continue;
                }
                try { Recycle.Send(existing); }
                catch (Exception e) { Log.Warn("install: earlier round not removed: {0}", GameFs.Map(e, true).Code); }
            }
        }

        // --- uninstall --------------------------------------------------------

        // Moves the registry row's own paths to the recycle bin, refusing a
        // root that is not the game's mod folder or an entry that is protected.
        private int RemoveRec(InstallRegistry.Rec r, bool mayAsk, bool log)
        {
            // Entries already gone mean there is nothing to protect: the row is dropped and 0
            // returned.
            GameRule rule = GameRules.Get(r.Game);
            List<string> existing = ExistingPaths(r);
            if (existing.Count == 0)
            {
                _reg.Remove(r.Id);
                Log.Write("uninstall: {0} entries already gone, registry item dropped", r.Game);
                return 0;
            }
            // Checked before anything is moved, so a registry row pointing outside an accepted mod
            // folder is refused as io_error.
            if (!RootAcceptable(rule, r.Root))
            {
                Log.Warn("uninstall: refused, the registry root is not a {0} mod folder", r.Game);
                throw new BridgeError("io_error");
            }
            // The manifest is read again at removal time, so entries protected since install are
            // refused too.
            System.Collections.Generic.HashSet<string> manifest = rule.ProtectedManifest
                ? ReadManifest(r.Root) : null;
            foreach (InstallRegistry.EntryRec e in r.Entries)
            {
                if (GameRules.IsProtectedName(rule, e.Rel) || (manifest != null && manifest.Contains(e.Rel)))
                {
                    Log.Warn("uninstall: refused, the registry names a protected entry");
                    throw new BridgeError("io_error");
                }
            }
            // Changed files need permission to ask and an explicit yes; without asking it fails as
            // modified.
            if (IsModified(r))
            {
                if (!mayAsk) throw new BridgeError("modified");
                if (!_ctx.Confirm.Ask("modified", existing)) throw new BridgeError("cancelled");
            }
            // The row is removed only after the paths went to the recycle bin; if that throws, the
            // row stays.
            int moved = Recycle.Send(existing);
            _reg.Remove(r.Id);
            // Only RemoveJob passes true, writing one deleted entry per row.
            if (log)
            {
                var p = new Dictionary<string, object>(StringComparer.Ordinal);
                p["n"] = 1;
                ModLog.Append(_ctx.Store, "ok", r.Game, "mods.log.deleted", p);
            }
            Log.Write("uninstall: {0} {1} path(s) moved to the recycle bin", r.Game, moved);
            return moved;
        }

        /// <summary>
        /// Every entry's length is checked first, so an over-long path throws before any path is
        /// listed.
        /// </summary>
        private static List<string> ExistingPaths(InstallRegistry.Rec r)
        {
            var paths = new List<string>();
            foreach (InstallRegistry.EntryRec e in r.Entries)
            {
                string full = SafePath.Under(r.Root, e.Rel);
                PathLimit.RequireFile(full, "an installed entry");
                if (GameFs.Exists(full)) paths.Add(full);
            }
            return paths;
        }

        private bool RootAcceptable(GameRule rule, string root)
        {
            // Rejected by either the literal root or its resolved final path.
            if (_dirs.IsRejected(root) || _dirs.IsRejected(GameFs.FinalPath(root))) return false;
            // The game's own criteria accept ordinary mod folders; otherwise only a Minecraft
            // world's datapacks folder qualifies.
            if (rule.Criteria.Eval(root)) return true;
            // A datapack's root is the `datapacks` folder of a world, accepted
            // while that world still is one.
            return rule.Id == "minecraft"
                && string.Equals(Crit.Leaf(root), "datapacks", StringComparison.OrdinalIgnoreCase)
                && GameRules.DatapackWorldCriteria.Eval(Crit.Up(root, 1));
        }

        // True as soon as a registered entry is missing, has changed size or
        // digest, or the tree holds a folder, file or reparse point the
        // registry doesn't name. A folder's file list really is compared.
        private static bool IsModified(InstallRegistry.Rec r)
        {
            // Recorded files keyed by relative path; seen counts matches found on disk.
            var want = new Dictionary<string, InstallRegistry.FileRec>(StringComparer.OrdinalIgnoreCase);
            foreach (InstallRegistry.FileRec f in r.Files) want[f.Rel] = f;
            try
            {
                int seen = 0;
                foreach (InstallRegistry.EntryRec e in r.Entries)
                {
                    string full = SafePath.Under(r.Root, e.Rel);
                    if (e.IsDir)
                    {
                        // A folder entry that is absent is only counted through seen; something
                        // else sitting there, such as a link or a file, counts as changed.
                        if (!Directory.Exists(full) || GameFs.IsReparsePoint(full))
                        {
                            if (GameFs.Exists(full)) return true;
                            continue;
                        }
                        bool incomplete;
                        var subs = GameFs.WalkFiles(full, out incomplete);
                        // A walk that couldn't see everything is treated as changed.
                        if (incomplete) return true;
                        foreach (string sub in subs)
                        {
                            // An unrecorded extra file, or one whose size or digest differs, is a
                            // change.
                            if (!Same(want, e.Rel + "\\" + sub, Path.Combine(full, sub))) return true;
                            seen++;
                        }
                    }
                    else
                    {
                        // A file entry replaced by a folder is a change; a missing file is only
                        // caught by the final count.
                        if (!File.Exists(full)) { if (Directory.Exists(full)) return true; continue; }
                        if (GameFs.IsReparsePoint(full) || !Same(want, e.Rel, full)) return true;
                        seen++;
                    }
                }
                // Fewer matches than recorded files means something vanished: three recorded, two
                // matched gives true.
                return seen != want.Count;
            }
            catch (Exception e) { Log.Warn("uninstall: could not compare files ({0}); treated as changed", e.GetType().Name); return true; }
        }

        private static bool Same(Dictionary<string, InstallRegistry.FileRec> want, string rel, string full)
        {
            InstallRegistry.FileRec f;
            if (!want.TryGetValue(rel, out f)) return false;
            // Size is compared first, so a different size skips hashing.
            if (new FileInfo(full).Length != f.Size) return false;
            return string.Equals(GameFs.Sha256File(full), f.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        // --- misc -------------------------------------------------------------

        private static JobFacts OfflineFacts(ArtifactInfo cached)
        {
            // Without a cached artifact or with an unknown game there are no offline facts; round
            // is unknown and stays 0.
            if (cached == null || GameRules.Get(cached.Game) == null) return null;
            return new JobFacts { Game = cached.Game, ArtifactName = cached.DisplayName, Rev = cached.Rev, Round = 0 };
        }

        private static async Task<JobFacts> FetchJob(IApi api, string jobId, CancellationToken ct)
        {
            // Fetches the job record from the API's jobs path.
            ApiResult res = await api.Send("GET", "/jobs/" + jobId, null, null, ct).ConfigureAwait(false);
            if (res == null) throw new BridgeError("io_error");
            // Any non-2xx status becomes the server's own error code when it sent one.
            if (res.Status < 200 || res.Status > 299) throw ServerError(res);
            Dictionary<string, object> o = null;
            // A parse failure leaves o null and becomes io_error.
            try { o = NewJs().DeserializeObject(res.Body ?? "") as Dictionary<string, object>; }
            catch (Exception) { }
            if (o == null) throw new BridgeError("io_error");
            var j = new JobFacts();
            object game, round, artifact;
            j.Game = o.TryGetValue("game", out game) ? game as string : null;
            if (GameRules.Get(j.Game) == null) { Log.Warn("install: the job's game is not one of the seven"); throw new BridgeError("io_error"); }
            // Only a positive value the serializer returns as int sets the round; anything else
            // leaves 0.
            if (o.TryGetValue("round", out round) && round is int && (int)round > 0) j.Round = (int)round;
            // The artifact object and its name and rev are optional; missing ones stay null.
            var a = o.TryGetValue("artifact", out artifact) ? artifact as Dictionary<string, object> : null;
            if (a != null)
            {
                object name, rev;
                j.ArtifactName = a.TryGetValue("name", out name) ? name as string : null;
                j.Rev = a.TryGetValue("rev", out rev) ? rev as string : null;
            }
            return j;
        }

        // Code and params the server sent, or `http_nnn` from its status.
        internal static BridgeError ServerError(ApiResult res)
        {
            try
            {
                // Expects an object whose "error" member carries "code" and optional "params".
                var root = NewJs().DeserializeObject(res.Body ?? "") as Dictionary<string, object>;
                object errObj;
                Dictionary<string, object> err = root != null && root.TryGetValue("error", out errObj)
                    ? errObj as Dictionary<string, object> : null;
                if (err != null)
                {
                    object codeObj, paramsObj;
                    string code = err.TryGetValue("code", out codeObj) ? codeObj as string : null;
                    // The code must be 1 to 40 lowercase letters or underscores; anything else
                    // falls through to the status code.
                    if (code != null && RpcArgs.FullMatch("^[a-z_]{1,40}$", code))
                    {
                        Dictionary<string, object> p = err.TryGetValue("params", out paramsObj)
                            ? paramsObj as Dictionary<string, object> : null;
                        // Params are copied into a new dictionary with ordinal keys.
                        return new BridgeError(code, p == null ? null
                            : new Dictionary<string, object>(p, StringComparer.Ordinal));
                    }
                }
            }
            catch (Exception) { }
            // The status is clamped to 0..999 and zero-padded: 404 gives http_404, 42 gives
            // http_042, 1200 gives http_999.
            return new BridgeError("http_" + Math.Max(0, Math.Min(999, res.Status))
                .ToString("000", CultureInfo.InvariantCulture));
        }

        private static void VerifySha(string path, string expect)
        {
            // A missing or malformed expected digest is refused before hashing; the comparison
            // ignores case.
            if (expect == null || !RpcArgs.FullMatch("^[0-9a-fA-F]{64}$", expect)) throw Bad("sha_missing");
            string actual;
            try { actual = GameFs.Sha256File(path); }
            catch (Exception e) { throw GameFs.Map(e); }
            if (!string.Equals(actual, expect, StringComparison.OrdinalIgnoreCase))
                throw Bad("sha_mismatch");
        }

        private static BridgeError Bad(string reason)
        {
            // Every archive refusal shares one code; the specific reason travels in Data.
            var e = new BridgeError("bad_archive");
            e.Data["reason"] = reason;
            return e;
        }

        private static void Step(Action<string, double> onStep, string step, double progress)
        {
            if (onStep != null) onStep(step, progress);
        }

        private static void Fault(string where)
        {
        }

        // Creates every missing folder from the nearest existing ancestor
        // down, recording each one it made.
        private static void EnsureFolder(string dir, List<string> created)
        {
            var toMake = new List<string>();
            // Walks up until an existing folder. Example: with root "g\\mods\\dp" and only "g"
            // present, toMake is [dp, mods]; mods is created first, then dp.
            for (string d = dir; d != null && !Directory.Exists(d); d = Crit.Up(d, 1)) toMake.Add(d);
            for (int i = toMake.Count - 1; i >= 0; i--)
            {
                try { Directory.CreateDirectory(toMake[i]); }
                catch (Exception e) { throw GameFs.Map(e); }
                // Each folder is recorded only after it was actually created.
                created.Add(toMake[i]);
            }
        }

        private static bool IsEmptyDir(string d)
        {
            try
            {
                // Stops at the first entry instead of listing the whole folder.
                using (var it = Directory.EnumerateFileSystemEntries(d).GetEnumerator())
                    return !it.MoveNext();
            }
            catch (Exception) { return false; }
        }

        private static void TryRemoveDir(string d)
        {
            // Non-recursive, so a folder that gained content is never removed; failures are
            // ignored.
            try { Directory.Delete(d, false); } catch (Exception) { }
        }

        private static string Clip(string s, int max)
        {
            if (s == null) return null;
            // Cuts by character count.
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static JavaScriptSerializer NewJs()
        {
            // Caps the JSON text at 16 MiB and nesting at 32 levels.
            return new JavaScriptSerializer { MaxJsonLength = MaxManifestBytes, RecursionLimit = 32 };
        }
    }
}
