using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// The <c>%LocalAppData%\WTM</c> layout, and the Deny set over it.
    /// <para>
    /// This is the single authority on where the client finds every file. It is
    /// handed its <c>root</c> and never reads the environment for <c>%LocalAppData%</c> itself.
    /// </para>
    /// </summary>
    public sealed class LocalPaths
    {
        /// <summary>Printable ASCII with no space, ≤ 80 characters.</summary>
        public const int MaxRootLength = 80;

        /// <summary>
        /// Reason codes returned by Unsupported; a null return from it means the root is usable.
        /// </summary>
        public const string TempRoot = "temp_root";
        public const string PathLong = "path_long";

        /// <summary>
        /// A probe folder is created before any promise and never holds a user record, so it is
        /// safe to remove on sight. Keeping one name shape lets a probe that was interrupted by
        /// the process dying be cleaned one boot later.
        /// </summary>
        public const string ProbePrefix = "_probe-";

        public const bool DefaultDenySandboxSecrets = false;

        /// <summary>
        /// Exactly 32 lowercase hex characters. Uppercase or any separator fails, so a job id is
        /// always a single path segment.
        /// </summary>
        private const string JobIdRx = "^[0-9a-f]{32}$";

        /// <summary>What is left readable: the engine, the data, kernel-home and the work folders.</summary>
        public static readonly string[] KeepReadable =
            { "runtime", "packs", "gamedata", "kernel-home", "work" };

        /// <summary>The completeness areas the UI reports.</summary>
        public static readonly string[] Areas =
            { "runtime", "packs", "gamedata", "work", "records", "total" };

        private readonly string _root;

        public LocalPaths(string root)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("LocalPaths: root is empty");
            // A relative root is resolved against the current directory once, here. Every property
            // below is built from this value.
            _root = SafePath.Under(Path.GetFullPath(root));
            DenySandboxSecrets = DefaultDenySandboxSecrets;
            DenyCatalogSource = DenyCatalog.Existing;
        }

        /// <summary>
        /// Adds <c>.sandbox-secrets</c> in <c>kernel-home</c> to <see cref="ExtraDenyEntries"/>
        /// when it exists; off by default.
        /// </summary>
        public bool DenySandboxSecrets { get; set; }

        /// <summary>
        /// The source of extra Deny targets. An injection point (a test supplies its own); by
        /// default <c>DenyCatalog.Existing</c>. A source that fails adds no entries.
        /// </summary>
        public Func<IList<string>> DenyCatalogSource { get; set; }

        public string Root { get { return _root; } }

        // ---- the single directory authority --------------------
        public string Local { get { return SafePath.Under(Root, "local"); } }
        public string RuntimeRoot { get { return SafePath.Under(Root, "runtime"); } }
        public string PacksRoot { get { return SafePath.Under(Root, "packs"); } }
        public string GameDataRoot { get { return SafePath.Under(Root, "gamedata"); } }
        public string KernelHome { get { return SafePath.Under(Root, "kernel-home"); } }
        public string WorkRoot { get { return SafePath.Under(Root, "work"); } }

        // ---- under local ------------------------------------------------------
        public string MachineFile { get { return SafePath.Under(Local, "machine.json"); } }
        public string PrefsFile { get { return SafePath.Under(Local, "prefs.json"); } }

        /// <summary>The last good cached index.</summary>
        public string IndexFile { get { return SafePath.Under(Local, "index.json"); } }

        public string InstalledFile { get { return SafePath.Under(Local, "installed.json"); } }
        public string DenyAppliedFile { get { return SafePath.Under(Local, "deny-applied.json"); } }
        public string JobsRoot { get { return SafePath.Under(Local, "jobs"); } }

        /// <summary>Download staging under <c>local\dl</c>.</summary>
        public string DownloadDir { get { return SafePath.Under(Local, "dl"); } }

        public string KTmpRoot { get { return SafePath.Under(Local, "ktmp"); } }
        /// <summary>
        /// Named "_probe" with no hyphen and placed under local, so IsProbeWork never matches it
        /// and probe cleanup never removes it.
        /// </summary>
        public string KTmpProbe { get { return SafePath.Under(Local, "ktmp", "_probe"); } }
        public string ProofDir { get { return SafePath.Under(Local, "proof"); } }
        public string CanaryFile { get { return SafePath.Under(Local, "proof", "canary.txt"); } }

        // ---- under kernel-home -----------------
        public string ConfigFile { get { return SafePath.Under(KernelHome, "config.toml"); } }

        /// <summary>The model catalog the kernel reads.</summary>
        public string CatalogFile { get { return SafePath.Under(KernelHome, "wtm-models.json"); } }

        /// <summary>
        /// The fake-login credential. Although it lives in kernel-home, it is
        /// always part of <see cref="DenyEntries"/>.
        /// </summary>
        public string FakeLogin { get { return SafePath.Under(KernelHome, "auth.json"); } }

        public string GeneratedImages { get { return SafePath.Under(KernelHome, "generated_images"); } }
        public string Sessions { get { return SafePath.Under(KernelHome, "sessions"); } }
        public string SandboxSecrets { get { return SafePath.Under(KernelHome, ".sandbox-secrets"); } }

        // ---- paths under a directory ------------------------------------------

        public string Runtime(string name, string version)
        {
            return SafePath.Under(RuntimeRoot, Seg(name, "name"), Seg(version, "version"));
        }

        public string Pack(string game, string version)
        {
            return SafePath.Under(PacksRoot, Seg(game, "game"), Seg(version, "version"));
        }

        /// <summary>The job-bound work folder the kernel navigates.</summary>
        public string Job(string jobId) { return SafePath.Under(WorkRoot, JobId(jobId)); }

        /// <summary>The private per-job record folder.</summary>
        public string JobPrivate(string jobId) { return SafePath.Under(JobsRoot, JobId(jobId)); }

        /// <summary>The per-job kernel temp folder.</summary>
        public string KTmp(string jobId) { return SafePath.Under(KTmpRoot, JobId(jobId)); }

        // ---- create the layout -----------------------------------------------

        /// <summary>Creates the per-job kernel temp folder under <c>local\</c>, refusing any reparse point on the way.</summary>
        public string EnsureKTmp(string jobId)
        {
            string dir = KTmp(jobId);
            EnsureUnder(Local, dir);
            return dir;
        }

        /// <summary>Pre-creates the generic-drive probe folder, so the kernel never creates one.</summary>
        public string EnsureKTmpProbe()
        {
            string dir = KTmpProbe;
            EnsureUnder(Local, dir);
            return dir;
        }

        /// <summary>
        /// Creates a fresh <c>work\_probe-xxxxxxxx</c> folder for a promise the kernel is to
        /// make under it. Nothing of the user's lives there, so it is safe to remove.
        /// </summary>
        public string NewProbeWork()
        {
            Directory.CreateDirectory(WorkRoot);
            // Checked after creation, so a work folder that is already a link is refused before
            // any probe is made inside it.
            RefuseReparse(WorkRoot);
            // Sixteen tries at 32 random bits each. If every name is taken, the loop ends in an
            // IOException.
            for (int i = 0; i < 16; i++)
            {
                // Four bytes give eight hex characters, as in "_probe-3fa0c91b", which is exactly
                // what IsProbeWork accepts. With a different byte count, DeleteProbeWork would
                // refuse the folders made here.
                string dir = SafePath.Under(WorkRoot, ProbePrefix + Hex(4));
                // Any existing entry under the name, including a link whose target is gone, is
                // skipped rather than reused.
                if (Directory.Exists(dir) || File.Exists(dir) || SafeTree.IsReparsePoint(dir)) continue;
                Directory.CreateDirectory(dir);
                return dir;
            }
            throw new IOException("LocalPaths: could not create a probe folder");
        }

        /// <summary>
        /// Removes a probe folder and nothing else. Refused for any folder that is not one — a
        /// bug here is a recursive delete one level above the user's files, so the check is the
        /// first thing done.
        /// </summary>
        public void DeleteProbeWork(string dir)
        {
            if (!IsProbeWork(dir)) throw new ArgumentException("LocalPaths: not a probe folder");
            try { SafeTree.Delete(dir); }
            catch (IOException)
            {
                // A probe carries no user records, so it is recorded for a later removal.
                try { SandboxJanitor.RecordPending(this, dir); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>
        /// Removes any probe folder an earlier boot left behind. A folder with this prefix is
        /// the kernel's scratch, never the user's; a folder that cannot be removed is
        /// left for the next boot rather than aborting this one.
        /// </summary>
        public int DeleteStaleProbeWork()
        {
            if (!Directory.Exists(WorkRoot)) return 0;
            int removed = 0;
            foreach (string child in Directory.EnumerateFileSystemEntries(WorkRoot))
            {
                // Entries that fail IsProbeWork, including every user folder, are never touched.
                if (!IsProbeWork(child)) continue;
                // The count covers only entries actually removed. A failure leaves that entry and
                // moves on to the next.
                try { SafeTree.Delete(child); removed++; }
                catch (IOException e) { Log.Warn("local-paths: stale probe folder not removed ({0})", e.GetType().Name); }
            }
            return removed;
        }

        /// <summary>True only for a folder directly under <c>work\</c> named as a probe folder.</summary>
        public bool IsProbeWork(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            string full;
            // GetFullPath collapses ".." segments, so a path that climbs back into work is judged
            // by where it lands. The trailing separator is trimmed so the name is not empty. A
            // path GetFullPath rejects is not a probe.
            try { full = Path.GetFullPath(dir).TrimEnd('\\'); }
            catch (Exception) { return false; }
            string parent = Path.GetDirectoryName(full);
            string name = Path.GetFileName(full);
            // Equality with WorkRoot, not a prefix test, limits this to direct children. A
            // probe-named folder deeper down fails.
            return parent != null
                && string.Equals(parent, WorkRoot, StringComparison.OrdinalIgnoreCase)
                && RpcArgs.FullMatch("^_probe-[0-9a-f]{8}$", name);
        }

        // ---- the Deny set --------------------------------------

        /// <summary>
        /// The entries the kernel may not read, enumerated from the layout — everything in
        /// <c>LocalAppData\WTM</c> except what must stay readable, plus the fake login. Every
        /// entry comes back, so a caller that cannot apply all of them applies none. A reparse
        /// point in the layout is denied but never followed.
        /// </summary>
        public IList<string> DenyEntries()
        {
            var list = new List<string>();
            // Without the root, only the fake login can be denied, and only if it exists.
            if (Directory.Exists(Root))
            {
                foreach (string child in Directory.EnumerateFileSystemEntries(Root))
                {
                    string name = Path.GetFileName(child);
                    // "local" is not in KeepReadable, so local\ and any unknown top-level entry,
                    // file or folder, are denied.
                    if (IsKeepReadable(name)) continue;
                    list.Add(SafePath.Under(Root, name));
                }
            }
            string login = FakeLogin;
            // The reparse test keeps a link in the set even when both Exists checks report false
            // for it.
            if (File.Exists(login) || Directory.Exists(login) || SafeTree.IsReparsePoint(login)) list.Add(login);
            // An ordinal sort makes the result independent of the order in which the file system
            // enumerates entries.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// Entries from <see cref="DenyCatalogSource"/> (and <c>.sandbox-secrets</c> when
        /// <see cref="DenySandboxSecrets"/> is on), normalized, without duplicates and capped at
        /// forty. Under <c>Root</c> only paths below kernel-home are kept; <c>Root</c> itself,
        /// its ancestors and the user's profile folders are dropped.
        /// </summary>
        public IList<string> ExtraDenyEntries()
        {
            var list = new List<string>();
            // Keys are case-insensitive, so "C:\A" and "c:\a" count once.
            var dup = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            IList<string> fromCatalog = null;
            // A throwing or null source gives no catalog entries, but .sandbox-secrets can still
            // be added.
            try { fromCatalog = DenyCatalogSource != null ? DenyCatalogSource() : null; }
            catch (Exception e) { Log.Warn("local-paths: deny catalog failed ({0})", e.GetType().Name); }
            var sources = new List<string>();
            if (fromCatalog != null) sources.AddRange(fromCatalog);
            if (DenySandboxSecrets)
            {
                string s = SandboxSecrets;
                if (Directory.Exists(s) || File.Exists(s)) sources.Add(s);
            }
            // Bound the list.
            const int maxJobDeny = 40;
            string canon;
            foreach (string source in sources)
            {
                // The cap counts accepted entries only and is checked before each source.
                // .sandbox-secrets comes last, so it is the one dropped when the catalog alone
                // fills forty.
                if (list.Count >= maxJobDeny) break;
                canon = Normalize(source);
                if (canon == null || dup.ContainsKey(canon)) continue;
                // under Root only kernel-home passes.
                if (canon.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase) && !IsUnderKernelHome(canon)) continue;
                if (string.Equals(canon, Root, StringComparison.OrdinalIgnoreCase)) continue;
                if (Root.StartsWith(canon + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                // Only an exact match is dropped; a folder inside the profile still passes.
                if (IsUserBase(canon)) continue;
                dup[canon] = true;
                list.Add(canon);
            }
            return list;
        }

        /// <summary>True when <paramref name="p"/> (an NTFS-absolute path) is below kernel-home.</summary>
        private bool IsUnderKernelHome(string p)
        {
            return p.StartsWith(KernelHome + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUserBase(string p)
        {
            var bases = new[]
            {
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
            };
            foreach (var s in bases)
            {
                string d;
                // DoNotVerify returns the path even when the folder does not exist. A folder that
                // cannot be looked up is skipped.
                try { d = Environment.GetFolderPath(s, Environment.SpecialFolderOption.DoNotVerify); }
                catch (Exception) { continue; }
                if (!string.IsNullOrEmpty(d) && string.Equals(p, d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>True when <paramref name="name"/> is one of <see cref="KeepReadable"/>.</summary>
        public static bool IsKeepReadable(string name)
        {
            foreach (string keep in KeepReadable)
            {
                if (string.Equals(keep, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the layout: <c>local\</c> with an owner-only ACL and its subfolders, refusing a
        /// reparse point in any of its directories — the record folder is the user's, so a join
        /// inside it is never followed into a file the client did not write — and
        /// then the readable top-level folders.
        /// </summary>
        public void EnsureLayout()
        {
            Directory.CreateDirectory(Root);
            string local = Local;
            // Checked before Exists, because a link to a folder would pass the Exists test.
            if (SafeTree.IsReparsePoint(local)) throw new IOException("LocalPaths: local\\ is a reparse point");
            if (!Directory.Exists(local))
            {
                if (File.Exists(local)) throw new IOException("LocalPaths: local\\ is a file");
                // The ACL is applied at creation, so the folder never exists with inherited
                // access.
                Directory.CreateDirectory(local, PrivateDirSecurity());
            }
            // A folder that already existed is brought to owner-only access as well.
            if (!AclGuard.IsPrivate(local)) AclGuard.ProtectPrivate(local);
            foreach (string dir in new[] { JobsRoot, DownloadDir, KTmpRoot, KTmpProbe, ProofDir })
                EnsureUnder(local, dir);
            foreach (string dir in new[] { RuntimeRoot, PacksRoot, GameDataRoot, KernelHome, WorkRoot })
            {
                // Refused before CreateDirectory, which accepts an existing link to a folder
                // without complaint.
                RefuseReparse(dir);
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>An ACL with no inheritance that gives full control to SYSTEM and the current user only.</summary>
        public static DirectorySecurity PrivateDirSecurity()
        {
            var security = new DirectorySecurity();
            // Turns off inheritance and discards inherited rules, so only the two rules added
            // below remain.
            security.SetAccessRuleProtection(true, false);
            // Subfolders and files created inside receive the same two rules.
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                AclGuard.User,
                FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }

        /// <summary>Creates each folder from <paramref name="parent"/> down to <paramref name="dir"/>, refusing a reparse point on the way.</summary>
        private static void EnsureUnder(string parent, string dir)
        {
            // The trailing separator rejects a sibling such as local2 and also a dir equal to
            // parent. The parent itself is not checked here.
            if (!dir.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("LocalPaths: not below its parent");
            var chain = new List<string>();
            // Walks up to just below parent. For example, local\ktmp\_probe gives
            // [local\ktmp\_probe, local\ktmp], which is reversed so the outer folder is checked
            // and created first.
            for (string p = dir; p.Length > parent.Length; p = Path.GetDirectoryName(p))
                chain.Add(p);
            chain.Reverse();
            foreach (string p in chain)
            {
                RefuseReparse(p);
                if (!Directory.Exists(p)) Directory.CreateDirectory(p);
            }
        }

        private static void RefuseReparse(string p)
        {
            if (SafeTree.IsReparsePoint(p))
                throw new IOException("LocalPaths: reparse point in the layout: " + Path.GetFileName(p));
        }

        // ---- the boot budget ---------------------------------

        /// <summary>
        /// The size of one of <see cref="Areas"/>, in bytes. Unknown names are an
        /// argument error, not a zero.
        /// </summary>
        public long SizeOf(string area)
        {
            switch (area)
            {
                case "runtime": return Size(RuntimeRoot);
                case "packs": return Size(PacksRoot);
                case "gamedata": return Size(GameDataRoot);
                case "work": return Size(WorkRoot);
                // Records span local\jobs plus kernel-home\sessions and generated_images. The rest
                // of kernel-home and local falls in no area.
                case "records": return Size(JobsRoot) + Size(Sessions) + Size(GeneratedImages);
                // Each part is walked afresh, so total can differ from the sum of separate calls
                // if files change in between.
                case "total": return SizeOf("runtime") + SizeOf("packs") + SizeOf("gamedata") + SizeOf("work") + SizeOf("records");
                // A null area also falls through to here.
                default: throw new ArgumentException("LocalPaths.SizeOf: unknown area " + (area ?? "(null)"));
            }
        }

        private static long Size(string dir)
        {
            // A missing folder counts as zero bytes rather than an error.
            if (!Directory.Exists(dir)) return 0;
            return SafeTree.Size(dir);
        }

        /// <summary>
        /// Whether <paramref name="root"/> can hold the layout at all.
        /// <para>Checked in order, first match wins:
        /// <c>temp_root</c> when the root is the temp folder (<c>GetTempPath</c>,
        /// <c>%TEMP%</c> or <c>%TMP%</c>) or inside it; <c>path_long</c> when the root is empty,
        /// cannot be resolved, or its full path is over <see cref="MaxRootLength"/>.
        /// <c>null</c> when the layout is usable.</para>
        /// </summary>
        public static string Unsupported(string root)
        {
            if (string.IsNullOrEmpty(root)) return PathLong;
            string full;
            // The root is taken to its long form before both tests, so an 8.3 name neither escapes
            // the temp match nor passes the length limit by being short.
            try { full = LongName(Path.GetFullPath(root)).TrimEnd('\\'); }
            catch (Exception) { return PathLong; }
            var candidates = new List<string>();
            // GetTempPath may hand back an 8.3 short name, so both sides are taken to their
            // long form before the test.
            try { candidates.Add(Path.GetTempPath()); } catch (Exception) { }
            foreach (string name in new[] { "TEMP", "TMP" })
            {
                string v = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(v)) candidates.Add(v);
            }
            foreach (string candidate in candidates)
            {
                string tmp;
                try { tmp = LongName(Path.GetFullPath(candidate)).TrimEnd('\\'); }
                catch (Exception) { continue; }
                // Skips a temp value that is a bare drive, where "C:\" trims to "C:". Otherwise
                // every root on that drive would be marked as temp.
                if (tmp.Length < 3) continue;
                if (string.Equals(full, tmp, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(tmp + "\\", StringComparison.OrdinalIgnoreCase)) return TempRoot;
            }
            // Measured after long-name expansion and trimming. An 81-character path gives
            // path_long, while one of 80 passes.
            return full.Length > MaxRootLength ? PathLong : null;
        }

        /// <summary>Expands 8.3 short names in the longest existing prefix of <paramref name="p"/>.</summary>
        private static string LongName(string p)
        {
            string full = p.TrimEnd('\\');
            string tail = "";
            // Stops before the drive root. A path with no existing prefix comes back unchanged.
            while (full.Length > 3)
            {
                // The first existing prefix is expanded, and the part that does not exist yet is
                // appended as written.
                if (System.IO.Directory.Exists(full) || System.IO.File.Exists(full))
                {
                    var sb = new System.Text.StringBuilder(1024);
                    uint n = GetLongPathNameW(full, sb, (uint)sb.Capacity);
                    // A zero return means failure, and a return at or over capacity is the needed
                    // size rather than a result. Both fall back to the unexpanded prefix.
                    if (n > 0 && n < sb.Capacity) return sb.ToString().TrimEnd('\\') + tail;
                    return full + tail;
                }
                int i = full.LastIndexOf('\\');
                // With no separator after the drive letter, there is nothing left to strip.
                if (i < 2) break;
                tail = full.Substring(i) + tail;
                full = full.Substring(0, i);
            }
            return p;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathNameW(string shortPath, System.Text.StringBuilder longPath, uint size);

        /// <summary>The canonical absolute path, or <c>null</c> when there is none.</summary>
        private static string Normalize(string p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            // Any exception turns the entry into null, which the caller skips.
            try { return SafePath.Under(p); }
            catch (Exception) { return null; }
        }

        // ---- validation ------------------------------------------------------

        private static string JobId(string jobId)
        {
            if (jobId == null || !RpcArgs.FullMatch(JobIdRx, jobId)) throw new ArgumentException("LocalPaths: bad job id");
            return jobId;
        }

        private static string Seg(string s, string what)
        {
            // The pattern allows 1 to 64 letters, digits, dots, underscores and hyphens. "." and
            // ".." match it, so they are refused separately.
            if (s == null || !RpcArgs.FullMatch(@"^[A-Za-z0-9._-]{1,64}$", s) || s == "." || s == "..")
                throw new ArgumentException("LocalPaths: bad " + what);
            return s;
        }

        private static string Hex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
            var sb = new StringBuilder(bytes * 2);
            // "x2" pads each byte to two lowercase digits, so 0x0a gives "0a" and the length stays
            // at twice the byte count.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
