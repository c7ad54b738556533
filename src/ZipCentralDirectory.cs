/*
 * Before ZipArchive reads the archive, this pass collects each entry's general-purpose flags and
 * compression method straight from the central directory headers. It locates the end record in the
 * file tail, follows the ZIP64 locator when a field is at its maximum, and requires a single disk.
 * It then walks the headers from the declared offset and checks their count against the declared
 * total and maxEntries. Flags[i] and Methods[i] line up with the i-th header found. The stream
 * must be seekable and is left at an arbitrary position, so callers rewind it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviZa.Client
{
    // Minimal central directory scanner. It reads each entry's flags and
    // compression method and checks that the count matches the end record.
    //
    // The end of central directory record is searched for backwards from the
    // end of the file, within the largest possible archive comment. When the
    // end record holds ZIP64 markers, the ZIP64 locator and ZIP64 end record
    // supply the real values.
    internal sealed class ZipCentralDirectory
    {
        private const uint SigEocd = 0x06054b50;
        private const uint SigZip64Eocd = 0x06064b50;
        private const uint SigZip64Locator = 0x07064b50;
        private const uint SigCentral = 0x02014b50;
        /// <summary>
        /// The end record's fixed part is 22 bytes, and its comment length is a 16-bit field, so 22
        /// + 65535 bytes from the end always covers a record with any comment.
        /// </summary>
        private const int EocdSize = 22;
        private const int MaxComment = 65535;

        public readonly List<ushort> Flags = new List<ushort>();
        public readonly List<ushort> Methods = new List<ushort>();
        /// <summary>
        /// Count always equals Flags.Count and Methods.Count, because all three grow together in
        /// ScanCore.
        /// </summary>
        public int Count;  // entries found in the central directory

        public static ZipCentralDirectory Scan(Stream s, long maxEntries)
        {
            // A short read anywhere in the scan is reported as "corrupt"; other exceptions pass
            // through unchanged.
            try { return ScanCore(s, maxEntries); }
            catch (EndOfStreamException) { throw SafeZip.Bad("corrupt"); }
        }

        private static ZipCentralDirectory ScanCore(Stream s, long maxEntries)
        {
            long len = s.Length;
            if (len < EocdSize) throw SafeZip.Bad("corrupt");

            // For example, a 100-byte file gives a window of 100 bytes read from offset 0, while a
            // 1 MB file gives 65557 bytes read from len - 65557.
            int window = (int)Math.Min(len, EocdSize + MaxComment);
            var tail = new byte[window];
            s.Position = len - window;
            ReadFully(s, tail, 0, window);

            // Search backwards for the EOCD signature; the last one in the
            // file is used.
            int eocd = -1;
            // Starting at window - 22 keeps every field read below, up to eocd + 19, inside tail.
            for (int i = window - EocdSize; i >= 0; i--)
                if (U32(tail, i) == SigEocd) { eocd = i; break; }
            if (eocd < 0) throw SafeZip.Bad("corrupt");
            // This converts the match's offset within tail into an absolute file offset.
            long eocdAbs = len - window + eocd;

            ushort diskNumber = U16(tail, eocd + 4);
            ushort diskStart = U16(tail, eocd + 6);
            ulong localEntries = U16(tail, eocd + 8);
            ulong entries = U16(tail, eocd + 10);
            ulong cdSize = U32(tail, eocd + 12);
            ulong cdOffset = U32(tail, eocd + 16);

            // A 16-bit field at 0xffff or a 32-bit field at 0xffffffff means the real value lives
            // in the ZIP64 end record.
            bool needZip64 = diskNumber == 0xffff || diskStart == 0xffff ||
                localEntries == 0xffff || entries == 0xffff ||
                cdSize == 0xffffffff || cdOffset == 0xffffffff;
            // The 20-byte ZIP64 locator sits directly before the end record. Without it, the
            // values read above are kept and checked as they are.
            if (needZip64 && eocdAbs >= 20)
            {
                var loc = new byte[20];
                s.Position = eocdAbs - 20;
                ReadFully(s, loc, 0, 20);
                if (U32(loc, 0) == SigZip64Locator)
                {
                    ulong z64at = U64(loc, 8);
                    // 56 bytes of the ZIP64 end record are read, so its offset must leave that
                    // many bytes before end of file.
                    if (z64at > (ulong)(len - 56))
                        throw SafeZip.Bad("corrupt");
                    var z64 = new byte[56];
                    s.Position = (long)z64at;
                    ReadFully(s, z64, 0, 56);
                    if (U32(z64, 0) != SigZip64Eocd)
                        throw SafeZip.Bad("corrupt");
                    // Clamping keeps the value inside a ushort, and any nonzero value still fails
                    // the single-disk check below.
                    diskNumber = (ushort)Math.Min(U32(z64, 16), 0xffff);
                    diskStart = (ushort)Math.Min(U32(z64, 20), 0xffff);
                    localEntries = U64(z64, 24);
                    entries = U64(z64, 32);
                    cdSize = U64(z64, 40);
                    cdOffset = U64(z64, 48);
                    needZip64 = false;
                }
            }
            if (diskNumber != 0 || diskStart != 0 || localEntries != entries)
                throw SafeZip.Bad("corrupt");
            // This rejects an oversized declared count before any header is walked.
            if (entries > (ulong)maxEntries) throw SafeZip.Bad("max_entries");
            if (cdOffset > (ulong)len) throw SafeZip.Bad("corrupt");

            var zc = new ZipCentralDirectory();
            long pos = (long)cdOffset;
            var hdr = new byte[46];
            // The loop runs only while a 4-byte signature still fits before the end of the file.
            while (pos + 4 <= len)
            {
                // ReadUpTo, not ReadFully: anything without a central header
                // signature ends the scan, while a header cut short after its
                // signature is corrupt.
                s.Position = pos;
                int got = ReadUpTo(s, hdr, 0, 46);
                if (got < 4 || U32(hdr, 0) != SigCentral) break;
                if (got < 46) throw SafeZip.Bad("corrupt");
                // This is also checked per header, because the walk can find more headers than the
                // end record declared.
                if (zc.Count >= maxEntries) throw SafeZip.Bad("max_entries");
                zc.Flags.Add(U16(hdr, 8));
                zc.Methods.Add(U16(hdr, 10));
                zc.Count++;
                // Each header is 46 fixed bytes followed by the name, extra and comment lengths at
                // offsets 28, 30 and 32. A 10-byte name with nothing else moves pos forward by 56.
                pos += 46 + U16(hdr, 28) + U16(hdr, 30) + U16(hdr, 32);
            }
            if (zc.Count != (long)entries) throw SafeZip.Bad("corrupt");
            return zc;
        }

        private static void ReadFully(Stream s, byte[] buf, int off, int count)
        {
            // The EndOfStreamException thrown here is what Scan turns into "corrupt".
            if (ReadUpTo(s, buf, off, count) != count)
                throw new EndOfStreamException();
        }
        private static int ReadUpTo(Stream s, byte[] buf, int off, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, off + got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }
        /// <summary>
        /// ZIP fields are little-endian, so the low byte comes first.
        /// </summary>
        private static ushort U16(byte[] b, int i) { return (ushort)(b[i] | (b[i + 1] << 8)); }
        private static uint U32(byte[] b, int i)
        {
            return (uint)b[i] | ((uint)b[i + 1] << 8) |
                   ((uint)b[i + 2] << 16) | ((uint)b[i + 3] << 24);
        }
        private static ulong U64(byte[] b, int i)
        {
            return (ulong)U32(b, i) | ((ulong)U32(b, i + 4) << 32);
        }
    }
}
