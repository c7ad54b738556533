/*
 * Keeps one downloaded result file per job in its own directory under the artifacts root, resuming
 * transfers that break off. EnsureCoreAsync asks the server about the job and decides what to do.
 * It returns the cached copy when the revisions match, or marks it stale when the server is
 * unreachable or the result has expired; otherwise DownloadAsync streams into a part file. A
 * marker file beside that part file records the rev, size and validators, so a later attempt can
 * resume with Range/If-Range. A finished part is length-checked, hashed, moved to its final name
 * and described in meta.json, and then Evict trims the cache to Budget. Downloads and directory
 * removal share one semaphore per lowercased directory path, so eviction skips a job that is
 * mid-download.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Net
{
internal sealed class ArtifactCache : IArtifactCache
{
    /// <summary>
    /// These four names live inside each job's directory; the part file and its marker exist only
    /// while a download is unfinished and are gone once the file is moved to BinName.
    /// </summary>
    public const string BinName = "artifact.bin";
    public const string PartName = "artifact.bin.part";
    public const string PartMeta = "artifact.part.json";
    public const string MetaName = "meta.json";

    // How long the body may be silent before the download is treated as hung.
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    // Whole-download attempts the client makes before it keeps the partial file and
    // reports offline. Transport errors and stalls walk this ladder.
    public const int MaxAttempts = 6;

    /// <summary>
    /// 5L&lt;&lt;30 is 5 × 2^30 = 5,368,709,120 bytes.
    /// </summary>
    public const long CacheBudget = 5L<<30;
    /// <summary>
    /// Evict compares against this instance field rather than the constant, so the limit can be
    /// changed per instance.
    /// </summary>
    internal long Budget = CacheBudget;

    private readonly ShellContext _ctx;
    /// <summary>
    /// Keyed by lowercased directory path; entries are created on demand and never removed, so
    /// every caller asking for the same key gets the same semaphore.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _locks =
        new Dictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

    public ArtifactCache(ShellContext ctx) { _ctx = ctx; }

    /// <summary>
    /// Resolved from the context on every access rather than captured once.
    /// </summary>
    private NetCore Core { get { return _ctx.Get<NetCore>(); } }

    /// <summary>
    /// Only "wh3" maps to ".pack"; any other value, including null, gets ".zip".
    /// </summary>
    public static string ExtOf(string game) { return game == "wh3" ? ".pack" : ".zip"; }

    private string Dir(string jobId)
    {
        // Exactly 32 lowercase hex characters, so the id cannot carry separators or dots and
        // always names a single directory under Artifacts.
        if (jobId == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", jobId)) throw BridgeError.BadArgs("jobId");
        return _ctx.Paths.Under(_ctx.Paths.Artifacts, jobId);
    }

    private SemaphoreSlim LockOf(string key)
    {
        // The dictionary lock makes lookup-or-create atomic, so two racing callers cannot end up
        // with different semaphores for one key.
        lock (_locks)
        {
            SemaphoreSlim s;
            if (!_locks.TryGetValue(key, out s))
            {
                s = new SemaphoreSlim(1, 1);
                _locks[key] = s;
            }
            return s;
        }
    }

    /// <summary>
    /// Local only, with no network and no lock; returns null unless ReadMeta accepts the directory.
    /// </summary>
    public ArtifactInfo Cached(string jobId)
    {
        string d = Dir(jobId);
        return ReadMeta(jobId, d);
    }

    public async Task<ArtifactInfo> EnsureAsync(string jobId, IProgress<long[]> progress, CancellationToken ct)
    {
        Result r = await EnsureCoreAsync(jobId, progress, ct).ConfigureAwait(false);
        return r.Info;
    }

    // The cached file only counts if its own recorded identity matches, so a hand-edited
    // or half-migrated directory is treated as not being there.
    private ArtifactInfo ReadMeta(string jobId, string dir)
    {
        string bin = Path.Combine(dir, BinName), meta = Path.Combine(dir, MetaName);
        // Both files must exist; a bin without meta.json (for instance after a crash between the
        // move and the meta write) counts as absent and is fetched again.
        if (!File.Exists(bin) || !File.Exists(meta)) return null;
        Dictionary<string, object> m = NetJson.ParseObject(AtomicFile.ReadAllText(meta));
        if (m == null) return null;

        // The -1 default rejects a meta file that has no size.
        long size = NetJson.Long(m, "size", -1);
        string sha = NetJson.Str(m, "sha256"), name = NetJson.Str(m, "displayName");
        if (size < 0 || sha == null || !RpcArgs.FullMatch("^[0-9a-f]{64}$", sha)) return null;
        if (name == null || SafeName.Clean(name, null) == null) return null;
        // A bin whose length differs from the recorded size was truncated or replaced; any error
        // reading it also counts as absent.
        try { if (new FileInfo(bin).Length != size) return null; } catch { return null; }

        ArtifactInfo a = new ArtifactInfo();
        a.JobId = jobId;
        a.Path = bin;
        a.DisplayName = name;
        a.Sha256 = sha;
        string rev = NetJson.Str(m, "rev");
        // An invalid rev is stored as null, and EnsureCoreAsync never treats a null rev as
        // matching, so such an entry is re-downloaded whenever the server is reachable.
        a.Rev = rev != null && RpcArgs.FullMatch("^[0-9a-f]{16}$", rev) ? rev : null;
        a.Size = size;
        a.Game = GameOrNull(NetJson.Str(m, "game"));
        return a;
    }

    private static string GameOrNull(string game)
    {
        // Names not listed in RpcArgs.Games become null.
        return game != null && Array.IndexOf(RpcArgs.Games, game) >= 0 ? game : null;
    }

    /// <summary>
    /// Stale is true only when a cached copy is returned without confirming it is current, that is
    /// when the server is offline or the result has expired.
    /// </summary>
    public sealed class Result
    {
        public ArtifactInfo Info;
        public bool Stale;
    }

    /// <summary>
    /// Order matters: validate the id, require sign-in, take the per-job gate, and only then read
    /// the cache, so a concurrent download of the same job has finished before its files are
    /// inspected.
    /// </summary>
    public async Task<Result> EnsureCoreAsync(string jobId, IProgress<long[]> progress, CancellationToken ct)
    {
        string dir = Dir(jobId);
        NetCore core = Core;
        if (!core.SignedIn) throw new BridgeError("not_signed_in");

        // One job's results are fetched one at a time; a different job is independent.
        SemaphoreSlim gate = LockOf(dir.ToLowerInvariant());
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ArtifactInfo cached = ReadMeta(jobId, dir);

            NetReply reply = null;
            BridgeError netErr = null;
            NetCall call = new NetCall();
            call.Path = "/jobs/" + jobId;
            // Only the "offline" code is absorbed here; every other error propagates unchanged.
            try { reply = await core.FetchAsync(call, NetCore.MaxJsonBytes, ct).ConfigureAwait(false); }
            catch (BridgeError e)
            {
                if (e.Code != "offline") throw;
                netErr = e;
            }

            if (netErr != null)
            {
                if (cached != null) return Done(cached, true);
                throw netErr;
            }
            // Any non-200 reply is turned into an error; a server "not_ready" code is reported as
            // "not_found".
            if (reply.Status != 200) throw ServerErrors.From(reply, "artifact.ensure", NotReadyMap());

            Dictionary<string, object> job = NetJson.ParseObject(reply.Text);
            if (job == null) throw new BridgeError("internal");
            // The job must be in state "done" and carry no "redraw" key; anything else reads as
            // not found.
            if (NetJson.Str(job, "state") != "done" || NetJson.Has(job, "redraw")) throw new BridgeError("not_found");

            // A missing artifact object becomes empty, so ready reads false and the not_found path
            // is taken.
            Dictionary<string, object> art = NetJson.Obj(job, "artifact") ?? new Dictionary<string, object>();
            string rev = NetJson.Str(art, "rev");
            if (rev != null && !RpcArgs.FullMatch("^[0-9a-f]{16}$", rev)) rev = null;
            // A hit requires both revs to be non-null and equal; a server that sends no rev always
            // leads to a fresh download.
            if (cached != null && cached.Rev != null && cached.Rev == rev) return Done(cached, false);

            if (!NetJson.Bool(art, "ready"))
            {
                // An expired result falls back to the cached copy marked stale; without one the
                // caller gets artifact_expired.
                if (NetJson.Bool(art, "expired")) return cached != null ? Done(cached, true) : throw new BridgeError("artifact_expired");
                throw new BridgeError("not_found");
            }

            string game = NetJson.Str(job, "game");
            string ext = ExtOf(game);

            string name = SafeName.Clean(NetJson.Str(art, "name"), ext);
            // Fallback when the server name is unusable: the first 8 characters of the id plus the
            // extension, for example "0123abcd.zip".
            if (name == null) name = jobId.Substring(0, 8) + ext;
            string display = name;

            // A size of -1 means unknown, and the length checks in DownloadAsync are then skipped;
            // a missing round defaults to 1.
            long size = NetJson.Long(art, "size", -1);
            long round = NetJson.Long(job, "round", 1);
            ArtifactInfo info = await DownloadAsync(core, jobId, dir, rev, size, display, game, round, progress, ct).ConfigureAwait(false);

            // Failing to evict must not fail a transfer that verified cleanly; the budget
            // gets another chance on the next download.
            EvictSoon(jobId);

            return Done(info, false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Built fresh on each call and passed to ServerErrors.From to rename "not_ready" to
    /// "not_found".
    /// </summary>
    private static Dictionary<string, string> NotReadyMap()
    {
        Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
        m["not_ready"] = "not_found";
        return m;
    }

    // The cached file still counts as done for the rest of the UI, but staleness is
    // reported so the caller can say so.
    private static Result Done(ArtifactInfo a, bool stale) { return new Result { Info = a, Stale = stale }; }

    /// <summary>
    /// Loops over whole-request attempts until a body arrives complete, resuming from the part file
    /// where it can. It then checks the length against the job's size, hashes the file, moves it to
    /// BinName and writes meta.json. Only "offline" failures are retried; other errors and
    /// cancellation end the download at once.
    /// </summary>
    private async Task<ArtifactInfo> DownloadAsync(NetCore core, string jobId, string dir, string rev,
                                                   long size, string display, string game, long round,
                                                   IProgress<long[]> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        string part = Path.Combine(dir, PartName);
        string partMeta = Path.Combine(dir, PartMeta);

        long validationResumes = 0;
        // The -2 default never equals the -1 that means unknown size, so a marker without a size
        // is always discarded along with its part file.
        Dictionary<string, object> savedMarker = NetJson.ParseObject(AtomicFile.ReadAllText(partMeta));
        if (savedMarker == null || NetJson.Str(savedMarker, "rev") != rev || NetJson.Long(savedMarker, "size", -2) != size)
        {
            TryDelete(part);
            savedMarker = null;
        }
        // The marker's ETag is preferred and Last-Modified is the fallback; a null validator means
        // the part file cannot be resumed.
        string validator = savedMarker != null ? NetJson.Str(savedMarker, "etag") ?? NetJson.Str(savedMarker, "lastModified") : null;

        int attempts = 0;

        while (true)
        {
            // Every pass counts, including restarts caused by a bad Content-Range or a 416.
            attempts++;
            long startLen = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Without a validator, If-Range cannot protect a resume, and a file longer than the
            // known size cannot be a prefix of it. With size 1000 and a 1200-byte part, for
            // example, the part is deleted and the download starts at 0.
            if (startLen > 0 && (validator == null || size >= 0 && startLen > size))
            {
                TryDelete(part);
                startLen = 0;
            }

            NetCall call = new NetCall();
            call.Path = "/jobs/" + jobId + "/artifact";
            if (startLen > 0)
            {
                // With If-Range, the server sends 206 with the rest if the resource is unchanged,
                // or 200 with the whole body if it changed.
                call.Range = "bytes=" + startLen.ToString(CultureInfo.InvariantCulture) + "-";
                call.IfRange = validator;
            }

            bool rangeRejected = false;
            BridgeError transportError = null;
            NetStream resp = null;
            try { resp = await core.SendStreamAsync(call, ct).ConfigureAwait(false); }
            catch (BridgeError transportBridgeErr)
            {
                if (transportBridgeErr.Code != "offline") throw;
                transportError = transportBridgeErr;
            }

            if (resp != null)
            {
                using (NetStream response = resp)
                {
                    if (response.Status == 200 || response.Status == 206)
                    {
                        long rangeStart = 0;
                        long rangeTotal = -1;
                        bool appendChunk = false;
                        if (response.Status == 206)
                        {
                            // A 206 is only accepted when it resumes exactly at the current file
                            // length; otherwise the part is thrown away and the next pass starts
                            // from zero.
                            if (!ParseContentRange(NetCore.HeaderValue(response.Message, "Content-Range"),
                                                   out rangeStart, out rangeTotal)
                                || rangeStart != startLen)
                            {
                                Log.Write("artifact: unexpected Content-Range, starting over");
                                TryDelete(part);
                                validator = null;
                                // Restarts caused by the server are limited: the third one
                                // (counter reaching 3) fails with io_error instead of looping.
                                if (++validationResumes > 2) throw new BridgeError("io_error");
                                continue;
                            }
                            appendChunk = true;
                        }
                        else
                        {
                            // A full 200 body takes its total from Content-Length, or -1 when none
                            // is sent.
                            rangeTotal = response.Message.Content != null
                                         ? (response.Message.Content.Headers.ContentLength ?? -1)
                                         : -1;
                            // The validator comes from this response, so a later resume checks
                            // against the version actually being written.
                            validator = Validator(response.Message);

                            // Marker before content: an interruption at any byte finds a
                            // complete validator for whatever the file holds, even 0 bytes.
                            Dictionary<string, object> marker = new Dictionary<string, object>();
                            marker["rev"] = rev;
                            marker["size"] = size;
                            marker["etag"] = NetCore.HeaderValue(response.Message, "ETag");
                            marker["lastModified"] = NetCore.HeaderValue(response.Message, "Last-Modified");
                            AtomicFile.WriteAllText(partMeta, NetJson.Serialize(marker));
                        }

                        // A mismatch is only logged here; the check after the loop decides whether
                        // the file is kept.
                        if (size >= 0 && rangeTotal >= 0 && rangeTotal != size)
                            Log.Write("artifact: server length {0} differs from the job's size {1}", rangeTotal, size);

                        try
                        {
                            // A 206 appends to the part file and reports progress from rangeStart;
                            // a 200 truncates the file and starts at 0.
                            await CopyBodyAsync(response.Message, part, appendChunk,
                                                appendChunk ? rangeStart : 0, rangeTotal,
                                                progress, ct).ConfigureAwait(false);
                        }
                        catch (BridgeError streamErr)
                        {
                            if (streamErr.Code != "offline") throw;
                            transportError = streamErr;
                        }

                        if (transportError == null)
                        {
                            // A body that ends early without an exception is treated as offline
                            // and retried. The expected length is the range total, else the job
                            // size; if both are unknown any length passes.
                            long have = new FileInfo(part).Length;
                            long expect = rangeTotal >= 0 ? rangeTotal : size;
                            if (expect >= 0 && have != expect)
                                transportError = new BridgeError("offline");
                        }

                        if (transportError == null) break;
                    }
                    else if (response.Status == 416)
                    {
                        TryDelete(part);
                        validator = null;
                        if (++validationResumes > 2) throw new BridgeError("io_error");
                        rangeRejected = true;
                    }
                    else
                    {
                        // Other statuses are final and not retried. The body is read for the error
                        // mapping but dropped if larger than 1<<18 = 262,144 bytes, and a 401 is
                        // first passed to the core's unauthorized handling.
                        NetReply body = new NetReply();
                        body.Status = response.Status;
                        body.TokenUsed = response.TokenUsed;
                        try { body.Body = await response.Message.Content.ReadAsByteArrayAsync().ConfigureAwait(false); }
                        catch { body.Body = new byte[0]; }
                        if (body.Body.Length > (1L << 18)) body.Body = new byte[0];
                        if (response.Status == 401) core.HandleUnauthorized(body);
                        throw ServerErrors.From(body, "artifact.ensure", NotReadyMap());
                    }
                }
            }

            // Reached without a transport error only after a 416, which restarts straight away
            // without a delay.
            if (rangeRejected || transportError == null) continue;

            // The part file and its marker stay on disk, so a later EnsureAsync call resumes where
            // this one stopped.
            if (attempts >= MaxAttempts)
            {
                Log.Write("artifact: download failed after {0} attempt(s); the partial file is kept for the next try", attempts);
                throw transportError;
            }

            Log.Write("artifact: download broken off, resuming (attempt {0}/{1})", attempts + 1, MaxAttempts);
            // The backoff grows linearly and is capped: with the 400 ms base, attempts 1 to 5 wait
            // 400, 800, 1200, 1600 and 2000 ms, and attempt 6 throws instead.
            await Task.Delay(RetryBaseMs * Math.Min(attempts, 5), ct).ConfigureAwait(false);
        }

        long written = new FileInfo(part).Length;
        // A complete transfer of the wrong length is not resumable, so the part file and its
        // marker are both discarded and the error is not retried.
        if (size >= 0 && written != size)
        {
            TryDelete(part);
            TryDelete(partMeta);
            Log.Warn("artifact: length {0} does not match the job's size {1}; discarded", written, size);
            throw new BridgeError("io_error");
        }

        // The hash is taken before the move, so it describes exactly the bytes that become
        // BinName.
        string sha = NetHash.Sha256File(part);
        string binPath = Path.Combine(dir, BinName);
        // The old bin is deleted first because File.Move does not overwrite. Transient IO or
        // access errors are retried up to 9 times with blocking sleeps of 50, 100 … 400 ms, and
        // the ninth failure throws io_error.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(binPath)) File.Delete(binPath);
                File.Move(part, binPath);
                break;
            }
            catch (IOException) { if (attempt >= 8) throw new BridgeError("io_error"); Thread.Sleep(50 * (attempt + 1)); }
            catch (UnauthorizedAccessException) { if (attempt >= 8) throw new BridgeError("io_error"); Thread.Sleep(50 * (attempt + 1)); }
        }
        // The marker is removed only after the move; a leftover marker with no part file simply
        // starts the next download at byte 0.
        TryDelete(partMeta);

        Dictionary<string, object> meta = new Dictionary<string, object>();
        meta["displayName"] = display;
        meta["size"] = written;
        meta["sha256"] = sha;
        meta["rev"] = rev;
        // A fixed-width UTC timestamp, so Evict's ordinal string sort orders entries
        // chronologically.
        meta["fetchedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss+00:00", CultureInfo.InvariantCulture);
        meta["round"] = round;
        meta["game"] = game;
        // meta.json is written last, and ReadMeta requires it, so the cache entry only becomes
        // visible once everything before it succeeded.
        AtomicFile.WriteAllText(Path.Combine(dir, MetaName), NetJson.Serialize(meta));
        Log.Write("artifact: {0} byte(s) cached", written);

        ArtifactInfo info = new ArtifactInfo();
        info.JobId = jobId;
        info.Path = binPath;
        info.DisplayName = display;
        info.Sha256 = sha;
        info.Rev = rev;
        info.Size = written;
        info.Game = GameOrNull(game);

        return info;
    }
    /// <summary>
    /// A strong ETag is preferred; a weak one (prefixed "W/") is skipped in favour of
    /// Last-Modified, and the result is null when neither header is usable.
    /// </summary>
    private static string Validator(HttpResponseMessage m)
    {
        string etag = NetCore.HeaderValue(m, "ETag");
        if (etag != null && !etag.StartsWith("W/", StringComparison.Ordinal)) return etag;
        return NetCore.HeaderValue(m, "Last-Modified");
    }
    internal static int RetryBaseMs = 400;

    /// <summary>
    /// Parses "bytes 100-199/1000" into start 100 and total 1000; that returns true because 199 ≥
    /// 100 and 199 &lt; 1000. A "*" total leaves total at -1, and the 15-digit limit keeps
    /// long.Parse from overflowing.
    /// </summary>
    private static bool ParseContentRange(string v, out long start, out long total)
    {
        start = -1;
        total = -1;
        if (v == null) return false;
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(v.Trim(),
            @"^bytes ([0-9]{1,15})-([0-9]{1,15})/([0-9]{1,15}|\*)$");
        if (!m.Success) return false;
        start = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        long to = long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        if (m.Groups[3].Value != "*") total = long.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        return to >= start && (total < 0 || to < total);
    }

    /// <summary>
    /// Two cancellation sources feed the read: the caller's token and abort, which serves as a
    /// stall timer. Either one also disposes the response, which ends a read that does not observe
    /// its token.
    /// </summary>
    private static async Task CopyBodyAsync(HttpResponseMessage resp, string part, bool append,
                                             long already, long total, IProgress<long[]> progress,
                                             CancellationToken ct)
    {
        long at = already;
        using (CancellationTokenSource abort = new CancellationTokenSource())
        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, abort.Token))
        {
            using (linked.Token.Register(() => { try { resp.Dispose(); } catch { } })) // aborts the body read if cancellation arrives mid-way
            {
                try
                {
                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream dst = new FileStream(part,
                        append ? FileMode.Append : FileMode.Create, FileAccess.Write,
                        FileShare.Read, 1 << 16, true))
                    {
                        byte[] buf = new byte[1 << 16];
                        DateTime lastReport = DateTime.MinValue;
                        // The first report shows the resume point at once, as [bytes so far, total
                        // or -1].
                        if (progress != null) progress.Report(new long[] { at, total });

                        while (true)
                        {
                            // Calling CancelAfter again restarts the countdown, so the 60 s limit
                            // applies to each read rather than to the whole body.
                            abort.CancelAfter(StallTimeout);
                            int read = await src.ReadAsync(buf, 0, buf.Length, linked.Token).ConfigureAwait(false);
                            if (read <= 0) break;
                            await dst.WriteAsync(buf, 0, read).ConfigureAwait(false);
                            at += read;
                            // Reports are throttled to one every 200 ms; the final report after
                            // the loop always delivers the end position.
                            if (progress != null && (DateTime.UtcNow - lastReport).TotalMilliseconds >= 200)
                            {
                                lastReport = DateTime.UtcNow;
                                progress.Report(new long[] { at, total });
                            }
                        }
                        await dst.FlushAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception chunkErr)
                {
                    // This is read before any other check, to tell a stall (abort fired, caller's
                    // token not) from any other failure when logging.
                    bool stallAbort = abort.IsCancellationRequested;

                    // Caller cancellation takes precedence and surfaces as
                    // OperationCanceledException, which the retry loop does not catch.
                    if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                    // A write failure is not a transport failure.
                    if (chunkErr is UnauthorizedAccessException) throw new BridgeError("io_error");
                    Log.Write("artifact: body broken off after {0} byte(s) ({1})",
                              at, stallAbort ? "stalled" : chunkErr.GetType().Name);
                    throw new BridgeError("offline"); // retryable: the next attempt resumes
                }
            }
        }
        if (progress != null) progress.Report(new long[] { at, total });
    }

    /// <summary>
    /// Ignores null paths and swallows every error; callers rely on this to clean up without
    /// failing.
    /// </summary>
    private static void TryDelete(string p)
    {
        try { if (p != null && File.Exists(p)) File.Delete(p); }
        catch { }
    }
    /// <summary>
    /// Returns an empty set when no registry is available, but null when the registry exists and
    /// cannot be read; Evict treats null as "delete nothing", while ClearAll substitutes an empty
    /// set.
    /// </summary>
    private HashSet<string> InstalledJobs()
    {
        HashSet<string> installed = new HashSet<string>(StringComparer.Ordinal);
        IInstallRegistry reg = null;
        try { reg = _ctx.Get<IInstallRegistry>(); } catch (BridgeError) { reg = null; }
        if (reg == null) return installed;
        try
        {
            foreach (InstallItem item in reg.Items())
                if (item != null && item.JobId != null) installed.Add(item.JobId);
        }
        catch (Exception e)
        {
            Log.Warn("artifact: install registry unreadable ({0}); nothing is evicted", e.GetType().Name);
            return null;
        }
        return installed;
    }

    // The budget gets another chance on the next download, so a failure at this level
    // is recorded, not raised.
    private void EvictSoon(string keep)
    {
        try { Evict(keep); }
        catch (Exception e) { Log.Warn("artifact: eviction failed: {0}", e.GetType().Name); }
    }

    // Oldest first, keeping what this run just finished and whatever a user installed
    // from.
    public long Evict(string keep)
    {
        string root = _ctx.Paths.Artifacts;
        List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();
        long total = 0;
        foreach (string d in Directory.GetDirectories(root))
        {
            long size = DirSize(d);
            total += size;
            Dictionary<string, object> m = NetJson.ParseObject(AtomicFile.ReadAllText(Path.Combine(d, MetaName)));
            entries.Add(new KeyValuePair<string, string>(d, NetJson.Str(m, "fetchedAt") ?? ""));
        }
        if (total <= Budget) return 0;

        HashSet<string> installed = InstalledJobs();
        if (installed == null) return 0; // not knowing which files the user installed, deleting nothing is right
        entries.Sort((a, b) => string.CompareOrdinal(a.Value, b.Value));
        long freed = 0;
        foreach (KeyValuePair<string, string> e in entries)
        {
            if (total <= Budget) break;
            string job = Path.GetFileName(e.Key);
            if (job == keep || installed.Contains(job)) continue;
            // A directory that is mid-download returns 0 here, so the total is unchanged and the
            // loop moves on to the next candidate.
            long size = RemoveJobDir(e.Key);
            total -= size;
            freed += size;
        }
        if (freed > 0) Log.Write("artifact: cache over budget, {0} byte(s) of uninstalled results removed", freed);
        return freed;
    }

    // Installed results keep their files; everything else goes regardless of age.
    public long ClearAll()
    {
        string root = _ctx.Paths.Artifacts;
        HashSet<string> installed = InstalledJobs() ?? new HashSet<string>(StringComparer.Ordinal);
        long freed = 0;
        foreach (string d in Directory.GetDirectories(root))
        {
            string job = Path.GetFileName(d);
            if (installed.Contains(job)) continue;
            freed += RemoveJobDir(d);
        }
        return freed;
    }

    // Skips a directory whose job is mid-download instead of racing it; the byte count
    // is what the directory held at the moment it was actually removed.
    private long RemoveJobDir(string d)
    {
        SemaphoreSlim gate = LockOf(d.ToLowerInvariant());
        // Wait(0) never blocks; a held gate means a download owns the directory, so it is left
        // alone.
        if (!gate.Wait(0)) return 0;
        try
        {
            long size = DirSize(d);
            try { Directory.Delete(d, true); }
            catch (Exception e)
            {
                Log.Warn("artifact: could not remove a cached result ({0})", e.GetType().Name);
                // Reports only what a partial delete removed: 100 bytes before and 30 left gives
                // 70.
                return size - DirSize(d);
            }
            return size;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Counts every file recursively; a missing directory gives 0, and unreadable files or listing
    /// errors are skipped, so the result can undercount but never throws.
    /// </summary>
    public static long DirSize(string d)
    {
        long size = 0;
        try
        {
            if (!Directory.Exists(d)) return 0;
            foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                try { size += new FileInfo(f).Length; } catch { }
        }
        catch { }
        return size;
    }
}

}
