#nullable disable
namespace FenviZa.Client.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Direct upload: POST /uploads answers the upload slot (upload_id + chunk_size),
/// and the file goes up as chunks of that size (POST /uploads/{id}/chunks?index=,
/// raw bytes). Server failures keep their catalog code. Remembered sources are
/// this client's own data: remember records the upload's path, size and
/// modification time under a job id, and a later start by that job id re-reads
/// the file from disk if it is unchanged. The server's answers are followed
/// (upload_order reorders, 429s back off where allowed, network faults retry).
/// Cancellation is checked at every chunk boundary. The value never carries
/// the file's path.
/// </summary>
internal sealed class UploadModule : IBridgeModule, IResultUploader {
  /// <summary>
  /// This is a per-chunk budget of consecutive network faults. It is reset whenever a chunk is
  /// accepted.
  /// </summary>
  public const int MaxNetRetries = 5;
  internal static int RetryBaseMs = 500;
  public const int MaxReorders = 50;

  // the remembered-source limits
  public const int MaxSources = 200;
  /// <summary>
  /// This bounds the in-memory handles. MaxSources separately bounds the persisted source records.
  /// </summary>
  public const int MaxRemembered = 64;

  /// <summary>Client-side sanity cap on the server's chunk_size answer; it guards
  /// against huge allocations at a bogus answer.</summary>
  public const long MaxChunk = 256L * 1024 * 1024;

  ShellContext _ctx;
  NetCore _core;

  public void Init(ShellContext ctx) {
    _ctx = ctx;
    ctx.Provide<IResultUploader>(this);
  }

  public void Register(IBridge bridge) {
    _core = _ctx.Get<NetCore>();
    bridge.Register("upload.start", (a, ct) => {
      bool hasFile = a.Has("file"), hasSrc = a.Has("sourceOf");
      string file = a.Str("file", 22, 22, "^[A-Za-z0-9_-]{22}$", optional: true);
      string sourceOf = a.Str("sourceOf", 32, 32, "^[0-9a-f]{32}$", optional: true);
      string game = a.Game("game");
      a.NoExtra();
      // exactly one of the two start shapes: a file handle or a remembered
      // source's job id
      if (!hasFile && !hasSrc) throw BridgeError.BadArgs("file");
      if (hasFile && hasSrc) throw BridgeError.BadArgs("sourceOf");
      if (!_core.SignedIn) throw new BridgeError("not_signed_in");
      string path; long size, mtime;
      if (file != null) {
        // A handle that does not resolve is reported as a bad "file" argument, not as a missing
        // source.
        try { path = _ctx.Handles.Resolve(file, "file"); }
        catch (BridgeError) { throw BridgeError.BadArgs("file"); }
        if (!Stat(path, out size, out mtime)) throw new BridgeError("source_gone");
      } else if (!FindSource(sourceOf, out path, out size, out mtime)) {
        throw new BridgeError("source_gone");
      }
      return StartAsync(path, size, mtime, game, ct);
    });

    bridge.Register("upload.cancel", (a, ct) => {
      string reference = a.Str("ref", 22, 22, "^[A-Za-z0-9_-]{22}$", optional: false);
      a.NoExtra();
      Upload u;
      lock (_gate) _uploads.TryGetValue(reference, out u);
      if (u != null && !u.Done) {
        // no more chunks after the flag is read between chunks
        try { u.Cancel.Cancel(); } catch { }
        Log.Write("upload: cancel requested");
      }
      return Task.FromResult<object>(new Dictionary<string, object>());
    });

    bridge.Register("sources.remember", (a, ct) => {
      string reference = a.Str("ref", 22, 22, "^[A-Za-z0-9_-]{22}$", optional: false);
      string jobId = a.JobId("jobId");
      a.NoExtra();
      string user = _ctx.UserId;
      if (user == null) throw new BridgeError("not_signed_in");
      Upload u;
      lock (_gate) _uploads.TryGetValue(reference, out u);
      // A handle owned by another user is answered exactly like an unknown handle.
      if (u == null || u.User != user) throw new BridgeError("not_found");
      Remember(jobId, u);
      return Task.FromResult<object>(new Dictionary<string, object>());
    });
  }

