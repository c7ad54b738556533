/*
 * Registers the media.image bridge call. The handler checks the job id, name and version arguments
 * and sign-in, then answers from MediaCache. On a miss it downloads the image, checks it is a PNG
 * within 8 MiB, writes it to a temp file in the job's media directory and passes it to
 * MediaCache.Put. Init must run before Register, since the handler uses the cache Init creates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Net {

    /// <summary>
    /// media.image, the image proxy: fetches a job's PNG by (name, v), validates it and serves
    /// it from the local cache.
    /// </summary>
    internal sealed class MediaModule : IBridgeModule {
        private ShellContext _ctx;
        private MediaCache _cache;
        private NetCore _core;

        public void Init(ShellContext ctx) {
            _ctx = ctx;
            _cache = new MediaCache(ctx);
            // Published under both the interface and the concrete type; both resolve to the same
            // instance.
            ctx.Provide<IMediaCache>(_cache);
            ctx.Provide<MediaCache>(_cache);
        }

        public void Register(IBridge bridge) {
            _core = _ctx.Get<NetCore>();
            bridge.Register("media.image", (RpcArgs a, CancellationToken ct) => {
                string jobId = a.JobId("jobId");
                string name = a.Str("name", 5, 85, MediaCache.NamePattern, false);
                string v = a.Str("v", 1, 20, MediaCache.VPattern, false);
                // Any argument beyond the three is rejected, before the sign-in check.
                a.NoExtra();
                if (!_core.SignedIn) throw new BridgeError("not_signed_in");
                return ImageAsync(jobId, name, v, ct);
            });
        }

        private async Task<object> ImageAsync(string jobId, string name, string v, CancellationToken ct) {
            // Name and version are joined with a colon; e.g. a.png at v 7 gives "a.png:7", so each
            // version is its own cache entry.
            string key = name + ":" + v;
            MediaRef hit = _cache.Get(jobId, key);
            if (hit == null) {
                NetCall c = new NetCall { Path = "/jobs/" + jobId + "/images/" + name, Query = NetCore.Q("v", v) };
                // The cap is one byte over 8 MiB, so a body exactly one byte too long gets
                // too_large from the check below, while anything longer already fails inside
                // FetchAsync as io_error.
                NetReply r = await _core.FetchAsync(c, 8388609L, ct).ConfigureAwait(false);
                if (r.Status == 404) throw new BridgeError("not_found");
                if (r.Status != 200) throw ServerErrors.From(r, "media.image", null);
                if (r.Body.Length > 8388608L) throw new BridgeError("too_large");
                // Signature and header are checked in memory first, so a non-PNG body never
                // reaches disk; Put repeats the full check on the file.
                if (!PngInfo.HasSignature(r.Body)) throw new BridgeError("io_error");
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(r.Body, false))
                    if (PngInfo.ReadForDecode(ms) == null) throw new BridgeError("io_error");
                string dir = _ctx.Paths.Under(_ctx.Paths.Media, jobId);
                System.IO.Directory.CreateDirectory(dir);
                // Dot-prefixed random temp name; the finally deletes it whether Put succeeded or
                // threw, since Put copies instead of moving.
                string tmp = System.IO.Path.Combine(dir, "." + NetHash.NewRef() + ".tmp");
                try {
                    System.IO.File.WriteAllBytes(tmp, r.Body);
                    hit = _cache.Put(jobId, key, tmp);
                } finally { try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch {} }
            }
            return ToResult(hit);
        }

        /// <summary>The media.image result: src, poster, decoded geometry and the bounds.</summary>
        public static Dictionary<string, object> ToResult(MediaRef m) {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["src"] = m.Src; r["poster"] = m.Poster;
            r["w"] = m.W; r["h"] = m.H; r["alpha"] = m.Alpha; r["bounds"] = m.Bounds;
            return r;
        }
    }
}
