using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FenviZa.Client.Local;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// The task root the Codex sandbox will see for one job: workspace\ (with the server's
    /// AGENTS.md), skill\ (from the pack), upload\, output\, preview\, logs\ and tmp\.
    ///
    /// Three origins feed the one tree:
    ///   server (agents_md, root_files)  — hash-checked against the declared SHA-256;
    ///   pack (skill\)                   — hashed while it is copied and compared with the
    ///                                     manifest;
    ///   inputs (upload\)                — local copy or download, then an explicit SHA-256.
    /// Nothing found in the pack or the task outputs is ever executed.
    /// </summary>
    public sealed class TaskRoot
    {
        // ------------------------------------------------------------- constants

        /// <summary>The top-level areas a task has, in the order Reset creates them.</summary>
        public static readonly string[] Areas = new string[]
            { "workspace", "skill", "upload", "output", "preview", "logs", "tmp" };

        /// <summary>The areas Codex may write to; Sanitize strips the reparse points under them.</summary>
        public static readonly string[] WritableAreas = new string[]
            { "workspace", "output", "preview", "logs", "tmp" };

        /// <summary>What Sanitize removes from the top level of a task folder and of
        /// workspace\: things that could steer Codex (a planted agent definition).</summary>
        public static readonly string[] SanitizeNames = new string[]
            { ".codex", ".agents", "AGENTS.override.md", "CODEX.md" };

        /// <summary>The size allowed for AGENTS.md.</summary>
        public const int MaxAgentsBytes = 32 * 1024;

        /// <summary>The server's agent instructions, written into workspace\.</summary>
        public const string AgentsFile = "AGENTS.md";

        /// <summary>The skill\ hash inventory, written when the pack is placed and read again
        /// by VerifySkill.</summary>
        public const string SkillHashesFile = "skill-hashes.json";

        /// <summary>The root file the server may deliver next to the task areas.</summary>
        public const string PristineFile = "pristine.json";

        /// <summary>The root file the server may deliver under upload\.</summary>
        public const string TargetFile = "upload/target.json";

        /// <summary>The size allowed for upload/target.json.</summary>
        public const int TargetMaxBytes = 4096;

        /// <summary>How many rounds one download gets.</summary>
        public const int MaxFetchAttempts = 3;

        // -------------------------------------------------------------- misc

        // Strict UTF-8 without BOM: text that is not valid Unicode throws instead of being replaced.
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        private readonly LocalPaths _paths;

        public TaskRoot(LocalPaths paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            _paths = paths;
        }

        /// <summary>The user's data root, where sources.json and artifacts\ live.</summary>
        public string UserRoot { get; set; }

        /// <summary>Fetches an input from the given offset on.</summary>
        public Func<InputSpec, long, CancellationToken, Task<InputBody>> Fetch { get; set; }

        /// <summary>This job's work root (.work\{job_id}\), whether it exists already or not.</summary>
        public string JobDir(string jobId) { return _paths.Job(jobId); }

        private readonly Dictionary<string, byte[]> _agents = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        // Guards _agents.
        private readonly object _gate = new object();

        /// <summary>The janitor that takes over a folder a plain delete could not remove.</summary>
        public SandboxJanitor Janitor { get; set; }

        /// <summary>Deletes a folder of the task. When the plain delete fails with an IOException,
        /// the janitor removes it instead; without a janitor, or for a reparse point, the error
        /// is rethrown. A folder the janitor cannot remove either is an IOException.</summary>
        private void DeleteDir(string dir, CancellationToken ct)
        {
            try
            {
                SafeTree.Delete(dir);
            }
            catch (IOException)
            {
                var j = Janitor;
                // A reparse point is never handed to the janitor. The original error propagates
                // instead.
                if (j == null || SafeTree.IsReparsePoint(dir)) throw;
                // Returning false means even the janitor left the folder, and Reset must not
                // recreate areas on top of it.
                if (!Janitor.Delete(dir, false, ct))
                    throw new IOException("TaskRoot: a folder of the task could not be removed (sandbox leftovers)");
            }
        }

        /// <summary>Round 1 (or a job folder that is missing or a reparse point) starts from an
        /// empty job folder; later rounds keep a real workspace\ and remove every other entry.
        /// Then every area is recreated and the tree is sanitized.</summary>
        public void Reset(string jobId, int round)
        {
            Reset(jobId, round, CancellationToken.None);
        }
        public void Reset(string jobId, int round, CancellationToken ct)
        {
            if (round < 1) throw new ArgumentException("TaskRoot.Reset: round");
            var job = _paths.Job(jobId);
            // A reset means a fresh task: drop what the janitor still holds for this job.
            SandboxJanitor.ForgetJob(_paths, jobId);
            Directory.CreateDirectory(_paths.WorkRoot);
            // A job folder that is missing or a reparse point cannot have a workspace\ worth
            // keeping, so any round rebuilds it from scratch.
            if (round == 1 || SafeTree.IsReparsePoint(job) || !Directory.Exists(job))
            {
                // A link is removed as an entry, not by recursing through its target, and it never
                // goes through the janitor.
                if (SafeTree.IsReparsePoint(job)) SafeTree.Delete(job);
                else DeleteDir(job, ct);
                Directory.CreateDirectory(job);
            }
            else
            {
                foreach (var path in Directory.EnumerateFileSystemEntries(job))
                {
                    var name = Path.GetFileName(path);
                    // A real workspace\ survives; every other entry goes.
                    if (string.Equals(name, "workspace", StringComparison.OrdinalIgnoreCase)
                        && !SafeTree.IsReparsePoint(path)
                        && Directory.Exists(path))
                        continue;
                    // Real folders go through DeleteDir so the janitor can take over. Links and
                    // files only need RemoveEntry.
                    if (Directory.Exists(path) && !SafeTree.IsReparsePoint(path)) DeleteDir(path, ct); // a real folder
                    else RemoveEntry(path); // a junction, a file, or a link to a missing folder
                }
            }
            foreach (var area in Areas)
            {
                var p = SafePath.Under(job, area);
                // A file or link already holding an area's name is removed first. Otherwise
                // CreateDirectory would fail on the file or leave the link in place.
                if (SafeTree.IsReparsePoint(p) || File.Exists(p)) RemoveEntry(p);
                Directory.CreateDirectory(p);
            }
            // A reset runs before Codex: a sanitize failure must reach the caller.
            SanitizeCore(jobId, /*restoreAgents=*/false);
        }

        // ---------------------------------------------------------- skill (pack)

        /// <summary>
        /// Materialises skill\ from the installed, verified pack into the task's work folder:
        /// every client file of the pack whose path starts with "skill/" is copied (hashed while
        /// it is) and the copy's hash and size are checked against the manifest; every T1 file
        /// of the manifest must come from the server's answer with a matching hash and is written
        /// instead of its pack copy. A copy that does not match means the pack contradicts
        /// itself: it is removed and the job is refused. The resulting hashes are saved for
        /// VerifySkill.
        /// </summary>
        public void Materialize(string jobId, InstalledPack pack,
                                IList<T1File> t1)
        {
            // A null manifest cannot prove a file set.
            if (pack == null || pack.Manifest == null || string.IsNullOrEmpty(pack.Dir))
                throw new ArgumentException("TaskRoot.Materialize: pack");
            var job = _paths.Job(jobId);
            // A missing or redirected job folder is a refused job.
            if (!Directory.Exists(job) || SafeTree.IsReparsePoint(job))
                throw new InvalidOperationException("TaskRoot.Materialize: Reset first");
            // The manifest's T1 files under skill/: the server must deliver each of them as text.
            var allowed = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var f in pack.Manifest.Files)
                if (f.Tier == "T1" && f.Path.StartsWith("skill/", StringComparison.Ordinal))
                    allowed[f.Path] = true;
            // Each T1 entry must name an allowed file, be unique, and contain text whose hash
            // is the sha256 it arrived with. An inconsistent answer refuses the job before
            // skill\ is touched (GetBytes throws on what is not Unicode, caught below).
            var curated = new List<KeyValuePair<string, byte[]>>();
            {
                // Case-insensitive, so two spellings of one path count as a duplicate on a
                // case-insensitive file system.
                var seenT1 = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                if (t1 != null) foreach (var f in t1)
                    {
                        if (f == null || f.Path == null || f.Text == null || f.Sha256 == null)
                            throw PackError("t1");
                        string probs = PackPaths.Check(f.Path);
                        if (probs != null || !f.Path.StartsWith("skill/", StringComparison.Ordinal))
                            throw PackError("t1");
                        if (!allowed.ContainsKey(f.Path) || seenT1.ContainsKey(f.Path))
                            throw PackError("t1");
                        seenT1[f.Path] = true;
                        byte[] bytes;
                        try { bytes = Utf8.GetBytes(f.Text); }
                        catch (ArgumentException) { throw PackError("t1"); }
                        if (!string.Equals(Sha256Hex(bytes), f.Sha256, StringComparison.Ordinal))
                            throw PackError("t1");
                        curated.Add(new KeyValuePair<string, byte[]>(f.Path, bytes));
                    }
                // Every T1 "skill/" file must come from the server.
                if (seenT1.Count != allowed.Count) throw PackError("t1");
            }
            // The copy replaces the reset's empty folder; the pack's files are read from the
            // installed root in `pack.Dir` through SafePath.
            {
                var dest = SafePath.Under(job, "skill");
                // Whatever Reset left in skill\ is dropped, so only manifest files end up in it.
                SafeTree.Delete(dest);
                Directory.CreateDirectory(dest);
                var packRoot = SafePath.Under(Path.GetFullPath(pack.Dir));
                var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
                var buf = new byte[81920];
                // Subdirectories already created, so each is created once.
                var made = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in pack.Manifest.Files)
                {
                    if (!f.IsClient) continue; // server-only files are not copied
                    if (!f.Path.StartsWith("skill/", StringComparison.Ordinal)) continue;
                    var src = SafePath.Under(packRoot, f.Path);
                    var dst = SafePath.Under(job, f.Path);
                    var dir = Path.GetDirectoryName(dst);
                    // Directory.CreateDirectory is called once per distinct folder, not once per
                    // file.
                    if (!made.ContainsKey(dir)) { Directory.CreateDirectory(dir); made[dir] = true; }
                    // A missing file or a copy that does not match refuses the pack.
                    long copied;
                    string got;
                    // A limit of -1 copies the whole file. The size is checked against the
                    // manifest afterwards.
                    try { got = CopyHashing(src, dst, buf, -1, out copied); }
                    catch (FileNotFoundException) { throw PackError("hash"); }
                    catch (DirectoryNotFoundException) { throw PackError("hash"); }
                    if (!string.Equals(got, f.Sha256, StringComparison.Ordinal) || copied != f.Size)
                    {
                        // Only the mismatched copy is removed here; the throw refuses the whole
                        // job.
                        TryDelete(dst);
                        throw PackError("hash");
                    }
                    hashes[f.Path] = got;
                }
                // T1 — the server's text, written over the pack copy and hashed in memory:
                // the inventory proves what is there, not what the pack shipped.
                foreach (var kv in curated)
                {
                    var dst = SafePath.Under(job, kv.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // WriteNew deletes the pack copy first and creates the file anew, so nothing
                    // of the pack's bytes remains.
                    WriteNew(dst, kv.Value);
                    hashes[kv.Key] = Sha256Hex(kv.Value);
                }
                // Saved only after every copy and T1 write succeeded, so the inventory describes
                // the final skill\ contents.
                SaveHashes(jobId, hashes);
            }
        }

        // -------------------------------------------------------------------------

        /// <summary>
        /// Stores AGENTS.md and writes it into workspace\. At most 32 KiB of UTF-8. The stored
        /// bytes are what Sanitize restores.
        /// </summary>
        public void WriteAgents(string jobId, string text)
        {
            if (text == null) throw new LocalAbortException("bad_request", "cloud", "agents_md missing");
            byte[] bytes;
            try { bytes = Utf8.GetBytes(text); }
            catch (ArgumentException) { throw new LocalAbortException("bad_request", "cloud", "agents_md encoding"); }
            if (bytes.Length > MaxAgentsBytes)
                throw new LocalAbortException("bad_request", "cloud", "agents_md too large");
            // Workspace throws when Reset has not run, and it replaces a workspace\ that is a link
            // or a file.
            var ws = Workspace(jobId);
            // The bytes are stored before the file is written, so Sanitize can restore them even
            // if this write fails.
            lock (_gate) { _agents[jobId] = bytes; }
            WriteNew(SafePath.Under(ws, TaskRoot.AgentsFile), bytes);
        }

        /// <summary>Writes the server's root files (pristine.json and upload/target.json) into
        /// the job folder: each at most once, target.json at most TargetMaxBytes, and each only
        /// when its content hashes to the declared SHA-256. Every entry is checked before any
        /// byte is written.</summary>
        public void WriteRootFiles(string jobId, IList<RootFile> files)
        {
            var job = _paths.Job(jobId);
            // A null list writes nothing. An empty list does the same through the loop.
            if (files == null) return;
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var decoded = new List<KeyValuePair<string, byte[]>>();
            bool any = false;
            foreach (var f in files)
            {
                // The path must match one of the two constants exactly (case-sensitive). The
                // duplicate check is case-insensitive.
                if (f == null || f.Path == null || (f.Path != TargetFile && f.Path != PristineFile) || seen.ContainsKey(f.Path)
                    || f.Content == null || f.Sha256 == null)
                    throw new LocalAbortException("bad_request", "cloud", "root_files");
                seen[f.Path] = true;
                byte[] bytes;
                try { bytes = Utf8.GetBytes(f.Content); }
                catch (ArgumentException) { throw new LocalAbortException("bad_request", "cloud", "root_files encoding"); }
                if (f.Path == TargetFile && bytes.Length > TargetMaxBytes)
                    throw new LocalAbortException("bad_request", "cloud", "root_files size");
                // The declared digest must match the content before any byte lands.
                if (!string.Equals(Sha256Hex(bytes), f.Sha256, StringComparison.Ordinal))
                    throw new LocalAbortException("bad_request", "cloud", "root_files sha256");
                // Only target.json needs upload\; pristine.json sits at the job root.
                if (f.Path == TargetFile) any = true;
                decoded.Add(new KeyValuePair<string, byte[]>(
                    SafePath.Under(job, f.Path), bytes));
            }
            if (any)
            {
                var up = SafePath.Under(job, "upload");
                if (SafeTree.IsReparsePoint(up))
                    throw new IOException("TaskRoot: upload\\ is a reparse point");
                Directory.CreateDirectory(up);
                // Checked again after CreateDirectory, because an existing entry with that name is
                // left as it is.
                if (SafeTree.IsReparsePoint(up))
                    throw new IOException("TaskRoot: upload\\ is a reparse point");
            }
            // Reached only when every entry passed, so an error never leaves some root files
            // written and others not.
            foreach (var pair in decoded)
                WriteNew(pair.Key, pair.Value);
        }

        /// <summary>
        /// Places the version's inputs under upload\ (source, prev_artifact, ref_1..3): a local
        /// copy — the user's original source (sources.json) or the previous artifact — or a
        /// download through Fetch, both checked against the declared size and SHA-256. Name,
        /// dest and SHA-256 grammar is checked first, then the free space on the task's volume
        /// (twice the total plus 1 GiB for "wh3", else the total plus 256 MiB).
        /// </summary>
        public Task PlaceInputsAsync(string jobId, IList<InputSpec> inputs, CancellationToken ct)
        {
            return PlaceInputsAsync(jobId, null, inputs, ct);
        }

        public async Task PlaceInputsAsync(string jobId, string game, IList<InputSpec> inputs,
                                           CancellationToken ct)
        {
            var job = _paths.Job(jobId);
            // No inputs means nothing to check and no free-space test.
            if (inputs == null || inputs.Count == 0) return;

            // Grammar first, then the total: a malformed entry refuses the job before anything
            // is created on disk; a duplicate name would write two entries to one dest.
            var names = new Dictionary<string, bool>(StringComparer.Ordinal);
            long total = 0;
            foreach (var i in inputs)
            {
                CheckInput(i);
                if (names.ContainsKey(i.Name))
                    throw new LocalAbortException("bad_request", "cloud", "inputs: name twice");
                names[i.Name] = true;
                total += i.Size;
            }
            // Free space needed on the task's volume.
            long needed = game == "wh3" ? 2 * total + 1024L * 1024 * 1024
                                        : total + 256L * 1024 * 1024;
            var free = FreeBytes(job);
            // When free space cannot be read (-1), the check is skipped. The error reports the
            // shortfall in bytes.
            if (free >= 0 && free < needed) throw BridgeError.With("local_no_space", "need", needed - free);

            var uploadDir = SafePath.Under(job, "upload");
            if (SafeTree.IsReparsePoint(uploadDir))
                throw new IOException("TaskRoot: upload\\ is a reparse point");
            Directory.CreateDirectory(uploadDir);
            foreach (var i in inputs)
            {
                ct.ThrowIfCancellationRequested();
                var dest = SafePath.Under(job, i.Dest);
                // CopyHashing opens dest with CreateNew, so any earlier entry must go first.
                RemoveEntry(dest);
                var src = LocalCandidate(jobId, i);
                // A local copy that is missing or does not match falls through to the download.
                if (src != null && TryCopyLocal(src, dest, i)) continue;
                await DownloadAsync(i, dest, ct).ConfigureAwait(false);
            }
        }

        private static void CheckInput(InputSpec i)
        {
            if (i == null || i.Name == null
                || !RpcArgs.FullMatch("^(source|prev_artifact|ref_[1-3])$", i.Name))
                throw new LocalAbortException("bad_request", "cloud", "inputs: name");
            // dest is exactly upload\<name>.<ext> for this name; SafePath.Under at use time
            // keeps the whole path under the work folder.
            if (i.Dest == null || !RpcArgs.FullMatch("^upload/(source|prev_artifact|ref_[1-3])\\.[A-Za-z0-9]{1,10}$", i.Dest)
                || !i.Dest.StartsWith("upload/" + i.Name + ".", StringComparison.Ordinal)
                || PackPaths.Check(i.Dest) != null)
                throw new LocalAbortException("bad_request", "cloud", "inputs: dest");
            if (i.Sha256 == null || !RpcArgs.FullMatch("^[0-9a-f]{64}$", i.Sha256))
                throw new LocalAbortException("bad_request", "cloud", "inputs: sha256");
            // A size of 0 is accepted. Only negative sizes are refused.
            if (i.Size < 0) throw new LocalAbortException("bad_request", "cloud", "inputs: size");
        }

        // A local source for an input: for "source", the path sources.json records for this
        // job under "items"; for "prev_artifact", artifacts\{job_id}\artifact.bin under the
        // user root. Null when there is none; the input is then downloaded.
        private string LocalCandidate(string jobId, InputSpec i)
        {
            // Reading the property once means one consistent value is used for the whole lookup.
            var root = UserRoot; // read once
            if (string.IsNullOrEmpty(root)) return null;
            try
            {
                if (i.Name == "source")
                {
                    // Only a rooted path recorded in sources.json is used.
                    var t = AtomicFile.ReadAllText(
                        SafePath.Under(Path.GetFullPath(root), "sources.json"));
                    if (t == null) return null;
                    // 16 MiB caps how much of sources.json the serializer will parse.
                    var o = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }
                            .DeserializeObject(t) as Dictionary<string, object>;
                    object itemsV;
                    if (o == null || !o.TryGetValue("items", out itemsV)) return null;
                    object entryV, pathV;
                    var items = itemsV as Dictionary<string, object>;
                    if (items == null || !items.TryGetValue(jobId, out entryV)) return null;
                    var e = entryV as Dictionary<string, object>;
                    if (e == null || !e.TryGetValue("path", out pathV)) return null;
                    var p = pathV as string;
                    // A relative path would resolve against the process's current folder, so it is
                    // not used.
                    if (string.IsNullOrEmpty(p) || !Path.IsPathRooted(p)) return null;
                    return Path.GetFullPath(p);
                }
                if (i.Name == "prev_artifact")
                    return SafePath.Under(Path.GetFullPath(root),
                             "artifacts", jobId, "artifact.bin");
            }
            catch (Exception ex) { Log.Warn("task-root: local copy lookup failed ({0})", ex.GetType().Name); }
            return null;
        }

        // Copies the local candidate hashing while copying, and keeps it only when the copy
        // has the declared size and SHA-256; otherwise the copy is removed and the input is
        // downloaded instead.
        private static bool TryCopyLocal(string src, string dest, InputSpec i)
        {
            try
            {
                var fi = new FileInfo(src);
                // A length mismatch skips the copy entirely; no bytes are read.
                if (!fi.Exists || fi.Length != i.Size) return false;
                long copied;
                // Passing i.Size as the limit stops a file that grew since the length check
                // shortly after the limit. The copied count then fails the size test.
                var got = CopyHashing(src, dest, new byte[81920], i.Size, out copied);
                if (copied == i.Size && string.Equals(got, i.Sha256, StringComparison.Ordinal))
                    return true;
                TryDelete(dest);
                return false;
            }
            catch (Exception ex)
            {
                // Any copy error removes the partial dest, so the download starts from an empty
                // name.
                Log.Warn("task-root: local copy not used ({0})", ex.GetType().Name);
                TryDelete(dest);
                return false;
            }
        }

        // Downloads into dl\{sha256}.part, continuing from the size of the .part, and copies
        // it to dest once its size and SHA-256 match; at most MaxFetchAttempts rounds.
        private async Task DownloadAsync(InputSpec i, string dest, CancellationToken ct)
        {
            var fetch = Fetch;
            if (fetch == null) throw new InvalidOperationException("TaskRoot: no download delegate");
            var dlDir = _paths.DownloadDir;
            if (SafeTree.IsReparsePoint(dlDir)) throw new IOException("TaskRoot: dl\\ is a reparse point");
            Directory.CreateDirectory(dlDir);
            // The checksum names the .part, so two inputs never share one.
            var part = SafePath.Under(dlDir, i.Sha256 + ".part");
            // A directory or link with that name is never the cached body.
            if (SafeTree.IsReparsePoint(part) || Directory.Exists(part)) RemoveEntry(part);
            // A non-empty .part left by an earlier attempt earns one more round when its bytes
            // fail the hash; an answer starting from zero drops that allowance.
            bool trusted = File.Exists(part) && new FileInfo(part).Length > 0;
            for (int attempt = 0; attempt < MaxFetchAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A .part bigger than the declared size cannot be a continuation: discard
                // it and ask for the whole range from the start.
                if (have > i.Size) { TryDelete(part); have = 0; trusted = false; }
                if (have < i.Size)
                {
                    var body = await fetch(i, have, ct).ConfigureAwait(false);
                    try
                    {
                        if (body == null || body.Body == null) throw new IOException("TaskRoot: empty download answer");
                        // The answer either starts from zero or continues the .part.
                        if (body.Start != 0 && body.Start != have)
                            throw new IOException("TaskRoot: download answer at an unexpected offset");
                        // A restart from zero throws away the old .part bytes, so the extra round
                        // earned by trusted no longer applies.
                        if (body.Start == 0) trusted = false;
                        await AppendAsync(part, body.Start, body.Body, i.Size, ct).ConfigureAwait(false);
                    }
                    finally { if (body != null) body.Dispose(); }
                    have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A short answer is not a mismatch. After MaxFetchAttempts short rounds the
                    // loop ends in "download incomplete".
                    if (have < i.Size) continue; // still short: ask for the rest in the next round
                }
                // Complete only when the total is the declared size AND the bytes hash to
                // the declared SHA-256.
                if (have == i.Size)
                {
                    long copied;
                    var got = CopyHashing(part, dest, new byte[81920], i.Size, out copied);
                    if (copied == i.Size && string.Equals(got, i.Sha256, StringComparison.Ordinal))
                    {
                        TryDelete(part);
                        return;
                    }
                    // A rejected file never stays behind under its name.
                    TryDelete(dest);
                }
                TryDelete(part);
                // Only a .part from an earlier attempt may start over; anything else is a mismatch.
                if (!trusted) throw new LocalAbortException("source", "cloud", "input hash mismatch");
                trusted = false;
            }
            throw new IOException("TaskRoot: download incomplete");
        }

        private static async Task AppendAsync(string part, long start, Stream body, long size,
                                              CancellationToken ct)
        {
            using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 81920))
            {
                // This truncates the .part to the answer's start. For start 0 the old bytes are
                // discarded. For start == have it changes nothing.
                fs.SetLength(start);
                fs.Position = start;
                var buf = new byte[81920];
                long pos = start;
                for (;;)
                {
                    var n = await body.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false);
                    if (n <= 0) break;
                    // Example: size 100, pos 90, n 20 writes 11 bytes, so the .part ends at 101
                    // bytes. That is one byte too many, so have == i.Size fails and the round
                    // counts as a failed hash.
                    if (pos + n > size) // one byte past the size is enough for the total check
                    {
                        fs.Write(buf, 0, (int)Math.Min((long)n, size + 1 - pos));
                        break; // the size check fails this round
                    }
                    fs.Write(buf, 0, n);
                    pos += n;
                }
                fs.Flush(true);
            }
        }

        // --------------------------------------------------------------- helpers

        /// <summary>Free bytes on the volume the task root is on (-1 if unknown).</summary>
        private static long FreeBytes(string path)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch (Exception) { return -1; }
        }

        // ------------------------------------------------------------ skill integrity

        /// <summary>
        /// Hashes every file under skill\ right now (SafeTree.Files) and compares it with the
        /// inventory saved by Materialize. Returns the relative paths that were added, removed
        /// or changed in <paramref name="changed"/>, sorted; an empty list means skill\ is byte
        /// for byte what was placed. A missing inventory is reported as "*"; a file that cannot
        /// be read counts as changed.
        /// </summary>
        public bool VerifySkill(string jobId, out IList<string> changed)
        {
            var list = new List<string>();
            changed = list;
            var saved = LoadHashes(jobId);
            if (saved == null)
            {
                // The "*" entry lets a caller tell a missing or unreadable inventory apart from a
                // list of changed files.
                list.Add("*"); // no inventory at all: nothing proves the skill is intact
                return false;
            }
            var job = _paths.Job(jobId);
            var skillDir = SafePath.Under(job, "skill");
            var now = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var full in SafeTree.Files(skillDir))
            {
                // Cutting off "job\" keeps the "skill/" prefix, so rel has the same form as the
                // manifest paths Materialize saved as keys.
                var rel = full.Substring(job.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                now[rel] = true;
                string was;
                if (!saved.TryGetValue(rel, out was)) { list.Add(rel); continue; } // a new file
                string here;
                try { here = Sha256OfFile(full); } catch (Exception) { here = null; }
                // A null hash from an unreadable file never equals a saved string, so that file is
                // listed as changed.
                if (here != was) list.Add(rel); // changed — and a file unreadable today is changed as well
            }
            foreach (var kv in saved)
                if (!now.ContainsKey(kv.Key)) list.Add(kv.Key); // removed

            list.Sort(StringComparer.Ordinal);
            return list.Count == 0;
        }

        // ------------------------------------------------------------ sanitize

        /// <summary>
        /// Removes from the task folder and workspace\ the top-level .codex, .agents,
        /// AGENTS.override.md and CODEX.md entries, junctions without following them.
        /// AGENTS.md is restored to what the server sent if it was replaced, and reparse points
        /// under the writable areas are removed.
        /// </summary>
        public SanitizeResult Sanitize(string jobId)
        {
            return SanitizeCore(jobId, /*restoreAgents=*/true);
        }

        private SanitizeResult SanitizeCore(string jobId, bool restoreAgents)
        {
            var job = _paths.Job(jobId);
            var res = new SanitizeResult();
            // The stored AGENTS.md is the source of truth for its bytes; without it (WriteAgents
            // was not called in this process) Sanitize fails.
            byte[] agents = null;
            if (restoreAgents)
            {
                // Restoring needs the exact bytes WriteAgents stored. Only this process's memory
                // holds them.
                lock (_gate) { _agents.TryGetValue(jobId, out agents); }
                if (agents == null)
                    throw new InvalidOperationException("TaskRoot.Sanitize: WriteAgents was not called for this job in this process");
            }
            // A missing job folder yields an empty result with no counts.
            if (!Directory.Exists(job)) return res;
            var ws = SafePath.Under(job, "workspace");
            foreach (var dir in new[] { ws, job })
            {
                // A linked workspace\ or job folder is not enumerated, so nothing is removed
                // through a link. Later steps replace a linked workspace\.
                if (!Directory.Exists(dir) || SafeTree.IsReparsePoint(dir)) continue;
                foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
                {
                    var name = Path.GetFileName(entry);
                    bool drop = false;
                    foreach (var n in SanitizeNames)
                        if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) drop = true;
                    if (!drop) continue;
                    RemoveEntry(entry);
                    res.Removed++;
                }
            }
            if (restoreAgents)
            {
                // A workspace\ that is a reparse point or a file is replaced by a real folder;
                // an AGENTS.md that differs from the stored bytes is rewritten.
                if (SafeTree.IsReparsePoint(ws) || File.Exists(ws)) RemoveEntry(ws);
                Directory.CreateDirectory(ws);
                var target = SafePath.Under(ws, TaskRoot.AgentsFile);
                // A rewrite of AGENTS.md is counted in Removed, next to the planted entries.
                if (!SameFile(target, agents)) { WriteNew(target, agents); res.Removed++; }
            }
            foreach (var name in WritableAreas)
            {
                var p = SafePath.Under(job, name);
                // Areas that do not exist are skipped and not created. Only areas that were links
                // are recreated.
                if (!Directory.Exists(p) && !SafeTree.IsReparsePoint(p)) continue;
                // An area that was itself a reparse point is recreated as a real folder.
                bool wasReparse = SafeTree.IsReparsePoint(p);
                res.Reparse += SafeTree.RemoveReparsePoints(p);
                // RemoveReparsePoints removes the area itself when it is a link, so the real
                // folder is recreated afterwards.
                if (wasReparse) Directory.CreateDirectory(p);
            }
            return res;
        }

        private static bool SameFile(string path, byte[] want)
        {
            try
            {
                if (SafeTree.IsReparsePoint(path) || !File.Exists(path)) return false;
                var fi = new FileInfo(path);
                // The length is compared before reading, so a file of a different size is never
                // loaded.
                if (fi.Length != want.Length) return false;
                var got = File.ReadAllBytes(path); // AGENTS.md is at most 32 KiB
                // This repeats the length test on the bytes actually read, in case the file
                // changed after FileInfo.
                if (got.Length != want.Length) return false;
                for (int i = 0; i < got.Length; i++) if (got[i] != want[i]) return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        private string Workspace(string jobId)
        {
            var job = _paths.Job(jobId);
            if (!Directory.Exists(job) || SafeTree.IsReparsePoint(job))
                throw new InvalidOperationException("TaskRoot: Reset first");
            var ws = SafePath.Under(job, "workspace");
            if (SafeTree.IsReparsePoint(ws) || File.Exists(ws)) RemoveEntry(ws);
            Directory.CreateDirectory(ws);
            return ws;
        }

        private static void RemoveEntry(string path)
        {
            if (SafeTree.IsReparsePoint(path) || Directory.Exists(path) || File.Exists(path))
                SafeTree.Delete(path);
        }

        private static void WriteNew(string path, byte[] data)
        {
            RemoveEntry(path);
            // CreateNew fails if something reappears at path after RemoveEntry, rather than
            // writing through it.
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920))
                fs.Write(data, 0, data.Length);
        }

        private static string CopyHashing(string src, string dst, byte[] buf, long limit, out long copied)
        {
            copied = 0;
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
            using (var os = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    os.Write(buf, 0, n);
                    copied += n;
                    // Once more than limit bytes are copied the loop stops. The hash then covers
                    // only a prefix and will not match.
                    if (limit >= 0 && copied > limit) break; // too much data is not for hashing
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        private static string Sha256OfFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
                return Hex(sha.ComputeHash(fs));
        }

        private static string Sha256Hex(byte[] b)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b));
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Lowercase hex, the form required by the "^[0-9a-f]{64}$" check and the Ordinal
            // comparisons.
            foreach (var c in b) sb.Append(c.ToString("x2"));
            return sb.ToString();
        }

        private static void TryDelete(string path)
        {
            // The read-only flag is cleared so File.Delete can succeed. Failures are ignored,
            // because the callers are already on a failure or cleanup path.
            try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
            catch { }
        }

        private static BridgeError PackError(string why)
        {
            return BridgeError.With("local_pack", "why", why);
        }

        private void SaveHashes(string jobId, SortedDictionary<string, string> hashes)
        {
            var dir = _paths.JobPrivate(jobId);
            Directory.CreateDirectory(dir);
            var files = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kv in hashes) files[kv.Key] = kv.Value;
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            // "v" marks the inventory format. LoadHashes reads only "files".
            root["v"] = 1;
            root["files"] = files;
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            AtomicFile.WriteAllText(SafePath.Under(dir, TaskRoot.SkillHashesFile), ser.Serialize(root) + "\n");
        }

        private SortedDictionary<string, string> LoadHashes(string jobId)
        {
            string text;
            try { text = AtomicFile.ReadAllText(SafePath.Under(_paths.JobPrivate(jobId), TaskRoot.SkillHashesFile)); }
            catch (Exception) { return null; }
            if (text == null) return null;
            JsonObject obj;
            // SaveHashes appends "\n"; it is trimmed here before the strict parse.
            try { obj = StrictJson.ParseObject(text.TrimEnd('\n'), TaskRoot.SkillHashesFile); }
            catch (FormatException) { return null; }
            object fv;
            var files = obj.TryGetValue("files", out fv) ? fv as JsonObject : null;
            if (files == null) return null;
            var res = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in files)
            {
                var s = kv.Value as string;
                // A single non-string value voids the whole inventory, so VerifySkill reports "*"
                // instead of trusting part of it.
                if (s == null) return null;
                res[kv.Key] = s;
            }
            return res;
        }
    }
}