  sealed class Upload {
    public string Ref, User, Path, UploadId;
    public long Size, MtimeMs;
    public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
    public bool Done;
  }

  sealed class Slot { public string Id; public long Chunk; }

  async Task<object> StartAsync(string path, long size, long mtime, string game, CancellationToken pageCt) {
    // only the file name travels, clipped to 255 characters
    var body = new Dictionary<string, object>();
    body["filename"] = Clip(Path.GetFileName(path), 255);
    body["size"] = size;
    body["game"] = game;
    var slot = await OpenSlotAsync("/uploads", body, "upload_id", "upload.start", 0, pageCt).ConfigureAwait(false);
    string id = slot.Id; long chunk = slot.Chunk;
    var u = new Upload();
    // The user is captured at start, and sources.remember accepts the handle only for that same
    // user.
    u.Ref = NetHash.NewRef(); u.User = _ctx.UserId; u.Path = path; u.Size = size; u.MtimeMs = mtime; u.UploadId = id;
    lock (_gate) {
      _uploads[u.Ref] = u; _order.Add(u.Ref);
      // The handle is registered before any chunk is sent, so upload.cancel works during the
      // transfer. Past 64 handles the oldest are dropped and can no longer be cancelled or
      // remembered.
      while (_order.Count > MaxRemembered) { _uploads.Remove(_order[0]); _order.RemoveAt(0); }
    }
    EmitProgress(u, 0, true);
    // Either the page's token or upload.cancel stops the chunk loop.
    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(pageCt, u.Cancel.Token)) {
      try { await SendChunksAsync(u, chunk, cts.Token).ConfigureAwait(false); }
      catch (OperationCanceledException) { Log.Write("upload: cancelled"); throw new BridgeError("cancelled"); }
    }
    // This is reached only on success. A failed or cancelled upload stays not Done, so a later
    // cancel still fires its token.
    u.Done = true;
    Log.Write("upload: {0} byte(s) sent", size);
    var result = new Dictionary<string, object>();
    result["uploadId"] = id; result["ref"] = u.Ref;
    return result;
  }

  Task SendChunksAsync(Upload u, long chunk, CancellationToken ct) {
    var job = new ChunkJob();
    job.Path = u.Path; job.Size = u.Size; job.MtimeMs = u.MtimeMs;
    job.ChunkPath = "/uploads/" + u.UploadId + "/chunks";
    job.ErrMethod = "upload.start"; job.Retry429 = 0;
    job.Progress = (sent, force) => EmitProgress(u, sent, force);
    return SendChunksCoreAsync(job, chunk, ct);
  }

  sealed class ChunkJob {
    public string Path, ChunkPath, ErrMethod;
    public long Size, MtimeMs;
    // Held, when set, is the one stream every chunk slices from; null reads
    // the path afresh at send time.
    public Stream Held;
    // how many 429 answers are backed off before the error is final
    public int Retry429;
    public Action<long, bool> Progress;   // (bytes accepted, force) -> emit
  }

  /// <summary>Full slot answer (id + chunk_size), shared by both upload paths.
  /// The answer's chunk_size must be in 1..MaxChunk.</summary>
  async Task<Slot> OpenSlotAsync(string path, Dictionary<string, object> body, string idKey, string errMethod, int retry429, CancellationToken ct) {
    // Paths under /jobs/ are logged as a template, so the job id never reaches the log.
    string logPath = path.StartsWith("/jobs/", StringComparison.Ordinal) ? "/jobs/{id}/local/files" : path;
    int attempt = 0;
    while (true) {
      var r = await _core.FetchAsync(new NetCall { Method = "POST", Path = path,
        Content = NetCore.JsonContent(NetJson.Serialize(body)) }, 65536L, ct).ConfigureAwait(false);
      if (r.Status == 429 && attempt < retry429 && Retryable429(r)) {
        attempt++;
        // The wait is capped at 60 seconds. An answer of 90 waits 60 × 1000 = 60000 ms at the
        // default unit.
        int wait = RetryAfter429(r);
        Log.Write("upload: POST {0} answered 429, retry {1}/{2} in {3} s", logPath, attempt, retry429, wait);
        await Task.Delay(wait * Retry429UnitMs, ct).ConfigureAwait(false);
        continue;
      }
      if (r.Status != 200) throw ServerErrors.From(r, errMethod);
      var parsed = NetJson.ParseObject(r.Text);
      string id = NetJson.Str(parsed, idKey);
      long chunk = NetJson.Long(parsed, "chunk_size", -1);
      // The id must be 32 lowercase hex characters. A chunk_size outside 1..MaxChunk is refused
      // before it is used to size any slice.
      if (id == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", id) || chunk < 1 || chunk > MaxChunk) {
        Log.Error("upload: POST {0} answer does not have the contract's shape", logPath);
        throw new BridgeError("internal");
      }
      var slot = new Slot(); slot.Id = id; slot.Chunk = chunk;
      return slot;
    }
  }

  // The 429 back-off unit: the server's wait seconds (capped at 60) times
  // this many milliseconds.
  internal static int Retry429UnitMs = 1000;

  /// <summary>A 429 is backed off only when it says how long to wait or is
  /// rate_limited; otherwise it is final.</summary>
  static bool Retryable429(NetReply r) {
    // A negative header value counts as no Retry-After header.
    if (r.RetryAfterHeader >= 0) return true;
    string code; IDictionary<string, object> detail;
    if (!ServerErrors.TryEnvelope(r, out code, out detail)) return false;
    return detail.ContainsKey("retry_after") || code == "rate_limited";
  }

  static int RetryAfter429(NetReply r) {
    string code; IDictionary<string, object> detail;
    object raw; long seconds;
    if (ServerErrors.TryEnvelope(r, out code, out detail)
      && detail.TryGetValue("retry_after", out raw) && NetJson.TryLong(raw, out seconds) && seconds >= 0) {
      // The body's retry_after takes precedence over the header. A 429 retryable only by its
      // rate_limited code falls back to 5 seconds.
      return (int)Math.Min(60, seconds);
    }
    return r.RetryAfterHeader >= 0 ? Math.Min(60, r.RetryAfterHeader) : 5;
  }

  async Task SendChunksCoreAsync(ChunkJob u, long chunk, CancellationToken ct) {
    long sent = 0, accepted = 0; int net = 0, reorders = 0, n429 = 0;
    DateTime lastEmit = DateTime.MinValue;
    // The loop ends on the server's "received" count, not on the client's chunk index, so a chunk
    // the server did not count is sent again. A zero-byte file never enters the loop and sends no
    // chunk.
    while (accepted < u.Size) {
      ct.ThrowIfCancellationRequested();
      // "sent" is a chunk index, not a byte count. With a 4 MiB chunk, index 3 starts at byte 12
      // MiB.
      long offset = sent * chunk;
      // a chunk index at or beyond the stated size never puts a zero-length
      // chunk on the wire
      if (offset >= u.Size || offset < 0) throw new BridgeError("io_error");
      // The last chunk is shorter. Size 10 MiB with a 4 MiB chunk gives index 2 at offset 8 MiB,
      // length 2 MiB.
      long length = Math.Min(chunk, u.Size - offset);
      if (u.Held != null) {
        long heldLength;
        try { heldLength = u.Held.Length; }
        catch (IOException) { throw new BridgeError("io_error"); }
        if (heldLength != u.Size) throw new BridgeError("source_gone");
      } else {
        long curSize, curMtime;
        // The path is checked again before every chunk. A size or modification time that differs
        // from the start fails as source_gone rather than sending mixed bytes.
        if (!Stat(u.Path, out curSize, out curMtime) || curSize != u.Size || curMtime != u.MtimeMs) throw new BridgeError("source_gone");
        // This open-and-close probe turns a lock or permission failure into io_error before any
        // request is built. It shares read, write and delete, so other holders of the file are not
        // blocked.
        try { using (new FileStream(u.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) { } }
        catch (IOException) { throw new BridgeError("io_error"); }
        catch (UnauthorizedAccessException) { throw new BridgeError("io_error"); }
      }
      // This is declared inside the loop, so each chunk's progress callback keeps its own offset
      // after "sent" moves on.
      long nsent = offset;   // progress base closes over the offset
      Action<long> emitRaw = done => {
        // Mid-chunk progress is throttled to one event per 250 ms. The timer is shared across
        // chunks and restarted at each accepted chunk.
        if ((DateTime.UtcNow - lastEmit).TotalMilliseconds < 250) return;
        lastEmit = DateTime.UtcNow;
        u.Progress(Math.Min(nsent + done, u.Size), false);
      };
      var call = new NetCall { Method = "POST", Path = u.ChunkPath,
        Query = NetCore.Q("index", sent.ToString(CultureInfo.InvariantCulture)),
        // the chunk's timeout grows with its length
        Timeout = ChunkTimeout(length),
        Content = u.Held != null ? new FileSliceContent(u.Held, offset, length, emitRaw) : new FileSliceContent(u.Path, offset, length, emitRaw) };
      NetReply r = null; BridgeError fault = null;
      try { r = await _core.FetchAsync(call, 65536L, ct).ConfigureAwait(false); }
      catch (BridgeError e) { if (e.Code != "offline") throw; fault = e; }
      if (fault != null) {
        if (++net > MaxNetRetries) throw fault;
        Log.Write("upload: chunk {0} failed (network), retry {1}/{2}", sent, net, MaxNetRetries);
        // The back-off doubles per consecutive network fault: 500, 1000, 2000, 4000 and 8000 ms at
        // the default base. The sixth fault is thrown.
        await Task.Delay(RetryBaseMs * (1 << (net - 1)), ct).ConfigureAwait(false);
        continue;
      }
      if (r.Status == 409 && ServerErrors.CodeOf(r) == "upload_order") {
        long expect = NextIndexOf(r);
        // The reorder budget covers the whole upload and is never reset. An index whose offset
        // equals the size passes here and is then stopped as io_error by the offset check.
        if (expect < 0 || expect * chunk > u.Size || ++reorders > MaxReorders) throw ServerErrors.From(r, u.ErrMethod);
        Log.Write("upload: server expects chunk {0} (sent {1})", expect, sent);
        sent = expect; continue;
      }
      // Direct uploads set Retry429 to 0, so any 429 on their chunks is final.
      if (r.Status == 429 && n429 < u.Retry429 && Retryable429(r)) {
        n429++;
        int wait = RetryAfter429(r);
        Log.Write("upload: chunk {0} answered 429, retry {1}/{2} in {3} s", sent, n429, u.Retry429, wait);
        await Task.Delay(wait * Retry429UnitMs, ct).ConfigureAwait(false);
        continue;
      }
      if (r.Status != 200) throw ServerErrors.From(r, u.ErrMethod);
      var answer = NetJson.ParseObject(r.Text);
      long received = NetJson.Long(answer, "received", -1), next = NetJson.Long(answer, "next_index", -1);
      // A "received" count above the stated size, or a missing field, counts as a broken answer
      // rather than progress.
      if (received < 0 || received > u.Size || next < 0) {
        Log.Error("upload: chunk answer does not have the contract's shape");
        throw new BridgeError("internal");
      }
      // a fresh attempt gets a full fresh budget, so a later failure never
      // starts under a drained one
      net = 0; n429 = 0;
      // The server's "next_index" chooses the next chunk, which may repeat or skip relative to the
      // one just sent.
      accepted = received; sent = next; lastEmit = DateTime.UtcNow;
      u.Progress(accepted, true);
    }
  }

  // ---- IResultUploader impl ---------

  /// <summary>Uploads a job's local result file: the file must lie inside the
  /// job's work folder, its full sha256 is computed first, POST
  /// /jobs/{jobId}/local/files answers the file_id and chunk_size, and the
  /// chunks are sliced from the same opened stream. Errors are BridgeErrors.</summary>
  public async Task<string> UploadResultAsync(string path, string jobId, string runId, string slot,
    string name, IProgress<long> progress, CancellationToken ct) {
    // The job id is checked with the same 32-hex pattern as the run id.
    if (jobId == null || !RpcArgs.FullMatch(runIdPattern, jobId)) throw new ArgumentException("jobId");
    if (runId == null || !RpcArgs.FullMatch(runIdPattern, runId)) throw new ArgumentException("runId");
    if (slot != "artifact" && slot != "readme" && slot != "preview") throw new ArgumentException("slot");
    // the name's bound: >= 1 character, <= 120
    if (string.IsNullOrEmpty(name) || name.Length > 120) throw new ArgumentException("name");
    if (_core == null) _core = _ctx.Get<NetCore>();
    if (!_core.SignedIn) throw new BridgeError("not_signed_in");
    string workDir = SafePath.Under(_ctx.Paths.Root, "work", jobId);
    FileStream src;
    try { src = SafeRead.OpenRead(path, workDir); }
    catch (SafeReadException e) {
      if (e.Why == "outside") throw new ArgumentException("path: not inside this job's folder");
      if (e.Why != "missing") Log.Warn("upload: a local result file was refused ({0}, {1})", slot, e.Why);
      // The mapping is "outside" to ArgumentException, "busy" and "io" to io_error, and everything
      // else to source_gone. A missing file is not logged.
      throw new BridgeError(e.Why == "busy" || e.Why == "io" ? "io_error" : "source_gone");
    }
    using (src) {
      // the full-file sha256 must cover the bytes that are then sliced into
      // chunks
      long size; string sha;
      try {
        size = src.Length;
        using (var hash = SHA256.Create()) {
          // Hashing starts at byte 0 and leaves the position at the end. Chunks later slice by
          // explicit offset, so that position does not matter.
          src.Position = 0;
          sha = NetHash.Hex(hash.ComputeHash(src));
        }
        // the file must not have changed size while it was hashed
        if (src.Length != size) throw new BridgeError("source_gone");
      } catch (IOException) { throw new BridgeError("io_error"); }
      catch (UnauthorizedAccessException) { throw new BridgeError("io_error"); }
      var slotBody = new Dictionary<string, object>();
      slotBody["run_id"] = runId; slotBody["slot"] = slot; slotBody["name"] = name;
      slotBody["size"] = size; slotBody["sha256"] = sha;
      // A negative configured 429 budget is treated as 0.
      var sl = await OpenSlotAsync("/jobs/" + jobId + "/local/files", slotBody, "file_id", null, Math.Max(0, LocalConfig.UploadRetry429), ct).ConfigureAwait(false);
      var u = new ChunkJob();
      // MtimeMs is not consulted when Held is set. The per-chunk check then compares only the
      // stream's length.
      u.Path = path; u.Held = src; u.Size = size; u.MtimeMs = 0;
      u.ChunkPath = "/jobs/" + jobId + "/local/files/" + sl.Id + "/chunks";
      u.ErrMethod = null; u.Retry429 = Math.Max(0, LocalConfig.UploadRetry429);
      u.Progress = (sent, force) => {
        if (progress == null) return;
        // An exception from the caller's progress reporter is logged and never aborts the upload.
        try { progress.Report(sent); }
        catch (Exception e) { Log.Warn("upload: progress callback failed ({0})", e.GetType().Name); }
      };
      // The forced zero report goes out only when a reporter was given.
      if (progress != null) u.Progress(0, true);
      await SendChunksCoreAsync(u, sl.Chunk, ct).ConfigureAwait(false);
      Log.Write("upload: local result file sent ({0}, {1} byte(s))", slot, size);
      return sl.Id;
    }
  }
  const string runIdPattern = "^[0-9a-f]{32}$";

  static TimeSpan ChunkTimeout(long len) {
    // The timeout allows 32 KiB per second, with a floor of 60 s and a cap of 1800 s. Examples: 4
    // MiB gives 128 s, 1 MiB gives 60 s, and 64 MiB is capped at 1800 s.
    double secs = Math.Max(60, len / 32768.0);
    return TimeSpan.FromSeconds(Math.Min(secs, 1800));
  }

  static long NextIndexOf(NetReply r) {
    string code; IDictionary<string, object> detail;
    if (!ServerErrors.TryEnvelope(r, out code, out detail)) return -1;
    object raw; long next;
    if (!detail.TryGetValue("next_index", out raw) || !NetJson.TryLong(raw, out next) || next < 0) return -1;
    return next;
  }

  void EmitProgress(Upload u, long sent, bool force) {
    // PROGRESS EVENT: {ref,sent,total} (event "upload"); total is the file size
    var d = new Dictionary<string, object>();
    d["ref"] = u.Ref; d["sent"] = sent; d["total"] = u.Size;
    _ctx.Emit("upload", d);
  }

  /// <summary>A remembered source must be an absolute path that is still there
  /// with the same size and modification time; nothing else counts as gone.</summary>
  static bool Stat(string path, out long size, out long mtimeMs) {
    size = -1; mtimeMs = -1;
    try {
      // A relative path never counts as a source, whatever it resolves to.
      if (String.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return false;
      var fi = new FileInfo(path);
      if (!fi.Exists) return false;
      size = fi.Length;
      // Milliseconds since the Unix epoch in UTC, floored, so values stored by Remember compare
      // exactly.
      mtimeMs = (long)Math.Floor((fi.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
      return true;
    } catch { return false; }
  }

  readonly object _gate = new object();
  readonly Dictionary<string, Upload> _uploads = new Dictionary<string, Upload>(StringComparer.Ordinal);
  readonly List<string> _order = new List<string>();

  Dictionary<string, object> ReadSources() {
    string doc = _ctx.Store.Read("sources");
    var o = NetJson.ParseObject(doc);
    var items = NetJson.Obj(o, "items");
    return items ?? new Dictionary<string, object>(StringComparer.Ordinal);
  }

  /// <summary>Checks the stored record's path against the filesystem; anything
  /// that no longer fits (or was never written) is simply not a source.</summary>
  bool FindSource(string jobId, out string path, out long size, out long mtime) {
    path = null; size = -1; mtime = -1;
    Dictionary<string, object> e = null;
    // The store is read under the same lock as Remember's read-modify-write, so a lookup never
    // sees a half-updated set.
    lock (_gate) { object raw; if (ReadSources().TryGetValue(jobId, out raw)) e = raw as Dictionary<string, object>; }
    string p = NetJson.Str(e, "path");
    long s = NetJson.Long(e, "size", -1), m = NetJson.Long(e, "mtime", -1);
    if (p == null || s < 0) return false;
    long curSize, curMtime;
    if (!Stat(p, out curSize, out curMtime) || curSize != s || curMtime != m) return false;
    path = p; size = s; mtime = m;
    return true;
  }

  void Remember(string jobId, Upload u) {
    // UTC stamp
    string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss+00:00", CultureInfo.InvariantCulture);
    lock (_gate) {
      var items = ReadSources();
      var entry = new Dictionary<string, object>();
      entry["path"] = u.Path; entry["size"] = u.Size; entry["mtime"] = u.MtimeMs; entry["at"] = stamp;
      items.Remove(jobId); items[jobId] = entry;       // re-remembering moves to the end
      if (items.Count > MaxSources) {
        var keys = new List<KeyValuePair<string, string>>();   // (key, at) oldest first by AT
        foreach (var kv in items) keys.Add(new KeyValuePair<string, string>(kv.Key, NetJson.Str(kv.Value as Dictionary<string, object>, "at") ?? ""));
        // Entries without a stamp sort as empty strings and are evicted first. With 201 entries,
        // exactly one is removed.
        keys.Sort((x, y) => String.CompareOrdinal(x.Value, y.Value));
        for (int i = 0; i < keys.Count && items.Count > MaxSources; i++) {
          if (keys[i].Key != jobId) items.Remove(keys[i].Key);   // never the just-remembered one
        }
      }
      var doc = new Dictionary<string, object>();
      doc["v"] = 1; doc["items"] = items;
      try { _ctx.Store.Write("sources", NetJson.Serialize(doc)); }
      catch (IOException e) { Log.Warn("sources: write failed: {0}", e.GetType().Name); throw new BridgeError("io_error"); }
    }
    Log.Write("sources: job remembered");
  }

  /// <summary>
  /// A null name becomes an empty string rather than failing.
  /// </summary>
  static string Clip(string s, int max) { return s == null ? "" : (s.Length <= max ? s : s.Substring(0, max)); }
}
