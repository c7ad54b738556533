using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;

namespace FenviZa.Client
{
    // A ZIP opened for reading, validated before anything touches disk.
    //
    // The central directory is scanned first for encryption flags,
    // compression methods and the entry count; ZipArchive then supplies
    // names, lengths and compressed sizes, and the limits are checked on
    // those.
    //
    // Entry names are decoded as UTF-8 with GBK then OEM fallback, and are
    // normalized to '\'-separated relative paths. ReadAllBytes / ExtractEntry
    // read through the entry's own ZipArchiveEntry rather than reopening the
    // entry by name.
    public sealed class SafeZipArchive : IDisposable
    {
        // A fixed root used only to normalize entry names in Validate.
        private const string ProbeRoot = @"C:\wtm-safezip";

        private readonly Stream _stream;
        private readonly bool _ownsStream;
        private readonly ZipArchive _zip;
        private readonly SafeZipLimits _limits;
        private readonly List<SafeZipEntry> _entries = new List<SafeZipEntry>();
        private readonly Dictionary<string, SafeZipEntry> _byPath =
            new Dictionary<string, SafeZipEntry>(StringComparer.OrdinalIgnoreCase);
        private long _declaredTotal;
        private long _declaredCompressed;
        private long _readTotal;
        private bool _disposed;

        internal SafeZipArchive(Stream stream, bool ownsStream, SafeZipLimits limits)
        {
            _stream = stream;
            _ownsStream = ownsStream;
            _limits = limits;
            try
            {
                // The scan bounds the entry count before ZipArchive builds its entry list. It
                // moves the stream position, hence the reset to 0.
                ZipCentralDirectory cd = ZipCentralDirectory.Scan(stream, limits.MaxEntries);
                stream.Position = 0;
                try
                {
                    // leaveOpen is true: the stream's lifetime is governed by _ownsStream in
                    // DisposeCore, not by ZipArchive.
                    _zip = new ZipArchive(stream, ZipArchiveMode.Read, true,
                                          SafeZip.NameEncoding);
                }
                // Reader failures are reported as "corrupt".
                catch (InvalidDataException) { throw SafeZip.Bad("corrupt"); }
                catch (EndOfStreamException) { throw SafeZip.Bad("corrupt"); }
                catch (NotSupportedException) { throw SafeZip.Bad("corrupt"); }

                ReadOnlyCollection<ZipArchiveEntry> zes;
                try { zes = _zip.Entries; }
                catch (InvalidDataException) { throw SafeZip.Bad("corrupt"); }
                catch (EndOfStreamException) { throw SafeZip.Bad("corrupt"); }
                catch (NotSupportedException) { throw SafeZip.Bad("corrupt"); }
                // An invalid entry name is reported as a name problem.
                catch (ArgumentException) { throw SafeZip.Bad("bad_name"); }

                // Validate pairs cd.Flags[i] and cd.Methods[i] with zes[i] by position, so the
                // counts must agree.
                if (zes.Count != cd.Count) throw SafeZip.Bad("corrupt");
                Validate(zes, cd);
            }
            catch
            {
                // Any failure, including OverflowException from the size totals, disposes the
                // archive (and the stream when owned) before rethrowing.
                DisposeCore();
                throw;
            }
        }

        public SafeZipLimits Limits { get { return _limits; } }
        /// <summary>
        /// Read-only view; callers cannot add or remove entries.
        /// </summary>
        public IList<SafeZipEntry> Entries { get { return _entries.AsReadOnly(); } }

        // Sum of declared uncompressed sizes; what extraction writes.
        public long DeclaredTotalBytes { get { return _declaredTotal; } }
        public long DeclaredCompressedBytes { get { return _declaredCompressed; } }
        public long ReadBytes { get { return _readTotal; } }

        public SafeZipEntry Find(string relPath)
        {
            if (string.IsNullOrEmpty(relPath)) return null;
            SafeZipEntry e;
            // Example: "Mod/Data/" looks up "Mod\Data", case-insensitively.
            return _byPath.TryGetValue(
                relPath.Replace('/', '\\').TrimEnd('\\'), out e) ? e : null;
        }

