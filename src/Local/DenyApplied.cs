using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace FenviZa.Client.Local
{
    // deny-applied.json: the record that lets a later run lift the group's DACL denies, held as the
    // normalized absolute path of every file and folder that was denied. Single writer under Gate,
    // whole-file read and rewrite, atomic replace.
    public static class DenyApplied
    {
        public const string GroupName = "CodexSandboxUsers";
        public const int MaxEntries = 512;
        public const int MaxPathChars = 1024;

        // The verdict strings RevokeAll tallies.
        public const string Removed = "removed";
        public const string None = "none";
        public const string Missing = "missing";
        public const string Reparse = "reparse";
        public const string Partial = "partial";

        // How far RevokeAll goes below a denied directory.
        public const int MaxWalkEntries = 500000;
        /// <summary>
        /// A deeper directory makes the walk partial, and the path stays in the record.
        /// </summary>
        public const int MaxWalkDepth = 64;
        public const int WalkBudgetMs = 120000;

        private const int MaxFileBytes = 1024 * 1024;

        // Access rights, flags and status codes for opening a path or a child for its DACL.
        private const uint READ_CONTROL = 0x00020000;
        private const uint WRITE_DAC = 0x00040000;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint FILE_LIST_DIRECTORY = 0x00000001;
        private const uint FILE_READ_ATTRIBUTES = 0x00000080;
        private const uint FILE_SHARE_ALL = 0x00000007;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const uint DACL_SECURITY_INFORMATION = 0x00000004;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_NO_MORE_FILES = 18;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        private const int FileFullDirectoryInfo = 14;
        private const int FileFullDirectoryRestartInfo = 15;

        private const uint OBJ_CASE_INSENSITIVE = 0x00000040;
        private const uint FILE_OPEN = 1;
        private const uint FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        private const uint FILE_OPEN_FOR_BACKUP_INTENT = 0x00004000;
        private const uint FILE_OPEN_REPARSE_POINT = 0x00200000;
        private const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
        private const int STATUS_OBJECT_PATH_NOT_FOUND = unchecked((int)0xC000003A);
        private const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
        private const int STATUS_DELETE_PENDING = unchecked((int)0xC0000056);

        private static readonly object Gate = new object();
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static IList<string> Load(LocalPaths p)
        {
            if (p == null)
                throw new ArgumentNullException("p");
            lock (Gate)
            {
                return LoadCore(p);
            }
        }

        // Add paths to the record. Returns how many were actually new. Held under Gate, so a read
        // never interleaves with a write.
        public static int Merge(LocalPaths p, IEnumerable<string> paths)
        {
            if (p == null)
                throw new ArgumentNullException("p");
            if (paths == null)
                return 0;

            lock (Gate)
            {
                // Duplicates are found after normalization, ignoring case, both against the record
                // and within paths.
                List<string> list = LoadCore(p);
                HashSet<string> have = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
                int added = 0;
                foreach (string raw in paths)
                {
                    string norm = Normalize(raw);
                    if (norm == null || have.Contains(norm))
                        continue;
                    // At MaxEntries the rest of paths is dropped. The entries already in the
                    // record are kept.
                    if (list.Count >= MaxEntries)
                    {
                        Log.Warn("deny-applied: the record is full ({0} entries); a path was not recorded", MaxEntries);
                        break;
                    }

                    have.Add(norm);
                    list.Add(norm);
                    added++;
                }

                // The file is rewritten only when something new was added. A failed write throws
                // to the caller.
                if (added > 0)
                    Save(p, list);
                return added;
            }
        }

        // Tolerant of absence and garbage, filters what it reads. A record that cannot be read counts
        // as empty.
        private static List<string> LoadCore(LocalPaths p)
        {
            List<string> outPaths = new List<string>();
            string file = p.DenyAppliedFile;
            try
            {
                // The record itself is not read through a reparse point.
                if (!File.Exists(file) || SafeTree.IsReparsePoint(file))
                    return outPaths;
                byte[] bytes = File.ReadAllBytes(file);
                // An empty file, or one over 1 MiB, counts as an empty record.
                if (bytes.Length == 0 || bytes.Length > MaxFileBytes)
                    return outPaths;

                JsonObject root = StrictJson.ParseObject(StrictJson.DecodeUtf8(bytes), "deny-applied.json");
                object vv, pp;
                long v;
                // Any version other than 1 counts as an empty record.
                if (!root.TryGetValue("v", out vv) || !SandboxRig.ToLong(vv, out v) || v != 1)
                    return outPaths;

                IList plist = root.TryGetValue("paths", out pp) ? pp as IList : null;
                if (plist == null)
                    return outPaths;

                // Entries that fail normalization or repeat are skipped before the MaxEntries cap
                // is applied.
                HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object o in plist)
                {
                    string norm = Normalize(o as string);
                    if (norm == null || !have.Add(norm))
                        continue;
                    if (outPaths.Count >= MaxEntries)
                        break;
                    outPaths.Add(norm);
                }
            }
            catch (FormatException)
            {
                Log.Warn("deny-applied: the record is not valid JSON (ignored)");
                // Entries read before the failure are discarded, so a damaged record is never half
                // used.
                outPaths.Clear();
            }
            catch (IOException ex)
            {
                Log.Warn("deny-applied: the record could not be read ({0})", ex.GetType().Name);
                outPaths.Clear();
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Warn("deny-applied: the record could not be read ({0})", ex.GetType().Name);
                outPaths.Clear();
            }
            return outPaths;
        }

        private static void Save(LocalPaths p, List<string> paths)
        {
            Dictionary<string, object> doc = new Dictionary<string, object>(StringComparer.Ordinal);
            doc["v"] = 1;
            doc["paths"] = paths.ToArray();
            // The file always ends in a newline.
            AtomicFile.WriteAllBytes(p.DenyAppliedFile, Utf8.GetBytes(SandboxRig.Json().Serialize(doc) + "\n"));
        }

        private static string Normalize(string raw)
        {
            // Only absolute paths up to MaxPathChars are accepted, checked before and after
            // normalization.
            if (raw == null || raw.Length > MaxPathChars || !SandboxRig.IsAbsolute(raw))
                return null;
            string norm = SandboxRig.Normalize(raw);
            if (norm == null || norm.Length > MaxPathChars)
                return null;
            return norm;
        }

        // The group's SID, looked up by name on this machine. A null return means there is nothing to
        // revoke against (the name does not translate on this box).
        public static SecurityIdentifier GroupSid()
        {
            try
            {
                // The name is looked up in the local machine's accounts. Any failure to translate
                // gives null.
                NTAccount account = new NTAccount(Environment.MachineName, GroupName);
                return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Revoke the group's denies on every recorded path and rewrite the record with what is left.
        public static DenyRevokeResult RevokeAll(LocalPaths p)
        {
            return RevokeAll(p, CancellationToken.None);
        }

        public static DenyRevokeResult RevokeAll(LocalPaths p, CancellationToken ct)
        {
            if (p == null)
                throw new ArgumentNullException("p");
            DenyRevokeResult res = new DenyRevokeResult();

            lock (Gate)
            {
                List<string> paths = LoadCore(p);
                res.Total = paths.Count;
                if (paths.Count == 0)
                    return res;

                SecurityIdentifier group = GroupSid();
                if (group == null)
                {
                    // Without the group there is nothing to revoke against; the record stays as it is.
                    res.NoGroup = true;
                    return res;
                }

                List<string> keep = new List<string>();
                // One Walk covers every recorded path. The 500000-entry and 120-second budgets are
                // shared by the whole run, not granted per path.
                Walk walk = new Walk(ct);
                foreach (string path in paths)
                {
                    int removed;
                    int below;
                    // Verdicts are compared as strings. Any "error:" text falls through to Failed.
                    string verdict = RevokeCore(path, group, walk, out removed, out below);
                    res.Descendants += below;
                    if (verdict == Removed)
                    {
                        res.Changed++;
                        res.Removed += removed;
                    }
                    else if (verdict == None)
                    {
                        res.Unchanged++;
                    }
                    else if (verdict == Missing)
                    {
                        res.Missing++;
                    }
                    else if (verdict == Reparse)
                    {
                        res.Reparse++;
                        keep.Add(path);
                    }
                    else if (verdict == Partial)
                    {
                        res.Partial++;
                        res.Removed += removed;
                        keep.Add(path);
                    }
                    else
                    {
                        res.Failed++;
                        keep.Add(path);
                    }
                }

                // Only the paths whose deny genuinely came off leave the record. A missing file is
                // dropped (there is nothing either way). A reparse point, an unreadable path, a partial
                // walk or a verification failure keeps the record so the next run looks again.
                res.NotApplied = walk.NotApplied;
                try
                {
                    // When this write fails, the file still holds the list from before this run,
                    // so every path is tried again next time.
                    Save(p, keep);
                }
                catch (Exception ex)
                {
                    Log.Warn("deny-applied: the record could not be rewritten ({0})", ex.GetType().Name);
                }
            }

            Log.Write("deny-applied: revoked on {0} of {1} path(s) ({2} entries, {3} object(s) below); missing {4}, reparse {5}, partial {6}, failed {7}",
                res.Changed, res.Total, res.Removed, res.Descendants,
                res.Missing, res.Reparse, res.Partial, res.Failed);
            if (res.NotApplied > 0)
                Log.Warn("deny-applied: on {0} object(s) the rewritten access control did not read back as written; those paths stay in the record", res.NotApplied);
            return res;
        }

        // Revoke the group's deny on one path and clean the inherited copies below it. Returns Removed,
        // None, Missing, Reparse, Partial, or error:<text>.
        public static string Revoke(string path, SecurityIdentifier group, out int removedCount)
        {
            if (group == null)
                throw new ArgumentNullException("group");
            int below;
            // Each call gets its own Walk and budget. Its NotApplied count is not reported.
            return RevokeCore(path, group, new Walk(CancellationToken.None), out removedCount, out below);
        }

        // Grant the group the given mask on a directory itself, without inheritance. The directory is
        // found by path, never created, and a reparse point is not opened.
        internal static string AllowFolderOnly(string path, SecurityIdentifier group, int mask, SecurityIdentifier[] alsoEnough)
        {
            if (group == null)
                return "error:group";
            string norm = Normalize(path);
            if (norm == null)
                return "error:path";
            try
            {
                if (SafeTree.IsReparsePoint(norm))
                    return Reparse;
                if (!Directory.Exists(norm))
                    return Missing;

                using (SafeFileHandle h = CreateFileW(LongPath(norm), READ_CONTROL | WRITE_DAC, FILE_SHARE_ALL,
                    IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
                {
                    if (h.IsInvalid)
                    {
                        int e0 = Marshal.GetLastWin32Error();
                        return e0 == ERROR_FILE_NOT_FOUND || e0 == ERROR_PATH_NOT_FOUND ? Missing : "error:" + e0;
                    }

                    BY_HANDLE_FILE_INFORMATION before;
                    if (!GetFileInformationByHandle(h, out before))
                        return "error:" + Marshal.GetLastWin32Error();
                    if ((before.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                        return Reparse;
                    // Only an existing directory is granted access. A file at the path counts as
                    // Missing.
                    if ((before.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) == 0)
                        return Missing;

                    byte[] raw0 = ReadDacl(h);
                    if (raw0 == null)
                        return "error:" + Marshal.GetLastWin32Error();
                    RawSecurityDescriptor rsd = new RawSecurityDescriptor(raw0, 0);
                    RawAcl dacl = rsd.DiscretionaryAcl;
                    if (dacl == null)
                        return "already"; // a NULL DACL grants everything

                    // The new grant goes right after the leading run of explicit denies, ahead of the
                    // first ACE that is inherited or not a deny. Access is only granted, never removed.
                    int at = dacl.Count;
                    for (int i = 0; i < dacl.Count; i++)
                    {
                        CommonAce ce = dacl[i] as CommonAce;
                        if (ce == null)
                            continue;
                        bool inherited = ((ce.AceFlags & AceFlags.Inherited) != 0);
                        // Only the first such ACE sets the insertion point. The scan keeps going
                        // to look for an existing grant.
                        if (at == dacl.Count && (inherited || ce.AceQualifier != AceQualifier.AccessDenied))
                            at = i;
                        if (ce.AceQualifier != AceQualifier.AccessAllowed)
                            continue;
                        if ((ce.AceFlags & AceFlags.InheritOnly) != 0)
                            continue; // InheritOnly grants nothing on this object
                        if (!ce.SecurityIdentifier.Equals(group))
                        {
                            bool opt = false;
                            if (alsoEnough != null)
                                foreach (SecurityIdentifier s in alsoEnough)
                                    if (s != null && ce.SecurityIdentifier.Equals(s))
                                    {
                                        opt = true;
                                        break;
                                    }
                            if (!opt)
                                continue;
                        }
                        // Any non-inherit-only allow ACE for the group, or for one of alsoEnough,
                        // whether explicit or inherited, counts as already granting the mask if
                        // its mapped rights cover every requested bit.
                        if ((MapGeneric(ce.AccessMask) & mask) == mask)
                            return "already";
                    }

                    // Flags 0 means no inheritance: the grant covers the directory itself only.
                    dacl.InsertAce(at, new CommonAce(0, AceQualifier.AccessAllowed, mask, group, false, null));
                    // The flags are taken before WriteDacl may add the auto-inherit-required bit.
                    // The read-back ignores that bit.
                    ControlFlags flags0 = rsd.ControlFlags;
                    if (!WriteDacl(h, rsd, dacl, 0))
                        return "error:" + Marshal.GetLastWin32Error();

                    if (!WrittenAsGiven(h, dacl, flags0))
                        return "error:verify";
                    return "granted";
                }
            }
            catch (Exception ex)
            {
                return "error:" + ex.GetType().Name;
            }
        }

        private static string RevokeCore(string path, SecurityIdentifier group, Walk w, out int removedCount, out int below)
        {
            removedCount = 0;
            below = 0;
            if (group == null)
                throw new ArgumentNullException("group");
            string norm = Normalize(path);
            if (norm == null)
                return "error:path";

            try
            {
                // Refuse a recorded path that has turned into a link since it was written: the DACL
                // read and the rewrite would both land somewhere else. Checked at every ancestor, the
                // path, and the handle.
                for (string up = Path.GetDirectoryName(norm); !string.IsNullOrEmpty(up); )
                {
                    if (SafeTree.IsReparsePoint(up))
                        return Reparse;
                    // For example, C:\a\b\c checks C:\a\b, C:\a and C:\. GetDirectoryName of a
                    // root returns null, which ends the loop.
                    string next = Path.GetDirectoryName(up);
                    if (next == null || next == up)
                        break;
                    up = next;
                }

                if (SafeTree.IsReparsePoint(norm))
                    return Reparse;

                // The walk below runs only when both the path check and the handle say this is a
                // directory.
                bool isDir = Directory.Exists(norm);
                if (!isDir && !File.Exists(norm))
                    return Missing;

                // WRITE_DAC is requested even when no deny is found, so the open fails early on
                // paths this process cannot change.
                uint access = READ_CONTROL | WRITE_DAC;
                if (isDir)
                    access |= FILE_LIST_DIRECTORY; // listing, for the walk below
                // Backup + reparse flags keep the open off the link.
                using (SafeFileHandle h = CreateFileW(LongPath(norm), access, FILE_SHARE_ALL, IntPtr.Zero,
                    OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
                {
                    if (h.IsInvalid)
                    {
                        int e0 = Marshal.GetLastWin32Error();
                        return e0 == ERROR_FILE_NOT_FOUND || e0 == ERROR_PATH_NOT_FOUND ? Missing : "error:" + e0;
                    }

                    // A reparse point is refused here once more, on the handle itself.
                    BY_HANDLE_FILE_INFORMATION info;
                    if (!GetFileInformationByHandle(h, out info))
                        return "error:" + Marshal.GetLastWin32Error();
                    if ((info.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                        return Reparse;

                    byte[] raw0 = ReadDacl(h);
                    if (raw0 == null)
                        return "error:" + Marshal.GetLastWin32Error();
                    RawSecurityDescriptor rsd = new RawSecurityDescriptor(raw0, 0);
                    RawAcl dacl = rsd.DiscretionaryAcl;
                    if (dacl == null)
                        return None; // a NULL DACL grants everyone, there is no group deny

                    // Only the explicit denies on the recorded path are removed here. Inherited
                    // copies are judged separately, against what the parent hands down.
                    int n = RemoveGroupDenies(dacl, group, false);

                    if (n > 0)
                    {
                        ControlFlags flags0 = rsd.ControlFlags;
                        if (!WriteDacl(h, rsd, dacl, 0))
                            return "error:" + Marshal.GetLastWin32Error();

                        // Read back: a change that does not survive the read-back is not an applied
                        // change.
                        if (!WrittenAsGiven(h, dacl, flags0))
                        {
                            w.NotApplied++;
                            return "error:verify";
                        }
                        removedCount = n;
                    }

                    // Below a directory, the inherited copies of the group's deny are cleaned child by
                    // child.
                    bool below_done = true;
                    if (isDir && (info.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0)
                    {
                        int count = 0;
                        // This runs even when nothing was removed here. Copies left below by an
                        // earlier partial run still get cleaned while the record keeps the path.
                        // The walk judges children against the DACL just written.
                        below_done = CleanChildren(h, dacl, group, 1, w, ref count, null, null);
                        below = count;
                    }
                    if (!below_done)
                        return Partial;

                    // Removed means something changed, here or below. None means the path and
                    // everything walked were already clean.
                    return n > 0 || below > 0 ? Removed : None;
                }
            }
            catch (Exception ex)
            {
                return "error:" + ex.GetType().Name;
            }
        }

        // Remove every Deny ACE of the group whose inherited state matches, any mask. Returns the count.
        private static int RemoveGroupDenies(RawAcl dacl, SecurityIdentifier group, bool inherited)
        {
            int removed = 0;
            // The walk goes backwards so RemoveAce does not shift the indices still to be checked.
            for (int i = dacl.Count - 1; i >= 0; i--)
            {
                QualifiedAce q = dacl[i] as QualifiedAce;
                if (q == null)
                    continue;
                if (q.AceQualifier != AceQualifier.AccessDenied || q.IsInherited != inherited)
                    continue;
                if (!group.Equals(q.SecurityIdentifier))
                    continue;
                dacl.RemoveAce(i);
                removed++;
            }
            return removed;
        }

        // Map the generic bits of a mask onto their specific file rights, so masks can be compared.
        private static int MapGeneric(int m)
        {
            // The generic bits are dropped after mapping, so equal rights compare equal however
            // they were written. For example, 0x80000010 maps to 0x00120099.
            int e = m & 0x0FFFFFFF;
            if ((m & unchecked((int)0x80000000)) != 0) // GENERIC_READ
                e |= 0x00120089;
            if ((m & 0x40000000) != 0) // GENERIC_WRITE
                e |= 0x00120116;
            if ((m & 0x20000000) != 0) // GENERIC_EXECUTE
                e |= 0x001200A0;
            if ((m & 0x10000000) != 0) // GENERIC_ALL
                e |= 0x001F01FF;
            return e;
        }

        // Strip from a child's inherited group denies whatever the parent could not have handed down.
        // The part of an ACE that the parent does hand down is kept, with its mask narrowed to it.
        // Returns how many ACEs changed.
        private static int RemoveStaleInherited(RawAcl dacl, SecurityIdentifier group, Handed handed, bool childIsDir)
        {
            int n = 0;
            // The walk goes backwards so removing or reinserting at i never shifts entries not yet
            // visited.
            for (int i = dacl.Count - 1; i >= 0; i--)
            {
                QualifiedAce q = dacl[i] as QualifiedAce;
                if (q == null)
                    continue;
                if (q.AceQualifier != AceQualifier.AccessDenied || !q.IsInherited || !group.Equals(q.SecurityIdentifier))
                    continue;
                int mask = MapGeneric(q.AccessMask);
                int legit = handed.LegitPart(q, childIsDir);
                // When the whole mask can be handed down, the ACE stays. Otherwise it is replaced
                // at the same index, keeping ACE order, by a copy with the narrowed mask. It is
                // dropped outright when nothing is legitimate.
                if (legit == mask)
                    continue;
                dacl.RemoveAce(i);
                if (legit != 0)
                {
                    QualifiedAce kept = (QualifiedAce)q.Copy();
                    kept.AccessMask = legit;
                    dacl.InsertAce(i, kept);
                }
                n++;
            }
            return n;
        }

        // Write the DACL through the handle. An auto-inherited DACL is written with AutoInheritRequired
        // so it stays auto-inherited.
        private static bool WriteDacl(SafeFileHandle h, RawSecurityDescriptor raw, RawAcl dacl, int depth)
        {
            // This mutates the descriptor the caller read. flags0 must be taken before this call.
            raw.DiscretionaryAcl = dacl;
            if ((raw.ControlFlags & ControlFlags.DiscretionaryAclAutoInherited) != 0)
                raw.SetFlags(raw.ControlFlags | ControlFlags.DiscretionaryAclAutoInheritRequired);

            byte[] desc = new byte[raw.BinaryLength];
            raw.GetBinaryForm(desc, 0);
            // Only DACL_SECURITY_INFORMATION is passed, so the owner, group and SACL are not
            // written.
            return SetKernelObjectSecurity(h, DACL_SECURITY_INFORMATION, desc);
        }

        // Read the DACL back after the write and hold it against what was written: the protected and
        // auto-inherited flags, and every ACE byte for byte, in order.
        private static bool WrittenAsGiven(SafeFileHandle h, RawAcl expected, ControlFlags flags0)
        {
            byte[] raw = ReadDacl(h);
            if (raw == null)
                return false;
            RawSecurityDescriptor rsd;
            try
            {
                rsd = new RawSecurityDescriptor(raw, 0);
            }
            catch (ArgumentException)
            {
                return false;
            }
            // 0x1400 is the DACL-protected bit (0x1000) plus the DACL-auto-inherited bit (0x0400).
            // The auto-inherit-required bit WriteDacl may add is left out of the comparison.
            if (((int)rsd.ControlFlags & 0x1400) != ((int)flags0 & 0x1400))
                return false;
            RawAcl dacl = rsd.DiscretionaryAcl;
            if (dacl == null || expected == null)
                return dacl == null && expected == null;

            // The comparison is exact. A reordered ACE or a changed mask counts as not applied, so
            // the path stays in the record.
            if (dacl.Count != expected.Count)
                return false;
            for (int i = 0; i < dacl.Count; i++)
            {
                GenericAce a = dacl[i];
                GenericAce e = expected[i];
                if (a.BinaryLength != e.BinaryLength)
                    return false;
                byte[] y = new byte[a.BinaryLength];
                byte[] y2 = new byte[e.BinaryLength];
                a.GetBinaryForm(y, 0);
                e.GetBinaryForm(y2, 0);
                for (int k = 0; k < y.Length; k++)
                    if (y[k] != y2[k])
                        return false;
            }
            return true;
        }

        private static bool CleanChildren(SafeFileHandle dir, RawAcl parentDacl, SecurityIdentifier group, int depth, Walk w,
            ref int objects, HashSet<string> seen, HashSet<string> skip)
        {
            if (depth > MaxWalkDepth)
                return false;
            // Handed comes from the group denies still on the parent after its own cleanup,
            // inherited ones included, since those keep propagating. When the parent holds no
            // group deny at all, every inherited group deny on a child is stale and comes off
            // whole.
            Handed handed = Handed.Of(parentDacl, group);
            List<Child> children = ListChildren(dir);
            if (children == null)
                return false;
            bool complete = true;
            foreach (Child c in children)
            {
                // skip holds the names an earlier pass over this directory already handled; seen
                // collects the names this pass handles.
                if (skip != null && skip.Contains(c.Name))
                    continue;
                if (seen != null)
                    seen.Add(c.Name);
                // Entries is counted before the check, so the limit covers every child visited
                // across the whole walk. Cancellation counts as out of time, and both leave the
                // walk partial.
                if (w.OutOfTime || ++w.Entries > w.Limit)
                    return false;
                // One failed child marks the walk incomplete, but its siblings are still cleaned.
                if (!CleanChild(dir, c, handed, group, depth, w, ref objects))
                    complete = false;
            }
            return complete;
        }

        private static bool CleanChild(SafeFileHandle dir, Child c, Handed handed, SecurityIdentifier group, int depth, Walk w, ref int objects)
        {
            bool reparse = (c.Attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
            bool isDir = !reparse && (c.Attributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
            bool writable;
            int status;
            SafeFileHandle h = OpenChild(dir, c.Name, isDir, out writable, out status);
            if (h == null)
            {
                // A name that vanished between the listing and the open; the walk moves on.
                return status == STATUS_OBJECT_NAME_NOT_FOUND
                    || status == STATUS_OBJECT_PATH_NOT_FOUND
                    || status == STATUS_DELETE_PENDING;
            }
            using (h)
            {
                BY_HANDLE_FILE_INFORMATION info;
                if (!GetFileInformationByHandle(h, out info))
                    return false;

                // The handle must agree with the listing: a reparse point is never walked into, and a
                // child whose type changed since the listing counts as a failure.
                bool handleReparse = (info.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
                bool handleDir = (info.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
                // A reparse point counts as a non-directory, so its DACL may be cleaned with file
                // rules but it is never descended into.
                bool treatAsDir = handleReparse ? false : handleDir;
                if (treatAsDir != isDir)
                    return false;

                byte[] raw = ReadDacl(h);
                if (raw == null)
                    return false;
                RawSecurityDescriptor rsd;
                try
                {
                    rsd = new RawSecurityDescriptor(raw, 0);
                }
                catch (ArgumentException)
                {
                    return false;
                }
                RawAcl dacl = rsd.DiscretionaryAcl;
                // With no DACL, or a protected one, nothing is inherited, so there is nothing
                // stale to clean, and the child counts as done.
                if (dacl == null || (rsd.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0)
                    return true; // a protected file stands outside the walk's reach

                if (RemoveStaleInherited(dacl, group, handed, handleDir) == 0)
                    return true;
                ControlFlags flags0 = rsd.ControlFlags;

                // A directory's children are cleaned against the narrowed DACL before it is written;
                // the names handled are kept for the pass after the write.
                HashSet<string> skip = null;
                if (treatAsDir)
                {
                    // The first pass runs before this directory's own write. The names it handles
                    // go into skip through the seen parameter. If it fails, the directory is left
                    // unwritten and keeps its inherited deny for a later run.
                    skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (!CleanChildren(h, dacl, group, depth + 1, w, ref objects, skip, null))
                        return false;
                }

                // A read-only handle is enough only when nothing needed changing. Once a change is
                // pending, lacking write access is a failure.
                if (!writable || !WriteDacl(h, rsd, dacl, depth))
                    return false;
                if (!WrittenAsGiven(h, dacl, flags0))
                {
                    w.NotApplied++;
                    return false;
                }
                // objects counts only rewritten objects. The final pass relists the directory and
                // skips every name already in skip. It picks up children that appeared since the
                // first listing, such as ones created before the write, which inherited from the
                // old DACL.
                objects++;

                // Children that were not handled in the first pass are cleaned after the write.
                if (treatAsDir)
                    return CleanChildren(h, dacl, group, depth + 1, w, ref objects, null, skip);
                return true;
            }
        }

        // Every child of a directory, read through the open handle as FileFullDirectoryInfo, the first
        // call restarting the scan. Null when the enumeration fails.
        private static List<Child> ListChildren(SafeFileHandle dir)
        {
            const int BUF = 64 * 1024;
            List<Child> outs = new List<Child>();
            IntPtr buf = Marshal.AllocHGlobal(BUF);
            try
            {
                bool restart = true;
                while (true)
                {
                    bool ok = GetFileInformationByHandleEx(dir,
                        restart ? FileFullDirectoryRestartInfo : FileFullDirectoryInfo, buf, (uint)BUF);
                    restart = false;
                    if (!ok)
                    {
                        int gle = Marshal.GetLastWin32Error();
                        // ERROR_FILE_NOT_FOUND can come back on the first call for a directory
                        // with no entries. Both codes end the listing normally.
                        if (gle == ERROR_NO_MORE_FILES || gle == ERROR_FILE_NOT_FOUND)
                            break;
                        return null; // the enumeration aborted: the caller must not mistake it for absence
                    }
                    int off = 0;
                    do
                    {
                        // FILE_FULL_DIR_INFO layout: NextEntryOffset at 0, FileAttributes at 56,
                        // FileNameLength in bytes at 60, FileName at 68. A NextEntryOffset of 0
                        // marks the last entry in the buffer.
                        int next = Marshal.ReadInt32(buf, off);
                        int nameBytes = Marshal.ReadInt32(buf, off + 60);
                        string name = Marshal.PtrToStringUni(IntPtr.Add(buf, off + 68), nameBytes / 2);
                        if (name != "." && name != "..")
                            outs.Add(new Child { Name = name, Attributes = (uint)Marshal.ReadInt32(buf, off + 56) });
                        if (next <= 0)
                            break;
                        off += next;
                    } while (off + 68 <= BUF);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
            return outs;
        }

        // Open a child by name relative to its parent for the DACL read and rewrite. When write access
        // is denied a read-only handle is tried; writable tells which one came back. Null on failure,
        // with the status.
        private static SafeFileHandle OpenChild(SafeFileHandle parent, string name, bool isDir, out bool writable, out int status)
        {
            writable = true;
            // SYNCHRONIZE is required because the open asks for FILE_SYNCHRONOUS_IO_NONALERT.
            SafeFileHandle h = NtOpen(parent, name, READ_CONTROL | WRITE_DAC | SYNCHRONIZE | FILE_READ_ATTRIBUTES | (isDir ? FILE_LIST_DIRECTORY : 0), out status);
            // Only an access-denied open is retried without WRITE_DAC. This lets a child whose
            // DACL needs no change still be read and counted as done.
            if (h != null || status != STATUS_ACCESS_DENIED)
                return h;
            writable = false;
            return NtOpen(parent, name, READ_CONTROL | SYNCHRONIZE | FILE_READ_ATTRIBUTES | (isDir ? FILE_LIST_DIRECTORY : 0), out status);
        }

        // FILE_OPEN_REPARSE_POINT: a junction swapped in after the listing still opens as its own
        // object, and is refused by the attribute check in CleanChild.
        private static SafeFileHandle NtOpen(SafeFileHandle parent, string name, uint access, out int status)
        {
            status = 0;
            // The name is opened relative to the parent handle, so it must be a single component.
            // UNICODE_STRING lengths are ushort byte counts: 32767 characters is 65534 bytes.
            if (string.IsNullOrEmpty(name) || name.Length > 32767 || name.IndexOf('\\') >= 0 || name.IndexOf('/') >= 0)
            {
                status = STATUS_OBJECT_NAME_NOT_FOUND;
                return null;
            }

            bool addRef = false;
            IntPtr namePtr = IntPtr.Zero;
            IntPtr uniPtr = IntPtr.Zero;
            try
            {
                // This keeps the parent handle from closing while its raw value sits in
                // OBJECT_ATTRIBUTES.
                parent.DangerousAddRef(ref addRef);
                namePtr = Marshal.StringToHGlobalUni(name);

                UNICODE_STRING us = new UNICODE_STRING();
                us.Length = (ushort)(name.Length * 2);
                us.MaximumLength = (ushort)(name.Length * 2 + 2);
                us.Buffer = namePtr;
                uniPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UNICODE_STRING)));
                Marshal.StructureToPtr(us, uniPtr, false);

                OBJECT_ATTRIBUTES oa = new OBJECT_ATTRIBUTES();
                oa.Length = Marshal.SizeOf(typeof(OBJECT_ATTRIBUTES));
                oa.RootDirectory = parent.DangerousGetHandle();
                oa.ObjectName = uniPtr;
                // Listing names are matched case-insensitively, as NTFS names normally are.
                oa.Attributes = OBJ_CASE_INSENSITIVE;

                IntPtr fh;
                IO_STATUS_BLOCK iosb;
                // FILE_OPEN_FOR_BACKUP_INTENT allows directories to be opened. FILE_OPEN fails
                // rather than creating anything.
                status = NtCreateFile(out fh, access, ref oa, out iosb, IntPtr.Zero, 0, FILE_SHARE_ALL,
                    FILE_OPEN, FILE_OPEN_FOR_BACKUP_INTENT | FILE_OPEN_REPARSE_POINT | FILE_SYNCHRONOUS_IO_NONALERT, IntPtr.Zero, 0);
                // A negative NTSTATUS is an error.
                if (status < 0 || fh == IntPtr.Zero || fh == new IntPtr(-1))
                    return null;
                return new SafeFileHandle(fh, true);
            }
            finally
            {
                if (uniPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(uniPtr);
                if (namePtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(namePtr);
                if (addRef)
                    parent.DangerousRelease();
            }
        }

        // Read the DACL from a handle. Asked for with a null buffer first to learn the length, then
        // for the descriptor itself. The open requests READ_CONTROL.
        private static byte[] ReadDacl(SafeFileHandle h)
        {
            uint needed;
            // The first call must fail with ERROR_INSUFFICIENT_BUFFER and report the size. Any
            // other outcome, or a size of 0 or over 64 KiB, is treated as a failed read.
            GetKernelObjectSecurity(h, DACL_SECURITY_INFORMATION, null, 0, out needed);
            if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER || needed == 0 || needed > 65536)
                return null;
            byte[] buf = new byte[needed];
            if (!GetKernelObjectSecurity(h, DACL_SECURITY_INFORMATION, buf, needed, out needed))
                return null;
            return buf;
        }

        // The extended-length form of a full path, for local and UNC paths alike.
        private static string LongPath(string full)
        {
            // For example, \\server\share\x becomes \\?\UNC\server\share\x, and C:\x becomes
            // \\?\C:\x. The prefix lifts the MAX_PATH limit.
            if (full.StartsWith("\\\\", StringComparison.Ordinal))
                return "\\\\?\\UNC\\" + full.Substring(2);
            return "\\\\?\\" + full;
        }

        // Budget and tallies shared by one walk.
        private sealed class Walk
        {
            public readonly CancellationToken Ct;
            public readonly int Limit;
            public readonly long BudgetMs;
            public readonly Stopwatch Sw = Stopwatch.StartNew();
            public int Entries;
            public int NotApplied;

            public Walk(CancellationToken ct)
            {
                this.Ct = ct;
                this.Limit = MaxWalkEntries;
                this.BudgetMs = WalkBudgetMs;
            }

            public bool OutOfTime
            {
                // Cancellation and the elapsed-time budget both end the walk the same way.
                get { return this.Ct.IsCancellationRequested || this.Sw.ElapsedMilliseconds > this.BudgetMs; }
            }
        }

        // What the parent's group denies can legitimately hand down: FileEff to files, DirEff to
        // directories, DirInh for what keeps propagating further down.
        private sealed class Handed
        {
            public int FileEff;
            public int DirEff;
            public int DirInh;

            public static Handed Of(RawAcl dacl, SecurityIdentifier group)
            {
                Handed h = new Handed();
                if (dacl == null)
                    return h;
                foreach (GenericAce ace in dacl)
                {
                    QualifiedAce q = ace as QualifiedAce;
                    if (q == null || q.AceQualifier != AceQualifier.AccessDenied || !group.Equals(q.SecurityIdentifier))
                        continue;
                    InheritanceFlags f = q.InheritanceFlags;
                    bool o = (f & InheritanceFlags.ObjectInherit) != 0;
                    bool c = (f & InheritanceFlags.ContainerInherit) != 0;
                    bool np = (q.PropagationFlags & PropagationFlags.NoPropagateInherit) != 0;
                    int m = MapGeneric(q.AccessMask);
                    if (o) h.FileEff |= m;
                    if (c) h.DirEff |= m;
                    // NoPropagateInherit stops the copy at the immediate children, so it adds
                    // nothing to what propagates further.
                    if (!np && (o || c))
                        h.DirInh |= m;
                }
                return h;
            }

            public int LegitPart(QualifiedAce c, bool childIsDir)
            {
                int mask = MapGeneric(c.AccessMask);
                if (!childIsDir)
                    return mask & FileEff;
                bool io = (c.PropagationFlags & PropagationFlags.InheritOnly) != 0;
                bool st = (c.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)) != 0;
                // A child directory holds its deny in one of three forms. An inherit-only copy can
                // only come from DirInh. A copy that applies here and still propagates may come
                // from DirEff or DirInh. A plain copy comes from DirEff alone. For example, a
                // parent deny of 0x120089 with ObjectInherit|ContainerInherit makes all three
                // 0x120089. An inherited 0x1F01FF on a child is then narrowed to 0x120089.
                int by = io ? DirInh : (st ? DirEff | DirInh : DirEff);
                return mask & by;
            }
        }

        private sealed class Child
        {
            public string Name;
            public uint Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
            IntPtr sa, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int cls, IntPtr buffer, uint size);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetKernelObjectSecurity(SafeFileHandle h, uint requested, byte[] sd,
            uint length, out uint needed);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetKernelObjectSecurity(SafeFileHandle h, uint info, byte[] sd);

        [DllImport("ntdll.dll")]
        private static extern int NtCreateFile(out IntPtr handle, uint access,
            ref OBJECT_ATTRIBUTES oa, out IO_STATUS_BLOCK iosb, IntPtr allocationSize,
            uint fileAttributes, uint shareAccess, uint createDisposition, uint createOptions,
            IntPtr eaBuffer, uint eaLength);

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint dwVolumeSerialNumber;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint nNumberOfLinks;
            public uint nFileIndexHigh;
            public uint nFileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IO_STATUS_BLOCK
        {
            public IntPtr Status;
            public IntPtr Information;
        }
    }
}
