/*
 * Serves the folder.open call by revealing a folder or file in the system file browser. Run
 * validates the arguments. It then either sends a kind to a helper that finds one managed
 * location, or passes a raw absolute path to OpenPath. OpenPath checks that path against the roots
 * and exact files that Owned gathers from game directories, the user root, the install registry
 * and saved results. Every route ends in FileDialogs.OpenInExplorer, with true passed only when a
 * single file is revealed. Failures surface as BridgeError codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenviZa.Client.Mods;
namespace FenviZa.Client.Ui;
// folder.open. A path is openable only if it is a concrete absolute path under a root
// this client manages, or one it previously recorded itself (install entries, saved
// files_* results). No drive-root or arbitrary-system-path shell.
// kind=job|gameDir|mod|licenses|storage|saved are page conveniences that still bottom
// out in the same explorer call.
internal sealed class FolderOpener
{
    /// <summary>
    /// Accepts a drive letter, a colon and a slash or backslash, then up to 516 characters with no
    /// control characters, DEL or &lt;&gt;:"|?*. So "C:\Games\x" passes, while UNC paths fail, and
    /// so does a second colon as in "C:\a:b".
    /// </summary>
    public const string PathPattern = @"^[A-Za-z]:[\\/][^\u0000-\u001f\u007f<>:""|?*]{0,516}$";
    public const string KindIdPattern = "^(?:[0-9a-f]{16}|[0-9a-f]{32})$";
    private readonly ShellContext _ctx;
    private readonly ISavedLocations _saved;
    public FolderOpener(ShellContext ctx, ISavedLocations saved) { _ctx = ctx; _saved = saved; }

    /// <summary>
    /// Each argument is read before NoExtra, so any unrecognised argument makes the call fail; on
    /// success the result is always an empty dictionary.
    /// </summary>
    public object Run(RpcArgs a)
    {
        if (a.Has("kind"))
        {
            string kind = a.OneOf("kind", "job", "gameDir", "mod", "storage", "saved", "licenses");
            switch (kind)
            {
                case "job": { var id = a.JobId("id"); a.NoExtra(); OpenJob(id); break; }
                case "gameDir": { var g = a.Game("game"); a.NoExtra(); OpenGameDir(g); break; }
                case "mod":
                {
                    var g = a.Game("game"); var id = a.Str("id", 16, 16, "^[0-9a-f]{16}$");
                    a.NoExtra(); OpenMod(g, id); break;
                }
                case "storage": a.NoExtra(); FileDialogs.OpenInExplorer(_ctx.Paths.UserRoot, false); break;
                case "saved": { var id = a.JobId("id"); a.NoExtra(); OpenSaved(id); break; }
                // OneOf has already limited kind to the listed values, so only "licenses" reaches
                // this branch.
                default: { a.NoExtra(); OpenLicenses(); break; }
            }
        }
        else
        {
            string path = a.Str("path", 3, 520, PathPattern);
            a.NoExtra();
            OpenPath(path);
        }
        return new Dictionary<string, object>();
    }

    private void OpenJob(string jobId)
    {
        string dir = _ctx.Paths.Under(_ctx.Paths.Artifacts, jobId);
        if (!Directory.Exists(dir)) throw new BridgeError("not_found");
        FileDialogs.OpenInExplorer(dir, false);
    }

    private void OpenGameDir(string game)
    {
        var d = _ctx.Get<IGameDirs>().Get(game);
        string p = d == null ? null : ModScanner.NormDir(d.Path);
        // A game with no configured directory, or one that NormDir rejects, gets the NoDir error
        // naming the game, which is distinct from a configured directory missing on disk.
        if (p == null) throw BridgeError.With(ShellErrors.NoDir, "game", game);
        if (!Directory.Exists(p)) throw new BridgeError("not_found");
        FileDialogs.OpenInExplorer(p, false);
    }

    private void OpenMod(string game, string id)
    {
        // Only the first mod with a matching id is considered: if its file or folder is gone, the
        // loop breaks to not_found instead of trying later entries.
        foreach (var m in ModServices.List(_ctx, game))
        {
            if (m.Id != id) continue;
            if (m.IsDir ? Directory.Exists(m.FullPath) : File.Exists(m.FullPath))
            {
                FileDialogs.OpenInExplorer(m.FullPath, true);
                return;
            }
            break;
        }
        throw new BridgeError("not_found");
    }

    private void OpenLicenses()
    {
        var store = TryGet<Packs.ComponentStore>();
        if (store == null) throw new BridgeError("not_found");
        // Candidate kernel versions: those any current pack requires and those listed in
        // the cached index's runtime entries, then whatever kernel folders are already on
        // disk (newest first). The first one with a LICENSES folder free of reparse
        // points is revealed.
        var want = new List<string>();
        var idx = store.Index.Cached();
        if (idx != null)
        {
            foreach (var p in idx.Packs) if (p.State == "current")
                    foreach (var r in p.Requires)
                        if (r.StartsWith("kernel@", StringComparison.Ordinal) && !want.Contains(r.Substring(7)))
                            want.Add(r.Substring(7));
            foreach (var r in idx.Runtime) if (r.Name == "kernel" && !want.Contains(r.Version)) want.Add(r.Version);
        }
        string kroot = SafePath.Under(store.RuntimeRoot, "kernel");
        if (Directory.Exists(kroot) && !SafeTree.IsReparsePoint(kroot))
        {
            var have = new List<string>();
            foreach (var v in Directory.EnumerateDirectories(kroot)) have.Add(Path.GetFileName(v));
            // The arguments are swapped in the comparison so the sort is descending, putting the
            // newest installed kernel first among the on-disk fallbacks.
            have.Sort((x, y) => Packs.SignedIndex.CompareVersion(y, x));
            foreach (var v in have) if (!want.Contains(v)) want.Add(v);
        }
        foreach (var v in want)
        {
            // Versions come from the index and from folder names, so each must be 1 to 64 letters,
            // digits, dots, underscores or dashes, and not "." or "..", before it is used as a
            // path segment.
            if (v == null || !RpcArgs.FullMatch(@"^[A-Za-z0-9._-]{1,64}$", v) || v == "." || v == "..") continue;
            string lic;
            // A version that RuntimeDir or SafePath refuses with BridgeError is skipped rather
            // than ending the search.
            try { lic = SafePath.Under(store.RuntimeDir("kernel", v), "LICENSES"); } catch (BridgeError) { continue; }
            if (Directory.Exists(lic) && !SafeTree.AnyReparseUpTo(lic, store.Root))
            {
                FileDialogs.OpenInExplorer(lic, false);
                return;
            }
        }
        throw new BridgeError("not_found");
    }

    private void OpenSaved(string jobId)
    {
        string p = _saved == null ? null : _saved.Get(jobId);
        if (p == null || !File.Exists(p)) throw new BridgeError("not_found");
        FileDialogs.OpenInExplorer(p, true);
    }

    private void OpenPath(string raw)
    {
        // Directories are allowed anywhere under an owned root, but files only when they exactly
        // equal a recorded entry or saved result; an exact file match also counts as inside even
        // if no root covers it. With root "D:\Games", "D:\Games\Foo" opens as a folder, while an
        // unlisted file beneath it gives not_found rather than forbidden_path.
        string p = ModScanner.NormDir(raw);
        if (p == null) throw BridgeError.BadArgs("path");
        Owned(out var roots, out var files);
        bool inside = false;
        foreach (var r in roots) if (ModScanner.IsUnder(p, r)) { inside = true; break; }
        bool exactFile = false;
        foreach (var f in files) if (string.Equals(f, p, StringComparison.OrdinalIgnoreCase)) { exactFile = inside = true; break; }
        if (!inside) throw new BridgeError("forbidden_path");
        if (Directory.Exists(p)) FileDialogs.OpenInExplorer(p, false);
        else if (exactFile && File.Exists(p)) FileDialogs.OpenInExplorer(p, true);
        else throw new BridgeError("not_found");
    }

    // What this client may reveal: managed game roots, the user data root, install
    // roots with their exact entry files, and the saved result files recorded earlier.
    private void Owned(out List<string> roots, out List<string> files)
    {
        // Every source is optional: a missing service, or a BridgeError while listing it, just
        // leaves that source out, so one failing source never blocks the others.
        roots = new List<string>(); files = new List<string>();
        var gd = TryGet<IGameDirs>();
        if (gd != null)
        {
            IList<GameDir> all = null;
            try { all = gd.All(); } catch (BridgeError) { }
            if (all != null) foreach (var d in all) { if (d != null) AddRoot(roots, d.Path); }
        }
        // The user data root and the install registry contribute only when a user id is set.
        if (_ctx.UserId != null)
        {
            try { AddRoot(roots, _ctx.Paths.UserRoot); } catch (BridgeError) { }
            var reg = TryGet<IInstallRegistry>();
            if (reg != null)
            {
                IList<InstallItem> items = null;
                try { items = reg.Items(); } catch (BridgeError) { }
                if (items != null) foreach (var it in items)
                    {
                        if (it == null) continue;
                        // Entries are resolved against the normalized root through SafePath.Under;
                        // an entry it rejects is dropped, while the root itself still counts.
                        string root = ModScanner.NormDir(it.Root);
                        if (root == null) continue;
                        AddRoot(roots, root);
                        if (it.Entries == null) continue;
                        foreach (var e in it.Entries)
                        {
                            string rel = ModScanner.NormRel(e);
                            if (rel != null) { try { files.Add(SafePath.Under(root, rel)); } catch (BridgeError) { } }
                        }
                    }
            }
        }
        if (_saved != null)
        {
            foreach (var p in _saved.All())
            {
                // Saved paths go through NormDir as well, so they compare against the NormDir form
                // of the requested path.
                string np = ModScanner.NormDir(p);
                if (np == null) continue;
                files.Add(np);
            }
        }
    }

    private static void AddRoot(List<string> roots, string p)
    {
        string n = ModScanner.NormDir(p);
        if (n == null) return;
        // Drive roots are never owned roots: everything under a root qualifies, so a tiny
        // path ("/" -> "C:\\") would make this a drive-root opener again.
        if (n.Length <= 3) return;
        roots.Add(n);
    }

    private T TryGet<T>() where T : class
    {
        // Only BridgeError is turned into null; any other exception from Get still propagates.
        try { return _ctx.Get<T>(); } catch (BridgeError) { return null; }
    }
}
