using System;
using System.IO;

namespace FenviZa.Client
{
    // What a PNG promises before anyone decodes a single pixel: only the 33-byte head read
    // and the vouched ancillary chunks are ever touched, and every failed condition is null.
    public sealed class PngInfo
    {
        // The shared ceilings.
        public const int MaxSide = 8192;
        /// <summary>
        /// 4096 x 4096 = 16,777,216 exceeds this, so a square image tops out near 4086 per side
        /// even though MaxSide allows 8192.
        /// </summary>
        public const long MaxPixels = 16700000L;
        public const long MaxBytes = 8L * 1024 * 1024;
        // The chunk-scan budget: the scan hard-stops once ancillary chunks it has skipped
        // cross this, so a crafted PNG with a giant pre-IDAT chunk reads at most this much.
        private const long TrnsScanBudget = 1024L * 1024;
        // IHDR is followed by these small ancillary chunks in every normal file; ignoring
        // them turned a tRNS-bearing paletted PNG into an opaque read.
        private const int TrnsScanChunks = 64;

        // The eight PNG signature bytes.
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Read at most the head plus the vouched ancillary chunks - never IDAT. A
        /// non-seekable stream is consumed, so callers needing the bytes again pass a second
        /// handle.</summary>
        public static PngInfo Read(Stream s)
        {
            if (s == null) throw new ArgumentNullException("s");
            // 33 bytes = 8 signature + 4 length + 4 type + 13 IHDR data + 4 CRC.
            byte[] head = new byte[33];
            if (ReadUpTo(s, head, 0, head.Length) != head.Length) return null;
            if (!HasSignature(head)) return null;
            // The first chunk must declare a 13-byte body and carry the IHDR type.
            if (BE32(head, 8) != 13 || head[12] != 73 || head[13] != 72 || head[14] != 68 || head[15] != 82) return null;
            uint w = BE32(head, 16);
            uint h = BE32(head, 20);
            // Values past 2^31-1 are refused here, before the int casts below.
            if (w < 1 || h < 1 || w > int.MaxValue || h > int.MaxValue) return null; // no sign flip on the int cast
            int depth = head[24];
            int ct = head[25];
            // Compression and filter methods must be 0, interlace 0 or 1.
            if (!ValidDepth(ct, depth) || head[26] != 0 || head[27] != 0 || head[28] > 1) return null;
            // The CRC covers type and data, 17 bytes from offset 12, and is stored at offset 29.
            if (Crc(head, 12, 17) != BE32(head, 29)) return null;

            PngInfo info = new PngInfo();
            info.Width = (int)w;
            info.Height = (int)h;
            info.BitDepth = depth;
            info.ColorType = ct;
            info.Interlaced = head[28] == 1;
            // Only gray, rgb and indexed images can carry tRNS; types 4 and 6 already have alpha
            // and skip the scan.
            if (ct == 0 || ct == 2 || ct == 3) info.HasTrns = ScanForTrns(s);
            return info;
        }

        /// <summary>Read and refuse anything over the shared ceilings - the conversion and preview
        /// paths' gate before any decode.</summary>
        public static PngInfo ReadForDecode(Stream s)
        {
            PngInfo info = Read(s);
            // A null result (not a valid PNG) passes through; only a valid head over the ceilings
            // throws.
            if (info != null && !info.Fits(MaxSide, MaxPixels)) throw new BridgeError("too_large", null);
            return info;
        }

