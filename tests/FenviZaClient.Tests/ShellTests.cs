using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace FenviZa.Client.Tests
{
    public class ShellTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "shelltests-" + Guid.NewGuid().ToString("N"));

        public ShellTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // ---------------- command line ----------------

        [Fact]
        public void DevSwitchesAreHonouredInDevAndConsumedAsIgnoredInRelease()
        {
            string[] args = { "--root", "ui", "--page=app/x.html", "--api=http://127.0.0.1:9/", "--devtools", "--lang", " EN ", "--size", "1280*800" };

            Options dev = Options.Parse(args, true);
            Assert.Empty(dev.Errors);
            Assert.Equal("ui", dev.Root);
            Assert.Equal("app/x.html", dev.Page);
            Assert.Equal("http://127.0.0.1:9", dev.Api);
            Assert.True(dev.DevTools);

            Options rel = Options.Parse(args, false);
            // The values of ignored switches are consumed with them, so nothing is left over as an error.
            Assert.Empty(rel.Errors);
            Assert.Equal(new[] { "--root", "--page", "--api", "--devtools" }, rel.Ignored.ToArray());
            Assert.Null(rel.Root);
            Assert.Null(rel.Api);
            Assert.False(rel.DevTools);
            // --lang and --size hold in both builds.
            Assert.Equal("en", rel.Lang);
            Assert.Equal(1280, rel.Width);
            Assert.Equal(800, rel.Height);
        }

        [Theory]
        [InlineData("--api=ftp://127.0.0.1/")]
        [InlineData("--api=http://127.0.0.1/?x=1")]
        [InlineData("--api=http://127.0.0.1/#f")]
        [InlineData("--api=http://u:p@127.0.0.1/")]
        [InlineData("--lang=de")]
        [InlineData("--size=199x150")]
        [InlineData("--size=1280x800x2")]
        [InlineData("--wait=-1")]
        [InlineData("--settle=x")]
        [InlineData("--bogus")]
        [InlineData("stray")]
        [InlineData("--shot")]
        public void BadArgumentsAreReported(string arg)
        {
            Options o = Options.Parse(new[] { arg }, true);
            Assert.Single(o.Errors);
        }

        [Theory]
        [InlineData("1280x800", 1280, 800)]
        [InlineData(" 1280X800 ", 1280, 800)]
        [InlineData("1280,800", 1280, 800)]
        [InlineData("200x150", 200, 150)]
        [InlineData("7680x4320", 7680, 4320)]
        [InlineData("7681x4320", 0, 0)]
        [InlineData("200x149", 0, 0)]
        [InlineData("1280", 0, 0)]
        public void SizeParsesWithinBounds(string s, int w, int h)
        {
            int pw, ph;
            bool ok = Options.TryParseSize(s, out pw, out ph);
            Assert.Equal(w > 0, ok);
            if (ok) { Assert.Equal(w, pw); Assert.Equal(h, ph); }
        }

        // ---------------- --shot ----------------

        [Fact]
        public void ShotChecksArgumentsRootAndPageBeforeAnyWindow()
        {
            string root = Path.Combine(_dir, "ui");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "index.html"), "<!doctype html>");
            string png = Path.Combine(_dir, "a.png");

            Assert.Equal(ShotRunner.ExitBadArgs, Shot("--shot", png, "--size", "10x10", "--root", root));
            Assert.Equal(ShotRunner.ExitNotFound, Shot("--shot", png, "--root", Path.Combine(_dir, "none")));
            Assert.Equal(ShotRunner.ExitNotFound, Shot("--shot", png, "--root", root, "--page", "missing.html"));
            // An output folder that cannot be made (a file stands in its place) is a bad --shot path.
            string blocked = Path.Combine(root, "index.html", "a.png");
            Assert.Equal(ShotRunner.ExitBadArgs, Shot("--shot", blocked, "--root", root));
        }

        static int Shot(params string[] args)
        {
            return ShotRunner.Run(Options.Parse(args, true));
        }

        // ---------------- PNG head ----------------

        [Fact]
        public void ValidHeadIsRead()
        {
            PngInfo p = PngInfo.Read(new MemoryStream(Png(640, 480, 8, 6)));
            Assert.Equal(640, p.Width);
            Assert.Equal(480, p.Height);
            Assert.True(p.Alpha);
            Assert.False(p.Interlaced);
        }

        [Theory]
        [InlineData("signature")]
        [InlineData("length")]
        [InlineData("type")]
        [InlineData("zero width")]
        [InlineData("huge height")]
        [InlineData("rgb depth 4")]
        [InlineData("indexed depth 16")]
        [InlineData("colour type 5")]
        [InlineData("compression")]
        [InlineData("filter")]
        [InlineData("interlace 2")]
        [InlineData("crc")]
        [InlineData("short")]
        public void BrokenHeadIsRefused(string fault)
        {
            byte[] b;
            switch (fault)
            {
                case "zero width": b = Png(0, 10, 8, 6); break;
                case "huge height": b = Png(10, 0x80000000u, 8, 6); break;
                case "rgb depth 4": b = Png(10, 10, 4, 2); break;
                case "indexed depth 16": b = Png(10, 10, 16, 3); break;
                case "colour type 5": b = Png(10, 10, 8, 5); break;
                case "compression": b = Png(10, 10, 8, 6, compression: 1); break;
                case "filter": b = Png(10, 10, 8, 6, filter: 1); break;
                case "interlace 2": b = Png(10, 10, 8, 6, interlace: 2); break;
                default:
                    b = Png(10, 10, 8, 6);
                    if (fault == "signature") b[1] = (byte)'Q';
                    if (fault == "length") b[11] = 12;
                    if (fault == "type") b[12] = (byte)'i';
                    if (fault == "crc") b[32] ^= 1;
                    if (fault == "short") Array.Resize(ref b, 32);
                    break;
            }
            Assert.Null(PngInfo.Read(new MemoryStream(b)));
        }

        [Fact]
        public void TransparencyCountsOnlyBeforeImageDataAndWithinTheScanBudget()
        {
            byte[] head = Png(10, 10, 8, 3);
            Assert.True(PngInfo.Read(new MemoryStream(Concat(head, Chunk("PLTE", 3), Chunk("tRNS", 1)))).HasTrns);
            Assert.False(PngInfo.Read(new MemoryStream(Concat(head, Chunk("IDAT", 4), Chunk("tRNS", 1)))).HasTrns);
            // A skipped chunk that crosses the 1 MiB budget ends the scan before a later tRNS.
            Assert.False(PngInfo.Read(new MemoryStream(Concat(head, Chunk("zTXt", 1024 * 1024), Chunk("tRNS", 1)))).HasTrns);
            // Types 4 and 6 carry alpha already; their tRNS is never looked for.
            Assert.False(PngInfo.Read(new MemoryStream(Concat(Png(10, 10, 8, 6), Chunk("tRNS", 1)))).HasTrns);
        }

        [Theory]
        [InlineData(4086, 4086, true)]
        [InlineData(4096, 4096, false)]
        [InlineData(8192, 1, true)]
        [InlineData(8193, 1, false)]
        public void DecodeGateHoldsTheSharedCeilings(int w, int h, bool fits)
        {
            byte[] png = Png((uint)w, (uint)h, 8, 6);
            // Callers elsewhere pass the ceilings as longs.
            Assert.Equal(fits, PngInfo.Read(new MemoryStream(png)).Fits(8192L, 16700000L));
            if (fits) Assert.NotNull(PngInfo.ReadForDecode(new MemoryStream(png)));
            else Assert.Equal("too_large", Assert.Throws<BridgeError>(() => PngInfo.ReadForDecode(new MemoryStream(png))).Code);
        }

        // The 33-byte head: signature, IHDR with a correct CRC.
        static byte[] Png(uint w, uint h, byte depth, byte colourType, byte compression = 0, byte filter = 0, byte interlace = 0)
        {
            var data = new List<byte>();
            data.AddRange(BE(w));
            data.AddRange(BE(h));
            data.AddRange(new[] { depth, colourType, compression, filter, interlace });
            return Concat(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, Chunk("IHDR", data.ToArray()));
        }

        static byte[] Chunk(string type, int length) { return Chunk(type, new byte[length]); }

        static byte[] Chunk(string type, byte[] data)
        {
            byte[] td = Concat(Encoding.ASCII.GetBytes(type), data);
            return Concat(BE((uint)data.Length), td, BE(Crc(td)));
        }

        static byte[] BE(uint v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        static uint Crc(byte[] b)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte x in b)
            {
                c ^= x;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFFu;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (byte[] p in parts) all.AddRange(p);
            return all.ToArray();
        }
    }
}
