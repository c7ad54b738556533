/*
 * Resets the security of a prepared folder tree in two passes over the same walk. Reset reads the
 * whole walk into a list and, for each entry, takes ownership if needed, then strips explicit
 * rules and inheritance protection. Verify then walks the tree again, and any reason it returns
 * becomes an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// Makes the current user the owner of every object in the prepared input and removes
    /// every explicit access rule, so each object only inherits from its parent. Links are
    /// not followed. Any failure surfaces as an IOException.
    /// </summary>
    internal static class PrepTreeAcl
    {
        /// <summary>
        /// Counters that Reset returns. For a root holding two files, where only one file has a
        /// foreign owner and an explicit rule, the result is Objects 3, Owners 1, Resets 1.
        /// </summary>
        internal sealed class Result
        {
            public int Objects;
            public int Owners;
            public int Resets;
        }

        private sealed class Entry
        {
            public string Path;
            public bool Dir;
        }

        /// <summary>Takes ownership and resets the rules of every object in the tree; throws an
        /// IOException when the tree is not clean afterwards.</summary>
        public static Result Reset(string root)
        {
            if (string.IsNullOrEmpty(root))
                throw new IOException("prep-acl: no folder");
            Result r = new Result();
            try
            {
                SecurityIdentifier me = CurrentUser();
                // Building the list first means a link or a rejected file anywhere in the tree
                // throws before the first object is changed.
                List<Entry> all = new List<Entry>(Walk(root));
                foreach (Entry e in all)
                {
                    r.Objects++;
                    FileSystemSecurity s = Read(e);
                    if (!me.Equals(s.GetOwner(typeof(SecurityIdentifier))))
                    {
                        // A fresh security object that holds only the owner is written, not the
                        // copy in s with its access rules.
                        FileSystemSecurity d = e.Dir
                            ? (FileSystemSecurity)new DirectorySecurity()
                            : new FileSecurity();
                        d.SetOwner(me);
                        Write(e, d);
                        r.Owners++;
                    }
                    // Re-read after a possible owner change, so the rule pass works on the
                    // object's current security and not on a stale copy.
                    s = Read(e);
                    if (HasExplicit(s) || s.AreAccessRulesProtected)
                    {
                        // GetAccessRules(true, false) lists explicit rules only. Each one is
                        // removed exactly, then protection is switched off so the parent's
                        // inheritable rules apply again.
                        foreach (FileSystemAccessRule rule in s.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                            s.RemoveAccessRuleSpecific(rule);
                        s.SetAccessRuleProtection(false, false);
                        Write(e, s);
                        r.Resets++;
                    }
                }
                // A second full walk checks the end state. A non-null reason such as "owner" or
                // "protected" goes into the thrown message.
                string bad = Verify(root);
                if (bad != null)
                    throw new IOException("prep-acl: not clean after the reset (" + bad + ")");
                return r;
            }
            catch (IOException)
            {
                // IOExceptions keep their own message, including the walk's link errors and the
                // failed check above. Any other exception is wrapped below with only its type
                // name.
                throw;
            }
            catch (Exception ex)
            {
                throw new IOException("prep-acl: the reset failed (" + ex.GetType().Name + ")", ex);
            }
        }

        /// <summary>Checks the state Reset leaves behind on every object; null when the tree is
        /// clean, otherwise the reason it is not.</summary>
        public static string Verify(string root)
        {
            try
            {
                SecurityIdentifier me = CurrentUser();
                // Checking stops at the first failing object in walk order. For each object, the
                // owner is checked first, then explicit rules, then protection.
                foreach (Entry e in new List<Entry>(Walk(root)))
                {
                    FileSystemSecurity s = Read(e);
                    if (!me.Equals(s.GetOwner(typeof(SecurityIdentifier))))
                        return "owner";
                    if (HasExplicit(s))
                        return "explicit";
                    if (s.AreAccessRulesProtected)
                        return "protected";
                }
                return null;
            }
            catch (IOException io)
            {
                // Every link message that Walk throws starts with "prep-acl: link", so those map
                // to "link". Any other IOException, such as "prep-acl: no current user", maps to
                // "io".
                return io.Message.StartsWith("prep-acl: link", StringComparison.Ordinal) ? "link" : "io";
            }
            catch (Exception)
            {
                return "io";
            }
        }

        private static SecurityIdentifier CurrentUser()
        {
            using (WindowsIdentity who = WindowsIdentity.GetCurrent())
            {
                // A missing user SID throws an IOException, which Reset passes through unchanged
                // and Verify reports as "io".
                if (who.User == null)
                    throw new IOException("prep-acl: no current user");
                return who.User;
            }
        }
        private static FileSystemSecurity Read(Entry e)
        {
            return e.Dir
                ? (FileSystemSecurity)Directory.GetAccessControl(e.Path,
                    AccessControlSections.Access | AccessControlSections.Owner)
                : File.GetAccessControl(e.Path, AccessControlSections.Access | AccessControlSections.Owner);
        }
        private static void Write(Entry e, FileSystemSecurity s)
        {
            // Never write the security of a link: re-check right before writing.
            if ((File.GetAttributes(e.Path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("prep-acl: link inside the prepared data");
            if (e.Dir)
                Directory.SetAccessControl(e.Path, (DirectorySecurity)s);
            else
                File.SetAccessControl(e.Path, (FileSecurity)s);
        }
        // Any explicit (not inherited) rule, for anyone.
        private static bool HasExplicit(FileSystemSecurity s)
        {
            foreach (FileSystemAccessRule _ in s.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                return true;
            return false;
        }

        // Every object of the tree - folder, subfolder, file; a link anywhere inside it
        // is an error (never followed).
        private static IEnumerable<Entry> Walk(string root)
        {
            // Trailing backslashes are trimmed, so "C:\data\" becomes "C:\data", and that is the
            // form passed to SafeRead.Probe.
            string full = Path.GetFullPath(root).TrimEnd('\\');
            FileAttributes a0 = File.GetAttributes(full);
            if ((a0 & FileAttributes.ReparsePoint) != 0 || (a0 & FileAttributes.Directory) == 0)
                throw new IOException("prep-acl: link or not a folder (root)");
            Stack<string> st = new Stack<string>();
            st.Push(full);
            // The root is yielded first. Each folder is yielded when it is found, and its contents
            // only after it is popped, so subfolders that sort later are explored first.
            yield return new Entry { Path = full, Dir = true };
            while (st.Count > 0)
            {
                string cur = st.Pop();
                List<string> kids = new List<string>(Directory.EnumerateFileSystemEntries(cur));
                kids.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string c in kids)
                {
                    // Plain attribute reads, no handle is opened on the entry.
                    FileAttributes a = File.GetAttributes(c);
                    if ((a & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("prep-acl: link inside the prepared data");
                    if ((a & FileAttributes.Directory) != 0)
                    {
                        yield return new Entry { Path = c, Dir = true };
                        st.Push(c);
                    }
                    else
                    {
                        // Any non-null reason from SafeRead.Probe rejects the whole tree, with
                        // that reason in the message.
                        string bad = SafeRead.Probe(c, full);
                        if (bad != null)
                            throw new IOException("prep-acl: link or odd file inside the prepared data (" + bad + ")");
                        yield return new Entry { Path = c, Dir = false };
                    }
                }
            }
        }
    }
}