        // The single top-level folder not listed in ignoreTop, or null when
        // there is none or more than one. A file that is not ignored and
        // sits directly in the root also gives null.
        public string SingleTopDir(params string[] ignoreTop)
        {
            string top = null;
            foreach (SafeZipEntry e in _entries)
            {
                // Example: "mod\a.txt" and "mod\b\c.txt" give "mod"; a root file "readme.txt"
                // makes it null unless "readme.txt" is in ignoreTop.
                int sep = e.Path.IndexOf('\\');
                string t = sep < 0 ? e.Path : e.Path.Substring(0, sep);
                if (ignoreTop != null && Contains(ignoreTop, t)) continue;
                if (sep < 0 && !e.IsDirectory) return null;
                if (top == null) top = t;
                else if (!string.Equals(top, t, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return top;
        }

        // Read from the entry's own ZipArchiveEntry, not by reopening the
        // entry name. The returned stream counts bytes against the limits.
        public Stream OpenRead(SafeZipEntry entry)
        {
            CheckOwn(entry);
            // Directories read as empty.
            if (entry.IsDirectory) return new MemoryStream(new byte[0], false);
            Stream inner;
            try
            {
                inner = entry.Z.Open();
            }
            catch (InvalidDataException) { throw SafeZip.Bad("corrupt", entry.RawName); }
            catch (EndOfStreamException) { throw SafeZip.Bad("corrupt", entry.RawName); }
            catch (NotSupportedException) { throw SafeZip.Bad("method", entry.RawName); }
            return new CountingStream(this, entry, inner);
        }

        // Whole content in memory, never more than maxBytes.
        public byte[] ReadAllBytes(SafeZipEntry entry, long maxBytes)
        {
            CheckOwn(entry);
            // Capped at int.MaxValue because the result is a single byte array.
            if (maxBytes < 0 || maxBytes > int.MaxValue)
                throw new ArgumentOutOfRangeException("maxBytes");
            if (entry.Length > maxBytes) throw TooLarge(entry);
            var buf = new byte[entry.Length];
            using (Stream s = OpenRead(entry))
            {
                int got = 0;
                while (got < buf.Length)
                {
                    int n = s.Read(buf, got, buf.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                // This extra read drives the counting stream past the declared length. It either
                // hits end of data and runs the size check, or yields a surplus byte that OnRead
                // rejects as size_mismatch.
                byte[] one = new byte[1];
                s.Read(one, 0, 1);
                if (got != buf.Length) throw SafeZip.Bad("size_mismatch", entry.RawName);
            }
            return buf;
        }

        public void ExtractEntry(SafeZipEntry entry, string destFile)
        {
            CheckOwn(entry);
            if (entry.IsDirectory)
                throw new ArgumentException("entry is a directory", "entry");
            string full = SafePath.Under(destFile);
            // Set only once CreateNew has succeeded, so a failure deletes only a file this call
            // created. An existing file at destFile makes CreateNew fail and stays untouched.
            bool opened = false;
            try
            {
                using (Stream src = OpenRead(entry))
                using (var dst = new FileStream(full, FileMode.CreateNew,
                                                FileAccess.Write, FileShare.None,
                                                81920))
                {
                    opened = true;
                    Copy(src, dst);
                }
            }
            catch
            {
                if (opened) TryDeleteFile(full);
                throw;
            }
        }

        // Extract everything under targetRoot. onlyUnder, when set, names one
        // top-level folder of the archive: only entries below it are
        // extracted, with that folder dropped from their paths. Parent
        // directories are created one level at a time; a path through a file
        // or a reparse point is rejected.
        // Leaves no partial tree behind on failure.
        public IList<string> ExtractTo(string targetRoot, string onlyUnder = null)
        {
            string root = SafePath.Under(targetRoot);
            // onlyUnder must be a single segment so the prefix strip below removes exactly one
            // level.
            if (onlyUnder != null &&
                (onlyUnder.IndexOf('/') >= 0 || onlyUnder.IndexOf('\\') >= 0 ||
                 !SafePath.IsSafeSegment(onlyUnder)))
                throw new ArgumentException("onlyUnder must be one safe path segment",
                                            "onlyUnder");

            var files = new List<string>();
            var newDirs = new List<string>();   // ancestors, root included if made
            var known = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Ancestors of root created here are recorded too, so a failed extraction removes
                // them as well.
                EnsureRoot(root, newDirs);
                foreach (SafeZipEntry e in _entries)
                {
                    string rel = e.Path;
                    if (onlyUnder != null)
                    {
                        int sep = rel.IndexOf('\\');
                        string top = sep < 0 ? rel : rel.Substring(0, sep);
                        // The top folder's own entry (sep < 0) has nothing left after stripping,
                        // so it is skipped.
                        if (!string.Equals(top, onlyUnder, StringComparison.OrdinalIgnoreCase) ||
                            sep < 0)
                            continue;
                        rel = rel.Substring(sep + 1);
                    }
                    string target = SafePath.Under(root, rel);
                    if (e.IsDirectory) EnsureDir(root, target, newDirs, known);
                    else
                    {
                        EnsureDir(root, Path.GetDirectoryName(target), newDirs, known);
                        // CreateNew refuses to overwrite. Its constructor throws before files.Add,
                        // so a pre-existing file is never deleted by cleanup.
                        using (Stream src = OpenRead(e))
                        using (var dst = new FileStream(target, FileMode.CreateNew,
                                                        FileAccess.Write, FileShare.None,
                                                        81920))
                        {
                            // Recorded before copying so a partially written file is removed if
                            // Copy fails.
                            files.Add(target);
                            Copy(src, dst);
                        }
                    }
                }
                return files.AsReadOnly();
            }
            catch (InvalidDataException)
            {
                // Any InvalidDataException not already mapped while reading is reported as
                // corrupt, after the same cleanup.
                Cleanup(files, newDirs);
                throw SafeZip.Bad("corrupt");
            }
            catch
            {
                Cleanup(files, newDirs);
                throw;
            }
        }

        public void Dispose() { DisposeCore(); }

        // ---- validation ----------------------------------------------------

        private void Validate(ReadOnlyCollection<ZipArchiveEntry> zes, ZipCentralDirectory cd)
        {
            var seenFiles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var seenDirs = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // ProbeRoot has 14 chars, so the relative path starts at index 15.
            int probeLen = ProbeRoot.Length + 1;   // root + '\'

            for (int i = 0; i < zes.Count; i++)
            {
                ZipArchiveEntry z = zes[i];
                string name = z.FullName ?? "";

                // Bit 0 of the flags marks encryption; only stored (0) and
                // deflate (8) are supported.
                if ((cd.Flags[i] & 1) != 0) throw SafeZip.Bad("encrypted", name);
                if (cd.Methods[i] != 0 && cd.Methods[i] != 8)
                    throw SafeZip.Bad("method", name);

                string full;
                try { full = SafePath.Under(ProbeRoot, name); }
                catch (BridgeError) { throw SafeZip.Bad("bad_name", name); }
                // Strip the probe root and its separator, leaving the
                // relative path; a name that resolves to the root itself
                // is refused.
                if (full.Length <= probeLen) throw SafeZip.Bad("bad_name", name);
                string relPath = full.Substring(probeLen);

                bool isDir = name.EndsWith("/", StringComparison.Ordinal) ||
                             name.EndsWith("\\", StringComparison.Ordinal);
                // These are declared values; the actual decoded size is checked again as
                // CountingStream reads.
                long raw = z.Length, compressed = z.CompressedLength;
                if (raw < 0 || compressed < 0) throw SafeZip.Bad("corrupt", name);
                // A name ending in a separator is a directory and must declare no data.
                if (isDir && raw != 0) throw SafeZip.Bad("dir_with_data", name);
                if (raw > _limits.MaxFileBytes)
                    throw SafeZip.Bad("max_file_bytes", name);

                var e = new SafeZipEntry();
                e.Path = relPath;
                int cut = relPath.LastIndexOf('\\');
                e.Name = cut < 0 ? relPath : relPath.Substring(cut + 1);
                e.RawName = name;
                e.IsDirectory = isDir;
                e.Length = raw;
                e.CompressedLength = compressed;
                e.Index = i;
                e.Z = z;
                e.Owner = this;

                if (isDir)
                {
                    seenDirs[relPath] = true;
                    // A directory may appear more than once; keep whichever
                    // arrived first (a duplicate directory is harmless).
                    if (!_byPath.ContainsKey(relPath)) _byPath[relPath] = e;
                }
                else
                {
                    // Duplicates are an error, never a silent overwrite: a
                    // later entry must not replace the declared one.
                    if (seenFiles.ContainsKey(relPath))
                        throw SafeZip.Bad("duplicate", name);
                    seenFiles[relPath] = true;
                    _byPath[relPath] = e;
                }
                // Every ancestor of an entry is a directory, even without
                // its own entry.
                int sep = relPath.IndexOf('\\');
                while (sep > 0)
                {
                    seenDirs[relPath.Substring(0, sep)] = true;
                    sep = relPath.IndexOf('\\', sep + 1);
                }
                // checked: a sum past long.MaxValue throws OverflowException rather than wrapping
                // to a small value that would pass the limits below.
                _declaredTotal = checked(_declaredTotal + raw);
                _declaredCompressed = checked(_declaredCompressed + compressed);
                _entries.Add(e);
            }

            // A path that is both a file and a directory cannot be extracted both ways. Example:
            // file "a" and entry "a\b.txt". Comparison is case-insensitive, so "A" and "a\b.txt"
            // conflict too.
            foreach (string f in seenFiles.Keys)
                if (seenDirs.ContainsKey(f))
                    throw SafeZip.Bad("file_dir_conflict", f);
            // Totals are checked only after every entry, once both sums are complete.
            if (_declaredTotal > _limits.MaxTotalBytes) throw SafeZip.Bad("max_total_bytes");
            if (RatioExceeded(_declaredTotal)) throw SafeZip.Bad("max_ratio");
        }

        // raw > ratio * compressed, once the total reaches the minimum size
        // the ratio check applies to.
        private bool RatioExceeded(long total)
        {
            // Example: MaxRatio 100 and 2,000 compressed bytes give a cap of 200,000. A total of
            // 250,000 exceeds it, but only once the total also reaches RatioMinTotalBytes.
            return total >= _limits.RatioMinTotalBytes && total > RatioCap();
        }

        // ratio * compressed, saturated at long.MaxValue instead of throwing
        // on overflow.
        private long RatioCap()
        {
            try { return checked(_limits.MaxRatio * _declaredCompressed); }
            catch (OverflowException) { return long.MaxValue; }
        }

        internal void OnRead(SafeZipEntry e, long entryRead, int n)
        {
            // _readTotal accumulates across every read through this archive, so reading an entry
            // twice counts it twice.
            _readTotal += n;
            // Thrown inside Read, before the surplus chunk reaches the caller or is written
            // anywhere.
            if (entryRead > e.Length) throw SafeZip.Bad("size_mismatch", e.RawName);
            if (entryRead > _limits.MaxFileBytes)
                throw SafeZip.Bad("max_file_bytes", e.RawName);
            if (_readTotal > _limits.MaxTotalBytes) throw SafeZip.Bad("max_total_bytes", e.RawName);
            // At read time the ratio compares bytes actually produced against the declared
            // compressed total.
            if (RatioExceeded(_readTotal)) throw SafeZip.Bad("max_ratio", e.RawName);
        }

        private void CheckOwn(SafeZipEntry entry)
        {
            // The disposed check comes first, so a disposed archive throws ObjectDisposedException
            // even for a null entry.
            if (_disposed) throw new ObjectDisposedException("SafeZipArchive");
            if (entry == null) throw new ArgumentNullException("entry");
            if (!ReferenceEquals(entry.Owner, this))
                throw new ArgumentException("entry belongs to another archive", "entry");
        }

        private static BridgeError TooLarge(SafeZipEntry e)
        {
            var err = new BridgeError("too_large", null);
            err.Data["reason"] = "max_bytes";
            // Printable keeps the echo terminal-clean.
            err.Data["entry"] = SafeZip.Printable(e.RawName);
            return err;
        }

        // ---- extraction housekeeping --------------------------------------

        private static bool Contains(string[] list, string s)
        {
            foreach (string x in list)
                if (string.Equals(x, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void Copy(Stream src, Stream dst)
        {
            var buf = new byte[81920];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
                dst.Write(buf, 0, n);
        }

        private static void EnsureRoot(string root, List<string> dirs)
        {
            if (Directory.Exists(root)) return;
            if (File.Exists(root)) throw new IOException("target root is a file");
            // Collects root and each missing ancestor up to the first existing directory. Example:
            // root C:\a\b\c with only C:\a existing records C:\a\b, then C:\a\b\c.
            var stack = new List<string>();
            for (string d = root; !string.IsNullOrEmpty(d) && !Directory.Exists(d);
                 d = Path.GetDirectoryName(d))
                stack.Add(d);
            Directory.CreateDirectory(root);
            // Added top down so Cleanup, walking backwards, removes the deepest first.
            for (int i = stack.Count - 1; i >= 0; i--) dirs.Add(stack[i]);
        }

        // Creates dir and every missing ancestor below root, top down,
        // recording each directory it made.
        private static void EnsureDir(string root, string dir,
                                      List<string> dirs, Dictionary<string, bool> known)
        {
            // dir must be root or lie under it, since the remainder is cut off at root.Length;
            // root itself is handled by EnsureRoot.
            if (string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)) return;
            if (known.ContainsKey(dir)) return;
            string rest = dir.Substring(root.Length).TrimStart('\\');
            string cur = root;
            foreach (string seg in rest.Split('\\'))
            {
                cur = cur.EndsWith("\\", StringComparison.Ordinal) ? cur + seg : cur + "\\" + seg;
                // known holds every directory already checked or created in this extraction, so
                // each is examined once.
                if (known.ContainsKey(cur)) continue;
                if (Directory.Exists(cur))
                {
                    // An existing directory that is a reparse point (a
                    // junction or symlink) could lead out of the target,
                    // so it is refused.
                    if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                        throw new BridgeError("forbidden_path", null);
                }
                else
                {
                    if (File.Exists(cur))
                        throw new IOException("a file is in the way: " + seg);
                    Directory.CreateDirectory(cur);
                    // Only directories made here go into dirs; pre-existing ones are never removed
                    // by Cleanup.
                    dirs.Add(cur);
                }
                known[cur] = true;
            }
        }

        private static void Cleanup(List<string> files, List<string> dirs)
        {
            // Files go first, newest first, so their directories are empty by the time they are
            // removed.
            for (int i = files.Count - 1; i >= 0; i--) TryDeleteFile(files[i]);
            for (int i = dirs.Count - 1; i >= 0; i--)
            {
                // Non-recursive: a directory still holding anything not written here stays. Errors
                // are swallowed so the original exception is the one rethrown.
                try { Directory.Delete(dirs[i], false); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static void TryDeleteFile(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void DisposeCore()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            // _zip is null when construction failed before it was created.
            if (_zip != null) _zip.Dispose();
            if (_ownsStream && _stream != null) _stream.Dispose();
        }

        // Bytes are counted as they really flow, not entry.Length: a decoder
        // that yields more than the header claimed still hits the global
        // limits, and a short read at EOF is caught by the size check.
        private sealed class CountingStream : Stream
        {
            private readonly SafeZipArchive _owner;
            private readonly SafeZipEntry _entry;
            private readonly Stream _inner;
            private long _read;
            private bool _eofChecked;

            public CountingStream(SafeZipArchive owner, SafeZipEntry entry, Stream inner)
            {
                _owner = owner; _entry = entry; _inner = inner;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            /// <summary>
            /// Reports the declared length, not a measured one.
            /// </summary>
            public override long Length { get { return _entry.Length; } }
            public override long Position { get { return _read; } set { throw new NotSupportedException(); } }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n;
                // Decoding errors surface while reading; map them the same
                // way OpenRead does.
                try { n = _inner.Read(buffer, offset, count); }
                catch (InvalidDataException) { throw SafeZip.Bad("corrupt", _entry.RawName); }
                catch (EndOfStreamException) { throw SafeZip.Bad("corrupt", _entry.RawName); }
                if (n > 0)
                {
                    _read += n;
                    // Checked after every chunk, so limits apply to bytes actually produced.
                    _owner.OnRead(_entry, _read, n);
                }
                else if (count > 0 && !_eofChecked)
                {
                    // Runs once, on the first 0 returned for a nonzero count; a zero-count read
                    // returns 0 without meaning end of data.
                    _eofChecked = true;
                    if (_read != _entry.Length)
                        throw SafeZip.Bad("size_mismatch", _entry.RawName);
                }
                return n;
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                // Disposing the wrapper disposes the entry stream too.
                if (disposing) _inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
