/*
 * Registers bridge handlers that make a job's artifact local, copy it to a user-chosen file, and
 * report or clear on-disk storage. Init must run before Register, because every handler reads the
 * context and the shared ArtifactCache that Init creates. Ensure turns cache download progress
 * into "artifact" events. saveAs gets a target from a UI-thread dialog or a dev-only injected
 * function, copies on a worker thread, then records the path. Both clear targets share one sliding
 * one-minute rate limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenviZa.Client.Net
{
    // The download and "Save As" bridge calls:
    //   * artifact.ensure — make the job's artifact available locally, reporting progress.
    //   * artifact.saveAs — copy it out to a location the user chose; remember the path per job.
    //   * storage.info / storage.clear — settings UI; clear is rate-limited 2/min.
    // In Build.Dev the destination can be injected through SaveDialogForTests; otherwise the real dialog is shown.
    internal sealed class DownloadModule : IBridgeModule
    {
        /// <summary>
        /// Read only when Build.Dev is true. It receives the display name and returns a path, and a
        /// null return is treated as the user cancelling.
        /// </summary>
        internal static Func<string, string> SaveDialogForTests;

        ShellContext _ctx;
        ArtifactCache _cache;

        public void Init(ShellContext ctx)
        {
            _ctx = ctx;
            _cache = new ArtifactCache(ctx);
            // Both registrations point at the same instance, so anyone resolving either type sees
            // one shared cache.
            ctx.Provide<IArtifactCache>(_cache);
            ctx.Provide<ArtifactCache>(_cache);
        }

        public void Register(IBridge bridge)
        {
            bridge.Register("artifact.ensure", (a, ct) =>
            {
                var jobId = a.JobId("jobId");
                a.NoExtra();
                return EnsureAsync(jobId, ct);
            });
            bridge.Register("artifact.saveAs", (a, ct) =>
            {
                var jobId = a.JobId("jobId");
                a.NoExtra();
                return SaveAsAsync(jobId, ct);
            });
            bridge.Register("storage.info", (a, ct) =>
            {
                a.NoExtra();
                var root = _ctx.Paths.UserRoot;
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    ["path"] = root.Length > 520 ? root.Substring(0, 520) : root,
                    ["used"] = ArtifactCache.DirSize(root),
                    ["artifacts"] = ArtifactCache.DirSize(_ctx.Paths.Artifacts),
                    ["media"] = ArtifactCache.DirSize(_ctx.Paths.Media),
                });
            });
            bridge.Register("storage.clear", (a, ct) =>
            {
                var what = a.OneOf("what", "artifacts", "media");
                a.NoExtra();
                _ = _ctx.Paths.UserRoot; // fail fast before touching disk
                lock (_clears)
                {
                    var now = DateTime.UtcNow;
                    while (_clears.Count > 0 && (now - _clears.Peek()).TotalSeconds >= 60) _clears.Dequeue();
                    if (_clears.Count >= ClearsPerMinute)
                    {
                        var wait = (int)Math.Ceiling(60 - (now - _clears.Peek()).TotalSeconds);
                        throw BridgeError.With("rate_limited", "retry_after", Math.Max(1, wait));
                    }
                    // The slot is taken before the clear runs, so a clear that fails with io_error
                    // still counts against the limit.
                    _clears.Enqueue(now);
                }
                long freed;
                try
                {
                    // OneOf has already limited the value to two choices, so anything other than
                    // "artifacts" means media.
                    freed = what == "artifacts" ? _cache.ClearAll() : ClearMedia();
                }
                catch (IOException)
                {
                    throw new BridgeError("io_error");
                }
                catch (UnauthorizedAccessException)
                {
                    throw new BridgeError("io_error");
                }
                Log.Write("storage: cleared {0} ({1} byte(s))", what, freed);
                return Task.FromResult<object>(new Dictionary<string, object> { ["freed"] = freed });
            });
        }

        public const int ClearsPerMinute = 2;
        readonly Queue<DateTime> _clears = new Queue<DateTime>();

        async Task<object> EnsureAsync(string jobId, System.Threading.CancellationToken ct)
        {
            long lastGot = -1;
            var prog = new SyncProgress<long[]>(gt =>
            {
                // lastGot lives in the closure, so reports with an unchanged byte count produce no
                // event. A negative total is sent as null to mean unknown.
                if (gt == null || gt.Length < 2 || gt[0] == lastGot) return; // skip repeated reports
                lastGot = gt[0];
                _ctx.Emit("artifact", new Dictionary<string, object>
                    { ["jobId"] = jobId, ["got"] = gt[0], ["total"] = gt[1] >= 0 ? (object)gt[1] : null });
            });
            // The stale flag from the cache result is passed through unchanged to the caller.
            var r = await _cache.EnsureCoreAsync(jobId, prog, ct).ConfigureAwait(false);
            return new Dictionary<string, object>
            {
                ["name"] = r.Info.DisplayName, ["size"] = r.Info.Size, ["rev"] = r.Info.Rev, ["stale"] = r.Stale
            };
        }

        long ClearMedia()
        {
            var root = _ctx.Paths.Media;
            var before = ArtifactCache.DirSize(root);
            // Subfolders are deleted recursively and top-level files one by one. Failures are
            // logged or ignored, so a clear can be partial.
            foreach (var d in Directory.GetDirectories(root))
                try { Directory.Delete(d, true); } catch (Exception e) { Log.Warn("storage: media folder not removed ({0})", e.GetType().Name); }
            foreach (var f in Directory.GetFiles(root))
                try { File.Delete(f); } catch { }
            // The amount freed is the size before minus the size after. If the folder grew in the
            // meantime, this reports 0 rather than a negative number.
            return Math.Max(0, before - ArtifactCache.DirSize(root));
        }

        async Task<object> SaveAsAsync(string jobId, System.Threading.CancellationToken ct)
        {
            // saveAs never downloads. If the cache returns nothing for the job, the call fails
            // with not_found.
            var a = _cache.Cached(jobId);
            if (a == null) throw new BridgeError("not_found");
            var full = await AskTargetAsync(a.DisplayName).ConfigureAwait(false);
            // Null covers a cancelled dialog, no owner window, a dialog exception, or an injected
            // null.
            if (full == null) throw new BridgeError("cancelled");

            try { full = Path.GetFullPath(full); } catch { throw new BridgeError("io_error"); } // invalid path chars, no privileges, etc.
            await Task.Run(() =>
            {
                // When the real dialog was used, it has already asked about overwriting. The token
                // only stops the copy from starting; it cannot interrupt one already running.
                try { File.Copy(a.Path, full, overwrite: true); }
                catch (IOException e) { Log.Warn("saveAs: copy failed: {0}", e.GetType().Name); throw new BridgeError("io_error"); }
                catch (UnauthorizedAccessException) { throw new BridgeError("io_error"); }
            }, ct).ConfigureAwait(false);
            Log.Write("saveAs: result copied");
            // The save already succeeded. A remember failure must not be reported as "save failed".
            try { _ctx.Get<ISavedLocations>().Remember(jobId, full); }
            catch (BridgeError) { }
            catch (ArgumentException e) { Log.Warn("saveAs: location not remembered ({0})", e.GetType().Name); }
            // The returned path is the normalized full path, the same one passed to Remember.
            return new Dictionary<string, object> { ["path"] = full };
        }

        // Save target: dialog on the UI thread. Build.Dev can inject a fixed answer for deterministic tests.
        Task<string> AskTargetAsync(string displayName)
        {
            // In non-dev builds a test hook is ignored even if it has been set.
            var inject = Build.Dev ? SaveDialogForTests : null;
            if (inject != null) return Task.FromResult(inject(displayName));

            var tcs = new TaskCompletionSource<string>();
            var owner = _ctx.Owner;
            // Without an owner window no dialog is shown, and the result is the same as a cancel.
            if (owner == null) { tcs.SetResult(null); return tcs.Task; }
            _ctx.OnUi(() =>
            {
                try
                {
                    using (var dlg = new SaveFileDialog())
                    {
                        var ext = Path.GetExtension(displayName);
                        dlg.FileName = displayName;
                        dlg.InitialDirectory = DownloadsFolder();
                        // For "report.pdf" the filter is "*.pdf|*.pdf|*.*|*.*". With no extension
                        // only "*.*|*.*" is offered.
                        dlg.Filter = (string.IsNullOrEmpty(ext) ? "" : "*" + ext + "|*" + ext + "|") + "*.*|*.*";
                        dlg.OverwritePrompt = true;
                        dlg.AddExtension = true;
                        dlg.CheckPathExists = true;
                        dlg.RestoreDirectory = true; // keep the process working directory unchanged
                        // The task completes inside the UI callback, and the awaiting caller
                        // continues from there.
                        tcs.TrySetResult(dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("saveAs: dialog failed: {0}", e.GetType().Name);
                    tcs.TrySetResult(null);
                }
            });
            return tcs.Task;
        }

        // Use the KnownFolders identity so a custom Downloads location is reported
        // instead of silently falling back to the default UserProfile\Downloads.
        static string DownloadsFolder()
        {
            try
            {
                IntPtr p;
                // FOLDERID_Downloads = {374DE290-123F-4565-9164-39C4925E467B}, KF_FLAG_DEFAULT.
                var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                // A return of 0 means success. The buffer allocated by the shell is copied into a
                // managed string and then released with FreeCoTaskMem. Any other result or any
                // exception falls through to the Downloads folder under the user profile.
                if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out p) == 0)
                {
                    try { return Marshal.PtrToStringUni(p); }
                    finally { Marshal.FreeCoTaskMem(p); }
                }
            }
            catch { /* use the fallback below */ }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
    }
}
