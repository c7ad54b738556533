using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// Creates the configuration folders RPFM expects under %APPDATA% before it is first run,
    /// and grants the sandbox read access to that folder tree.
    /// </summary>
    public static class RpfmConfigDirs
    {
        // Most shallow first.
        public static readonly string[] Tree = { @"FrodoWazEre\rpfm\config", @"FrodoWazEre\rpfm\config\error" };
        // The reasons Ensure gives for not preparing the folders.
        public const string NoFolder = "no_folder";
        public const string ReparseOnPath = "reparse";
        public const string NotAFolder = "not_a_folder";
        public const string CreateFailed = "create";

        private static readonly Guid FolderIdRoamingAppData = new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D");
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        /// <summary>The current user's roaming %APPDATA% folder, or null.</summary>
        public static string Roaming()
        {
            IntPtr raw = IntPtr.Zero;
            try
            {
                // Flags 0 and a zero token ask for the current user's folder.
                int hr = SHGetKnownFolderPath(FolderIdRoamingAppData, 0, IntPtr.Zero, out raw);
                if (hr != 0 || raw == IntPtr.Zero)
                    return null;
                return Marshal.PtrToStringUni(raw);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The shell allocates this buffer and it must be freed with CoTaskMem; the finally
                // block frees it even if the string conversion throws.
                if (raw != IntPtr.Zero) Marshal.FreeCoTaskMem(raw);
            }
        }

        /// <summary>Null on success, otherwise one of the tokens above. `created` counts the
        /// folders that were not there when the method ran.</summary>
        public static string Ensure(string roaming, out int created)
        {
            created = 0;
            string root;
            try
            {
                // A relative path is refused so that GetFullPath cannot resolve it against the
                // working directory.
                if (string.IsNullOrEmpty(roaming) || !Path.IsPathRooted(roaming))
                    return NoFolder;
                // Normalise; a drive root keeps its backslash.
                root = Path.GetFullPath(roaming);
                if (root.Length > 3) root = root.TrimEnd('\\');
            }
            catch (Exception)
            {
                return NoFolder;
            }
            if (!Directory.Exists(root))
                return File.Exists(root) ? NotAFolder : NoFolder;
            {
                bool all = true;
                // The check stops at the first missing folder and falls through to the creation
                // path.
                foreach (string rel in Tree)
                {
                    string p;
                    try { p = SafePath.Under(root, rel); }
                    catch (Exception) { return NoFolder; }
                    if (!Directory.Exists(p)) { all = false; break; }
                }
                if (all)
                {
                    // Everything already exists: only make sure the sandbox can read it.
                    GrantSandboxRead(root);
                    return null;
                }
                // Create the missing folders top-down. Any link or file on the path
                // stops the attempt.
                var made = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string rel in Tree)
                {
                    // "FrodoWazEre\rpfm\config" yields "FrodoWazEre", "FrodoWazEre\rpfm" and
                    // "FrodoWazEre\rpfm\config"; the second entry adds only "...\config\error".
                    // seen drops repeats and keeps the shallow-first order.
                    string[] parts = rel.Split('\\');
                    for (int i = 1; i <= parts.Length; i++)
                    {
                        string partial = string.Join("\\", parts, 0, i);
                        if (seen.Add(partial))
                            made.Add(partial);
                    }
                }
                var checkPaths = new List<string>();
                // Every prefix is checked for a link or a file before any folder is created, so a
                // bad path returns before anything is made.
                foreach (string rel in made)
                {
                    string p;
                    try { p = SafePath.Under(root, rel); }
                    catch (Exception) { return NoFolder; }
                    if (SafeTree.IsReparsePoint(p))
                        return ReparseOnPath;
                    if (File.Exists(p)) return NotAFolder;
                    checkPaths.Add(p);
                }
                foreach (string p in checkPaths)
                {
                    if (Directory.Exists(p)) continue;
                    // Because made is ordered shallow-first, the parent is either the root or was
                    // created in an earlier pass of this loop.
                    string dir = Path.GetDirectoryName(p);
                    if (dir == null || !Directory.Exists(dir))
                        return CreateFailed;
                    string dNorm = dir.TrimEnd('\\');
                    // The root itself is exempt; every other parent is checked again just before
                    // the create.
                    if (!string.Equals(dNorm, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                        && SafeTree.IsReparsePoint(dir))
                        return ReparseOnPath;
                    try
                    {
                        Directory.CreateDirectory(p);
                    }
                    catch (UnauthorizedAccessException) { return CreateFailed; }
                    catch (IOException) { return File.Exists(p) ? NotAFolder : CreateFailed; }
                    catch (ArgumentException) { return CreateFailed; }
                    catch (NotSupportedException) { return CreateFailed; }
                    // Re-checked after creation, since the folder may already have been there or
                    // been replaced.
                    if (SafeTree.IsReparsePoint(p)) return ReparseOnPath;
                    if (!Directory.Exists(p)) return CreateFailed;
                    // Counts only the folders that this call created.
                    created++;
                }
                GrantSandboxRead(root);
                return null;
            }
        }

        /// <summary>Best-effort: grants the sandbox read access to the tool's folder tree and
        /// logs the outcome; a failure is logged, not thrown. Nothing is removed on exit.</summary>
        private static void GrantSandboxRead(string roaming)
        {
            try
            {
                bool inherit = true;
                // The grant goes on the first segment of Tree, which sits above both config
                // folders.
                string tree = SafePath.Under(roaming, @"FrodoWazEre");
                string how = FenviZa.Client.Local.SandboxReadGrant.ApplyTree(
                    tree, FenviZa.Client.Local.DenyApplied.GroupSid(),
                    FenviZa.Client.Local.SandboxReadGrant.ProfileRoot(), inherit);
                // A "no_group" result is not logged.
                if (how != "no_group")
                    Log.Write("rpfm-dirs: sandbox read access: {0}", how);
            }
            // Only the exception type is logged, no path.
            catch (Exception e)
            {
                Log.Warn("rpfm-dirs: sandbox read access not granted ({0})", e.GetType().Name);
            }
        }
    }
}
