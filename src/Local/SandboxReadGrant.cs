/*
 * Grants a sandbox group read and execute access to the program's folders and the ancestors above
 * them. Apply first puts an inheritable read rule on each subfolder named in Dirs under the root,
 * using Tree. Chain then walks upward from the root and gives each ancestor folder-only access,
 * stopping at the user profile folder. ApplyTree does the same for a single tree and its parent.
 * Each step catches its own exceptions and adds a "label:result" token, so one failure never stops
 * the rest, and the joined string reports every folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenviZa.Client.Local {
    public static class SandboxReadGrant {
        /// <summary>
        /// These subfolders of the root get the inheritable grant, and their results are reported
        /// in this order.
        /// </summary>
        public static readonly string[] Dirs = { "runtime", "packs", "gamedata", "kernel-home", "work" };

        /// <summary>
        /// Has treats allow rules for these broad SIDs as if they were for the group itself, and
        /// Chain hands a copy of them to AllowFolderOnly.
        /// </summary>
        public static readonly SecurityIdentifier[] Builtin = new SecurityIdentifier[] {
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
        };

        /// <summary>
        /// These rights are granted on each tree, and a rule satisfies Has only if it carries every
        /// one of these bits.
        /// </summary>
        public const FileSystemRights Rights = FileSystemRights.ReadData
            | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile
            | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions
            | FileSystemRights.Synchronize;

        /// <summary>
        /// Limits Chain to twelve ancestors, so a deep path stops there even while still inside the
        /// profile.
        /// </summary>
        public const int MaxChain = 12;

        /// <summary>
        /// Returns null on an empty result or on failure, and then Chain has no profile boundary to
        /// stop at or climb within.
        /// </summary>
        public static string ProfileRoot() {
            try {
                string r = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return string.IsNullOrEmpty(r) ? null : r;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// If the group SID can't be obtained it becomes null, which gives a "no_group" result
        /// instead of an exception.
        /// </summary>
        public static string Apply(LocalPaths paths) {
            SecurityIdentifier g;
            try { g = DenyApplied.GroupSid(); } catch (Exception) { g = null; }
            return Apply(paths, g, ProfileRoot());
        }

        public static string Apply(LocalPaths paths, SecurityIdentifier group, string profileRoot) {
            if (paths == null) return "no_paths";
            if (group == null) return "no_group";
            var parts = new List<string>();
            foreach (var name in Dirs) {
                string r;
                // A thrown exception is recorded by its type name, and the remaining folders are
                // still processed.
                try { r = Tree(SafePath.Under(paths.Root, name), group); }
                catch (Exception ex) { r = ex.GetType().Name; }
                parts.Add(name + ":" + r);
            }
            // Because the walk starts and keeps at the root, the root is always attempted and
            // labelled "root" before any profile ancestors.
            try { Chain(paths.Root, paths.Root, profileRoot, group, parts, paths.Root); }
            catch (Exception ex) { parts.Add("^:" + ex.GetType().Name); }
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// With climb false only the tree's immediate parent gets folder-only access. With climb
        /// true the walk starts at the parent but continues only while it is inside profileRoot.
        /// </summary>
        public static string ApplyTree(string tree, SecurityIdentifier group, string profileRoot, bool climb) {
            if (string.IsNullOrEmpty(tree)) return "no_paths";
            if (group == null) return "no_group";
            var parts = new List<string>();
            string tr;
            try { tr = Path.GetFullPath(tree).TrimEnd(Path.DirectorySeparatorChar); }
            catch (Exception) { return "no_paths"; }
            string r;
            try { r = Tree(tr, group); }
            catch (Exception ex) { r = ex.GetType().Name; }
            parts.Add("tree:" + r);
            try {
                string parent = Path.GetDirectoryName(tr);
                // The parent is null when tree is a drive root, and in that case no ancestor is
                // touched.
                if (parent != null)
                    Chain(parent, climb ? null : parent, climb ? profileRoot : null, group, parts, null);
            }
            catch (Exception ex) { parts.Add("^:" + ex.GetType().Name); }
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Reparse points are refused before any ACL is read, so a link cannot send the grant to
        /// another location.
        /// </summary>
        static string Tree(string dir, SecurityIdentifier group) {
            if (SafeTree.IsReparsePoint(dir)) return "reparse";
            if (!Directory.Exists(dir)) return "missing";
            var acl = Directory.GetAccessControl(dir, AccessControlSections.Access);
            // If a qualifying rule already exists, including an inherited one or one for a broad
            // SID, the ACL is left unchanged.
            if (Has(acl, group)) return "already";
            acl.AddAccessRule(new FileSystemAccessRule(group, Rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(dir, acl);
            // Re-reading the ACL confirms the new rule took effect; "not_applied" reports a write
            // that did not stick.
            if (!Has(Directory.GetAccessControl(dir, AccessControlSections.Access), group))
                return "not_applied";
            return "granted";
        }

        /// <summary>
        /// A rule qualifies only if it is an allow rule for the group or a Builtin SID, is not
        /// inherit-only, inherits to both subfolders and files, and includes all of Rights.
        /// Inherited rules are checked too.
        /// </summary>
        public static bool Has(DirectorySecurity sec, SecurityIdentifier group) {
            if (sec == null || group == null) return false;
            foreach (FileSystemAccessRule r in sec.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (r.AccessControlType != AccessControlType.Allow) continue;
                if (!Counts(r.IdentityReference as SecurityIdentifier, group)) continue;
                if ((r.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                const InheritanceFlags both = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                if ((r.InheritanceFlags & both) != both) continue;
                if ((r.FileSystemRights & Rights) != Rights) continue;
                return true;
            }
            return false;
        }

        static bool Counts(SecurityIdentifier sid, SecurityIdentifier group) {
            if (sid == null) return false;
            if (sid.Equals(group)) return true;
            foreach (var b in Builtin) if (sid.Equals(b)) return true;
            return false;
        }

        /// <summary>
        /// start is where the walk begins. always marks a folder that is granted, together with
        /// every folder between start and it, even outside the profile. profileRoot bounds the walk
        /// and is never granted itself.
        /// </summary>
        static void Chain(string start, string always, string profileRoot, SecurityIdentifier group,
                          List<string> parts, string labelAsRoot) {
            string nextDir = Norm(start);
            string keep = Norm(always);
            string prof = Norm(profileRoot);
            string labelRoot = Norm(labelAsRoot);
            bool climbing = keep != null && nextDir != null
                            && (Same(nextDir, keep) || nextDir.StartsWith(keep + "\\", StringComparison.OrdinalIgnoreCase));
            // Passing a copy means the callee cannot change the shared static array.
            var builtin = new SecurityIdentifier[Builtin.Length];
            Builtin.CopyTo(builtin, 0);
            for (int i = 0; nextDir != null && i < MaxChain; i++) {
                string parent = Path.GetDirectoryName(nextDir);
                // Drive roots have no parent, so they are never granted.
                if (parent == null) return;
                if (prof != null && Same(nextDir, prof)) return;
                bool inProfile = prof != null && nextDir.StartsWith(prof + "\\", StringComparison.OrdinalIgnoreCase);
                // Once a folder is outside both the always chain and the profile, the walk ends
                // rather than skipping ahead.
                if (!climbing && !inProfile) return;
                string leaf = labelRoot != null && Same(nextDir, labelRoot) ? "root" : Path.GetFileName(nextDir);
                string r;
                try { r = DenyApplied.AllowFolderOnly(nextDir, group, (int)(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize), builtin); }
                catch (Exception ex) { r = ex.GetType().Name; }
                parts.Add("^" + leaf + ":" + r);
                // After the always folder is handled, further ancestors are granted only if they
                // lie inside the profile.
                if (climbing && Same(nextDir, keep)) climbing = false;
                nextDir = Norm(parent);
            }
        }

        static string Norm(string p) {
            if (string.IsNullOrEmpty(p)) return null;
            try {
                string f = Path.GetFullPath(p);
                // Drive roots such as C:\ keep their separator, because trimming it would leave a
                // drive-relative path.
                return f.Length > 3 ? f.TrimEnd(Path.DirectorySeparatorChar) : f;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Paths that differ only in letter case are treated as the same folder.
        /// </summary>
        static bool Same(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
