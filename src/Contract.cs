using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace FenviZa.Client
{
    /// <summary>
    /// Read access into the decoded JSON tree. Missing keys read as null, so a key can be
    /// genuinely absent (null) or present-and-wrong-type (a typed error) — stricter
    /// readers only: the caller already rejected dup keys while decoding.
    /// </summary>
    public static class KJson
    {
        public static IDictionary<string, object> Obj(object v) { return v as IDictionary<string, object>; }
        /// <summary>
        /// A string or a JSON object never reads as an array, even if its runtime type also
        /// implements IList.
        /// </summary>
        public static IList Arr(object v) { return (v is string || v is IDictionary<string, object>) ? null : v as IList; }
        public static string Str(object v) { return v as string; }
        /// <summary>A JSON integer (long) only — a double/float/decimal is not an integer
        /// here, so a caller's range check actually rejects fractions.</summary>
        public static long? Long(object v)
        {
            if (v == null) { return null; }
            // A boxed value can only be unboxed to its exact type, hence one test per integral
            // type.
            if (v is long) { return (long)v; }
            if (v is int) { return (long)(int)v; }
            if (v is short) { return (long)(short)v; }
            if (v is byte) { return (long)(byte)v; }
            if (v is sbyte) { return (long)(sbyte)v; }
            if (v is ushort) { return (long)(ushort)v; }
            if (v is uint) { return (long)(uint)v; }
            // A ulong above long.MaxValue reads as null instead of wrapping to a negative number.
            if (v is ulong) { ulong u = (ulong)v; return u <= long.MaxValue ? (long)u : (long?)null; }
            // A fraction or an out-of-range value reads as null rather than being truncated. 3.0m
            // reads as 3 and 2.5m reads as null.
            if (v is decimal) { decimal d = (decimal)v; return d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue ? (long)d : (long?)null; }
            if (v is double || v is float)
            {
                double d = v is double ? (double)v : (float)v;
                // The ±9.2e18 bound sits just inside long's range (about ±9.223e18), so the cast
                // below cannot overflow. An integral double beyond it, such as 1e19, reads as
                // null. 3.0 reads as 3 and 3.5 reads as null.
                return double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d) || d < -9.2e18 || d > 9.2e18 ? (long?)null : (long)d;
            }
            return null;
        }
        /// <summary>
        /// The fallback covers both an absent value and a value of the wrong type. A caller that
        /// must tell these apart uses Long(object).
        /// </summary>
        public static long Long(object v, long fallback) { long? l = Long(v); return l.HasValue ? l.Value : fallback; }
        /// <summary>A JSON number as a double — an integer (long) or a decimal/double
        /// number (float/double/decimal); null for anything else (including bool). A typed
        /// accessor so a caller's range check still rejects a non-number.</summary>
        public static double? Double(object v)
        {
            // Strings and booleans never read as numbers, not even "1" or true.
            if (v == null || v is string || v is bool) { return null; }
            if (v is double) { return (double)v; }
            if (v is float) { return (double)(float)v; }
            // Converting decimal to double can lose precision for long decimal values.
            if (v is decimal) { return (double)((decimal)v); }
            long? l = Long(v);
            return l.HasValue ? (double?)l.Value : null;
        }
        public static bool? Bool(object v)
        {
            return v is bool ? (bool?)(bool)v : null;
        }
        /// <summary>A JSON boolean or the fallback — same shape as Long(object, fallback),
        /// for a caller that uses the default when the value is ABSENT but separately
        /// rejects a present-and-wrong-type value.</summary>
        public static bool Bool(object v, bool fallback) { return v is bool ? (bool)v : fallback; }
        public static bool Has(object obj, string key)
        {
            IDictionary<string, object> o = obj as IDictionary<string, object>;
            // Dictionary.ContainsKey throws on a null key, so a null key is answered false up
            // front.
            return o != null && key != null && o.ContainsKey(key);
        }
        /// <summary>Walk a path of string keys; null if any step is missing.</summary>
        public static object At(object obj, params string[] path)
        {
            object cur = obj;
            // A null or empty path returns the starting value itself.
            if (path == null) { return cur; }
            foreach (string key in path)
            {
                IDictionary<string, object> o = cur as IDictionary<string, object>;
                // A null key ends the walk with null instead of reaching TryGetValue, which would
                // throw.
                if (o == null || key == null || !o.TryGetValue(key, out cur)) { return null; }
            }
            return cur;
        }
    }

    public sealed class PackFile
    {
        public string Path;
        public string Tier;        // "T0" or "T1"
        public string In;          // "client" or "server"
        public string Sha256;      // T0 only
        /// <summary>
        /// -1 marks a size that was never read, as on T1 entries.
        /// </summary>
        public long Size = -1;     // T0 only
        public bool IsClient { get { return In == "client"; } }
    }

    /// <summary>One pointer into the sources the adapter was built from.</summary>
    public sealed class PackSourceRef
    {
        public string Ref;
        public string Sha256;
        public bool ServerCheck;   // optional, default false
    }

    public sealed class PackManifest
    {
        public const int MaxBytes = 8 * 1024 * 1024;
        public int Format;
        public int AdapterRev;
        public string Game;
        public string Version;
        public string MinClient;
        public string ValidatorRef;
        public IList<string> ValidatorFiles = new List<string>();
        public IDictionary<string, object> Kb;              // schema-free game facts, small
        public IList<string> Requires = new List<string>(); // "<component>@<version>"
        public IList<PackSourceRef> SourceRefs = new List<PackSourceRef>();
        public IList<PackFile> Files = new List<PackFile>();

        public PackFile Find(string path)
        {
            foreach (PackFile f in Files)
            {
                // Matches ignoring case, the same comparison Parse uses to reject duplicates.
                if (string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)) { return f; }
            }
            return null;
        }

        public static PackManifest Parse(byte[] utf8)
        {
            // A null buffer is reported as too large. The size is checked before decoding so an
            // oversized file is never decoded.
            if (utf8 == null || utf8.Length > MaxBytes) { throw new FormatException("pack.json: too large"); }
            return Parse(StrictJson.DecodeUtf8(utf8));
        }

        public static PackManifest Parse(string json)
        {
            JsonObject o = StrictJson.ParseObject(json, "pack.json");
            ContractRead r = new ContractRead("pack.json");
            r.Keys(o, true, "format", "game", "version", "adapter_rev", "min_client",
                "validator_ref", "validator_files", "kb", "requires", "source_refs", "files");
            PackManifest p = new PackManifest();
            // Only format 1 is accepted.
            p.Format = (int)r.Int(o, "format", 1, 1);
            p.Game = r.OneOf(o, "game", RpcArgs.Games);
            p.Version = r.Str(o, "version", 64, "^[A-Za-z0-9._-]{1,64}$");
            p.AdapterRev = (int)r.Int(o, "adapter_rev", 1, 1000);
            // Three dotted numbers of at most 4, 5 and 6 digits with no leading zeros. "1.20.3"
            // passes, and "01.2.3" and "1.2" fail.
            p.MinClient = r.Str(o, "min_client", 32, @"^(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,5})$");
            p.ValidatorRef = r.Str(o, "validator_ref", 200, @"^[a-z0-9]+-validator@sha256:[0-9a-f]{64}$");
            foreach (object raw in r.Arr(o, "validator_files", 1, 64, true))
            {
                string vf = r.PackPath(raw, "validator_files");
                // Validator files are relative to the knowledge base, so a skill/ prefix is
                // refused.
                if (vf.StartsWith("skill/", StringComparison.Ordinal))
                {
                    throw r.Fail("validator_files: must be knowledge-base relative (no skill/ prefix)");
                }
                p.ValidatorFiles.Add(vf);
            }
            p.Kb = ReadKb(r, o);
            Dictionary<string, bool> rcomps = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (object raw in r.Arr(o, "requires", 1, 8, true))
            {
                string rq = r.StrValue(raw, "requires", 100, @"^(?:kernel|pyrt|rpfm|luacheck|mecha|dotnet)@[A-Za-z0-9._-]{1,64}$", 1);
                // The pattern above guarantees an '@', so IndexOf never returns -1 here.
                string comp = rq.Substring(0, rq.IndexOf('@'));
                // Each component appears at most once: "kernel@1" together with "kernel@2" is
                // rejected.
                if (rcomps.ContainsKey(comp)) { throw r.Fail("requires: component listed twice"); }
                rcomps[comp] = true;
                p.Requires.Add(rq);
            }
            // source_refs may be empty.
            foreach (object raw in r.Arr(o, "source_refs", 0, 20000, false))
            {
                p.SourceRefs.Add(r.SourceRef(raw, "source_refs"));
            }
            // Case-insensitive, so two entries that differ only in letter case are rejected. This
            // keeps Find, which also ignores case, down to at most one hit.
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (object raw in r.Arr(o, "files", 1, 20000, false))
            {
                JsonObject fo = r.Obj(raw, "files");
                PackFile f = new PackFile();
                f.Path = r.PackPath(r.Get(fo, "path"), "files.path");
                f.Tier = r.OneOf(fo, "tier", "T0", "T1");
                f.In = r.OneOf(fo, "in", "client", "server");
                // The tier decides the allowed key set. Only T0 entries carry sha256 and size, and
                // T1 entries must not.
                if (f.Tier == "T0")
                {
                    r.Keys(fo, true, "path", "sha256", "size", "tier", "in");
                    if (f.In != "client")
                    {
                        throw r.Fail("files: T0 must be in=client");
                    }
                    f.Sha256 = r.Str(fo, "sha256", 64, "^[0-9a-f]{64}$");
                    // Size must be zero or more. The -1 default is left only on T1 entries.
                    f.Size = r.Int(fo, "size", 0, long.MaxValue);
                }
                else
                {
                    r.Keys(fo, true, "path", "tier", "in");
                    if (f.In != "server")
                    {
                        throw r.Fail("files: T1 must be in=server");
                    }
                    // Defense in depth — T1 never crosses to a client disk regardless of
                    // what the manifest claims.
                    if (!f.Path.StartsWith("skill/", StringComparison.Ordinal) && !f.Path.StartsWith("prompts/", StringComparison.Ordinal))
                    {
                        throw r.Fail("files: T1 must be under skill/ or prompts/");
                    }
                }
                // pack.json is identified by the hash of its own exact bytes, so it cannot also
                // carry an entry describing itself.
                if (string.Equals(f.Path, "pack.json", StringComparison.OrdinalIgnoreCase))
                {
                    throw r.Fail("files: must not list pack.json itself");
                }
                if (seen.ContainsKey(f.Path))
                {
                    throw r.Fail("files: duplicate path (case-insensitive)");
                }
                seen[f.Path] = true;
                p.Files.Add(f);
            }
            // Collect every proper directory prefix of every listed path. "a/b/c.txt" adds "a" and
            // "a/b". A file listed as "a/b" then conflicts, because one name cannot be both a file
            // and a directory on disk.
            Dictionary<string, bool> dirs = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (PackFile f in p.Files)
            {
                int slash = f.Path.IndexOf('/');
                // slash > 0 stops at the first segment boundary. A path starting with "/"
                // contributes no prefixes.
                while (slash > 0)
                {
                    dirs[f.Path.Substring(0, slash)] = true;
                    slash = f.Path.IndexOf('/', slash + 1);
                }
            }
            foreach (PackFile f in p.Files)
            {
                if (dirs.ContainsKey(f.Path))
                {
                    throw r.Fail("files: a path is both a file and a directory");
                }
            }
            return p;
        }

        private static IDictionary<string, object> ReadKb(ContractRead r, JsonObject o)
        {
            JsonObject kb = r.Obj(r.Get(o, "kb"), "kb");
            // kb holds at most 32 keys.
            if (kb.Count > 32) { throw r.Fail("kb: too many keys"); }
            // Keys are checked in document order, so the first bad key is the one reported.
            foreach (string key in kb.Order)
            {
                if (!RpcArgs.FullMatch("^[a-z][a-z0-9_]{0,39}$", key))
                {
                    throw r.Fail("kb: bad key");
                }
                object v = kb[key];
                switch (key)
                {
                    case "anchor": case "game_version":
                    {
                        r.StrValue(v, "kb." + key, 32, null, 0);
                        break;
                    }
                    case "generated":
                    {
                        r.StrValue(v, "kb." + key, 10, "^[0-9]{4}-[0-9]{2}-[0-9]{2}$", 1);
                        break;
                    }
                    case "policy_sha256": case "schema_sha256":
                    {
                        r.StrValue(v, "kb." + key, 64, "^[0-9a-f]{64}$", 1);
                        break;
                    }
                    case "steam_buildid":
                    {
                        r.StrValue(v, "kb." + key, 12, "^[0-9]{1,12}$", 1);
                        break;
                    }
                    case "schema_commit":
                    {
                        r.StrValue(v, "kb." + key, 40, "^[0-9a-f]{7,40}$", 1);
                        break;
                    }
                    case "pack_sha256":
                    {
                        JsonObject h = r.Obj(v, "kb.pack_sha256");
                        // Only these five pack names may appear, and each maps to a 64-char
                        // lowercase hex hash.
                        r.Keys(h, true, "db.pack", "local_en.pack", "local_cn.pack", "data_script.pack", "data.pack");
                        foreach (string hk in h.Order)
                        {
                            r.StrValue(h[hk], "kb.pack_sha256", 64, "^[0-9a-f]{64}$", 1);
                        }
                        break;
                    }
                    case "counts":
                    {
                        JsonObject c = r.Obj(v, "kb.counts");
                        if (c.Count > 16) { throw r.Fail("kb.counts: too many keys"); }
                        foreach (string ck in c.Order)
                        {
                            if (!RpcArgs.FullMatch("^[a-z][a-z0-9_]{0,39}$", ck))
                            {
                                throw r.Fail("kb.counts: bad key");
                            }
                            // Each count must be a non-negative integer.
                            r.IntValue(c[ck], "kb.counts", 0, long.MaxValue);
                        }
                        break;
                    }
                    default:
                        // Other scalar facts pass through bounded.
                        if (v is string)
                        {
                            r.StrValue(v, "kb." + key, 200, null, 0);
                        }
                        else if (!(v is long))
                        {
                            throw r.Fail("kb." + key + ": must be a string or an integer");
                        }
                        break;
                }
            }
            // The decoded object is returned as is. MismatchWith later tests its values for string
            // or long.
            return kb;
        }
    }

    /// <summary>
    /// One runtimes/&lt;name&gt;.json. Argv and env values are
    /// templates over {job} {pack} {codex_home} {gamedata} {staging} {rt:&lt;comp&gt;}; the
    /// expansion and its bounds are the caller's (ExpandTemplates), because the same
    /// descriptor is expanded several times - health checks, self-check, and the
    /// per-job env.
    /// </summary>
    public sealed class RuntimeHealth
    {
        public IList<string> Argv = new List<string>();
        public string ExpectLastLine;
        public int TimeoutS;
    }

    public sealed class RuntimePrepare
    {
        public IList<string> Argv = new List<string>();
        public IList<KeyValuePair<string, string>> Env = new List<KeyValuePair<string, string>>();
        public int TimeoutS;
    }

    public sealed class RuntimeJson
    {
        /// <summary>{job} {pack} {codex_home} {gamedata} {staging} {rt:&lt;component&gt;}.</summary>
        public static readonly string[] Vars = new string[] { "job", "pack", "codex_home", "gamedata", "staging",
            "rt:kernel", "rt:pyrt", "rt:rpfm", "rt:luacheck", "rt:mecha", "rt:dotnet" };
        public const int MaxBytes = 1048576;
        /// <summary>
        /// Each character is either an ordinary character other than a brace or a control
        /// character, or exactly one whole {var} from the list. "{pack}\bin" passes, while "{pack",
        /// "{home}" and a lone "}" fail.
        /// </summary>
        public const string TemplateRx = @"^(?:[^{}\u0000-\u001f\u007f]|\{(?:job|pack|codex_home|gamedata|staging|rt:(?:kernel|pyrt|rpfm|luacheck|mecha|dotnet))\})*$";
        /// <summary>
        /// This is the same as TemplateRx but also admits {game_root}. It is used only for
        /// sandbox.read_only and prepare.argv.
        /// </summary>
        public const string TemplateGameRootRx = @"^(?:[^{}\u0000-\u001f\u007f]|\{(?:job|pack|codex_home|gamedata|staging|rt:(?:kernel|pyrt|rpfm|luacheck|mecha|dotnet)|game_root)\})*$";
        public const string EnvKeyRx = @"^[A-Z][A-Z0-9_]{0,63}$";
        /// <summary>Keys a descriptor cannot set for a runtime process (PATH/system/profile/
        /// Python-discovery/codex/auth). This list is the CONTENT of the guarantee that a
        /// descriptor cannot influence the process environment; tests pin it short.</summary>
        public const string EnvKeyForbiddenRx = @"^(?:PATH|SYSTEMROOT|WINDIR|SYSTEMDRIVE|COMSPEC|PATHEXT|OS|PROCESSOR_ARCHITECTURE|NUMBER_OF_PROCESSORS|COMPUTERNAME|USERPROFILE|USERNAME|USERDOMAIN|HOMEDRIVE|HOMEPATH|APPDATA|LOCALAPPDATA|PROGRAMDATA|PROGRAMFILES|PROGRAMFILES\(X86\)|PROGRAMW6432|COMMONPROGRAMFILES|COMMONPROGRAMFILES\(X86\)|PUBLIC|PYTHONPATH|PYTHONHOME|PYTHONSTARTUP|PYTHONINSPECT|RUST_LOG|CODEX_HOME|CODEX_REFRESH_TOKEN_URL_OVERRIDE|CODEX_[A-Z0-9_]*|OPENAI_[A-Z0-9_]*|WTM_CLIENT_[A-Z0-9_]*|WTM_FAKE_[A-Z0-9_]*|WTM_LOOPBACK_[A-Z0-9_]*|WEBVIEW2_[A-Z0-9_]*|[A-Z0-9_]*(?:TOKEN|SECRET|PASSW|APIKEY|API_KEY|CREDENTIAL)[A-Z0-9_]*)$";
        /// <summary>runtimes/&lt;component&gt;.json (and the rpt/&lt;f&gt;.rpt snapshot name).</summary>
        public const string FileNameRx = @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$";

        public int Format;
        public string Game;
        public IList<KeyValuePair<string, string>> CommandEnv = new List<KeyValuePair<string, string>>();
        public IList<string> PathPrepend = new List<string>();
        public IList<string> SandboxWrite = new List<string>();
        public IList<string> SandboxReadOnly = new List<string>();
        public IList<string> ActivityCheck = new List<string>();
        public IList<string> ActivityPackage = new List<string>();
        public IList<RuntimeHealth> Health = new List<RuntimeHealth>();
        public IList<string> SelfCheckArgv = new List<string>();
        public int SelfCheckTimeoutS;
        public RuntimePrepare Prepare;

        public static RuntimeJson Parse(byte[] utf8)
        {
            // A null buffer is reported as too large. The size is checked before decoding.
            if (utf8 == null || utf8.Length > MaxBytes) { throw new FormatException("runtime.json: too large"); }
            return Parse(StrictJson.DecodeUtf8(utf8));
        }

        public static RuntimeJson Parse(string json)
        {
            JsonObject o = StrictJson.ParseObject(json, "runtime.json");
            ContractRead r = new ContractRead("runtime.json");
            r.Keys(o, true, "format", "game", "command_env", "path_prepend", "sandbox", "activity", "health", "selfcheck", "prepare");
            RuntimeJson d = new RuntimeJson();
            d.Format = (int)r.Int(o, "format", 1, 1);
            d.Game = r.OneOf(o, "game", RpcArgs.Games);
            ReadEnv(r, r.Get(o, "command_env"), "command_env", d.CommandEnv);
            foreach (object raw in r.Arr(o, "path_prepend", 0, 8, false))
            {
                d.PathPrepend.Add(TemplatePath(r, raw, "path_prepend", false));
            }
            {
                JsonObject sb = r.Obj(r.Get(o, "sandbox"), "sandbox");
                r.Keys(sb, true, "write", "read_only");
                // At least one writable location is required. read_only may be empty.
                foreach (object raw in r.Arr(sb, "write", 1, 16, false))
                {
                    d.SandboxWrite.Add(TemplatePath(r, raw, "sandbox.write", false));
                }
                foreach (object raw in r.Arr(sb, "read_only", 0, 16, false))
                {
                    // Only read-only sandbox paths may reference {game_root}.
                    d.SandboxReadOnly.Add(TemplatePath(r, raw, "sandbox.read_only", true));
                }
                JsonObject act = r.Obj(r.Get(o, "activity"), "activity");
                r.Keys(act, true, "check", "package");
                foreach (object raw in r.Arr(act, "check", 0, 16, false))
                {
                    d.ActivityCheck.Add(r.StrValue(raw, "activity.check", 64, FileNameRx, 1));
                }
                foreach (object raw in r.Arr(act, "package", 0, 16, false))
                {
                    d.ActivityPackage.Add(r.StrValue(raw, "activity.package", 64, FileNameRx, 1));
                }
                foreach (object raw in r.Arr(o, "health", 0, 8, false))
                {
                    JsonObject ho = r.Obj(raw, "health");
                    r.Keys(ho, true, "argv", "expect_last_line", "timeout_s");
                    RuntimeHealth h = new RuntimeHealth();
                    foreach (object av in r.Arr(ho, "argv", 1, 32, false))
                    {
                        h.Argv.Add(Template(r, av, "health.argv", false));
                    }
                    h.ExpectLastLine = r.Str(ho, "expect_last_line", 200, null);
                    h.TimeoutS = (int)r.Int(ho, "timeout_s", 1, 3600);
                    d.Health.Add(h);
                }
                {
                    JsonObject sc = r.Obj(r.Get(o, "selfcheck"), "selfcheck");
                    r.Keys(sc, true, "argv", "timeout_s");
                    foreach (object av in r.Arr(sc, "argv", 1, 32, false))
                    {
                        d.SelfCheckArgv.Add(Template(r, av, "selfcheck.argv", false));
                    }
                    d.SelfCheckTimeoutS = (int)r.Int(sc, "timeout_s", 1, 3600);
                    // prepare is optional. When it is absent, Prepare stays null.
                    object pv = r.Get(o, "prepare");
                    if (pv != null)
                    {
                        JsonObject pr = r.Obj(pv, "prepare");
                        r.Keys(pr, true, "argv", "env", "timeout_s");
                        RuntimePrepare rp = new RuntimePrepare();
                        foreach (object av in r.Arr(pr, "argv", 1, 32, false))
                        {
                            // prepare.argv may reference {game_root}, but prepare.env may not
                            // because ReadEnv passes false.
                            rp.Argv.Add(Template(r, av, "prepare.argv", true));
                        }
                        ReadEnv(r, r.Get(pr, "env"), "prepare.env", rp.Env);
                        // prepare allows up to 7200 s, where health and selfcheck stop at 3600 s.
                        rp.TimeoutS = (int)r.Int(pr, "timeout_s", 1, 7200);
                        d.Prepare = rp;
                    }
                }
            }
            return d;
        }

        private static void ReadEnv(ContractRead r, object v, string where, IList<KeyValuePair<string, string>> into)
        {
            JsonObject ev = r.Obj(v, where);
            if (ev.Count > 32) { throw r.Fail(where + ": too many keys"); }
            foreach (string key in ev.Order)
            {
                // A key must pass the shape pattern and must not hit the forbidden list. "path"
                // fails the shape, and "PATH" fails the list.
                if (!RpcArgs.FullMatch(EnvKeyRx, key) || RpcArgs.FullMatch(EnvKeyForbiddenRx, key))
                {
                    throw r.Fail(where + ": key not allowed");
                }
                // Values may use any template variable except {game_root}, and entries keep
                // document order.
                into.Add(new KeyValuePair<string, string>(key, Template(r, ev[key], where, false)));
            }
        }

        private static string Template(ContractRead r, object v, string where, bool gameRoot)
        {
            return r.StrValue(v, where, 1024, gameRoot ? TemplateGameRootRx : TemplateRx, 0);
        }

        private static string TemplatePath(ContractRead r, object v, string where, bool gameRoot)
        {
            string s = Template(r, v, where, gameRoot);
            // A path value must name somewhere: a bare literal with no template
            // variable is a bug in the descriptor the launcher refuses to guess at.
            if (s.IndexOf('{') < 0)
            {
                throw r.Fail(where + ": must contain a template variable");
            }
            return s;
        }
    }

    /// <summary>
    /// The launcher's view of one descriptor: what the launcher
    /// checks and on a mismatch stops with - never what any command for the game does.
    /// The files and Steam folders it names are CONCRETE: read from the app's generated
    /// pack.cw.exe.config (FenviZaPackSelect.PackOps.GameLayoutConfig) - the launcher does
    /// not re-prove them, it only checks them. The launcher reads no .pack at all.
    /// </summary>
    public sealed class PrepDescriptor
    {
        /// <summary>
        /// Bounds matching of a descriptor-supplied regex against file contents.
        /// </summary>
        public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
        public const int MaxBytes = 16384;
        /// <summary>How the begin-pack step reads the version out of version.file.</summary>
        public const string KindLine1 = "line1";
        public const string KindJsonKey = "json_key";
        public const string MatchTextEq = "text_eq";
        public const string MatchGroup1IntEq = "group1_int_eq";
        public const string VersionKeyRx = @"^[A-Za-z][A-Za-z0-9_]{0,39}$";
        /// <summary>The pack kb key the named version must be checkable against - a
        /// design invalid (CLI exit 11) to name one the pack cannot be.</summary>
        public const string KbKeyRx = @"^[a-z][a-z0-9_]{0,39}$";

        public int Format;
        public string Game;
        public int SteamAppId;
        public IList<string> SteamFolders = new List<string>();
        public IList<string> MustExist = new List<string>();
        public string VersionFile;
        public string VersionKind;
        public string VersionKey;
        public string VersionRegex;
        public int VersionMaxBytes;
        public string MatchKind;
        public string MatchKbKey;
        public IList<string> Probe = new List<string>();
        public int MinFreeMb;
        public IList<string> Outputs = new List<string>();

        public static PrepDescriptor Parse(byte[] utf8)
        {
            // Unlike the other readers, an empty file is rejected here too.
            if (utf8 == null || utf8.Length == 0 || utf8.Length > MaxBytes)
            {
                throw new FormatException("prep.json: size");
            }
            return Parse(StrictJson.DecodeUtf8(utf8));
        }

        public static PrepDescriptor Parse(string json)
        {
            JsonObject o = StrictJson.ParseObject(json, "prep.json");
            ContractRead r = new ContractRead("prep.json");
            r.Keys(o, true, "format", "game", "steam", "must_exist", "version", "match", "probe", "min_free_mb", "outputs");
            PrepDescriptor p = new PrepDescriptor();
            p.Format = (int)r.Int(o, "format", 1, 1);
            p.Game = r.OneOf(o, "game", RpcArgs.Games);
            JsonObject s = r.Obj(r.Get(o, "steam"), "steam");
            r.Keys(s, true, "appid", "folders");
            // The bounds keep the cast to int lossless.
            p.SteamAppId = (int)r.Int(s, "appid", 1, int.MaxValue);
            foreach (object raw in r.Arr(s, "folders", 1, 4, true))
            {
                string f = PathItem(r, raw, "steam.folders", false);
                // Each Steam folder is a single name: "common" passes and "a/b" fails.
                if (f.IndexOf('/') >= 0)
                {
                    throw r.Fail("steam.folders: must be a single folder name");
                }
                p.SteamFolders.Add(f);
            }
            ReadPaths(r, o, "must_exist", 16, true, p.MustExist);
            JsonObject ver = r.Obj(r.Get(o, "version"), "version");
            // kind is read first because it decides whether "key" belongs to the allowed key set.
            p.VersionKind = r.OneOf(ver, "kind", KindLine1, KindJsonKey);
            // "key" is required exactly when kind is json_key; unknown keys still
            // reject, per the CLI's own reader.
            if (p.VersionKind == KindJsonKey)
            {
                r.Keys(ver, true, "file", "kind", "key", "max_bytes", "regex");
            }
            else
            {
                r.Keys(ver, true, "file", "kind", "max_bytes", "regex");
            }
            p.VersionFile = PathItem(r, r.Get(ver, "file"), "version.file", false);
            if (p.VersionKind == KindJsonKey)
            {
                p.VersionKey = r.Str(ver, "key", 40, VersionKeyRx);
            }
            // The bound of 1 MiB keeps the cast to int lossless.
            p.VersionMaxBytes = (int)r.Int(ver, "max_bytes", 1, 1048576);
            p.VersionRegex = r.Str(ver, "regex", 200, null);
            JsonObject m = r.Obj(r.Get(o, "match"), "match");
            r.Keys(m, true, "kind", "kb_key");
            p.MatchKind = r.OneOf(m, "kind", MatchTextEq, MatchGroup1IntEq);
            p.MatchKbKey = r.Str(m, "kb_key", 40, KbKeyRx);
            foreach (object raw in r.Arr(o, "probe", 1, 8, true))
            {
                p.Probe.Add(PathItem(r, raw, "probe", false));
            }
            Unique(r, p.Probe, "probe");
            // The free-space floor is 50 to 4096 MB.
            p.MinFreeMb = (int)r.Int(o, "min_free_mb", 50, 4096);
            ReadPaths(r, o, "outputs", 16, true, p.Outputs);
            // The CLI's own rules: a named version file is necessarily
            // checked, a probed file is necessarily asked about (present or absent), and a
            // regex that does not compile is a design invalid - the band fails loudly
            // rather than asking the user to click past a regex nobody could fix. Paths
            // STILL never touch this process's filesystem API: every English marker is a
            // literal byte in this file and nothing here asks whether any path exists.
            if (!p.MustExist.Contains(p.VersionFile))
            {
                throw r.Fail("version.file: not in must_exist");
            }
            foreach (string pr in p.Probe)
            {
                if (!p.MustExist.Contains(pr))
                {
                    throw r.Fail("probe: not in must_exist");
                }
            }
            Regex check;
            try
            {
                // The Regex is built only to prove the pattern compiles and to count its groups.
                // The timeout bounds matching, not compilation.
                check = new Regex(p.VersionRegex, RegexOptions.CultureInvariant, RegexTimeout);
            }
            catch (ArgumentException)
            {
                throw r.Fail("version.regex: does not compile");
            }
            // GetGroupNumbers always includes group 0, the whole match, so fewer than two entries
            // means the pattern has no capture group of its own. For example "v([0-9]+)" yields
            // [0, 1] and passes, while "v[0-9]+" yields [0] and fails.
            if (p.MatchKind == MatchGroup1IntEq && check.GetGroupNumbers().Length < 2)
            {
                throw r.Fail("version.regex: no capture group for group1_int_eq");
            }
            return p;
        }

        /// <summary>What this descriptor and a pack's kb say it should agree on, as a
        /// reason a pack cannot be begun - an integrity fact, so a
        /// mismatch is "unavailable", never "needs_prepare". Null when there is nothing
        /// to disagree about.</summary>
        public string MismatchWith(PackManifest pack)
        {
            if (pack == null)
            {
                return "no pack";
            }
            if (!string.Equals(pack.Game, Game, StringComparison.Ordinal))
            {
                return "game differs from the pack";
            }
            object v;
            // kb values are only strings or longs, as ReadKb enforces, which is why the type tests
            // below suffice.
            if (pack.Kb == null || !pack.Kb.TryGetValue(MatchKbKey, out v))
            {
                return "match.kb_key not in the pack's kb";
            }
            if (MatchKind == MatchTextEq && !(v is string))
            {
                return "match.kb_key is not a string";
            }
            if (MatchKind == MatchGroup1IntEq && !(v is long))
            {
                return "match.kb_key is not an integer";
            }
            return null;
        }

        /// <summary>The version regex as a new Regex with the descriptor's culture-invariant
        /// options and 100 ms match timeout.</summary>
        public Regex VersionRegexCompiled()
        {
            // Each call builds a new instance.
            return new Regex(VersionRegex, RegexOptions.CultureInvariant, RegexTimeout);
        }

        private static void ReadPaths(ContractRead r, JsonObject o, string key, int max, bool dirsAllowed, IList<string> into)
        {
            foreach (object raw in r.Arr(o, key, 1, max, true))
            {
                into.Add(PathItem(r, raw, key, dirsAllowed));
            }
            // Duplicates are checked only after the whole list is read.
            Unique(r, into, key);
        }

        private static void Unique(ContractRead r, IList<string> list, string key)
        {
            // "Data/" and "data/" count as duplicates. "data" and "data/" do not, because the
            // trailing slash is kept.
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in list)
            {
                if (seen.ContainsKey(s))
                {
                    throw r.Fail(key + ": duplicate path (case-insensitive)");
                }
                seen[s] = true;
            }
        }

        private static string PathItem(ContractRead r, object v, string where, bool dirsAllowed)
        {
            // Entries are capped at 180 characters.
            string raw = r.StrValue(v, where, 180, null, 1);
            string body = raw;
            if (body.EndsWith("/", StringComparison.Ordinal))
            {
                if (!dirsAllowed)
                {
                    throw r.Fail(where + ": must be a file (no trailing /)");
                }
                // The slash is stripped only for the path check. The raw value keeps it, so a
                // directory entry stays marked as one.
                body = body.Substring(0, body.Length - 1);
            }
            // Check returns null when the path is acceptable, and otherwise a reason to append to
            // the error.
            string bad = PackPaths.Check(body);
            if (bad != null)
            {
                throw r.Fail(where + ": " + bad);
            }
            return raw;
        }
    }

    /// <summary>
    /// Every {var} template in runtime.json expanded against one job/pack context, with
    /// its bounds and regexes - on the C# side because both the
    /// pack manager and the client launcher gate against the values,
    /// not a runner's text.
    /// </summary>
    public sealed class ExpandContext
    {
        public string Root;                             // FenviZa\ root (the {rt:} locations)
        public string Job;
        public string Pack;
        public string CodexHome;
        public string GameData;
        public string GameRoot;
        public string Staging;
        public IDictionary<string, string> Runtimes = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class Expanded
    {
        public IList<KeyValuePair<string, string>> Env = new List<KeyValuePair<string, string>>();
        public IList<string> PathPrepend = new List<string>();
        public IList<string> SandboxWrite = new List<string>();
        public IList<string> SandboxReadOnly = new List<string>();
        public IList<string> SelfCheckArgv = new List<string>();
        public int SelfCheckTimeoutS;
        public IList<string> PrepareArgv;               // null when runtime.json has no prepare
        public IList<KeyValuePair<string, string>> PrepareEnv;
        public int PrepareTimeoutS;
        public IList<IList<string>> HealthArgv = new List<IList<string>>();
        public IList<string> HealthExpect = new List<string>();
        public IList<int> HealthTimeoutS = new List<int>();
    }

    /// <summary>
    /// A pack the store has fully verified, loaded from its
    /// content-addressed directory: everything the pack manager and, later, the host's
    /// job assembly need without re-opening and re-hashing the store.
    /// </summary>
    public sealed class InstalledPack
    {
        public string Game;
        public string Version;
        public string PackRef;          // "sha256:<64 hex>" of pack.json's exact bytes
        public string Label;            // the install's chosen human name (metadata.json)
        public string Dir;              // <pack-store>\<game>\<version>\<pack_ref hex>\
        public string PackJsonSha256;   // lowercase hex
        public PackManifest Manifest;
        public RuntimeJson Runtime;    // runtimes/<game>.json
    }

    /// <summary>One T1 file's decoded text plus its hash claim - the host's JobT1
    /// input shape.</summary>
    public sealed class T1File
    {
        public string Path;            // skill/... or prompts/...
        public string Text;            // UTF-8 decoded
        public string Sha256;          // claimed hex
    }

    public sealed class InputSpec
    {
        public string Name;
        public string Dest;
        public string Sha256;
        public string Url;
        public long Size;
    }

    public sealed class RootFile
    {
        public string Path;            // e.g. validator.zip
        public string Content;         // base64, empty for zero-length inline files
        public string Sha256;          // claimed hex
    }

    /// <summary>Download or verification progress surfaced to the UI (every carrier).</summary>
    public sealed class StoreProgress
    {
        public string Stage;        // "download" / "verify"
        public long Got;
        public long Total;

        public StoreProgress() { }
        public StoreProgress(string stage, long got, long total)
        {
            Stage = stage;
            Got = got;
            Total = total;
        }
    }

    /// <summary>
    /// The pack manager's view of one game: what the combo
    /// shows to the right of the game name, and whether Start may be enabled.
    /// "Unavailable" wins over "needs_prepare" - a bad block is not fixed by clicking
    /// Configure.
    /// </summary>
    public sealed class GamePrepState
    {
        public const string Ready = "ready";
        public const string NeedsPrepare = "needs_prepare";
        public const string Unavailable = "unavailable";
        public string State;
        public string Why;         // one calm sentence; never a raw stderr line
        public string Stage;       // the runner's own stage ("" when none)
        public long Got;
        public long Total;
    }

    /// <summary>
    /// The shape of machine_proof.json: the
    /// only authority the client launcher ever treats as machine-proven, keyed by
    /// game + version + the descriptor_sha256 it validated and the sha256 of its own
    /// bytes. Declared here because the pack manager only DELETES these (an integrity
    /// failure it detects removes this file) and never writes one.
    /// </summary>
    public sealed class MachineProof
    {
        public bool Pass;
        public long At;
    }
}