        public static PngInfo ReadFile(string path)
        {
            // FileShare.Read lets other readers keep the file open during the header read.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
                return Read(fs);
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int BitDepth { get; private set; }
        // 0 gray, 2 rgb, 3 indexed, 4 gray+alpha, 6 rgba
        public int ColorType { get; private set; }
        public bool Interlaced { get; private set; }
        public bool HasTrns { get; private set; }
        public bool Alpha { get { return ColorType == 4 || ColorType == 6 || HasTrns; } }
        /// <summary>
        /// The long cast avoids int overflow: 50000 x 50000 is 2.5 billion.
        /// </summary>
        public long Pixels { get { return (long)Width * Height; } }

        private PngInfo() { }

        /// <summary>Size check against the shared ceilings - the conversion path's gate when the
        /// source is a file rather than a head read.</summary>
        public bool Fits(long maxSide, long maxPixels)
        {
            return Width <= maxSide && Height <= maxSide && Pixels <= maxPixels;
        }

        # region PNG parsing

        private static readonly uint[] CrcTable = MakeCrcTable();

        /// 8-byte signature, nothing more.
        public static bool HasSignature(byte[] head)
        {
            if (head == null || head.Length < Signature.Length) return false;
            for (int i = 0; i < Signature.Length; i++) if (head[i] != Signature[i]) return false;
            return true;
        }

        // Colour type / bit depth rules from the PNG spec.
        private static bool ValidDepth(int ct, int d)
        {
            switch (ct)
            {
                case 0: return d == 1 || d == 2 || d == 4 || d == 8 || d == 16; // gray
                case 3: return d == 1 || d == 2 || d == 4 || d == 8;            // indexed
                case 2: case 4: case 6: return d == 8 || d == 16;               // rgb / +alpha / rgba
                default: return false;
            }
        }

        // Ancillary chunks IHDR may be followed by, before the first IDAT: up to 64 of them
        // and 1 MiB. tRNS wins as soon as it appears; IDAT, IEND,
        // a short read, an oversized length or an exhausted budget all answer false.
        private static bool ScanForTrns(Stream s)
        {
            byte[] hdr = new byte[8];
            long skipped = 0;
            for (int i = 0; i < TrnsScanChunks; i++)
            {
                // The stream sits just after IHDR's CRC, so each pass reads one chunk's length and
                // type.
                if (ReadUpTo(s, hdr, 0, 8) != 8) return false;
                uint len = BE32(hdr, 0);
                if (len > int.MaxValue) return false;
                string type = new string(new[] { (char)hdr[4], (char)hdr[5], (char)hdr[6], (char)hdr[7] });
                if (type == "tRNS") return true;
                if (type == "IDAT" || type == "IEND") return false;
                // Data plus its 4-byte CRC; the 8-byte header is already consumed.
                long next = len + 4L;
                skipped += next;
                // Checked before skipping, so the chunk that crosses the budget is never read:
                // with three 400 KiB chunks the scan stops at the third.
                if (skipped > TrnsScanBudget) return false;
                if (!Skip(s, next)) return false;
            }
            return false;
        }

        // Skip n bytes: a seek when the stream allows it, otherwise read-and-discard.
        private static bool Skip(Stream s, long n)
        {
            if (s.CanSeek)
            {
                // A seek past the end would not fail on its own, so a truncated file is caught
                // here.
                if (s.Position + n > s.Length) return false;
                s.Seek(n, SeekOrigin.Current);
                return true;
            }
            byte[] buf = new byte[4096];
            while (n > 0)
            {
                int r = s.Read(buf, 0, (int)Math.Min(buf.Length, n));
                if (r <= 0) return false;
                n -= r;
            }
            return true;
        }

        // Short reads happen on pipes, network streams and some embedded framings.
        private static int ReadUpTo(Stream s, byte[] buf, int off, int count)
        {
            int total = 0;
            while (total < count)
            {
                int r = s.Read(buf, off + total, count - total);
                if (r <= 0) break;
                total += r;
            }
            return total;
        }

        private static uint BE32(byte[] b, int i)
        {
            // Shifting b[i] by 24 can yield a negative int; the uint cast keeps the same bits.
            return (uint)((b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]);
        }

        private static uint Crc(byte[] b, int off, int len)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = off; i < off + len; i++) c = CrcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static uint[] MakeCrcTable()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // 0xEDB88320 is the reflected CRC-32 polynomial PNG uses; the table serves one
                // byte per lookup.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        # endregion
    }
}
