/*
 * Exposes four local bridge calls over the mod folders of a game: listing, importing files,
 * deleting entries and inspecting a cached job artifact. Register wires each call to a handler
 * that validates and consumes its arguments, then hands off to List, Import, Delete or Inspect,
 * all of which read the ShellContext stored by Init, so Init must run before any call arrives.
 * Import installs files one by one through IInstaller and turns recoverable failures into skipped
 * log lines. Delete rescans the folder, builds one plan of paths, asks for a single confirmation,
 * then recycles unregistered entries before unregistering installer-owned ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FenviZa.Client.Mods
{
    // 本地 MOD 管理模块。四条本地 RPC：列表 / 导入 / 删除 / 产物检查。
    //   - 导入、删除、检查都要求已登录。
    //   - 删除前对全部关联路径做一次二次确认；非登记条目进回收站，登记条目交给安装器注销。
    //   - 单批上限：导入 20 个文件、删除 50 个条目。
    internal sealed class ModsModule : IBridgeModule
    {
        /// <summary>
        /// Passed to StrList as the largest accepted count of file tokens for one mods.import call.
        /// </summary>
        public const int MaxImport = 20;
        /// <summary>
        /// Largest accepted count of ids for one mods.delete call.
        /// </summary>
        public const int MaxDelete = 50;

        /// <summary>
        /// Set only by Init; every handler and helper reads it.
        /// </summary>
        private ShellContext _ctx;

        public void Init(ShellContext ctx) { _ctx = ctx; }

        public void Register(IBridge bridge)
        {
            bridge.Register("mods.list", (a, ct) => {
                string game = a.Game("game");
                a.NoExtra();
                var arr = new List<object>();
                // Listing checks sign-in inside ModServices.List, like import, delete and inspect.
                foreach (var m in List(game)) arr.Add(m.ToResult());
                return Task.FromResult<object>(arr);
            });
            bridge.Register("mods.import", (a, ct) => {
                string game = a.Game("game");
                // Each token must be exactly 22 characters of letters, digits, underscore or dash;
                // Import resolves tokens to real paths through the context's handle table.
                IList<string> toks = a.StrList("files", MaxImport, 22, "^[A-Za-z0-9_-]{22}$");
                bool force = a.Bool("force", false);
                a.NoExtra();
                return Import(game, toks, force, ct);
            });
            bridge.Register("mods.delete", (a, ct) => {
                string game = a.Game("game");
                // Entry ids are 16 lowercase hex characters, the same form the scan assigns and
                // Delete looks up.
                IList<string> ids = a.StrList("ids", MaxDelete, 16, "^[0-9a-f]{16}$");
                a.NoExtra();
                return Delete(game, ids, ct);
            });
            bridge.Register("artifact.inspect", (a, ct) => {
                string jobId = a.JobId("jobId");
                a.NoExtra();
                return Task.FromResult<object>(Inspect(jobId).Result);
            });
        }

        /// <summary>
        /// These four members only delegate to ModServices with the stored context.
        /// </summary>
        public List<ModEntry> List(string game) { return ModServices.List(_ctx, game); }
        private string ModDir(string game) { return ModServices.ModDir(_ctx, game); }
        private IList<InstallItem> Registry() { return ModServices.Registry(_ctx); }
        private void RequireUser() { ModServices.RequireUser(_ctx); }

        // 导入：对每个文件独立调 InstallFile，每条成功 / 跳过都记一行日志，
        // 最后发一条 `mods.log.summary` 合计信息。可跳过的错误码记为跳过，
        // 其余错误整批失败。
        private async Task<object> Import(
            string game, IList<string> tokens, bool force, System.Threading.CancellationToken ct)
        {
            // The sign-in check runs before any handle is resolved, so a signed-out caller learns
            // nothing about the tokens.
            RequireUser();
            var files = new List<string>(tokens.Count);
            foreach (var tok in tokens)
            {
                // All tokens are resolved before the first install, so one bad token rejects the
                // whole batch as bad files argument and nothing gets installed.
                try { files.Add(_ctx.Handles.Resolve(tok, "file")); }
                catch (BridgeError) { throw BridgeError.BadArgs("files"); }
            }
            var rule = ModRules.For(game);
            string dir = ModDir(game);
            var installer = _ctx.Get<IInstaller>();
            int ok = 0, skipped = 0;
            var results = new List<InstallResult>();
            foreach (var path in files)
            {
                // Cancellation is checked only between files; files installed earlier in the batch
                // stay installed.
                ct.ThrowIfCancellationRequested();
                string name = ModText.CleanName(Path.GetFileName(path), "?");
                string ext = Path.GetExtension(path);
                // A wrong extension or a file that vanished since the handle was issued counts as
                // skipped, not as a batch failure.
                if (!rule.AcceptsImport(ext) || !File.Exists(path))
                {
                    skipped++;
                    ModEvents.Append(_ctx, game, "warn", "mods.log.skipped", NameParam(name));
                    continue;
                }
                if (TopIsProtected(rule, path))
                {
                    skipped++;
                    ModEvents.Append(_ctx, game, "warn", "mods.log.skipped_protected",
                        NameParam(name));
                    continue;
                }
                InstallResult done;
                try
                {
                    done = await installer.InstallFile(game, path, force, ct)
                        .ConfigureAwait(false);
                }
                catch (BridgeError ex)
                {
                    // A null key from SkipKey means the code is not recoverable, so Fatal maps it
                    // and the remaining files are not attempted.
                    string warnKey = SkipKey(ex.Code);
                    if (warnKey == null) throw Fatal(ex, game);
                    skipped++;
                    ModEvents.Append(_ctx, game, "warn", warnKey, NameParam(name));
                    Log.Write("mods.import: {0} skipped ({1})", game, ex.Code);
                    continue;
                }
                catch (OperationCanceledException)
                {
                    // Token cancellation aborts the batch, unlike a BridgeError whose code is
                    // cancelled, which SkipKey turns into a per-file skip.
                    throw new BridgeError("cancelled");
                }
                ok++;
                // A null result still counts as ok but adds nothing to the id lookup, and the log
                // falls back to the cleaned file name.
                if (done != null) results.Add(done);
                var okP = NameParam(ModText.CleanName(done == null ? null : done.Name, name));
                okP["game"] = ModEvents.GameParam(game);
                ModEvents.Append(_ctx, game, "ok", "mods.log.imported", okP);
            }
            var sum = new Dictionary<string, object>(StringComparer.Ordinal);
            // total is the resolved file count, so ok plus skipped equals total whenever the loop
            // finishes.
            sum["total"] = files.Count; sum["ok"] = ok; sum["skipped"] = skipped;
            ModEvents.Append(_ctx, game, "info", "mods.log.summary", sum);
            var r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["total"] = files.Count; r["ok"] = ok; r["skipped"] = skipped;
            // 本批导入对应的条目 id
            r["added"] = AddedIds(game, dir, results);
            return r;
        }

        // ZIP 的唯一顶层目录是否为受保护名。
        private static bool TopIsProtected(ModRule rule, string path)
        {
            // Only zip imports under a rule with protected names are checked; everything else
            // passes straight to the installer.
            if (rule.ProtectedNames.Length == 0 || !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                using (var za = SafeZip.Open(path, null))
                {
                    // A null top means no single top-level folder, which is treated as not
                    // protected.
                    string top = za.SingleTopDir("__MACOSX");
                    return top != null && rule.IsProtected(top);
                }
            }
            catch (BridgeError) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        // 导入错误码 → 单条日志键；null 表示整批失败。
        private static string SkipKey(string code)
        {
            // For example an installer error with code too_large logs mods.log.skipped_bad and the
            // batch continues, while in_use is absent and returns null.
            switch (code)
            {
            case "name_conflict": case "modified": return "mods.log.skipped_conflict";
            case "cancelled": return "mods.log.skipped_cancelled";
            case "protected": return "mods.log.skipped_protected";
            case "needs_target": case "bad_dir": return "mods.log.skipped_no_world";
            case "bad_archive": case "too_large": case "forbidden_path":
            case "not_found": case "source_gone": return "mods.log.skipped_bad";
            default: return null;
            }
        }

        // 导入错误码 → 批量写动作的最终形态。
        private static BridgeError Fatal(BridgeError e, string game)
        {
            // Known codes pass through unchanged, no_dir gains the game name, and any other code
            // is reported as io_error.
            switch (e.Code)
            {
            case "not_signed_in": case "no_permission": case "in_use":
            case "io_error": case "path_too_long":
                return new BridgeError(e.Code);
            case "no_dir":
                return BridgeError.With("no_dir", "game", game);
            case "unsupported":
                return new BridgeError("unsupported");
            default: return new BridgeError("io_error");
            }
        }

        // 成功条目在导入后扫描结果里的 id。扫描失败→空。
        private List<object> AddedIds(string game, string dir, List<InstallResult> done)
        {
            var ids = new List<object>();
            // With no successful results the rescan is skipped entirely.
            if (done.Count == 0) return ids;
            List<ModEntry> after;
            try { after = ModScanner.Scan(game, dir, Registry()); }
            catch (BridgeError) { return ids; }
            // taken keeps an id from being reported twice when two results match the same scanned
            // entry.
            var taken = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (InstallResult r in done)
            {
                foreach (ModEntry e in after)
                {
                    if (taken.ContainsKey(e.Id) || !Matches(game, dir, e, r)) continue;
                    taken[e.Id] = true;
                    ids.Add(e.Id);
                }
            }
            return ids;
        }

        // 结果条目是否对应磁盘上的 e：优先比路径，再回落到相对名。
        // stellaris 的条目可能多出 `.mod` 后缀。
        private static bool Matches(string game, string dir, ModEntry e, InstallResult r)
        {
            // When the result path normalizes, only path comparison is used and the name fallback
            // below is never tried.
            string np = ModScanner.NormDir(r.Path);
            if (np != null)
            {
                if (string.Equals(np, e.FullPath, StringComparison.OrdinalIgnoreCase)) return true;
                // For example a result path ending in \foo also matches a scanned entry whose full
                // path ends in \foo.mod, but only for stellaris.
                if (game == "stellaris" && string.Equals(np + ".mod", e.FullPath, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            if (string.IsNullOrEmpty(r.Name)) return false;
            // Compares the scanned relative name with the result name, ignoring case, with the
            // same stellaris .mod allowance.
            return string.Equals(e.Rel, r.Name, StringComparison.OrdinalIgnoreCase)
                || (game == "stellaris" && string.Equals(e.Rel, r.Name + ".mod", StringComparison.OrdinalIgnoreCase));
        }

        private static Dictionary<string, object> NameParam(string name)
        {
            var p = new Dictionary<string, object>(StringComparer.Ordinal);
            p["name"] = name; return p;
        }

        // ---------- 删除事务 ----------

        // 删除：解析 → 去重 → 组 plan → 一次二次确认 → 非登记条目进回收站 →
        // 登记条目交给安装器注销。
        private async Task<object> Delete(
            string game, IList<string> ids, System.Threading.CancellationToken ct)
        {
            RequireUser();
            var rule = ModRules.For(game);
            string dir = ModDir(game);
            // The folder is rescanned on every call, so ids from an earlier listing that no longer
            // exist fail below.
            List<ModEntry> entries = ModScanner.Scan(game, dir, Registry());
            var byId = new Dictionary<string, ModEntry>(StringComparer.Ordinal);
            foreach (var e in entries) byId[e.Id] = e;

            // 解析本批，重复 id 在这里去重。
            var picked = new List<ModEntry>();
            var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var id in ids)
            {
                // A repeated id is silently dropped, so it neither fails the batch nor counts
                // twice in n.
                if (seen.ContainsKey(id)) continue;
                seen[id] = true;
                ModEntry e;
                // Any unknown id fails the whole batch before the confirmation, so nothing is
                // deleted.
                if (!byId.TryGetValue(id, out e))
                    throw new BridgeError("not_found");
                picked.Add(e);
            }

            var toRecycle = new List<string>();          // 非登记条目 → 回收站
            var items = new List<InstallItem>();     // 登记条目 → 注销
            var itemsSeen = new Dictionary<string, bool>(StringComparer.Ordinal);
            // 二次确认展示的全部路径，保持插入顺序。
            var planPaths = new List<string>();
            // Plan paths are deduplicated ignoring case, matching the case-insensitive comparisons
            // elsewhere in this module.
            var planSeen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in picked)
            {
                if (e.Reg != null)
                {
                    // Several entries sharing one registration unregister it once; registrations
                    // with a null Id are all keyed as the empty string and so collapse into one.
                    string eid = e.Reg.Id ?? "";
                    if (itemsSeen.ContainsKey(eid)) continue;
                    itemsSeen[eid] = true;
                    items.Add(e.Reg);
                    foreach (string p in RegisteredPaths(e.Reg))
                        AddShown(planPaths, planSeen, p);
                }
                else
                {
                    string target = ForeignTarget(rule, dir, e);
                    toRecycle.Add(target);
                    AddShown(planPaths, planSeen, target);
                }
            }
            // The user sees every affected path once; declining throws cancelled before anything
            // is touched.
            if (!_ctx.Confirm.Ask("delete", planPaths))
                throw new BridgeError("cancelled");
            ct.ThrowIfCancellationRequested();

            // Recycling runs before any unregistering, so a recycle failure leaves every
            // registered item in place.
            if (toRecycle.Count > 0)
            {
                try { Recycle.Send(toRecycle); }
                catch (BridgeError ex) { throw DeleteError(ex, game); }
            }
            if (items.Count > 0)
            {
                var installer = _ctx.Get<IInstaller>();
                foreach (var item in items)
                {
                    try
                    {
                        await installer.Remove(item.Id, true, ct).ConfigureAwait(false);
                    }
                    catch (BridgeError ex)
                    {
                        // A registration already gone counts as done rather than failing the
                        // batch.
                        if (ex.Code == "not_found") continue;
                        throw DeleteError(ex, game);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new BridgeError("cancelled");
                    }
                }
            }
            var doneP = new Dictionary<string, object>(StringComparer.Ordinal);
            // n is the number of distinct picked entries, not the number of paths or registrations
            // removed.
            doneP["n"] = picked.Count;
            ModEvents.Append(_ctx, game, "ok", "mods.log.deleted", doneP);
            var r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["n"] = picked.Count;
            return r;
        }

        // 保持插入顺序并去重。
        private static void AddShown(List<string> shown,
            Dictionary<string, bool> set, string p)
        {
            if (set.ContainsKey(p)) return;
            set[p] = true;
            shown.Add(p);
        }

        // 非登记簿条目的删除目标：只允许 mod 目录下的一级条目，受保护名拒删。
        private static string ForeignTarget(ModRule rule, string dir, ModEntry e)
        {
            // The first backslash-separated segment is checked against protected names, so a
            // protected top folder blocks deletion of anything beneath it.
            string first = e.Rel.Split('\\')[0];
            if (rule.IsProtected(first)) throw new BridgeError("not_found");
            switch (rule.Delete)
            {
            case DeleteScope.FirstLevelDir:
            case DeleteScope.OwnFile:
            case DeleteScope.ModFileOnly:
                // Nested entries are refused, and ModFileOnly further requires a plain file ending
                // in .mod; any other scope refuses everything.
                if (e.Rel.IndexOf('\\') >= 0) throw new BridgeError("not_found");
                if (rule.Delete == DeleteScope.ModFileOnly)
                {
                    if (e.IsDir || !e.Rel.EndsWith(".mod", StringComparison.OrdinalIgnoreCase))
                        throw new BridgeError("not_found");
                }
                // The target is built from the mod folder and the entry's relative name through
                // SafePath.Under.
                return SafePath.Under(dir, e.Rel);
            default:
                throw new BridgeError("not_found");
            }
        }

        // 登记条目的关联路径：根下每个条目经 NormRel 过滤后再过 SafePath.Under。
        // 根不可验证或条目越界 → io_error。
        private static List<string> RegisteredPaths(InstallItem it)
        {
            var paths = new List<string>();
            string rootN = ModScanner.NormDir(it.Root);
            // An unusable root fails the whole delete before the confirmation is shown.
            if (rootN == null) throw new BridgeError("io_error");
            if (it.Entries == null) return paths;
            foreach (string raw in it.Entries)
            {
                string ent = ModScanner.NormRel(raw);
                // Entries that do not normalize are skipped without error, while a normalized
                // entry that SafePath rejects fails the batch.
                if (ent == null) continue;
                try { paths.Add(SafePath.Under(rootN, ent)); }
                catch (BridgeError) { throw new BridgeError("io_error"); }
            }
            return paths;
        }

        // 删除错误码 → 批量写动作的最终形态。
        private static BridgeError DeleteError(BridgeError e, string game)
        {
            string code = e.Code;
            switch (code)
            {
            // Known codes pass through unchanged; any other code is logged and reported as
            // io_error.
            case "in_use": case "cancelled": case "not_signed_in": case "not_found":
            case "path_too_long":
                return new BridgeError(e.Code);
            case "no_dir":
                return BridgeError.With("no_dir", "game", game);
            default:
                Log.Warn("mods.delete: {0} reported as io_error", code);
                return new BridgeError("io_error");
            }
        }

        // 检查缓存的产物：路径必须位于该任务的产物目录之下。
        public InspectOutcome Inspect(string jobId)
        {
            RequireUser();
            string artifacts = _ctx.Paths.Artifacts;
            ArtifactInfo info = _ctx.Get<IArtifactCache>().Cached(jobId);
            // A cache miss and a cached entry with no path both report not_found.
            if (info == null || string.IsNullOrEmpty(info.Path))
                throw new BridgeError("not_found");
            string path = ModScanner.NormDir(info.Path);
            string under = ModScanner.NormDir(_ctx.Paths.Under(artifacts, jobId));
            // The artifact must lie strictly inside this job's artifact folder; a path equal to
            // that folder itself is rejected as well.
            if (path == null || under == null || !ModScanner.IsUnder(path, under)
                || string.Equals(path, under, StringComparison.OrdinalIgnoreCase))
                throw new BridgeError("not_found");
            return ArtifactInspector.Inspect(jobId, info, _ctx.Get<IMediaCache>(), null, null);
        }
    }
}
