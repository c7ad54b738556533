/*
 * Restricts access to the running process and to the app's private files using Windows
 * access-control lists, and defines the data types that describe, check and record a delivery.
 * AclGuard applies a protected process DACL, reads it back, and compares it with a canonical
 * expected string, keeping the outcome for later reads. For paths under a root, it tests whether
 * each ACL is already private and rewrites only those that are not, then tests again.
 * DeliveryLimits is built leniently from a task package with defaults, and round-trips through a
 * compact record that is validated strictly in both directions. DeliveryPlan and CheckResult hold
 * what will be sent and what a check found, and CheckResult is serialized into several dictionary
 * shapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenviZa.Client.Local
{
    // A failed hardening step is recorded rather than thrown.

    // Process DACL: full access for SYSTEM and the current user only.
    public static class AclGuard
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
            string sddl, uint revision, out IntPtr sd, out uint size);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertSecurityDescriptorToStringSecurityDescriptorW(
            IntPtr sd, uint revision, uint info, out IntPtr sddl, out uint len);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetSecurityDescriptorDacl(
            IntPtr sd, out bool present, out IntPtr dacl, out bool defaulted);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint SetSecurityInfo(IntPtr handle, int type, uint info,
            IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint GetSecurityInfo(IntPtr handle, int type, uint info,
            out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr sd);

        /// <summary>
        /// Frees the buffers allocated by the two conversion calls and by GetSecurityInfo; every
        /// such buffer in this class is released through it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr h);

        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);
        [DllImport("kernel32.dll")] private static extern uint GetErrorMode();
        [DllImport("wer.dll", CharSet = CharSet.Unicode)]
        private static extern int WerAddExcludedApplication(string exeName, bool allUsers);

        private const int SE_KERNEL_OBJECT = 6;
        private const uint DACL_SECURITY_INFORMATION = 0x4;
        /// <summary>
        /// Marks the DACL as protected, so the process object does not take inheritable entries
        /// from a parent.
        /// </summary>
        private const uint PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000;
        /// <summary>
        /// This is the only right ProcessDaclSddl(int) asks for when opening another process, since
        /// reading its DACL needs nothing more.
        /// </summary>
        private const uint READ_CONTROL = 0x00020000;
        private const uint SDDL_REVISION_1 = 1;
        private const uint SEM_FAILCRITICALERRORS = 0x0001;
        private const uint SEM_NOGPFAULTERRORBOX = 0x0002;
        private static readonly SecurityIdentifier SystemSid =
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        /// <summary>
        /// Written by each HardenCurrentProcess call and read through StartupResult.
        /// </summary>
        private static string _startup;

        // "ok", "mismatch", or "error:<Win32>"; null until hardening ran.
        public static string StartupResult { get { return _startup; } }

        /// <summary>
        /// Queried from the current token on every access, and the WindowsIdentity is disposed
        /// after the SID is taken.
        /// </summary>
        public static SecurityIdentifier User
        {
            get { using (var w = WindowsIdentity.GetCurrent()) return w.User; }
        }

        public static string ProtectedProcessSddl()
        {
            // Applied to the process as a protected DACL (P) with two allow entries, one for
            // SYSTEM (SY) and one for the current user's SID, each with generic all (GA).
            return "D:P(A;;GA;;;SY)(A;;GA;;;" + User.Value + ")";
        }

        public static string ExpectedProcessDacl()
        { return Canonical("D:P(A;;0x1fffff;;;SY)(A;;0x1fffff;;;" + User.Value + ")"); }

        public static string HardenCurrentProcess()
        {
            string result;
            // Exceptions, such as the Win32Exception thrown by BuildProtectedProcessSd, become
            // "error:" followed by the exception type name. ApplyProcessDacl, by contrast, reports
            // numeric Win32 codes.
            try { result = ApplyProcessDacl(GetCurrentProcess()); }
            catch (Exception ex) { result = "error:" + ex.GetType().Name; }
            _startup = result;
            return result;
        }

        private static string ApplyProcessDacl(IntPtr hProcess)
        {
            // The dacl pointer returned by GetSecurityDescriptorDacl points into sd, so sd is
            // freed only after SetSecurityInfo has used it. A non-zero return from SetSecurityInfo
            // is itself the Win32 error code.
            IntPtr sd = BuildProtectedProcessSd();
            try
            {
                bool daclPresent; IntPtr dacl; bool daclDefaulted;
                if (!GetSecurityDescriptorDacl(sd, out daclPresent, out dacl, out daclDefaulted)
                    || !daclPresent)
                    return "error:" + Marshal.GetLastWin32Error();
                uint rc = SetSecurityInfo(hProcess, SE_KERNEL_OBJECT,
                    DACL_SECURITY_INFORMATION | PROTECTED_DACL_SECURITY_INFORMATION,
                    IntPtr.Zero, IntPtr.Zero, dacl, IntPtr.Zero);
                if (rc != 0) return "error:" + rc;
            }
            finally { LocalFree(sd); }
            // Verification reads the DACL back from the process after the descriptor is freed. A
            // failed read returns null, which yields "mismatch" rather than an error.
            string verified = ProcessDaclSddl(hProcess);
            return verified != null && verified == ExpectedProcessDacl()
                ? "ok" : "mismatch";
        }

        /// <summary>
        /// The caller owns the returned buffer and must free it with FreeSd. A parse failure throws
        /// Win32Exception carrying the last error.
        /// </summary>
        public static IntPtr BuildProtectedProcessSd()
        {
            IntPtr sd; uint size;
            if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(
                    ProtectedProcessSddl(), SDDL_REVISION_1, out sd, out size))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    "ConvertStringSecurityDescriptorToSecurityDescriptor");
            return sd;
        }

        public static void FreeSd(IntPtr sd)
        { if (sd != IntPtr.Zero) LocalFree(sd); }

        public static string ProcessDaclSddl(IntPtr hProcess)
        {
            IntPtr owner, group, dacl, sacl, sd;
            // owner, group, dacl and sacl all point into sd, so only sd is freed. The method
            // returns null when either the read or the conversion fails.
            uint rc = GetSecurityInfo(hProcess, SE_KERNEL_OBJECT,
                DACL_SECURITY_INFORMATION, out owner, out group, out dacl, out sacl, out sd);
            if (rc != 0) return null;
            try { return SdToSddl(sd); }
            finally { LocalFree(sd); }
        }

        public static string ProcessDaclSddl(int pid)
        {
            // The handle is closed even if the read throws, and null is returned when the process
            // cannot be opened.
            IntPtr hp = OpenProcess(READ_CONTROL, false, pid);
            if (hp == IntPtr.Zero) return null;
            try { return ProcessDaclSddl(hp); }
            finally { CloseHandle(hp); }
        }

        private static string SdToSddl(IntPtr sd)
        {
            IntPtr p; uint len;
            // Only the DACL section is requested, so the text starts with "D:" and carries no
            // owner or group.
            if (!ConvertSecurityDescriptorToStringSecurityDescriptorW(sd, SDDL_REVISION_1,
                    DACL_SECURITY_INFORMATION, out p, out len)) return null;
            try { return Marshal.PtrToStringUni(p); }
            finally { LocalFree(p); }
        }

        private static string Canonical(string sddl)
        {
            IntPtr sd; uint size;
            // Round-trips the SDDL through the Windows parser and printer, so equal ACLs give
            // equal strings. If either step fails, the input is returned unchanged.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(
                    sddl, SDDL_REVISION_1, out sd, out size)) return sddl;
            try { return SdToSddl(sd) ?? sddl; }
            finally { LocalFree(sd); }
        }

        // ---- loosened-DACL detection and reprotection ----

        // A private ACL needs a full-control allow ACE for the owner;
        // "deny only" is not a "private" ACL.
        public static bool IsPrivate(string path)
        {
            bool dir;
            FileSystemSecurity acl = Read(path, out dir);
            // An ACL that still inherits from its parent is never private.
            if (!acl.AreAccessRulesProtected) return false;
            SecurityIdentifier me = User;
            bool ownerAllow = false;
            var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                // Deny rules are skipped, so only allow rules decide the result.
                if (rule.AccessControlType != AccessControlType.Allow) continue;
                SecurityIdentifier sid = rule.IdentityReference as SecurityIdentifier;
                // Any allow rule for an identity other than SYSTEM or the current user, or one not
                // expressed as a SID, fails the check at once, even after a good owner rule was
                // seen.
                if (sid == null || (sid != SystemSid && sid != me)) return false;
                // SYSTEM rules, user rules below full control, and user rules with propagation
                // flags are tolerated but do not satisfy the owner requirement.
                if (sid != me || (rule.FileSystemRights & FileSystemRights.FullControl)
                        != FileSystemRights.FullControl || rule.PropagationFlags != 0)
                    continue;
                const InheritanceFlags full = InheritanceFlags.ContainerInherit
                    | InheritanceFlags.ObjectInherit;
                // For a folder, the owner rule must reach both subfolders and files. For example,
                // a rule with only ContainerInherit leaves ownerAllow false, so ProtectOne
                // rewrites the ACL.
                if (!dir || rule.InheritanceFlags == full) ownerAllow = true;
            }
            return ownerAllow;
        }

        public static void ProtectPrivate(string path)
        {
            // A reparse point is refused before its ACL is read or rewritten.
            if (SafeTree.IsReparsePoint(path))
                throw new IOException("AclGuard: refusing a reparse point");
            bool dir;
            FileSystemSecurity old = Read(path, out dir);
            var denies = new List<FileSystemAccessRule>();
            // Existing deny rules, including inherited ones, are collected so they survive the
            // rewrite.
            foreach (FileSystemAccessRule rule in old.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Deny) denies.Add(rule);
            FileSystemSecurity acl = dir ? (FileSystemSecurity)new DirectorySecurity()
                                         : new FileSecurity();
            // The new ACL is protected and copies no inherited rules. After the write, only the
            // re-added denies and the two allow rules below remain, and every other allow rule is
            // dropped.
            acl.SetAccessRuleProtection(true, false);
            foreach (FileSystemAccessRule d in denies)
                acl.AddAccessRule((FileSystemAccessRule)acl.AccessRuleFactory(d.IdentityReference,
                    (int)d.FileSystemRights, false, d.InheritanceFlags,
                    d.PropagationFlags, AccessControlType.Deny));
            const InheritanceFlags ic = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // Files take no inheritance flags, while folders pass both allow rules down to
            // subfolders and files, matching what IsPrivate requires.
            InheritanceFlags applies = dir ? ic : InheritanceFlags.None;
            acl.AddAccessRule(new FileSystemAccessRule(SystemSid,
                FileSystemRights.FullControl, applies, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(User,
                FileSystemRights.FullControl, applies, PropagationFlags.None, AccessControlType.Allow));
            // Writes the whole access section, replacing the previous DACL.
            if (dir) Directory.SetAccessControl(path, (DirectorySecurity)acl);
            else File.SetAccessControl(path, (FileSecurity)acl);
        }

        private static FileSystemSecurity Read(string path, out bool dir)
        {
            // Folders are tested first, so a path that is a folder is always handled as one. A
            // path that is neither a folder nor a file throws FileNotFoundException.
            if (Directory.Exists(path))
            {
                dir = true; return Directory.GetAccessControl(path, AccessControlSections.Access);
            }
            if (File.Exists(path))
            {
                dir = false; return File.GetAccessControl(path, AccessControlSections.Access);
            }
            throw new FileNotFoundException("AclGuard: no such file or folder", path);
        }

        /// <summary>
        /// Names here are relative to the root passed to ProtectAll.
        /// </summary>
        public static readonly string[] PrivateFiles = { "auth.bin", "state.json", "games.json" };
        public static readonly string[] PrivateDirs = { "logs", "users", "local" };
        public const string FakeLoginRelative = "kernel-home\\auth.json";

        public static string ProtectAll(string root)
        {
            // An empty root returns a problem string instead of combining the names with nothing.
            if (string.IsNullOrEmpty(root)) return "root: empty";
            // One failing path is recorded and the rest continue.
            string firstProblem = null;
            // Paths are processed in this order, which decides which problem is reported first:
            // the files, then FakeLoginRelative, then the folders.
            var all = new List<string>(PrivateFiles);
            all.Add(FakeLoginRelative);
            all.AddRange(PrivateDirs);
            foreach (string rel in all)
            {
                string p;
                // An invalid entry must not abort the run.
                try { p = Path.Combine(root, rel); }
                catch (ArgumentException)
                {
                    if (firstProblem == null) firstProblem = rel + ": path";
                    continue;
                }
                // Later paths are still processed after a failure but are not reported. For
                // example, if auth.bin is a reparse point and logs also fails, the result is
                // "auth.bin: reparse".
                string err = ProtectOne(p);
                if (err != null && firstProblem == null)
                    firstProblem = rel + ": " + err;
            }
            return firstProblem ?? "ok";
        }

        private static string ProtectOne(string p)
        {
            // Returns null when the path is fine or absent; otherwise returns a short reason:
            // "reparse", an exception type name, or the post-check message.
            try
            {
                // An absent path is not a problem, but a reparse point that neither Exists check
                // sees is still reported.
                if (!File.Exists(p) && !Directory.Exists(p))
                    return SafeTree.IsReparsePoint(p) ? "reparse" : null;
                if (SafeTree.IsReparsePoint(p)) return "reparse";
                // Paths that are already private are left untouched, so an ACL is rewritten only
                // when the check fails.
                if (IsPrivate(p)) return null;
                ProtectPrivate(p);
                // Re-checks with the same test, so a rewrite that IsPrivate still rejects is
                // reported.
                return IsPrivate(p) ? null : "not private after the change";
            }
            catch (Exception ex) { return ex.GetType().Name; }
        }

        // ---- no Windows crash UI for the given executable ----
        public static string QuietCrashes(string exeName)
        {
            // The result reports the first failure; a SetErrorMode failure is recorded only when
            // the WER step succeeded.
            string result = "ok";
            try
            {
                if (!string.IsNullOrEmpty(exeName))
                {
                    // Passing false registers the exclusion for the current user only. A non-zero
                    // return is reported as eight hex digits.
                    int rc = WerAddExcludedApplication(exeName, false);
                    if (rc != 0) result = "wer:0x" + rc.ToString("x8");
                }
            }
            catch (Exception ex) { result = "wer:" + ex.GetType().Name; }
            // ORs the flags into the current mode, so flags that are already set stay set.
            try { SetErrorMode(GetErrorMode() | SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX); }
            catch (Exception ex) { if (result == "ok") result = "errormode:" + ex.GetType().Name; }
            return result;
        }
    }

    // ---- limits for delivery, read from the task package ----
    public sealed class DeliveryLimits
    {
        public string ArtifactExt;
        /// <summary>
        /// These defaults apply when the package omits a limit or gives a non-positive one: 64 MiB
        /// per artifact, 1 MiB per readme, 40 previews, and 8 MiB per preview.
        /// </summary>
        public long MaxArtifactBytes = 64L * 1024 * 1024;
        public long MaxReadmeBytes = 1024 * 1024;
        public int MaxPreviews = 40;
        public long MaxPreviewBytes = 8L * 1024 * 1024;
        // Artifact magic prefixes, lowercase hex.
        public IList<string> ArtifactMagicHex = new List<string>();
        public string PreviewNameRe = @"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.png$";

        public static DeliveryLimits FromPackage(IDictionary<string, object> pkg)
        {
            // Only the artifact extension is required, and a missing or malformed one throws;
            // every other field falls back to its default.
            var l = new DeliveryLimits();
            l.ArtifactExt = KJson.Str(KJson.At(pkg, "target", "artifact_ext"));
            // For example, ".bin" passes, while "bin" or a dot followed by 17 characters throws.
            if (l.ArtifactExt == null || !RpcArgs.FullMatch(@"^\.[A-Za-z0-9]{1,16}$", l.ArtifactExt))
                throw new ArgumentException("task package: target.artifact_ext");
            l.MaxArtifactBytes = Pos(KJson.At(pkg, "limits", "max_artifact_bytes"), l.MaxArtifactBytes);
            l.MaxReadmeBytes = Pos(KJson.At(pkg, "limits", "max_readme_bytes"), l.MaxReadmeBytes);
            // Capped at 1000 so the cast to int fits: 5000 becomes 1000, and 0 or a missing value
            // gives the default of 40.
            l.MaxPreviews = (int)Math.Min(1000L, Pos(KJson.At(pkg, "limits", "max_previews"), l.MaxPreviews));
            l.MaxPreviewBytes = Pos(KJson.At(pkg, "limits", "max_preview_bytes"), l.MaxPreviewBytes);
            var magics = KJson.Arr(KJson.At(pkg, "result", "artifact_magic_hex"));
            if (magics != null)
                foreach (object m in magics)
                {
                    string s = m as string;
                    // Entries that are not exactly eight hex digits are dropped silently. Kept
                    // ones are lowercased, so "ABCD1234" becomes "abcd1234", the form that
                    // ToRecord and FromRecord require.
                    if (s != null && RpcArgs.FullMatch(@"^[0-9a-fA-F]{8}$", s))
                        l.ArtifactMagicHex.Add(s.ToLowerInvariant());
                }
            string pr = KJson.Str(KJson.At(pkg, "result", "preview_name_re"));
            // Patterns longer than 256 characters are ignored, and the default name pattern stays.
            if (pr != null && pr.Length <= 256) l.PreviewNameRe = pr;
            return l;
        }

        private static long Pos(object v, long dflt)
        {
            // dflt is returned for a missing or non-numeric value, and for zero or negative
            // values.
            long? x = KJson.Long(v);
            return x != null && x > 0 ? x.Value : dflt;
        }

        // ---- the same limits, as a ticket record ----
        public Dictionary<string, object> ToRecord()
        {
            // Unlike FromPackage, this method validates and throws instead of falling back, so
            // only a well-formed set of limits is written.
            if (ArtifactExt == null || !RpcArgs.FullMatch(@"^\.[A-Za-z0-9]{1,16}$", ArtifactExt))
                throw new ArgumentException("DeliveryLimits.ArtifactExt");
            if (MaxArtifactBytes <= 0 || MaxReadmeBytes <= 0 || MaxPreviews <= 0 || MaxPreviewBytes <= 0)
                throw new ArgumentException("DeliveryLimits: limits");
            if (PreviewNameRe == null || PreviewNameRe.Length > 256)
                throw new ArgumentException("DeliveryLimits.PreviewNameRe");
            List<object> magics = new List<object>();
            foreach (string m in ArtifactMagicHex)
            {
                // The count is checked before adding, so a 17th entry throws; uppercase hex also
                // throws.
                if (m == null || !RpcArgs.FullMatch(@"^[0-9a-f]{8}$", m) || magics.Count >= 16)
                    throw new ArgumentException("DeliveryLimits.ArtifactMagicHex");
                magics.Add(m);
            }
            // Keys are short and ordinal, and FromRecord reads back exactly these names.
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["ext"] = ArtifactExt;
            d["maxArtifact"] = MaxArtifactBytes;
            d["maxReadme"] = MaxReadmeBytes;
            d["maxPreviews"] = MaxPreviews;
            d["maxPreviewBytes"] = MaxPreviewBytes;
            d["magic"] = magics.ToArray();
            d["previewRe"] = PreviewNameRe;
            return d;
        }

        // Strict; null when the ticket is wrong.
        public static DeliveryLimits FromRecord(IDictionary<string, object> o)
        {
            // There are no defaults: a missing limit, maxPreviews above 1000, more than 16 magic
            // entries, or any magic that is not lowercase rejects the whole record.
            if (o == null) return null;
            var l = new DeliveryLimits();
            l.ArtifactExt = KJson.Str(KJson.At(o, "ext"));
            if (l.ArtifactExt == null || !RpcArgs.FullMatch(@"^\.[A-Za-z0-9]{1,16}$", l.ArtifactExt))
                return null;
            long? a = KJson.Long(KJson.At(o, "maxArtifact"));
            long? b = KJson.Long(KJson.At(o, "maxReadme"));
            long? c = KJson.Long(KJson.At(o, "maxPreviews"));
            long? e = KJson.Long(KJson.At(o, "maxPreviewBytes"));
            if (a == null || b == null || c == null || e == null || a <= 0 || b <= 0 || c <= 0 || c > 1000 || e <= 0)
                return null;
            l.MaxArtifactBytes = a.Value; l.MaxReadmeBytes = b.Value;
            l.MaxPreviews = (int)c.Value; l.MaxPreviewBytes = e.Value;
            IList magics = KJson.Arr(KJson.At(o, "magic"));
            // The magic array must be present even when empty; an absent array fails the record.
            if (magics == null || magics.Count > 16) return null;
            foreach (object m in magics)
            {
                string s = m as string;
                if (s == null || !RpcArgs.FullMatch(@"^[0-9a-f]{8}$", s)) return null;
                l.ArtifactMagicHex.Add(s);
            }
            string pr = KJson.Str(KJson.At(o, "previewRe"));
            if (pr == null || pr.Length > 256) return null;
            l.PreviewNameRe = pr;
            return l;
        }
    }

    /// <summary>
    /// Size is summed by DeliveryPlan.TotalBytes, and UploadedResult matches previews by reference
    /// to the same DeliveryFile instance.
    /// </summary>
    public sealed class DeliveryFile
    {
        public string Slot;      // "artifact" | "readme" | "preview"
        public string Path;
        public string Name;
        public long Size;
        public string UsedFor;   // preview only
        public string Prompt;
        public bool? Redrawn;
    }

    // What will be uploaded.
    public sealed class DeliveryPlan
    {
        public bool CanDeliver;
        public string Why;
        public DeliveryFile Artifact;
        public DeliveryFile Readme;
        public readonly List<DeliveryFile> Previews = new List<DeliveryFile>();
        public int SkippedPreviews;
        public int Links;
        public bool ManifestBad;

        public long TotalBytes
        {
            get
            {
                // Recomputed on each read, with null slots adding nothing. For example, a
                // 1000-byte artifact, no readme, and previews of 50 and 70 bytes give 1120.
                long t = 0;
                if (Artifact != null) t += Artifact.Size;
                if (Readme != null) t += Readme.Size;
                foreach (var p in Previews) t += p.Size;
                return t;
            }
        }
    }

    // One record per check.
    public sealed class CheckResult
    {
        public bool Ran;
        public bool Ok;
        public readonly List<string> Codes = new List<string>();
        public int Hard;            // countable failure total
        public long Ms;             // wall time
        public bool MachineReset;

        public static CheckResult NotRan()
        {
            // Every field is left at its default: Ran and Ok are false and there are no codes.
            return new CheckResult();
        }

        public Dictionary<string, object> ToL11()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["ran"] = Ran;
            // ok is reported only for a check that ran, so Ran false with Ok true yields ok false.
            // Codes are passed through Delivery.CleanCodes with Delivery.MaxCodes.
            d["ok"] = Ran && Ok;
            d["codes"] = Delivery.CleanCodes(Codes, Delivery.MaxCodes).ToArray();
            return d;
        }

        // No codes and no duration.
        public Dictionary<string, object> ToLive()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["ran"] = Ran;
            d["ok"] = Ran && Ok;
            // Hard is sent under the key n.
            d["n"] = Hard;
            return d;
        }

        public Dictionary<string, object> ToRecord()
        {
            var d = ToL11();
            // Negative durations are written as 0.
            d["ms"] = Ms < 0 ? 0L : Ms;
            return d;
        }

        // Only cleaned codes are kept from the record.
        public static CheckResult FromRecord(IDictionary<string, object> o)
        {
            // Hard and MachineReset are not read and stay at their defaults. A missing ran or ok
            // reads as false, and a missing or negative ms reads as 0.
            var r = new CheckResult();
            r.Ran = KJson.Bool(KJson.At(o, "ran"), false);
            r.Ok = KJson.Bool(KJson.At(o, "ok"), false);
            r.Ms = Math.Max(0, KJson.Long(KJson.At(o, "ms"), 0));
            var codes = KJson.Arr(KJson.At(o, "codes"));
            var raw = new List<string>();
            if (codes != null)
                foreach (object c in codes)
                {
                    // Non-string entries are dropped before cleaning.
                    string s = c as string;
                    if (s != null) raw.Add(s);
                }
            r.Codes.AddRange(Delivery.CleanCodes(raw, Delivery.MaxCodes));
            return r;
        }
    }
}
