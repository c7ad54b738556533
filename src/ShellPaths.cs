using System;
using System.IO;

namespace FenviZa.Client
{
    // The shell's data root and the folders under it: inside %LOCALAPPDATA% for users,
    // overridable in dev and reltest builds.
    internal sealed class ShellPaths : IPaths
    {
        // A user id is the hub's own 32-char hex form; anything else is refused before it
        // reaches a path join.
        public const string UserIdPattern = "^[0-9a-f]{32}$";

        private readonly string _root;
        private readonly Func<string> _userId;

        // Every walk starts here.
        public ShellPaths(string root, Func<string> userId)
        {
            // A relative root is refused before GetFullPath, so it can never resolve against the
            // current directory.
            if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root))
                throw new ArgumentException("data root must be absolute");
            _root = SafePath.Under(Path.GetFullPath(root));
            // With no account source, every UserRoot read refuses as not signed in.
            _userId = userId ?? delegate { return null; };
        }

        // Precedence:
        //  1. WTM_CLIENT_DATA_ROOT (dev only) - full override. Packaged builds never read this.
        //  2. WTM_RELTEST_ROOT (reltest build only) - required: the harness is the only thing
        //     that may relocate the folder.
        //  3. %LOCALAPPDATA%\FenviZa.
        public static string ResolveDataRoot(bool dev, bool relTest, Func<string, string> env)
        {
            if (env == null) env = Environment.GetEnvironmentVariable;
            if (dev)
            {
                string v = env("WTM_CLIENT_DATA_ROOT");
                // Surrounding spaces and quotes are stripped, so a value pasted with its quotes
                // still resolves. An empty dev value falls through to the default.
                if (!string.IsNullOrEmpty(v)) return Path.GetFullPath(v.Trim().Trim('"'));
            }
            else if (relTest)
            {
                string v = env("WTM_RELTEST_ROOT");
                // Unlike the dev override, an empty value here is an error rather than a fallback.
                if (string.IsNullOrEmpty(v))
                    throw new InvalidOperationException("WTM_RELTEST_ROOT is required by the reltest build");
                return Path.GetFullPath(v.Trim().Trim('"'));
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviZa");
        }

        # region The roots

        public string Root
        {
            // Ensure runs on every read, so a folder removed while the process runs is recreated
            // on next access.
            get { return Ensure(_root); }
        }

        // users\<user_id>, once the signed-in account id has the expected form.
        public string UserRoot
        {
            get
            {
                // The id is read and checked on every access, so a sign-out or account change
                // takes effect at once.
                string id = _userId();
                if (id == null || !RpcArgs.FullMatch(UserIdPattern, id))
                    throw new BridgeError("not_signed_in", null);
                return Ensure(SafePath.Under(Root, "users", id));
            }
        }

        // Finished ZIPs the user asked to keep, as users\<user_id>\artifacts\.
        public string Artifacts
        {
            get { return Ensure(SafePath.Under(UserRoot, "artifacts")); }
        }

        // Canonical media projects, as users\<user_id>\media\<project_id>\.
        public string Media
        {
            get { return Ensure(SafePath.Under(UserRoot, "media")); }
        }

        public string Logs
        {
            get { return Ensure(SafePath.Under(Root, "logs")); }
        }

        # endregion

        # region The rest of the walk

        // Just the path: WebView2 owns its own folder layout.
        public string Profile
        {
            // Built from _root without Ensure, so reading it never creates the folder.
            get { return SafePath.Under(_root, "WebView2"); }
        }

        public string Under(string root, params string[] parts)
        {
            return SafePath.Under(root, parts);
        }

        #endregion

        # region Internal

        private static string Ensure(string dir)
        {
            // CreateDirectory on an existing folder does nothing; failures become bridge error
            // codes.
            try { Directory.CreateDirectory(dir); }
            catch (UnauthorizedAccessException) { throw new BridgeError("no_permission", null); }
            catch (IOException) { throw new BridgeError("io_error", null); }
            return dir;
        }

        #endregion
    }
}
