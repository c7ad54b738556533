/*
 * Persists named JSON documents as files. JsonStore maps a fixed list of store names to paths
 * under either the machine root or the user root, serializes access per path with an in-process
 * lock, and hands the I/O to AtomicFile. AtomicFile writes through a uniquely named sibling temp
 * file that is then swapped into place. Reads allow other handles to write or delete at the same
 * time, and return null when the file or its folder is missing. The per-path locks cover only this
 * process; contention from other processes is left to AtomicFile's retry loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace FenviZa.Client
{
    /// <summary>Crash-consistent file replace. Write to a same-filesystem sibling temp file, flush it to
    /// disk, then one atomic Replace. A hard kill can strand the temp file but never leaves the
    /// destination half-written or absent. Locked file (an editor, antivirus): brief bounded retries.</summary>
    internal static class AtomicFile
    {
        public static void WriteAllText(string path, string text)
        {
            // No byte-order mark is written, and null text is stored as an empty file.
            WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text ?? ""));
        }

        public static void WriteAllBytes(string path, byte[] data)
        {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            Directory.CreateDirectory(dir);
            // For example, games.json gets a temp named .games.json.<12 hex chars>.tmp in the same
            // folder, so the rename never crosses volumes.
            string tmp = Path.Combine(dir, "." + Path.GetFileName(full) + "."
                + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
            try
            {
                // CreateNew throws if that name already exists, so a collision never writes into
                // another writer's temp file.
                using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush(true);                                      // bytes on disk before the rename
                }
                Exception last = null;
                for (int i = 0; i < 8; i++)                              // bounded retries over file locks
                {
                    try
                    {
                        // Replace swaps over an existing file without keeping a backup. Move
                        // covers the first write, when no destination exists yet.
                        if (File.Exists(full)) File.Replace(tmp, full, null, true);
                        else File.Move(tmp, full);
                        return;
                    }
                    catch (IOException ex) { last = ex; }
                    catch (UnauthorizedAccessException ex) { last = ex; }
                    // The wait grows linearly: 25, 50, ... 200 ms. That is 900 ms in total across
                    // the eight attempts.
                    Thread.Sleep(25 * (i + 1));
                }
                throw new IOException("could not replace " + Path.GetFileName(full), last);
            }
            finally
            {
                // Runs on every exit path. After a successful swap the temp is already gone, and
                // delete errors are swallowed so they cannot replace the exception in flight.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        public static string ReadAllText(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true))
                    return sr.ReadToEnd();
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
    }

    /// <summary>Per-file lock over the two stores: machine-wide files under the root, per-user files
    /// under the user root.</summary>
    internal sealed class JsonStore : IStore
    {
        /// <summary>
        /// Names are matched case-sensitively by Array.IndexOf, so only these exact spellings
        /// resolve.
        /// </summary>
        public static readonly string[] MachineFiles = { "state", "games" };
        public static readonly string[] UserFiles = { "installs", "modlog", "sources", "jobs-cache", "works" };

        private readonly IPaths _paths;
        /// <summary>
        /// Holds one lock object per resolved path, keyed case-insensitively. Entries are added but
        /// never removed.
        /// </summary>
        private readonly Dictionary<string, object> _locks =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public JsonStore(IPaths paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            _paths = paths;
        }

        public string Read(string file)
        {
            string path = PathOf(file);
            // Because Read takes the same lock as Write, a read never overlaps a replace made by
            // this process.
            lock (LockFor(path)) return AtomicFile.ReadAllText(path);
        }

        public void Write(string file, string json)
        {
            if (json == null) throw new ArgumentNullException("json");
            string path = PathOf(file);
            lock (LockFor(path)) AtomicFile.WriteAllText(path, json);
        }

        public string PathOf(string file)
        {
            if (file != null && Array.IndexOf(MachineFiles, file) >= 0)
                return _paths.Under(_paths.Root, file + ".json");
            if (file != null && Array.IndexOf(UserFiles, file) >= 0)
                return _paths.Under(_paths.UserRoot, file + ".json");
            // Null and unlisted names fail here, before any lock is taken or file is touched.
            throw new ArgumentException("unknown store file: " + file);
        }

        private object LockFor(string path)
        {
            // Guarding the dictionary means two threads asking for the same new path receive the
            // same lock object.
            lock (_locks)
            {
                object o;
                if (!_locks.TryGetValue(path, out o))
                {
                    o = new object();
                    _locks[path] = o;
                }
                return o;
            }
        }
    }
}
