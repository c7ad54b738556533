/*
 * Opens zip archives for reading under size and count limits and reports refusals as exceptions
 * tagged with a reason string. Callers go through SafeZip.Open, which wraps a file or a seekable
 * stream in a SafeZipArchive along with a SafeZipLimits object, or a fresh default set when none
 * is passed. ExtractToDirectory opens, extracts and disposes in one call. Bad builds the refusal
 * exceptions, storing the reason and an escaped entry name in Data, and ReasonOf reads the reason
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FenviZa.Client
{
    public sealed class SafeZipLimits
    {
        public const long NestedJarMaxBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Each read returns a new instance, so a caller that changes the public fields of its copy
        /// does not alter the limits anyone else gets.
        /// </summary>
        public static SafeZipLimits Default { get { return new SafeZipLimits(); } }
        public long MaxEntries = 60000;
        public long MaxFileBytes = 512L * 1024 * 1024;
        public long MaxTotalBytes = 800L * 1024 * 1024;
        public long MaxRatio = 200;
        public long RatioMinTotalBytes = 16L * 1024 * 1024;
    }

    public sealed class SafeZipEntry
    {
        internal ZipArchiveEntry Z;
        internal SafeZipArchive Owner;
        // The entry's path, '/'-separated.
        public string Path { get; internal set; }
        public string Name { get; internal set; }
        public string RawName { get; internal set; }
        public bool IsDirectory { get; internal set; }
        // Central-directory sizes; valid before the entry is opened.
        public long Length { get; internal set; }
        public long CompressedLength { get; internal set; }
        public int Index { get; internal set; }
    }

    public static class SafeZip
    {
        public const string ReasonCorrupt = "corrupt";
        public const string ReasonBadName = "bad_name";
        public const string ReasonDuplicate = "duplicate";
        public const string ReasonFileDirConflict = "file_dir_conflict";
        public const string ReasonDirWithData = "dir_with_data";
        public const string ReasonEncrypted = "encrypted";
        public const string ReasonMethod = "method";
        public const string ReasonMaxEntries = "max_entries";
        public const string ReasonMaxFileBytes = "max_file_bytes";
        public const string ReasonMaxTotalBytes = "max_total_bytes";
        public const string ReasonMaxRatio = "max_ratio";
        public const string ReasonSizeMismatch = "size_mismatch";
        public const string ReasonMaxBytes = "max_bytes";

        public static Encoding NameEncoding { get { return ZipNameEncoding.Instance; } }

        // Opens `zipPath` for read with the given limits (the defaults when none are
        // given). When the archive is refused, the file is closed again.
        public static SafeZipArchive Open(string zipPath, SafeZipLimits limits = null)
        {
            if (string.IsNullOrEmpty(zipPath)) throw new ArgumentException("zipPath");
            // FileShare.Read lets other readers open the file but keeps writers out while the
            // archive holds it.
            FileStream fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            // Passing true hands the stream to the archive; if the constructor throws, nothing
            // else holds fs, so it is disposed here before the exception is rethrown.
            try { return new SafeZipArchive(fs, true, limits ?? new SafeZipLimits()); }
            catch { fs.Dispose(); throw; }
        }

        // Opens an already-open seekable read stream. When `leaveOpen` is false the
        // stream is disposed with the archive.
        public static SafeZipArchive Open(Stream stream, SafeZipLimits limits = null, bool leaveOpen = false)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (!stream.CanRead || !stream.CanSeek) throw new ArgumentException("stream must be readable and seekable", "stream");
            // The constructor's flag says whether the archive disposes the stream, which is the
            // inverse of leaveOpen.
            return new SafeZipArchive(stream, !leaveOpen, limits ?? new SafeZipLimits());
        }

        public static IList<string> ExtractToDirectory(string zipPath, string targetRoot, SafeZipLimits limits = null)
        {
            // The using block disposes the archive, and with it the file, whether extraction
            // returns or throws.
            using (SafeZipArchive a = Open(zipPath, limits))
                return a.ExtractTo(targetRoot, null);
        }

        // The SafeZip reason of a refusal, or null.
        public static string ReasonOf(Exception e)
        {
            if (e == null) return null;
            // The "as" cast gives null both for an exception with no "reason" entry and for one
            // whose value is not a string.
            return e.Data["reason"] as string;
        }

        internal static BridgeError Bad(string reason) { return Bad(reason, null); }

        internal static BridgeError Bad(string reason, string entry)
        {
            BridgeError e = new BridgeError("bad_archive", null);
            e.Data["reason"] = reason;
            // The name comes from the archive, so it is escaped and shortened before being stored.
            if (entry != null) e.Data["entry"] = Printable(entry);
            return e;
        }

        // A short, printable rendering: control characters are replaced by their \uXXXX
        // escapes and the text is cut off after 200 characters.
        internal static string Printable(string s)
        {
            if (s == null) return null;
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The length is checked before each character is added, and an escape adds six, so
                // the text can reach 205 characters. For example, at 199 a control character
                // brings it to 205, and "..." follows only if more input remains.
                if (b.Length >= 200) { b.Append("..."); break; }
                if (c < 32 || (c >= 127 && c <= 159)) { b.Append("\\u" + ((int)c).ToString("x4")); }
                else b.Append(c);
            }
            return b.ToString();
        }
    }
}
