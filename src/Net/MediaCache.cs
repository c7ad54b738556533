/*
 * Keeps validated PNG images on disk, one directory per job, with each image stored under the hex
 * file key that FileKey derives from its "name:v" key. An entry is a .png, an optional -t.png
 * poster and a .json metadata record. Put reads the header, decodes the whole image and checks the
 * two sizes agree, then builds a poster for large images and an alpha bounding box. Under the lock
 * it then swaps the files into place. Get rebuilds the ref from the metadata and touches the .json
 * write time, which Sweep uses as the last-use stamp when it evicts the oldest entries to stay
 * under Budget.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace FenviZa.Client.Net {
    /// <summary>
    /// The image proxy's on-disk cache.
    ///
    /// Each entry is fully validated before it is written: the signature is read by
    /// PngInfo.ReadForDecode, the pixels are decoded, and the claimed dimensions must match the
    /// decoded pixels exactly. A payload that merely begins with the PNG magic bytes but does
    /// not decode at the claimed dimensions never becomes a servable path.
    /// </summary>
    internal sealed class MediaCache : IMediaCache {
        /// <summary>
        /// Longest side a poster may have; images wider or taller than this get a -t.png scaled to
        /// fit inside a ThumbSide square.
        /// </summary>
        public const int ThumbSide = 512;
        /// <summary>
        /// Default eviction ceiling, summed over every file under the media root across all jobs.
        /// </summary>
        public const long BudgetBytes = 1024L * 1024 * 1024; // 1 GiB
        /// <summary>
        /// Used by MediaModule to check the name argument: one ASCII letter or digit, then up to 80
        /// letters, digits, dots, underscores or dashes, then .png, so at most 1+80+4 = 85
        /// characters, matching the Str bounds there.
        /// </summary>
        public const string NamePattern = @"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.png$";
        /// <summary>
        /// Version argument: 1 to 20 decimal digits, matching the Str length bounds in MediaModule.
        /// </summary>
        public const string VPattern = @"^[0-9]{1,20}$";

        /// <summary>
        /// Guards metadata reads, the file swaps in Put, _lastSweep and the whole of Sweep, so an
        /// eviction cannot run between Put's file replacements.
        /// </summary>
        private readonly object _gate = new object();
        private readonly ShellContext _ctx;
        /// <summary>
        /// Start time of the last sweep that SweepSoon claimed; MinValue makes the first Put sweep.
        /// </summary>
        private DateTime _lastSweep = DateTime.MinValue;
        /// <summary>
        /// Byte ceiling for Sweep; any value other than BudgetBytes makes SweepSoon skip its
        /// 60-second throttle and sweep after every Put.
        /// </summary>
        internal long Budget = BudgetBytes;

        public MediaCache(ShellContext ctx) { _ctx = ctx; }

        /// <summary>The on-disk file key for a "name:v" key.</summary>
        public static string FileKey(string key) { return NetHash.Sha1Hex(key); }

        /// <summary>
        /// Only 32 lowercase hex characters are accepted as a job id, so the id is one plain
        /// directory name under the media root; the directory is created on demand, so even a Get
        /// for an unseen job leaves an empty directory.
        /// </summary>
        private string JobDir(string jobId) {
            if (jobId == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", jobId)) throw BridgeError.BadArgs("jobId");
            string dir = _ctx.Paths.Under(_ctx.Paths.Media, jobId);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Returns null on a miss or on metadata that fails ReadMeta's checks. A hit resets the
        /// .json write time to now, which is the recency Sweep sorts by; if that touch fails, the
        /// hit is still returned.
        /// </summary>
        public MediaRef Get(string jobId, string key) {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("key");
            string dir = JobDir(jobId);
            string fk = FileKey(key);
            lock (_gate) {
                MediaRef hit = ReadMeta(dir, jobId, fk);
                if (hit != null) {
                    try { File.SetLastWriteTimeUtc(Path.Combine(dir, fk + ".json"), DateTime.UtcNow); } catch {}
                }
                return hit;
            }
        }

        /// <summary>Validate and store a decoded PNG. <paramref name="pngPath"/> is a temp file.</summary>
        public MediaRef Put(string jobId, string key, string pngPath) {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("key");
            if (string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath)) throw new BridgeError("not_found");
            string dir = JobDir(jobId);
            string fk = FileKey(key);
            // 8388608 bytes is 8 MiB, the same limit MediaModule applies to the downloaded body;
            // the size is taken from disk before any parsing.
            long fileLen = new FileInfo(pngPath).Length;
            if (fileLen > 8388608L) throw new BridgeError("too_large");

            PngInfo sig;
            // ReadForDecode yields the header's width, height and alpha flag; a null result is
            // turned into io_error below.
            using (FileStream fs = new FileStream(pngPath, FileMode.Open, FileAccess.Read, FileShare.Read)) sig = PngInfo.ReadForDecode(fs);
            if (sig == null) throw new BridgeError("io_error");

            string final = Path.Combine(dir, fk + ".png");
            string posterPath = Path.Combine(dir, fk + "-t.png");
            string meta = Path.Combine(dir, fk + ".json");

            int[] bounds = null;
            // Only images wider or taller than ThumbSide get a poster; e.g. 2000x300 gets one,
            // 512x512 does not.
            bool poster = sig.Width > ThumbSide || sig.Height > ThumbSide;
            // The poster is first saved to a dot-prefixed temp name in the job directory, so
            // nothing is written under its final name until Replace runs.
            string posterTmp = poster ? Path.Combine(dir, "." + NetHash.NewRef() + ".tmp") : null;
            try {
                using (Bitmap bmp = Decode(pngPath)) {
                    // Decode redraws into a 32bpp ARGB bitmap, so this compares the decoded
                    // frame's size with the header's; a BridgeError thrown here goes to the first
                    // catch, which deletes the temp poster and rethrows it unchanged.
                    if (bmp.Width != sig.Width || bmp.Height != sig.Height) throw new BridgeError("io_error");
                    if (poster) {
                        using (Bitmap th = Thumbnail(bmp, ThumbSide)) {
                            th.Save(posterTmp, System.Drawing.Imaging.ImageFormat.Png);
                            // For postered images the alpha box is found on the small poster and
                            // scaled up instead of scanning the full image; e.g. box [10,20,30,40]
                            // on a 512x256 poster of a 2048x1024 image becomes [40,80,120,160].
                            if (sig.Alpha) bounds = Scale(AlphaBox(th), th.Width, th.Height, sig.Width, sig.Height);
                        }
                    } else if (sig.Alpha) bounds = AlphaBox(bmp);
                }
            } catch (BridgeError) { TryDelete(posterTmp); throw; }
            catch (Exception ex) { TryDelete(posterTmp); Log.Warn("media: image could not be decoded ({0})", ex.GetType().Name); throw new BridgeError("io_error"); }

            // Decoding runs outside the lock; only the swaps take it. The order is image, then
            // poster, then metadata, so ReadMeta, which needs the .json, only finds a new record
            // after its image files are in place.
            lock (_gate) {
                string staged = Path.Combine(dir, "." + NetHash.NewRef() + ".tmp");
                // The caller's temp file is copied, not moved, so the caller keeps ownership and
                // deletes it itself.
                File.Copy(pngPath, staged, true);
                Replace(staged, final);
                // A replaced entry that no longer needs a poster loses any old -t.png, so no stale
                // poster stays beside the new image.
                if (poster) Replace(posterTmp, posterPath); else TryDelete(posterPath);
                Dictionary<string, object> m = new Dictionary<string, object> {
                    { "w", sig.Width }, { "h", sig.Height }, { "alpha", sig.Alpha }, { "bounds", bounds }, { "poster", poster }
                };
                string metaTmp = Path.Combine(dir, "." + NetHash.NewRef() + ".tmp");
                // UTF-8 without a byte-order mark.
                File.WriteAllText(metaTmp, NetJson.Serialize(m), new System.Text.UTF8Encoding(false));
                Replace(metaTmp, meta);
            }
            // Runs after the lock is released, because SweepSoon takes it again; a failed sweep is
            // only logged, so Put still returns its ref.
            SweepSoon();
            return Ref(jobId, fk, sig.Width, sig.Height, sig.Alpha, bounds, poster);
        }

        /// <summary>
        /// Builds the served URLs from the job id and file key; the poster URL is set only when
        /// poster is true.
        /// </summary>
        private static MediaRef Ref(string jobId, string fk, int w, int h, bool alpha, int[] bounds, bool poster) {
            return new MediaRef {
                Src = "https://cache.fenviza.example/" + jobId + "/" + fk + ".png",
                Poster = poster ? "https://cache.fenviza.example/" + jobId + "/" + fk + "-t.png" : null,
                W = w, H = h, Alpha = alpha, Bounds = bounds
            };
        }

        /// <summary>
        /// Rebuilds a MediaRef from the .json alone without re-decoding the PNG. A missing file,
        /// unparseable JSON, a size outside 1..8192, a promised poster that is absent or a bad
        /// bounds entry all give a miss instead of an error. A bounds value that is not a
        /// four-element array is read as no bounds.
        /// </summary>
        private MediaRef ReadMeta(string dir, string jobId, string fk) {
            string png = Path.Combine(dir, fk + ".png");
            string meta = Path.Combine(dir, fk + ".json");
            if (!File.Exists(png) || !File.Exists(meta)) return null;
            Dictionary<string, object> m = NetJson.ParseObject(AtomicFile.ReadAllText(meta));
            if (m == null) return null;
            long w = NetJson.Long(m, "w", 0), h = NetJson.Long(m, "h", 0);
            // Stored sizes are accepted only within 1..8192 per side; anything else reads as a
            // miss.
            if (w < 1 || h < 1 || w > 8192 || h > 8192) return null;
            bool poster = NetJson.Bool(m, "poster");
            if (poster && !File.Exists(Path.Combine(dir, fk + "-t.png"))) return null;
            int[] bounds = null;
            object b;
            if (m.TryGetValue("bounds", out b)) {
                object[] arr = b as object[];
                // Exactly four entries or none — never a partial rectangle.
                if (arr != null && arr.Length == 4) {
                    bounds = new int[4];
                    for (int i = 0; i < 4; i++) {
                        long v;
                        // Each entry must be a whole number within 0..8192; one bad entry voids
                        // the whole hit, not just the bounds.
                        if (!NetJson.TryLong(arr[i], out v) || v < 0 || v > 8192) return null;
                        bounds[i] = (int)v;
                    }
                }
            }
            return Ref(jobId, fk, (int)w, (int)h, NetJson.Bool(m, "alpha"), bounds, poster);
        }

        // ---------------- image work ----------------

        private static Bitmap Decode(string path) {
            // Decodes from an in-memory copy so the file handle is closed before GDI+ touches the
            // data; validateImageData true makes GDI+ check the data while loading. The image is
            // drawn with SourceCopy onto a fresh 32bpp ARGB bitmap, so alpha is copied rather than
            // blended, and the result does not depend on the stream disposed here.
            byte[] all = File.ReadAllBytes(path);
            using (MemoryStream ms = new MemoryStream(all))
                using (Image img = Image.FromStream(ms, false, true)) {
                    Bitmap copy = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(copy)) {
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
                    }
                    return copy;
                }
        }

        private static Bitmap Thumbnail(Bitmap src, int side) {
            // Uniform factor that fits the image inside a side x side square; e.g. 2000x500 with
            // side 512 gives k = 0.256 and a 512x128 thumbnail, and each side is at least 1 pixel.
            double k = Math.Min(side / (double)src.Width, side / (double)src.Height);
            int w = Math.Max(1, (int)Math.Round(src.Width * k)), h = Math.Max(1, (int)Math.Round(src.Height * k));
            Bitmap dst = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dst)) {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // TileFlipXY keeps edge pixels from smearing outward.
                using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes()) {
                    ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
                }
            }
            return dst;
        }

        /// <summary>Tight alpha bounding box [x,y,w,h], or null when nothing is visible.</summary>
        public static int[] AlphaBox(Bitmap b) {
            // A pixel counts as visible when its alpha byte exceeds 8, so near-transparent fringe
            // pixels are ignored. Rows are copied one at a time via the stride, and in 32bpp ARGB
            // memory order alpha is the fourth byte of each pixel, at x*4+3.
            Rectangle rect = new Rectangle(0, 0, b.Width, b.Height);
            System.Drawing.Imaging.BitmapData d = b.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try {
                int stride = d.Stride;
                // Absolute value because a bottom-up bitmap reports a negative stride.
                byte[] row = new byte[Math.Abs(stride)];
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                for (int y = 0; y < b.Height; y++) {
                    Marshal.Copy(IntPtr.Add(d.Scan0, y * stride), row, 0, row.Length);
                    for (int x = 0; x < b.Width; x++) {
                        if (row[x * 4 + 3] > 8) {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
                if (maxX < 0) return null;
                // Width and height are inclusive spans; e.g. visible columns 3..7 give x = 3 and w
                // = 5.
                return new[] { minX, minY, maxX - minX + 1, maxY - minY + 1 };
            } finally { b.UnlockBits(d); }
        }

        /// <summary>Scale a box on the poster canvas to the full image, rounding outward.</summary>
        public static int[] Scale(int[] box, int w, int h, int W, int H) {
            // Floors the start and ceils the end so the scaled box never cuts into the visible
            // area; the result is clamped to the full image and stays at least 1 pixel wide and
            // tall.
            if (box == null) return null;
            int x = (int)Math.Floor(box[0] * (double)W / w), y = (int)Math.Floor(box[1] * (double)H / h);
            int x2 = (int)Math.Ceiling((box[0] + box[2]) * (double)W / w), y2 = (int)Math.Ceiling((box[1] + box[3]) * (double)H / h);
            x = Math.Max(0, Math.Min(x, W - 1)); y = Math.Max(0, Math.Min(y, H - 1));
            x2 = Math.Max(x + 1, Math.Min(x2, W)); y2 = Math.Max(y + 1, Math.Min(y2, H));
            return new[] { x, y, x2 - x, y2 - y };
        }

        /// <summary>
        /// Deletes and then moves, because File.Move fails when the destination exists. On IO or
        /// access errors it retries up to eight times, waiting 30, 60, ... 240 ms (1080 ms in all);
        /// after the last try it deletes the temp file and throws io_error.
        /// </summary>
        private static void Replace(string tmp, string dest) {
            // Another worker may be reading the destination; retry instead of racing it.
            for (int i = 0; i < 8; i++) {
                try {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                    return;
                } catch (IOException) { Thread.Sleep(30 * (i + 1)); }
                catch (UnauthorizedAccessException) { Thread.Sleep(30 * (i + 1)); }
            }
            TryDelete(tmp);
            throw new BridgeError("io_error");
        }

        private static void TryDelete(string p) { if (p == null) return; try { if (File.Exists(p)) File.Delete(p); } catch {} }

        // ---------------- LRU sweep ----------------

        private void SweepSoon() {
            lock (_gate) {
                // Limits sweeps to one per 60 seconds while Budget has its default. _lastSweep is
                // claimed inside the lock, so concurrent Puts in the same window do not both
                // sweep.
                if ((DateTime.UtcNow - _lastSweep).TotalSeconds < 60 && Budget == BudgetBytes) return;
                _lastSweep = DateTime.UtcNow;
            }
            try { Sweep(); } catch (Exception ex) { Log.Warn("media: budget sweep failed: {0}", ex.GetType().Name); }
        }

        /// <summary>Evict least-recently-used cache entries until the budget holds.</summary>
        public long Sweep() {
            // Holds the lock for the whole scan and eviction, so Get and Put's swaps wait. Every
            // file under the media root counts toward the total, temp files included, but only
            // .json files are eviction candidates. Candidates are sorted by write time, oldest
            // first, and each removes its .png, -t.png and .json until the total fits. Returns the
            // bytes freed, or 0 when already within budget.
            lock (_gate) {
                string root = _ctx.Paths.Media;
                List<KeyValuePair<DateTime, string>> metas = new List<KeyValuePair<DateTime, string>>();
                long total = 0;
                foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
                    try {
                        FileInfo fi = new FileInfo(f);
                        total += fi.Length;
                        if (fi.Extension == ".json") metas.Add(new KeyValuePair<DateTime, string>(fi.LastWriteTimeUtc, f));
                    } catch {}
                }
                if (total <= Budget) return 0;
                metas.Sort(delegate(KeyValuePair<DateTime, string> a, KeyValuePair<DateTime, string> b) { return a.Key.CompareTo(b.Key); });
                long freed = 0;
                foreach (KeyValuePair<DateTime, string> e in metas) {
                    if (total <= Budget) break;
                    // Drops the 5-character ".json" suffix to find the sibling files.
                    string png = e.Value.Substring(0, e.Value.Length - 5) + ".png";
                    string poster = e.Value.Substring(0, e.Value.Length - 5) + "-t.png";
                    foreach (string c in new[] { png, poster, e.Value }) {
                        try {
                            // Files that are gone or cannot be deleted are skipped and do not
                            // count as freed.
                            if (!File.Exists(c)) continue;
                            long len = new FileInfo(c).Length;
                            File.Delete(c);
                            total -= len; freed += len;
                        } catch {}
                    }
                }
                Log.Write("media: budget sweep freed {0} byte(s)", freed);
                return freed;
            }
        }
    }
}
