/*
 * Turns the templates of a runtime.json into the concrete environment, PATH entries, sandbox paths
 * and command lines a job runs with, refusing anything outside the rule. Expand walks each section
 * and sends every key through Key and every value through Value. Value rejects control characters
 * and returns brace-free text unchanged; otherwise Substitute replaces each {name} through Lookup,
 * and CheckPath validates the resulting path against the data root. NormRoot runs once, and its
 * result is passed down to every check. Each refusal is built by Bad, which logs the specific
 * reason but hands back only the generic bad_runtime why, so callers write throw Bad(...).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// The command-environment and path-substitution rule for `runtime.json`.
    ///
    /// Values do not expand environment variables; the only substitution is a
    /// template variable written in braces: `{job}` `{pack}` `{codex_home}`
    /// `{gamedata}` `{staging}`, `{game_root}` (inside `sandbox.read_only` and
    /// `prepare.argv` only) and `{rt:NAME}` for the declared runtime components
    /// (kernel, pyrt, rpfm, luacheck, mecha, dotnet). Control characters, an
    /// unpaired or nested brace and an unknown variable are refused.
    ///
    /// A value with a variable must come out as an absolute drive path. `/` is
    /// normalised to `\` first. Every produced path is checked afterwards:
    /// drive form, no "." / ".." segment, no empty segment, no segment ending
    /// in a dot or a space, no ":" after the drive, none of `" * ? &lt; &gt; |`,
    /// and it must normalise to itself. Unless it uses `{game_root}` it must be
    /// under the data root.
    ///
    /// A non-conforming value throws a <see cref="BridgeError"/>.
    /// </summary>
    public static class CommandEnv
    {
        /// <summary>BridgeError why for a refused runtime.json environment.</summary>
        public const string WhyBadRuntime = "bad_runtime";

        /// <summary>
        /// The ':' character is not listed here because the drive prefix contains one; CheckPath
        /// tests for a colon after the drive separately.
        /// </summary>
        private const string BadPathChars = "\"*?<>|";

        /// <summary>
        /// Only these names are accepted after "rt:". A name listed here but absent from
        /// ctx.Runtimes still fails, with "variable without a value".
        /// </summary>
        private static readonly string[] RtNames =
        {
            "kernel", "pyrt", "rpfm", "luacheck", "mecha", "dotnet",
        };

        // ---- public entry points ---------------------------------

        /// <summary>
        /// Expands and validates the runtime.json values the job runs with.
        /// Throws a BridgeError for anything the rule does not allow.
        /// </summary>
        public static Expanded Expand(RuntimeJson rt, ExpandContext ctx)
        {
            // Null arguments raise ArgumentNullException rather than a BridgeError, so they are
            // not reported as a bad runtime.json.
            if (rt == null) throw new ArgumentNullException("rt");
            if (ctx == null) throw new ArgumentNullException("ctx");

            // The normalised root has no trailing backslash except at a drive root, which keeps
            // the root + "\\" prefix tests below exact.
            string root = NormRoot(ctx.Root);
            var x = new Expanded();

            // ---- environment: a permitted key, once; a checked value ----
            var keys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in rt.CommandEnv)
            {
                // Key throws before anything is added. Values here may not use {game_root}, and a
                // value without braces is passed through verbatim with no path checks.
                Key(kv.Key, keys);
                x.Env.Add(new KeyValuePair<string, string>(
                    kv.Key, Value(kv.Value, ctx, root, /*gameRootAllowed*/false)));
            }

            // ---- the prepended PATH directories --------------------------------------
            foreach (string template in rt.PathPrepend)
            {
                string full = PathItem(template, ctx, root, false);
                // CheckPath does not refuse ';', and a ';' inside one entry would split it into
                // two PATH directories, so it is rejected here.
                if (full.IndexOf(';') >= 0) throw Bad("path_prepend has ';'");
                // IsWithin demands a path strictly below the folder. With root C:\Data,
                // C:\Data\runtime\py passes, but C:\Data\runtime itself does not.
                if (!IsWithin(full, root + "\\runtime") && !IsWithin(full, root + "\\packs"))
                    throw Bad("path_prepend outside <Root>\\runtime and <Root>\\packs");
                x.PathPrepend.Add(full);
            }

            // ---- sandbox access ------------------------------------------------------
            if (rt.SandboxWrite.Count == 0) throw Bad("sandbox.write is empty");
            foreach (string template in rt.SandboxWrite)
            {
                string full = PathItem(template, ctx, root, false);
                // Writable paths must lie strictly inside the job folder: {job}\out is accepted,
                // while a bare {job} is refused.
                if (!IsWithin(full, ctx.Job)) throw Bad("sandbox.write outside {job}");
                x.SandboxWrite.Add(full);
            }
            // Read-only items may use {game_root}; a path that does skips the data-root check in
            // CheckPath.
            foreach (string template in rt.SandboxReadOnly)
                x.SandboxReadOnly.Add(PathItem(template, ctx, root, /*gameRootAllowed*/true));

            // ---- the selfcheck ------------------------------------------------
            if (rt.SelfCheckArgv.Count == 0) throw Bad("selfcheck.argv is empty");
            // Literal arguments such as flags pass unchanged; only templated arguments become
            // checked paths.
            foreach (string template in rt.SelfCheckArgv)
                x.SelfCheckArgv.Add(Value(template, ctx, root, false));
            x.SelfCheckTimeoutS = rt.SelfCheckTimeoutS;

            // ---- the health checks ---------------------
            foreach (var h in rt.Health)
            {
                // Each health entry needs a non-empty argv. A null entry is refused here rather
                // than skipped.
                if (h == null || h.Argv == null || h.Argv.Count == 0)
                    throw Bad("health.argv is empty");
                var resolved = new List<string>();
                foreach (string template in h.Argv)
                    resolved.Add(Value(template, ctx, root, false));
                x.HealthArgv.Add(resolved);
                // HealthArgv, HealthExpect and HealthTimeoutS are parallel lists indexed by health
                // entry. A missing expected line is stored as "".
                x.HealthExpect.Add(h.ExpectLastLine ?? "");
                x.HealthTimeoutS.Add(h.TimeoutS);
            }

            // ---- the prepare step ({game_root} allowed in its argv) -------------
            if (rt.Prepare != null)
            {
                // The prepare step is optional, but when present its argv must be non-empty.
                if (rt.Prepare.Argv == null || rt.Prepare.Argv.Count == 0)
                    throw Bad("prepare.argv is empty");
                var argv = new List<string>();
                foreach (string template in rt.Prepare.Argv)
                    argv.Add(Value(template, ctx, root, /*gameRootAllowed*/true));
                x.PrepareArgv = argv;
                var env = new List<KeyValuePair<string, string>>();
                // This uses its own duplicate tracker, so the same key may appear in both the
                // command env and the prepare env.
                var prepareKeys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in rt.Prepare.Env)
                {
                    Key(kv.Key, prepareKeys);
                    env.Add(new KeyValuePair<string, string>(
                        kv.Key, Value(kv.Value, ctx, root, false)));
                }
                x.PrepareEnv = env;
                x.PrepareTimeoutS = rt.Prepare.TimeoutS;
            }
            return x;
        }

        /// <summary>Whether a template contains a brace. A lone brace is not
        /// taken as a literal: it goes through substitution and is refused
        /// there.</summary>
        public static bool HasVariable(string template)
        {
            // Any single '{' or '}' counts, so a stray brace is routed to Substitute and refused
            // there.
            return template != null && (template.IndexOf('{') >= 0 || template.IndexOf('}') >= 0);
        }

        // ---- keys ------------------------------------------------------------

        private static void Key(string k, Dictionary<string, bool> seen)
        {
            // A key must start with an uppercase letter and be at most 64 characters. It must also
            // not match the second pattern: system and profile variables, Python and WebView2
            // settings, the listed prefixes, or any name containing TOKEN, SECRET, PASSW, APIKEY,
            // API_KEY or CREDENTIAL. For example, MY_API_KEY is refused while MY_FLAG is allowed.
            if (k == null
                || !RpcArgs.FullMatch("^[A-Z][A-Z0-9_]{0,63}$", k)
                || RpcArgs.FullMatch("^(?:PATH|SYSTEMROOT|WINDIR|SYSTEMDRIVE|COMSPEC|PATHEXT|OS|PROCESSOR_ARCHITECTURE|NUMBER_OF_PROCESSORS|COMPUTERNAME|USERPROFILE|USERNAME|USERDOMAIN|HOMEDRIVE|HOMEPATH|APPDATA|LOCALAPPDATA|PROGRAMDATA|PROGRAMFILES|PROGRAMFILES\\(X86\\)|PROGRAMW6432|COMMONPROGRAMFILES|COMMONPROGRAMFILES\\(X86\\)|PUBLIC|PYTHONPATH|PYTHONHOME|PYTHONSTARTUP|PYTHONINSPECT|RUST_LOG|CODEX_HOME|CODEX_REFRESH_TOKEN_URL_OVERRIDE|CODEX_[A-Z0-9_]*|OPENAI_[A-Z0-9_]*|WTM_CLIENT_[A-Z0-9_]*|WTM_FAKE_[A-Z0-9_]*|WTM_LOOPBACK_[A-Z0-9_]*|WEBVIEW2_[A-Z0-9_]*|[A-Z0-9_]*(?:TOKEN|SECRET|PASSW|APIKEY|API_KEY|CREDENTIAL)[A-Z0-9_]*)$", k))
            {
                throw Bad("env key not allowed");
            }
            // The tracker ignores case, so a duplicate is caught even if it differs only in case.
            if (seen.ContainsKey(k)) throw Bad("env key listed twice");
            seen[k] = true;
        }

        // ---- values ----------------------------------------------------------

        private static string PathItem(string template, ExpandContext ctx, string root, bool gameRootAllowed)
        {
            if (!HasVariable(template)) throw Bad("a path item without a template variable");
            return Value(template, ctx, root, gameRootAllowed);
        }

        private static string Value(string template, ExpandContext ctx, string root, bool gameRootAllowed)
        {
            if (template == null) throw Bad("null value");
            foreach (char ch in template)
            {
                // This checks the raw template before substitution, so tabs, newlines and DEL are
                // refused even in literal values.
                if (ch < ' ' || ch == 127) throw Bad("control character");
            }
            if (!HasVariable(template)) return template;

            bool usedGameRoot;
            string expanded = Substitute(template, ctx, gameRootAllowed, out usedGameRoot);
            return CheckPath(expanded, root, usedGameRoot);
        }

        /// <summary>
        /// The template is scanned left to right. A '}' met outside a variable is unpaired, and the
        /// name runs to the next '}'. For example, "{job}\out" becomes ctx.Job + "\out", while "{}"
        /// reaches Lookup with an empty name and fails as an unknown variable.
        /// </summary>
        private static string Substitute(string t, ExpandContext ctx, bool gameRootAllowed, out bool usedGameRoot)
        {
            usedGameRoot = false;
            var sb = new StringBuilder(t.Length + 64);
            int i = 0;
            while (i < t.Length)
            {
                char ch = t[i];
                if (ch == '}') throw Bad("unpaired '}'");
                if (ch != '{')
                {
                    sb.Append(ch);
                    i++;
                    continue;
                }
                int close = t.IndexOf('}', i + 1);
                if (close < 0) throw Bad("unpaired '{'");
                string name = t.Substring(i + 1, close - i - 1);
                if (name.IndexOf('{') >= 0) throw Bad("nested '{'");
                string value = Lookup(name, ctx, gameRootAllowed);
                // This is set only after Lookup succeeds, so it is true only where {game_root} was
                // allowed.
                if (name == "game_root") usedGameRoot = true;
                sb.Append(value);
                i = close + 1;
            }
            return sb.ToString();
        }

        private static string Lookup(string name, ExpandContext ctx, bool gameRootAllowed)
        {
            string value;
            // Names match exactly and are case-sensitive, so {Job} is an unknown variable.
            switch (name)
            {
                case "job":        value = ctx.Job; break;
                case "pack":       value = ctx.Pack; break;
                case "codex_home": value = ctx.CodexHome; break;
                case "gamedata":   value = ctx.GameData; break;
                case "staging":    value = ctx.Staging; break;
                case "game_root":
                    if (!gameRootAllowed)
                        throw Bad("{game_root} outside sandbox.read_only / prepare.argv");
                    value = ctx.GameRoot;
                    break;
                default:
                    if (!name.StartsWith("rt:", StringComparison.Ordinal)) throw Bad("unknown variable");
                    string component = name.Substring(3);
                    if (Array.IndexOf(RtNames, component) < 0) throw Bad("unknown component variable");
                    value = null;
                    if (ctx.Runtimes != null) ctx.Runtimes.TryGetValue(component, out value);
                    break;
            }

            if (string.IsNullOrEmpty(value)) throw Bad("variable without a value");
            value = value.Replace('/', '\\');
            // Trailing backslashes are trimmed so a following "\out" does not create an empty
            // segment, but a drive root is kept whole: "D:\jobs\7\" becomes "D:\jobs\7", while
            // "D:\" stays "D:\".
            while (value.Length > 3 && value.EndsWith("\\", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - 1);
            if (!IsDrivePath(value)) throw Bad("variable value is not an absolute path");
            return value;
        }

        // ---- paths -----------------------------------------------------------

        private static string CheckPath(string s, string root, bool gameRoot)
        {
            string p = s.Replace('/', '\\');
            if (!IsDrivePath(p)) throw Bad("not an absolute path");
            foreach (char ch in p)
            {
                if (BadPathChars.IndexOf(ch) >= 0) throw Bad("bad path character");
            }
            // The search starts at index 2, just past the drive's own colon, so a colon can only
            // be found later in the path.
            if (p.IndexOf(':', 2) >= 0) throw Bad("':' after the drive");

            // Substring(3) skips the "C:\" prefix.
            string[] segments = p.Substring(3).Split('\\');
            for (int i = 0; i < segments.Length; i++)
            {
                string seg = segments[i];
                if (seg == "." || seg == "..") throw Bad("dot segment");
                // An empty segment is tolerated only in last place, meaning a single trailing
                // backslash; "C:\a\\b" is refused.
                if (seg.Length == 0 && i != segments.Length - 1) throw Bad("empty segment");
                if (seg.Length > 0)
                {
                    char last = seg[seg.Length - 1];
                    // Windows strips a trailing dot or space from a name, so such a segment would
                    // silently name a different file.
                    if (last == '.' || last == ' ') throw Bad("segment ends with a dot or a space");
                }
            }

            string full;
            try { full = Path.GetFullPath(p); }
            catch (ArgumentException) { throw Bad("bad path"); }
            catch (NotSupportedException) { throw Bad("bad path"); }
            catch (PathTooLongException) { throw Bad("path too long"); }

            if (full.Length > 3) full = full.TrimEnd('\\');
            string given = p.Length > 3 ? p.TrimEnd('\\') : p;
            // The segment counts of the normalised and the given path must agree. For example,
            // "C:\a\b" has 2 segments in both forms.
            if (full.Length < 3 || Segments(full) != Segments(given))
                throw Bad("the path changes when normalised");

            if (!gameRoot)
            {
                // The path must lie strictly below the root; the root itself is refused. A path
                // built from {game_root} is exempt from this check entirely.
                if (root == null
                    || !full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
                    || full.Length <= root.Length + 1)
                    throw Bad("outside the data root");
            }
            return full;
        }

        private static bool IsWithin(string full, string under)
        {
            // IsWithin returns false instead of throwing, so each caller raises its own specific
            // message.
            if (string.IsNullOrEmpty(full) || string.IsNullOrEmpty(under)) return false;
            string u;
            try { u = Path.GetFullPath(under.Replace('/', '\\')); }
            catch (Exception) { return false; }
            if (u.Length > 3) u = u.TrimEnd('\\');
            return full.StartsWith(u + "\\", StringComparison.OrdinalIgnoreCase)
                && full.Length > u.Length + 1;
        }

        /// <summary>
        /// "C:\" gives 0 segments and "C:\a\b\" gives 2.
        /// </summary>
        private static int Segments(string drivePath)
        {
            string rest = drivePath.Length > 3 ? drivePath.Substring(3).TrimEnd('\\') : "";
            return rest.Length == 0 ? 0 : rest.Split('\\').Length;
        }

        /// <summary>
        /// Only a letter followed by ":\" is accepted; UNC, relative and drive-relative forms such
        /// as "C:a" fail.
        /// </summary>
        private static bool IsDrivePath(string p)
        {
            if (p == null || p.Length < 3) return false;
            char d = p[0];
            bool letter = (d >= 'A' && d <= 'Z') || (d >= 'a' && d <= 'z');
            return letter && p[1] == ':' && p[2] == '\\';
        }

        private static string NormRoot(string root)
        {
            // Every expansion needs a data root, even one with no templated value.
            if (string.IsNullOrEmpty(root)) throw Bad("no data root");
            string r = root.Replace('/', '\\');
            if (!IsDrivePath(r)) throw Bad("data root is not absolute");
            try { r = Path.GetFullPath(r); }
            catch (Exception) { throw Bad("bad data root"); }
            if (r.Length > 3) r = r.TrimEnd('\\');
            return r;
        }

        /// <summary>
        /// Bad returns the error rather than throwing it, so that each call site reads as throw
        /// Bad(...).
        /// </summary>
        private static BridgeError Bad(string why)
        {
            Log.Write("packs: runtime.json rejected ({0})", why);
            return BridgeError.With("local_pack", "why", WhyBadRuntime);
        }
    }
}
