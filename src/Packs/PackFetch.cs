/*
 * Fetches the pack index and opens streamed pack-file downloads through NetCore, which is resolved
 * from the shell context on each call. IndexAsync returns the status and a body capped at
 * SignedIndex.MaxEnvelopeBytes. OpenAsync returns a PackDownload whose body stream is opened only
 * when OpenBody is called and whose Dispose releases the underlying NetStream. Resumed downloads
 * request an open-ended byte range and report the server's Content-Range start and total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Net;

namespace FenviZa.Client.Packs
{
    /// <summary>One download exchange; the body is opened on demand.</summary>
    internal sealed class PackDownload : IDisposable
    {
        public int Status;
        public Func<Task<Stream>> OpenBody;
        public Action OnDispose;
        /// <summary>
        /// Both stay -1 unless a 206 reply carries a Content-Range that ParseContentRange accepts.
        /// </summary>
        public long RangeStart = -1, RangeTotal = -1;
        /// <summary>
        /// The callback is cleared before it runs, so repeated Dispose calls release the stream
        /// only once; its exceptions are swallowed.
        /// </summary>
        public void Dispose() { Action a = OnDispose; OnDispose = null; if (a != null) try { a(); } catch { } }
    }

    internal sealed class NetCorePackFetch : IPackFetch
    {
        public const string IndexPath = "/local/index";
        public const string FilesPrefix = "/local/files/";
        private readonly ShellContext _ctx;
        public NetCorePackFetch(ShellContext ctx) { _ctx = ctx; }

        public async Task<KeyValuePair<int, byte[]>> IndexAsync(CancellationToken ct)
        {
            NetCore net = _ctx.Get<NetCore>();
            NetCall c = new NetCall();
            c.Path = IndexPath;
            NetReply r = await net.FetchAsync(c, SignedIndex.MaxEnvelopeBytes, ct).ConfigureAwait(false);
            return new KeyValuePair<int, byte[]>(r.Status, r.Body);
        }

        public async Task<PackDownload> OpenAsync(string distPath, long from, CancellationToken ct)
        {
            NetCore net = _ctx.Get<NetCore>();
            NetCall c = new NetCall();
            c.Path = FilesPrefix + distPath;
            c.Timeout = TimeSpan.FromSeconds(60);
            // A from of 0 requests the whole file. A from of 500 sends "bytes=500-", formatted
            // with the invariant culture so the digits are plain.
            if (from > 0) c.Range = "bytes=" + from.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-";
            NetStream s = await net.SendStreamAsync(c, ct).ConfigureAwait(false);
            PackDownload d = new PackDownload();
            d.Status = s.Status;
            d.OnDispose = () => s.Dispose();
            if (s.Status == 206)
                ParseContentRange(NetCore.HeaderValue(s.Message, "Content-Range"), out d.RangeStart, out d.RangeTotal);
            if (s.Status == 401)
            {
                // Hand the 401 body to NetCore so its token verdicts are
                // tracked; bodies over 64 KiB are dropped.
                NetReply fake = new NetReply();
                fake.Status = 401;
                fake.TokenUsed = s.TokenUsed;
                try { fake.Body = await s.Message.Content.ReadAsByteArrayAsync().ConfigureAwait(false); }
                catch { fake.Body = new byte[0]; }
                if (fake.Body.Length > 65536) fake.Body = new byte[0];
                net.HandleUnauthorized(fake);
            }
            HttpResponseMessage m = s.Message;
            d.OpenBody = () => m.Content.ReadAsStreamAsync();
            return d;
        }

        private static void ParseContentRange(string v, out long start, out long total)
        {
            start = -1; total = -1;
            if (v == null) return;
            // Capping each number at 15 digits keeps long.Parse from overflowing. For example,
            // "bytes 500-999/1000" yields start 500 and total 1000, while a "*" total or any other
            // shape leaves both at -1. The end position is matched but not used.
            Match m = Regex.Match(v.Trim(), @"^bytes ([0-9]{1,15})-([0-9]{1,15})/([0-9]{1,15})$");
            if (!m.Success) return;
            start = long.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            total = long.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
