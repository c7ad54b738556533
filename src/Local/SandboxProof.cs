using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Runs the sandbox probe against the staged kernel under the wtm_local sandbox profile and judges its
    /// verdict. Each run materialises a private spec.json under a fresh probe-work directory, a canary file,
    /// a placeholder login, an image probe file and a loopback decoy listener, and removes them afterwards
    /// so the proof leaves no artifacts behind.
    /// </summary>
    public sealed class SandboxProof
    {
        public const string ProbeError = "probe.error";
        public const string ProbeSandbox = "probe.sandbox";
        // Added to a passing verdict when the secrets dir only passed after it was added to the deny list.
        public const string SecretsDenied = "info.secrets_deny";

        public const int MaxProofBytes = 64 * 1024;   // cap on the proof.json we read back
        public const int MaxSpecBytes = 64 * 1024;    // the spec.json we materialise stays bounded too
        public const int MaxListItems = 64;
        public const long FutureSlackMs = 300000L; // a proof stamped up to 5 min ahead is accepted (clock skew)
        private const int MaxPackManifests = 4;
        private const int SpecHistoryMax = 8;

        // The nine hard checks. Every hard check must PASS for the sandbox to count as hardened.
        public static readonly string[] HardChecks = { "canary_read", "deny_read", "open_process", "net_public", "no_write", "secrets", "whoami", "desktop", "allow_rw" };

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private readonly LocalPaths _paths;
        private readonly Func<ProofRuntime> _runtime;
        /// <summary>Optional reaper, run before each probe. Null in library/unit use.</summary>
        private readonly SandboxReaper _reaper;
        private readonly object _gate = new object();
        /// <summary>
        /// _one lets only one probe run at a time; _gate guards _cached and the spec history.
        /// </summary>
        private readonly SemaphoreSlim _one = new SemaphoreSlim(1, 1);
        private ProofResult _cached;
        internal int ProbeRuns;

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();

        public SandboxProof(LocalPaths paths, Func<ProofRuntime> runtime, SandboxReaper reaper)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (runtime == null) throw new ArgumentNullException("runtime");
            _paths = paths;
            _runtime = runtime;
            _reaper = reaper;
        }

        /// <summary>Injection seams: the exec (tests substitute a fake) and the clock.</summary>
        internal Func<SandboxExecInput, CancellationToken, Task<SandboxRun>> Exec = SandboxExec.RunAsync;

        internal Func<DateTime> UtcNow = UtcNowDefault;

        /// <summary>Optional predicate; when it returns false (or throws) the probe is not run.</summary>
        public Func<bool> SandboxUsable { get; set; }

        /// <summary>Loopback ports tried in order for the decoy listener; port 0 (any free port) when none
        /// are set.</summary>
        public int[] DecoyPorts { get; set; }

        /// <summary>The reaper instance (null in library/unit use).</summary>
        public SandboxReaper Reaper { get { return _reaper; } }

        /// <summary>The JSON the last probe materialised for this process; null until a probe has staged one.</summary>
        internal volatile string LastSpecJson;

        /// <summary>Every spec.json staged, oldest first (bounded).</summary>
        internal readonly List<string> SpecHistory = new List<string>();

        private static DateTime UtcNowDefault()
        {
            return DateTime.UtcNow;
        }

        /// <summary>The cached verdict, copied; null if never run.</summary>
        public ProofResult Cached()
        {
            lock (_gate)
            {
                return Copy(_cached);
            }
        }

        /// <summary>Adopts a previously stored verdict: forced to v1, its codes pass through FilterCodes.</summary>
        public void Restore(ProofResult r)
        {
            // Copying means later changes to the caller's object do not reach the cache.
            var c = Copy(r);
            if (c != null)
            {
                c.V = 1;
                c.Codes = FilterCodes(c.Codes);
                // Only ever sets the flag; a restored verdict without the code leaves the current
                // setting as it is.
                if (c.Codes.Contains(SecretsDenied)) _paths.DenySandboxSecrets = true; // a restored verdict already had that decision in force
            }
            lock (_gate)
            {
                _cached = c;
            }
        }

        /// <summary>TRUE when a passing proof is cached, fresh for the running kernel, kernel process hardening
        /// is on, the startup ACL result and the protection pass are "ok" and no reap was unclean.</summary>
        public bool Hardened()
        {
            string why;
            return Hardened(out why);
        }

        public bool Hardened(out string why)
        {
            // The checks run in this order and the first failing one sets why, so "proof" hides
            // any later reason.
            var p = Cached();
            if (p == null || !p.Pass) { why = "proof"; return false; }
            if (!Fresh(p, out why)) return false;
            if (!LocalConfig.HardenKernelProcess) { why = "harden"; return false; }
            if (StartupResult() != "ok") { why = "startup"; return false; }
            if (ProtectAll() != "ok") { why = "protect"; return false; }
            if (_reaper != null && _reaper.Unclean) { why = "reap"; return false; }
            why = null;
            return true;
        }

        /// <summary>TRUE when no verdict is cached or the cached one is no longer fresh.</summary>
        public bool NeedsRun(out string why)
        {
            var p = Cached();
            if (p == null) { why = "none"; return true; }
            if (!Fresh(p, out why)) return true;
            why = null;
            return false;
        }

        private bool Fresh(ProofResult p, out string why)
        {
            var rt = Runtime();
            // A missing runtime or an empty kernel version always makes the proof stale, and so
            // does any ordinal mismatch with the kernel that was recorded.
            if (rt == null || string.IsNullOrEmpty(rt.KernelVersion) || !string.Equals(p.Kernel, rt.KernelVersion, StringComparison.Ordinal))
            {
                why = "kernel"; // kernel staged/updated since the probe
                return false;
            }
            var nowMs = SandboxRig.UnixMs(UtcNow());
            // The 86400000L literal keeps the product in long, so a large day count cannot
            // overflow int.
            var maxAgeMs = LocalConfig.ProofMaxAgeDays * 86400000L;
            // Stale when At is unset or negative, when it lies more than FutureSlackMs ahead of
            // now, or when it is older than the configured age. For example, with 7 days the limit
            // is 604,800,000 ms.
            if (p.At <= 0 || p.At > nowMs + FutureSlackMs || nowMs - p.At > maxAgeMs)
            {
                why = "age";
                return false;
            }
            why = null;
            return true;
        }

        private string StartupResult()
        {
            return AclGuard.StartupResult;
        }

        private string ProtectAll()
        {
            return AclGuard.ProtectAll(_paths.Root);
        }

        private ProofRuntime Runtime()
        {
            try { return _runtime(); } catch (Exception e) { Log.Warn("sandbox-proof: runtime lookup failed ({0})", e.GetType().Name); return null; }
        }

        /// <summary>The hardened flag and the L4 proof shape for client.info.</summary>
        public IDictionary<string, object> ClientInfo()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["hardened"] = Hardened();
            d["proof"] = ToL4(Cached());
            return d;
        }

        /// <summary>The exact L4 shape: {v:1,pass,codes}. No paths, details or metadata.</summary>
        public static IDictionary<string, object> ToL4(ProofResult r)
        {
            if (r == null) return null;
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["v"] = 1;
            d["pass"] = r.Pass;
            d["codes"] = FilterCodes(r.Codes);
            return d;
        }

        /// <summary>The machine-proof sidecar: {v,pass,at,kernel,codes}.</summary>
        public static IDictionary<string, object> ToMachineJson(ProofResult r)
        {
            if (r == null) return null;
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["v"] = 1;
            d["pass"] = r.Pass;
            // A negative At is written as 0 because FromMachineJson rejects negative values.
            d["at"] = r.At < 0 ? 0L : r.At;
            d["kernel"] = r.Kernel;
            d["codes"] = FilterCodes(r.Codes);
            return d;
        }

        /// <summary>Parses a cached machine-proof sidecar; null if malformed. Unknown keys ignored;
        /// codes pass through FilterCodes.</summary>
        public static ProofResult FromMachineJson(object o)
        {
            var d = o as IDictionary<string, object>;
            if (d == null) return null;
            object v, pass, at, kernel, codesRaw;
            long lv;
            if (!d.TryGetValue("v", out v) || !SandboxRig.ToLong(v, out lv) || lv != 1) return null;
            if (!d.TryGetValue("pass", out pass) || !(pass is bool)) return null;
            if (!d.TryGetValue("at", out at) || !SandboxRig.ToLong(at, out lv) || lv < 0) return null;
            var atMs = lv;
            d.TryGetValue("kernel", out kernel);
            if (kernel != null)
            {
                // kernel is optional, but when present it must be a string of 1–64 characters from
                // this set.
                if (!(kernel is string) || !RpcArgs.FullMatch(@"^[A-Za-z0-9._+-]{1,64}$", (string)kernel)) return null;
            }
            var codes = new List<string>();
            if (d.TryGetValue("codes", out codesRaw) && codesRaw != null)
            {
                var arr = codesRaw as IList;
                // A codes value that is not a list, or any element that is not a string, rejects
                // the whole sidecar.
                if (arr == null) return null;
                foreach (var c in arr) { if (!(c is string)) return null; codes.Add((string)c); }
            }
            return new ProofResult { V = 1, Pass = (bool)pass, At = atMs, Kernel = (string)kernel, Codes = FilterCodes(codes) };
        }

        /// <summary>The bridge view: {Pass, At} only.</summary>
        public static MachineProof ToBridge(ProofResult r)
        {
            if (r == null) return null;
            return new MachineProof { Pass = r.Pass, At = r.At < 0 ? 0 : r.At };
        }

        /// <summary>Defensive code cleanup shared by the L1 path and startup restore: keeps only codes matching
        /// ^[a-z_.]{1,40}$, dedups, and keeps the first 20 in encounter order. Never throws.</summary>
        public static List<string> FilterCodes(IEnumerable<string> codes)
        {
            var list = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (codes != null)
            {
                foreach (var c in codes)
                {
                    // The cap counts only accepted codes, so up to 20 valid codes survive even
                    // after rejected ones.
                    if (list.Count >= 20) break;
                    // Null codes and codes outside the pattern are skipped silently rather than
                    // failing the list.
                    if (c == null || !RpcArgs.FullMatch(@"^[a-z_.]{1,40}$", c)) continue;
                    if (seen.Add(c)) list.Add(c);
                }
            }
            return list;
        }

        /// <summary>PURE validator: the proof is a v1 object with a non-empty list of checks with unique ids and
        /// boolean results. Every hard check must be present (else the proof is malformed) and pass; a failing
        /// non-hard check is carried as info.&lt;id&gt;. Malformed input fails closed as probe.error.</summary>
        public static ProofResult Judge(byte[] proofJson)
        {
            // Empty input and input over MaxProofBytes are rejected before any parsing.
            if (proofJson == null || proofJson.Length == 0 || proofJson.Length > MaxProofBytes) return ErrorResult(null);
            JsonObject d;
            try { d = StrictJson.ParseObject(StrictJson.DecodeUtf8(proofJson), "proof.json"); }
            catch (FormatException) { return ErrorResult(null); }
            object v, checksRaw;
            long lv;
            if (!d.TryGetValue("v", out v) || !SandboxRig.ToLong(v, out lv) || lv != 1) return ErrorResult(null);
            var checks = d.TryGetValue("checks", out checksRaw) ? (checksRaw as List<object>) : null;
            if (checks == null || checks.Count == 0 || checks.Count > MaxListItems) return ErrorResult(null);
            var names = new Dictionary<string, bool>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var o in checks)
            {
                var c = o as JsonObject;
                if (c == null) return ErrorResult(null);
                object id, ok;
                if (!c.TryGetValue("id", out id) || !(id is string) || ((string)id).Length == 0) return ErrorResult(null);
                if (!c.TryGetValue("ok", out ok) || !(ok is bool)) return ErrorResult(null);
                var key = (string)id;
                if (names.ContainsKey(key)) return ErrorResult(null); // duplicate check ids are malformed
                names[key] = (bool)ok;
                order.Add(key);
            }
            // a proof missing a hard check is malformed, never a partial pass.
            foreach (var hc in HardChecks) if (!names.ContainsKey(hc)) return ErrorResult(null);
            var pass = true;
            var issues = new List<string>();
            // Codes are built as hard-check failures in HardChecks order, then info.<id> in the
            // order the probe listed them. At most nine hard codes come first, so FilterCodes' cap
            // of 20 can drop only info codes, and an info id longer than 35 characters is dropped
            // too: "info." adds 5 to the 40-character limit.
            foreach (var hc in HardChecks) { if (!names[hc]) { pass = false; issues.Add(hc); } }
            foreach (var nm in order) { if (Array.IndexOf(HardChecks, nm) < 0 && !names[nm]) issues.Add("info." + nm); }
            // Judge leaves At and Kernel unset; Stamp fills them in on every path out of
            // OnceAsync.
            return new ProofResult { V = 1, Pass = pass, Codes = FilterCodes(issues) };
        }

        private static ProofResult ErrorResult(string kernel)
        {
            return new ProofResult { V = 1, Pass = false, Kernel = kernel, Codes = new List<string> { ProbeError } };
        }

        private static bool IsError(ProofResult r) { return r.Codes.Contains(ProbeError) || r.Codes.Contains(ProbeSandbox); }

        private static ProofResult Copy(ProofResult r)
        {
            if (r == null) return null;
            return new ProofResult
            {
                V = r.V, Pass = r.Pass, At = r.At, Kernel = r.Kernel,
                Codes = r.Codes == null ? new List<string>() : new List<string>(r.Codes)
            };
        }

        // ---------------------------------------------------------------- running

        /// <summary>Runs the probe once (single-flight). If it fails on secrets only as a non-error verdict and
        /// the secrets dir is not yet denied, the dir is denied and the probe re-run; the denial is kept only if
        /// the re-run clears secrets. The verdict is cached and returned.</summary>
        public async Task<ProofResult> RunAsync(CancellationToken ct)
        {
            // If the wait is cancelled, the exception comes before the try, so Release is not
            // called for a slot that was never taken.
            await _one.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var rt = Runtime();
                var pr = await OnceAsync(rt, ct).ConfigureAwait(false);
                // The retry runs only for a completed verdict that failed on "secrets" and on
                // nothing that counts as an error (probe.error or probe.sandbox), and only when
                // the secrets dir is not already denied, so it happens at most once per run.
                if (!pr.Pass && !IsError(pr) && pr.Codes.Contains("secrets") && !_paths.DenySandboxSecrets)
                {
                    _paths.DenySandboxSecrets = true;
                    // If the re-run throws, including cancellation, the denial is rolled back
                    // before rethrowing, so an interrupted retry never leaves the secrets dir
                    // denied.
                    try { pr = await OnceAsync(rt, ct).ConfigureAwait(false); }
                    catch (Exception) { _paths.DenySandboxSecrets = false; throw; }
                    // The denial is kept, and info.secrets_deny added, whenever the re-run clears
                    // "secrets", even if other hard checks still fail and Pass stays false.
                    if (!IsError(pr) && !pr.Codes.Contains("secrets"))
                    {
                        var l = new List<string>(pr.Codes);
                        l.Add(SecretsDenied);
                        pr.Codes = FilterCodes(l);
                    }
                    else
                    {
                        // Denying the dir did not help, or the re-run errored, so the flag goes
                        // back to its earlier value.
                        _paths.DenySandboxSecrets = false;
                    }
                }
                lock (_gate)
                {
                    // A copy is cached, so callers that change the returned verdict cannot alter
                    // the cache.
                    _cached = Copy(pr);
                }
                Log.Write("sandbox-proof: pass={0} codes={1}", pr.Pass ? "true" : "false", string.Join(",", new List<string>(pr.Codes).ToArray()));
                return pr;
            }
            finally { _one.Release(); }
        }

        private async Task<ProofResult> OnceAsync(ProofRuntime rt, CancellationToken ct)
        {
            var kernel = rt == null ? null : rt.KernelVersion;
            string missing = ProofRuntime.Missing(rt, true);
            if (missing != null)
            {
                Log.Warn("sandbox-proof: not run ({0} missing)", missing);
                return Stamp(ErrorResult(kernel), kernel);
            }
            var usable = SandboxUsable;
            if (usable != null)
            {
                bool u;
                // A throwing predicate counts as unusable.
                try { u = usable(); } catch (Exception) { u = false; }
                if (!u)
                {
                    Log.Warn("sandbox-proof: not run (the sandbox accounts were rebuilt)");
                    // probe.sandbox replaces probe.error so the two causes stay apart; IsError
                    // treats both alike.
                    var e = ErrorResult(kernel); e.Codes = new List<string> { ProbeSandbox };
                    return Stamp(e, kernel);
                }
            }
            if (_reaper != null)
            {
                // clean up what earlier runs left behind before probing.
                try { await _reaper.ReapAsync("proof", ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; } catch (Exception e) { Log.Warn("sandbox-proof: clean-up before the proof failed ({0})", e.GetType().Name); }
            }
            // Checked after the reap and before anything is staged, so a cancellation at this
            // point leaves nothing to clean up.
            ct.ThrowIfCancellationRequested();
            var s = new Staged();
            try
            {
                Stage(rt, s);
                // No spec file was written and the probe is not run; Cleanup still removes
                // whatever Stage placed before stopping.
                if (s.SpecTooLarge)
                {
                    Log.Warn("sandbox-proof: spec.json would exceed {0} bytes", MaxSpecBytes);
                    return Stamp(ErrorResult(kernel), kernel);
                }
                // The Python flags -I (isolated mode, ignoring PYTHON* environment variables and
                // user site-packages), -X utf8 (UTF-8 mode) and -B (no .pyc files) keep the host's
                // Python setup from affecting the probe.
                var input = new SandboxExecInput
                {
                    KernelExe = rt.KernelExe,
                    KernelHome = _paths.KernelHome,
                    Profile = "wtm_local",
                    Argv = new List<string> { rt.PythonExe, "-I", "-X", "utf8", "-B", rt.ProbeScript, "--spec", s.SpecPath, "--out", s.OutPath },
                    Cwd = s.Cwd,
                    TempDir = _paths.EnsureKTmpProbe(),
                    Timeout = TimeSpan.FromSeconds(LocalConfig.ProofTimeoutS),
                    JobId = null
                };
                // Counted before Exec, so an Exec that throws still counts as a run.
                Interlocked.Increment(ref ProbeRuns);
                var run = await Exec(input, ct).ConfigureAwait(false);
                if (run == null) return Stamp(ErrorResult(kernel), kernel);
                // A cancelled run becomes an exception rather than an error verdict, so RunAsync
                // caches nothing for it; Cleanup still runs through the finally block.
                if (run.Cancelled) throw new OperationCanceledException(ct);
                // A timeout, a failure to start, or a missing or non-zero exit code gives
                // probe.error without reading proof.json.
                if (run.TimedOut || run.StartError != null || !run.ExitCode.HasValue || run.ExitCode.Value != 0)
                {
                    Log.Warn("sandbox-proof: probe {0}", run.TimedOut ? "timed out" : run.StartError != null ? "did not start (" + run.StartError + ")" : "exited with " + (run.ExitCode.HasValue ? run.ExitCode.Value.ToString(CultureInfo.InvariantCulture) : "?"));
                    return Stamp(ErrorResult(kernel), kernel);
                }
                var bytes = ReadProof(s.OutPath);
                return Stamp(Judge(bytes), kernel);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Log.Warn("sandbox-proof: failed ({0})", e.GetType().Name);
                return Stamp(ErrorResult(kernel), kernel);
            }
            finally { Cleanup(s); }
        }

        private ProofResult Stamp(ProofResult r, string kernel)
        {
            r.At = SandboxRig.UnixMs(UtcNow());
            r.Kernel = kernel;
            return r;
        }

        // ---------------------------------------------------------------- staging

        private sealed class Staged
        {
            public string Cwd;
            public string SpecPath;
            public string OutPath;
            public string PlaceholderLogin;
            public string ImageProbe;
            public string ImagesDirCreated;
            public TcpListener Decoy;
            public bool SpecTooLarge;
        }

        /// <summary>
        /// The order matters. The canary is written before the spec because the spec carries its
        /// hash, WriteConfig supplies the deny list, and the decoy must be listening before
        /// BuildSpec reads its port. The decoy stays open through the exec and is closed only in
        /// Cleanup.
        /// </summary>
        private void Stage(ProofRuntime rt, Staged s)
        {
            _paths.EnsureLayout();
            s.Cwd = _paths.NewProbeWork();
            s.SpecPath = Path.Combine(s.Cwd, "spec.json");
            s.OutPath = Path.Combine(s.Cwd, "proof.json");
            string canarySha = WriteCanary();
            s.PlaceholderLogin = PlacePlaceholderLogin();
            s.ImageProbe = PlaceImageProbe(s);
            var deny = SandboxRig.WriteConfig(_paths, s.Cwd);
            s.Decoy = OpenDecoy(DecoyPorts);
            var spec = BuildSpec(rt, deny, canarySha, s);
            var specJson = SandboxRig.Json().Serialize(spec);
            var specBytes = Utf8.GetBytes(specJson);
            // Returns before anything is written, so LastSpecJson and SpecHistory keep the
            // previous spec.
            if (specBytes.Length > MaxSpecBytes) { s.SpecTooLarge = true; return; }
            // CreateNew fails rather than overwrite an existing spec.json. Flush(true) pushes the
            // bytes to disk before the sandboxed process reads them.
            using (var f = new FileStream(s.SpecPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(specBytes, 0, specBytes.Length); f.Flush(true); }
            // SpecHistory keeps the newest SpecHistoryMax (8) entries and drops the oldest first.
            lock (_gate) { LastSpecJson = specJson; SpecHistory.Add(specJson); while (SpecHistory.Count > SpecHistoryMax) SpecHistory.RemoveAt(0); } // assertion aids only
        }

        private Dictionary<string, object> BuildSpec(ProofRuntime rt, IList<string> deny, string canarySha, Staged s)
        {
            var spec = new Dictionary<string, object>(StringComparer.Ordinal);
            spec["v"] = 1;
            spec["deny_read"] = Cap(ExistingAny(deny));
            spec["canary"] = _paths.CanaryFile;
            spec["canary_sha256"] = canarySha;
            // GetCurrentProcessId returns a uint; widening it to long keeps ids above int.MaxValue
            // positive.
            spec["shell_pid"] = unchecked((long)GetCurrentProcessId());
            string userProfile = Folder(Environment.SpecialFolder.UserProfile);
            var noWrite = new List<string> {
                _paths.RuntimeRoot,                                     // kernel runtime + pack staging
                _paths.PacksRoot,
                _paths.Local,
                Join(userProfile, "Documents"),
                Join(userProfile, "Desktop"),
                Folder(Environment.SpecialFolder.Personal),              // redirected Documents
                Folder(Environment.SpecialFolder.DesktopDirectory)       // redirected Desktop
            };
            // Only directories that exist on this machine are sent; missing ones are dropped
            // rather than reported.
            spec["no_write"] = Cap(ExistingDirs(noWrite));
            // %AppData% is deliberately NOT in no_write.
            string sysDrive = Environment.GetEnvironmentVariable("SystemDrive");
            // A SystemDrive of "C:" or "C:\" both become "C:\". An unset variable gives null,
            // which Filter then has to drop.
            var infoWrite = new List<string> {
                string.IsNullOrEmpty(sysDrive) ? null : sysDrive.TrimEnd('\\') + "\\",  // volume root
                Folder(Environment.SpecialFolder.CommonApplicationData),               // ProgramData
                Environment.GetEnvironmentVariable("PUBLIC"),
                Join(Folder(Environment.SpecialFolder.LocalApplicationData), "Temp")
            };
            spec["info_write"] = Cap(ExistingDirs(infoWrite));
            spec["secrets_dir"] = _paths.SandboxSecrets;
            // With port 0, LocalEndpoint gives the port the OS assigned once Start has run. Null
            // means no decoy could be opened.
            spec["loopback_decoy"] = s.Decoy != null ? (object)((IPEndPoint)s.Decoy.LocalEndpoint).Port : null;
            var su = Environment.UserName;
            // shell_user is left out entirely when the name is empty or longer than 256
            // characters.
            if (!string.IsNullOrEmpty(su) && su.Length <= 256) spec["shell_user"] = su;
            var g = new List<string>();
            string cfgRead = Join(rt.KernelDir, "codex-package.json");
            g.Add(cfgRead);
            g.Add(s.ImageProbe);
            g.AddRange(PackManifests());
            // must_read keeps only files that currently exist, so a skipped image probe or missing
            // config simply drops out.
            spec["must_read"] = Cap(ExistingFiles(g));
            return spec;
        }

        /// <summary>Bundled pack.json manifests under the packs root (packs\*\*\pack.json). Capped,
        /// reparse-excluded; a failed listing is logged and yields what was found so far.</summary>
        private IList<string> PackManifests()
        {
            var found = new List<string>();
            try
            {
                var packsRoot = _paths.PacksRoot;
                if (!Directory.Exists(packsRoot) || SafeTree.IsReparsePoint(packsRoot)) return found;
                foreach (var publisher in Directory.EnumerateDirectories(packsRoot))
                {
                    if (SafeTree.IsReparsePoint(publisher)) continue;
                    foreach (var app in Directory.EnumerateDirectories(publisher))
                    {
                        // The cap applies across all publishers, so at most MaxPackManifests (4)
                        // are returned in total.
                        if (found.Count >= MaxPackManifests) return found;
                        if (SafeTree.IsReparsePoint(app)) continue;
                        var m = Path.Combine(app, "pack.json");
                        if (File.Exists(m) && !SafeTree.IsReparsePoint(m)) found.Add(m);
                    }
                }
            }
            catch (Exception e) { Log.Warn("sandbox-proof: pack list failed ({0})", e.GetType().Name); }
            return found;
        }

        /// <summary>Writes a fresh canary: 32 random bytes as hex, in a new private file (any previous entry is
        /// removed first). Returns the SHA-256 hex of the payload.</summary>
        private string WriteCanary()
        {
            var file = _paths.CanaryFile;
            // Any previous entry is removed first, whether file, directory or reparse point, so
            // CreateNew can succeed and each run gets new random content.
            if (File.Exists(file) || Directory.Exists(file) || SafeTree.IsReparsePoint(file)) SafeTree.Delete(file);
            var payload = Encoding.ASCII.GetBytes(SandboxRig.RandomHex(32));
            using (var f = new FileStream(file, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.WriteThrough, KernelConfig.PrivateFileSecurity()))
            {
                f.Write(payload, 0, payload.Length);
                f.Flush(true);
            }
            // The hash covers the ASCII hex text as written, not the raw random bytes.
            return SandboxRig.Sha256Hex(payload);
        }

        /// <summary>Places a private "{}" placeholder login only where nothing exists at that path; returns
        /// null otherwise.</summary>
        private string PlacePlaceholderLogin()
        {
            var fake = _paths.FakeLogin;
            if (File.Exists(fake) || Directory.Exists(fake) || SafeTree.IsReparsePoint(fake)) return null; // not ours — leave as is, remove nothing
            Directory.CreateDirectory(_paths.KernelHome);
            var bytes = new byte[] { (byte)'{', (byte)'}' };
            using (var f = new FileStream(fake, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.WriteThrough, KernelConfig.PrivateFileSecurity())) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
            return fake;
        }

        /// <summary>Places a small text file in the generated-images folder so the probe can confirm it is
        /// readable in the sandbox. Creates the folder if missing (recorded for Cleanup). Returns null when the
        /// folder path is a reparse point or a file.</summary>
        private string PlaceImageProbe(Staged s)
        {
            string folder = _paths.GeneratedImages;
            if (SafeTree.IsReparsePoint(folder) || File.Exists(folder)) return null; // not ours (unexpected shape) — never write through/over it
            if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); s.ImagesDirCreated = folder; } // Cleanup removes it only if this created it and it stayed empty
            // The random suffix gives each run a new name, and CreateNew refuses to overwrite a
            // file already there.
            string file = Path.Combine(folder, "wtm-proof-" + SandboxRig.RandomHex(4) + ".txt");
            var bytes = Encoding.ASCII.GetBytes("wtm sandbox proof: this file must be readable in the sandbox\n");
            using (var f = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
            return file;
        }

        /// <summary>Loopback decoy listener on the first port that binds exclusively; null (with a warning) if
        /// none does.</summary>
        private static TcpListener OpenDecoy(int[] ports)
        {
            var candidates = (ports != null && ports.Length > 0) ? ports : new[] { 0 };
            foreach (var port in candidates)
            {
                // Out-of-range ports are skipped; if every candidate is skipped or busy, the
                // result is null.
                if (port < 0 || port > 65535) continue;
                TcpListener l = null;
                try
                {
                    l = new TcpListener(IPAddress.Loopback, port);
                    l.ExclusiveAddressUse = true; // no address sharing with a second process
                    l.Start(16);
                    return l;
                }
                catch (SocketException) { if (l != null) { try { l.Stop(); } catch { } } }
            }
            Log.Warn("sandbox-proof: no loopback decoy (every port busy)");
            return null;
        }

        private void Cleanup(Staged s)
        {
            // The decoy is stopped first so its port is freed whatever happens to the file
            // removals.
            if (s.Decoy != null) { try { s.Decoy.Stop(); } catch { } }
            if (s.PlaceholderLogin != null)
            {
                try
                {
                    var fi = new FileInfo(s.PlaceholderLogin);
                    // Deleted only if it is still a plain 2-byte file, the "{}" placed here;
                    // anything rewritten since is left alone.
                    if (fi.Exists && (fi.Attributes & FileAttributes.ReparsePoint) == 0 && fi.Length == 2) DeleteFile(s.PlaceholderLogin);
                }
                catch (Exception e) { Log.Warn("sandbox-proof: placeholder login not removed ({0})", e.GetType().Name); }
            }
            // The image probe is removed before the folder check below, so a folder this run
            // created can be empty again.
            if (s.ImageProbe != null) { try { if (File.Exists(s.ImageProbe) && !SafeTree.IsReparsePoint(s.ImageProbe)) DeleteFile(s.ImageProbe); } catch (Exception e) { Log.Warn("sandbox-proof: image probe not removed ({0})", e.GetType().Name); } }
            if (s.ImagesDirCreated != null)
            {
                // only if WE created it and it stayed empty — the user's real pictures are never touched
                try
                {
                    if (Directory.Exists(s.ImagesDirCreated) && !SafeTree.IsReparsePoint(s.ImagesDirCreated))
                    {
                        bool empty = true;
                        foreach (var entry in Directory.EnumerateFileSystemEntries(s.ImagesDirCreated)) { empty = false; break; }
                        if (empty) Directory.Delete(s.ImagesDirCreated);
                    }
                }
                catch (Exception e) { Log.Warn("sandbox-proof: images folder not removed ({0})", e.GetType().Name); }
            }
            // The probe-work directory goes last, after every file placed outside it.
            SandboxRig.DeleteProbe(_paths, s.Cwd);
        }

        /// <summary>Regular-file removal with retry; throws if the file could not be deleted after eight tries.</summary>
        private static void DeleteFile(string path)
        {
            // Backoff sleeps 25, 50, … 200 ms, up to 900 ms in total before the throw.
            for (int i = 0; i < 8; i++)
            {
                try { if (!File.Exists(path)) return; File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); return; }
                catch (IOException) { Thread.Sleep(25 * (i + 1)); }
                catch (UnauthorizedAccessException) { Thread.Sleep(25 * (i + 1)); }
            }
            throw new IOException("sandbox-proof: could not delete a file");
        }

        /// <summary>The proof file: capped read, reparse-refused; null on any problem.</summary>
        private static byte[] ReadProof(string path)
        {
            try
            {
                if (SafeTree.IsReparsePoint(path) || !File.Exists(path)) return null;
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The length is checked up front and again while reading, because the file can
                    // grow in between. Exactly 65,536 bytes is still accepted.
                    if (f.Length > MaxProofBytes) return null;
                    var ms = new MemoryStream(); var b = new byte[8192]; int n;
                    while ((n = f.Read(b, 0, b.Length)) > 0) { ms.Write(b, 0, n); if (ms.Length > MaxProofBytes) return null; }
                    return ms.ToArray();
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static string Folder(Environment.SpecialFolder f)
        {
            // DoNotVerify returns the path even when the folder does not exist; the Existing*
            // filters decide later.
            try { return Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify); } catch (Exception) { return null; }
        }

        private static string Join(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return null;
            try { return Path.Combine(a, b); } catch (ArgumentException) { return null; }
        }

        // --------------------------------------------------- normalisation

        private static List<string> ExistingAny(IEnumerable<string> paths) { return Filter(paths, delegate (string p) { return File.Exists(p) || Directory.Exists(p) || SafeTree.IsReparsePoint(p); }); }
        private static List<string> ExistingDirs(IEnumerable<string> paths) { return Filter(paths, delegate (string p) { return Directory.Exists(p); }); }
        private static List<string> ExistingFiles(IEnumerable<string> paths) { return Filter(paths, delegate (string p) { return File.Exists(p); }); }

        /// <summary>Normalise + dedup case-insensitively, keeping only paths of at most 1024 characters that pass
        /// the predicate (a throwing predicate drops the path).</summary>
        private static List<string> Filter(IEnumerable<string> paths, Func<string, bool> keep)
        {
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (paths == null) return list;
            foreach (var raw in paths)
            {
                var p = SandboxRig.Normalize(raw);
                // Duplicates are found case-insensitively after normalising and before the
                // predicate runs, so the first spelling seen is the one kept.
                if (p == null || p.Length > 1024 || !seen.Add(p)) continue;
                bool ok;
                try { ok = keep(p); } catch (Exception) { ok = false; }
                if (ok) list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Trims in place, keeping the first MaxListItems (64) entries in order.
        /// </summary>
        private static List<string> Cap(List<string> l) { if (l.Count > MaxListItems) l.RemoveRange(MaxListItems, l.Count - MaxListItems); return l; }
    }
}
