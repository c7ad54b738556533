using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenviZa.Client {
    /// <summary>The plain server call other parts make (Installer): any status comes back, not thrown.</summary>
    public interface IApi {
        Task<ApiResult> Send(string method, string path, string query, string jsonBody, CancellationToken ct);
    }

    /// <summary>One answer of <see cref="IApi.Send"/>. RetryAfter is set on a 429 only.</summary>
    public sealed class ApiResult {
        public int Status;
        public string Body;
        public string Date;
        public int RetryAfter;
    }

    /// <summary>The per-user cache of finished job results.</summary>
    public interface IArtifactCache {
        ArtifactInfo Cached(string jobId);
        Task<ArtifactInfo> EnsureAsync(string jobId, IProgress<long[]> progress, CancellationToken ct);
    }

    /// <summary>A cached result file: where it is, its name for the user, and what it is.</summary>
    public sealed class ArtifactInfo {
        public string JobId, Path, DisplayName, Sha256, Rev, Game;
        public long Size;
    }

    /// <summary>The image cache: entries are keyed by job and a caller's key, and served as cache URLs.</summary>
    public interface IMediaCache {
        MediaRef Get(string jobId, string key);
        MediaRef Put(string jobId, string key, string pngPath);
    }

    /// <summary>A cached image: its URL, the poster's URL (or null), size, alpha, and the visible box [x,y,w,h].</summary>
    public sealed class MediaRef {
        public string Src, Poster;
        public int W, H;
        public bool Alpha;
        public int[] Bounds;
    }

    /// <summary>Sends a local run's result file up; answers the server's file_id.</summary>
    public interface IResultUploader {
        Task<string> UploadResultAsync(string path, string jobId, string runId, string slot, string name,
            IProgress<long> progress, CancellationToken ct);
    }
}

namespace FenviZa.Client.Net {
    /// <summary>One row of the api.call whitelist.</summary>
    internal sealed class ApiRoute {
        public readonly string Method;
        public readonly string PathRegex;
        /// <summary>True when the route may carry an Idempotency-Key.</summary>
        public readonly bool Idempotency;

        public ApiRoute(string method, string pathRegex, bool idempotency) {
            Method = method; PathRegex = pathRegex; Idempotency = idempotency;
        }
    }

    /// <summary>
    /// JSON for the network layer. Every accessor takes a null dictionary and answers as for a
    /// missing key, so a chain of lookups over a failed parse needs no checks between steps.
    /// </summary>
    internal static class NetJson {
        /// <summary>
        /// The 4 MiB reply caps count bytes; the serializer's own default (2M characters) would
        /// refuse a reply the caps allow, so the limit is raised well above them.
        /// </summary>
        private static JavaScriptSerializer NewJs() {
            return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        }

        /// <summary>The text as a JSON object, or null for null, invalid JSON or any other JSON value.</summary>
        public static Dictionary<string, object> ParseObject(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            try { return NewJs().DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static string Serialize(object o) { return NewJs().Serialize(o); }

        private static object Get(Dictionary<string, object> d, string key) {
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) {
            return Get(d, key) as Dictionary<string, object>;
        }

        public static string Str(Dictionary<string, object> d, string key) { return Get(d, key) as string; }

        /// <summary>A whole number, or <paramref name="def"/> when absent or not a whole number.</summary>
        public static long Long(Dictionary<string, object> d, string key, long def) {
            long n;
            return TryLong(Get(d, key), out n) ? n : def;
        }

        /// <summary>Only a JSON true is true.</summary>
        public static bool Bool(Dictionary<string, object> d, string key) {
            object v = Get(d, key);
            return v is bool && (bool)v;
        }

        /// <summary>The key is there with a value; a JSON null counts as absent.</summary>
        public static bool Has(Dictionary<string, object> d, string key) { return Get(d, key) != null; }

        public static bool TryLong(object v, out long n) {
            long? l = KJson.Long(v);
            n = l ?? 0;
            return l.HasValue;
        }
    }

    /// <summary>Hashes and random references of the network layer; the hashing is GameFs's.</summary>
    internal static class NetHash {
        public static string Sha256File(string path) { return GameFs.Sha256File(path); }
        public static string Sha1Hex(string text) { return GameFs.Sha1Hex(text); }
        public static string Hex(byte[] b) { return GameFs.Hex(b); }

        /// <summary>16 random bytes as 22 base64url characters (no padding): a file handle's token.</summary>
        public static string NewRef() { return FileHandles.NewToken(); }
    }

    /// <summary>
    /// Exactly <c>length</c> bytes of a file from <c>offset</c>, as a request body. The held form
    /// slices a stream its owner keeps open across chunks and never disposes it (HttpClient
    /// disposes request content after each send); the path form opens the file at send time,
    /// sharing read, write and delete. Progress reports the bytes of this slice sent so far.
    /// </summary>
    internal sealed class FileSliceContent : HttpContent {
        private readonly Stream _held;
        private readonly string _path;
        private readonly long _offset, _length;
        private readonly Action<long> _progress;

        public FileSliceContent(Stream held, long offset, long length, Action<long> progress) {
            if (held == null) throw new ArgumentNullException("held");
            _held = held; _offset = offset; _length = length; _progress = progress;
        }

        public FileSliceContent(string path, long offset, long length, Action<long> progress) {
            if (path == null) throw new ArgumentNullException("path");
            _path = path; _offset = offset; _length = length; _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context) {
            if (_held != null) {
                // One slice at a time reads the shared stream, so its position is ours until done.
                await CopyAsync(_held, stream).ConfigureAwait(false);
                return;
            }
            using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16, true))
                await CopyAsync(fs, stream).ConfigureAwait(false);
        }

        private async Task CopyAsync(Stream src, Stream dst) {
            src.Position = _offset;
            byte[] buf = new byte[(int)Math.Min(1 << 16, Math.Max(1, _length))];
            long done = 0;
            while (done < _length) {
                int n = await src.ReadAsync(buf, 0, (int)Math.Min(buf.Length, _length - done)).ConfigureAwait(false);
                // A file that shrank under the upload cannot fill the declared length.
                if (n <= 0) throw new IOException("file ended inside the slice");
                await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                done += n;
                if (_progress != null) _progress(done);
            }
        }

        protected override bool TryComputeLength(out long length) {
            length = _length;
            return true;
        }
    }
}
