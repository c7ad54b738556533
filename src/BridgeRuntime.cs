using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace FenviZa.Client
{
    // Shell config, resolved once at startup.
    public sealed class ShellConfig
    {
        // The production api base.
        public const string DefaultApiBase = "https://fenviza.example";

        public readonly string ApiBase;
        public readonly string Flavor;       // debug | release
        public readonly bool TestMode;

        public ShellConfig(string apiBase, string flavor, bool testMode)
        {
            ApiBase = apiBase; Flavor = flavor; TestMode = testMode;
        }

        // The backend host, lower-case.
        public string ApiHost
        {
            get
            {
                Uri u;
                // An ApiBase that does not parse as an absolute URI falls back to the default host
                // instead of throwing.
                return Uri.TryCreate(ApiBase, UriKind.Absolute, out u)
                    ? u.Host.ToLowerInvariant() : "fenviza.example";
            }
        }

    }

    // Dev-only environment variables, read only in a dev build.
    public static class DevEnv
    {
        public static readonly string[] Names = new[]
        {
            "WTM_CLIENT_TEST", "WTM_CLIENT_GAMEROOTS", "WTM_CLIENT_DATA_ROOT",
            "WTM_CLIENT_TRASH_DIR", "WTM_CLIENT_STEAM_ROOT", "WTM_CLIENT_TEST_CONFIRM",
            "WTM_CLIENT_TEST_USER", "WTM_CLIENT_KERNEL_EXE", "WTM_CLIENT_GW_BASE",
            "WTM_CLIENT_TEST_PACK_KEY", "WTM_CLIENT_TEST_ELEVATION",
        };

        // Every dev-only variable goes through this, named in DevEnv.Names.
        public static string Get(string name)
        {
            // An unlisted name throws in every build, so a misspelt variable surfaces even in
            // release.
            if (Array.IndexOf(Names, name) < 0)
                throw new ArgumentException("not a dev-only variable: " + name);
            // Outside a dev build the result is always null, whatever the environment holds.
            if (!Build.Dev) return null;
            string value = Environment.GetEnvironmentVariable(name);
            // A variable that is set but empty is treated as unset.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    // ─── SERVICES ───────────────────────────────────────────────────────────

    // What a module is given.
    //
    // Access is phase-gated: Provide<T> works up to and including Init, and
    // Get<T> is refused during Init. Phase changes under a lock.
    internal sealed class ShellHost : ShellContext
    {
        /// <summary>
        /// Provide and Get read _phase under this same lock, so a phase change never lands halfway
        /// through either check.
        /// </summary>
        public void EnterPhase(int phase) { lock (_gate) _phase = phase; }
        public int Phase { get { lock (_gate) return _phase; } }

        public const int PhaseIdle = 0;
        public const int PhaseInit = 1;
        public const int PhaseRegister = 2;
        public const int PhaseRunning = 3;

        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        readonly Func<Form> _owner;
        readonly Func<string> _lang;
        readonly bool _dev;
        readonly string _version;
        readonly ShellPaths _paths;
        readonly JsonStore _store;
        readonly FileHandles _handles;
        readonly IConfirm _confirm;
        int _phase;
        string _uid;        // api user id
        string _userName;   // cosmetic display name
        readonly object _gate = new object();

        public ShellHost(Func<Form> owner, Func<string> lang, bool dev,
                         string dataRoot, ShellConfig config, IConfirm confirm)
        {
            // Null delegates are replaced here, so Owner, OnUi and Lang never need their own null
            // checks.
            _owner = owner ?? (Func<Form>)(() => null);
            _lang = lang ?? (Func<string>)(() => "en");
            _dev = dev;
            _version = ReadVersion();
            // The closure reads _uid on each use, so a later SetUser is seen without rebuilding
            // ShellPaths.
            _paths = new ShellPaths(dataRoot, () => _uid);
            _store = new JsonStore(_paths);
            _handles = new FileHandles();
            // The fallback is built from the already-defaulted _owner and _lang, never from the
            // raw arguments.
            _confirm = confirm ?? new NativeConfirm(_owner, _lang, dev, null);
            // Instance state, present BEFORE any module Init.
            if (config != null) _services[typeof(ShellConfig)] = config;
        }

        IBridge _bridge;

        public void AttachBridge(IBridge bridge) { _bridge = bridge; }

        // ─── Host context ───────────────────────────────────────────────────

        // The live owner, or null before the window exists / after dispose.
        public override Form Owner { get { return _owner(); } }

        public override void OnUi(Action a)
        {
            if (a == null) return;
            // A callback that throws is logged, not propagated.
            var guarded = (Action)(() =>
            {
                try { a(); }
                catch (Exception ex)
                {
                    Log.Error("ui: callback failed: {0}: {1}", ex.GetType().Name, ex.Message);
                }
            });
            Form f = _owner();
            // With no usable window, the callback runs inline on the calling thread, which may be
            // a background thread.
            if (f == null || f.IsDisposed || !f.IsHandleCreated)
            {
                guarded();
                return;
            }
            if (f.InvokeRequired)
            {
                // Background thread -> marshal. A post race (disposal BETWEEN
                // the first check and the invoke) lands in the catch: dropped.
                try { f.BeginInvoke(guarded); }
                catch (Exception ex)
                {
                    Log.Warn("ui: could not marshal a callback: {0}", ex.GetType().Name);
                }
            }
            else
            {
                guarded();
            }
        }

        // ─── Instance state ─────────────────────────────────────────────────

        public override bool Dev { get { return _dev; } }
        public override string Version { get { return _version; } }
        // Lower-case, always one of the three settings supports.
        public override string Lang
        {
            get
            {
                string l = _lang();
                // Anything other than "zh" or "ru", including null and "ZH", reads as "en".
                return l == "zh" || l == "ru" ? l : "en";
            }
        }
        public override string UserId { get { return _uid; } }
        public string UserName { get { return _userName; } }

        public event System.Action<string> UserChanged;

        public override void SetUser(string uid, string name)
        {
            // A null uid means sign-out. Anything else must be exactly 32 lower-case hex digits,
            // so an upper-case id is rejected before any state changes.
            if (uid != null && !RpcArgs.FullMatch("^[0-9a-f]{32}$", uid))
                throw new ArgumentException("user id must be 32 lower-case hex digits");
            bool changed;
            lock (_gate)
            {
                // The comparison is ordinal. Signing in again with the same id but a new name
                // updates the name and raises no event.
                changed = !string.Equals(_uid, uid, StringComparison.Ordinal);
                _uid = uid;
                // A name without an id is not an identity — drop it with a
                // sign-out.
                _userName = uid == null ? null : name;
            }
            // Logged and raised outside the gate.
            Log.Write("auth: {0}", uid == null ? "signed out" : "signed in");
            if (!changed) return;
            // The handler list is copied first, so an unsubscribe after the check cannot leave a
            // null delegate to call.
            var ev = UserChanged;
            // Handlers go through OnUi. That puts them on the UI thread when a window exists and
            // logs their exceptions instead of propagating them.
            if (ev != null) OnUi(() => ev(uid));
        }

        // ─── Service surfaces ───────────────────────────────────────────────

        public override IPaths Paths { get { return _paths; } }
        public ShellPaths ShellPaths { get { return _paths; } }
        public override IStore Store { get { return _store; } }
        public override IFileHandles Handles { get { return _handles; } }
        public override IConfirm Confirm { get { return _confirm; } }

        // ─── The provider contract ──────────────────────────────────────────

        // Up to and including Init.
        public override void Provide<T>(T service)
        {
            if (service == null) throw new ArgumentNullException("service");
            lock (_gate)
            {
                // Both Idle and Init pass this check. Register and Running are refused.
                if (_phase > PhaseInit)
                    throw new InvalidOperationException(
                        "Provide<" + typeof(T).Name + "> is only allowed in IBridgeModule.Init");
                // Duplicates are refused. This covers ShellConfig, which the constructor stores,
                // so a module cannot replace it.
                if (_services.ContainsKey(typeof(T)))
                    throw new InvalidOperationException(
                        typeof(T).Name + " is already provided");
                _services[typeof(T)] = service;
            }
        }

        // Refused during Init; `unsupported` when not registered.
        public override T Get<T>()
        {
            lock (_gate)
            {
                // Only Init is refused here. Idle, Register and Running all read freely.
                if (_phase == PhaseInit)
                    throw new InvalidOperationException(
                        "Get<" + typeof(T).Name + "> is not allowed in IBridgeModule.Init (use it in Register)");
                object s;
                // Every entry was stored under typeof(T) with a value of type T, so this cast
                // matches its key.
                if (_services.TryGetValue(typeof(T), out s)) return (T)s;
            }
            // Unsupported service.
            throw new BridgeError("unsupported", null);
        }

        /// <summary>
        /// TryGet ignores the phase, unlike Get, and reports an unknown service as null rather than
        /// "unsupported".
        /// </summary>
        public T TryGet<T>() where T : class
        {
            lock (_gate)
            {
                object s;
                return _services.TryGetValue(typeof(T), out s) ? (T)s : null;
            }
        }

        // Event delivery. No bridge = dropped, logged.
        public override void Emit(string evt, object data)
        {
            // The field is read once, so the null check and the call see the same bridge.
            var b = _bridge;
            if (b == null) { Log.Warn("bridge: event {0} dropped (no bridge)", evt); return; }
            b.Emit(evt, data);
        }

        // The client version, read once at startup from
        // AssemblyInformationalVersion. Anything that is not a plain
        // major.minor.patch falls back to 0.0.0.
        public static string ReadVersion()
        {
            try
            {
                var attrs = typeof(ShellHost).Assembly
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                if (attrs.Length > 0)
                {
                    string v = ((AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion;
                    // The pattern allows no leading zeros and at most 4, 5 and 6 digits for major,
                    // minor and patch. "1.20.300" fits; "01.2.3" does not.
                    if (v != null && RpcArgs.FullMatch(@"(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,5})", v))
                        return v;
                }
            }
            catch { }
            // No attribute, a non-matching value, or any exception all end here.
            return "0.0.0";
        }
    }

    // File handles (the contract this client implements)
    //
    // A `path` argument is NEVER a web-chosen filesystem path. The shell answers
    // a pick with an opaque token, and a later service call names that token.
    //
    // Tokens live in the shell's own memory: they die with the process.
    // Capacity for the handle map. A UI flood must not grow memory without
    // bound; eviction is ordered FIFO and a dropped token simply stops
    // resolving ("bad arguments").
    internal sealed class FileHandles : IFileHandles
    {
        public const int MaxEntries = 4096;

        sealed class Entry { public string Path; public string Kind; }

        readonly Dictionary<string, Entry> _map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        readonly Queue<string> _order = new Queue<string>();
        static readonly System.Security.Cryptography.RandomNumberGenerator _rng
            = System.Security.Cryptography.RandomNumberGenerator.Create();

        public string Register(string path, string kind)
        {
            CheckKind(kind);
            // Relative paths are refused, so every token resolves to an absolute path.
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
                throw new ArgumentException("path must be absolute");
            lock (_map)
            {
                string token;
                // A collision among 2^128 values is not expected, but the loop keeps tokens unique
                // regardless.
                do { token = NewToken(); } while (_map.ContainsKey(token));
                _map[token] = new Entry { Path = path, Kind = kind };
                // Eviction is oldest first. With 4096 live entries, the 4097th Register drops the
                // first token, which then fails Resolve as bad arguments.
                _order.Enqueue(token);
                while (_order.Count > MaxEntries) _map.Remove(_order.Dequeue());
                return token;
            }
        }

        // A token for the wrong KIND of thing is as wrong as no token at all.
        // Throwing instead of returning null keeps "bad arguments" one place.
        public string Resolve(string token, string kind)
        {
            CheckKind(kind);
            // The shape is checked before the lock. 16 bytes encode to 24 base64 characters, 22
            // once the "==" padding is trimmed.
            if (token == null || !RpcArgs.FullMatch("^[A-Za-z0-9_-]{22}$", token)) throw BridgeError.BadArgs("token");
            lock (_map)
            {
                Entry e;
                // A known token of the other kind fails with the same error as an unknown one.
                if (!_map.TryGetValue(token, out e) || e.Kind != kind) throw BridgeError.BadArgs("token");
                return e.Path;
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive: "File" is refused.
        /// </summary>
        static void CheckKind(string kind)
        {
            if (kind != "file" && kind != "folder")
                throw new ArgumentException("kind must be file or folder");
        }

        // 128 bits from the OS RNG, base64url without padding: "-", "_" and
        // alphanumeric, exactly the token characters Resolve accepts.
        internal static string NewToken()
        {
            var b = new byte[16];
            _rng.GetBytes(b);
            // Trimming "=" before the replacements leaves only A-Z, a-z, 0-9, "-" and "_", 22
            // characters long.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
