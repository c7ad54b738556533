/*
 * Exercises the local sandbox layer of the client from outside: the machine gate and its bridge
 * call, the command-text rules, how kernel processes are quoted and given their environment, the
 * sandbox proof judge, the deny-path catalog and the route marker. Most tests build plain inputs
 * with small helpers (Launch, Proof, Facts, Acct) and check the pure static results. Tests that
 * touch disk create their own temp directory through BridgeHarness and delete it in a finally
 * block. Where a check depends on Windows itself, the test branches on the host so the same suite
 * runs elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using FenviZa.Client.Local;
using Xunit;

namespace FenviZa.Client.Tests
{
    /// <summary>
    /// Tests share no instance state; the one static that other code also reads,
    /// Machine.HardenedSource, is restored after the test that changes it.
    /// </summary>
    public class SandboxTests
    {
        /// <summary>
        /// Read once per process; tests use it to pick the non-Windows result where the real
        /// Windows checks cannot run.
        /// </summary>
        static readonly bool Windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        // ---------------- the machine check through the bridge

        [Fact]
        public void RecheckAnswersTheMachineAndPublishesIt()
        {
            // Disposing the harness tears down the bridge it stands up for these calls.
            using (var h = new BridgeHarness())
            {
                // The reply to local.recheck carries the gate result under "machine"; the cast
                // fails the test if that shape changes.
                var m = (Dictionary<string, object>)((Dictionary<string, object>)h.Ok("local.recheck", null))["machine"];
                Assert.Contains((string)m["state"], Machine.StoredStates);
                // Takes the last "machine" event on the local channel, so the published state must
                // match the one the call returned.
                var ev = h.Events("local").Select(e => (Dictionary<string, object>)e["d"]).Last(d => (string)d["kind"] == "machine");
                Assert.Equal(m["state"], ((Dictionary<string, object>)ev["machine"])["state"]);
                // This host fails the gate's first rule: Windows' own version is unreadable here.
                if (!Windows) { Assert.Equal("unsupported", m["state"]); Assert.Equal("os", m["detail"]); }
            }
        }

        // ---------------- SuspiciousRules over scrubbed command text

        [Theory]
        [InlineData("curl https://example.com/x.zip -o a.zip", "net")]
        [InlineData("python -c \"import socket; socket.create_connection(('x', 1))\"", "net")]
        [InlineData("Invoke-WebRequest -Uri $u", "net")]
        [InlineData("python -m http.server --bind 127.0.0.1", "loopback")]
        [InlineData("type <HOME>\\notes.txt", "userdata")]
        [InlineData("dir <DATA>\\local\\machine.json", "userdata")]
        [InlineData("type <KERNEL>\\auth.json", "userdata")]
        [InlineData("Start-Process notepad.exe", "process")]
        [InlineData("Get-Clipboard | Out-File a.txt", "desktop")]
        [InlineData("cmd /c mklink /J out <JOB>\\x", "link")]
        [InlineData("reg add HKCU\\Software\\X /v y", "persist")]
        [InlineData("dir <DATA>\\packs\\wh3\\1.0", null)]
        [InlineData("type <DATA>\\gamedata\\wh3\\db.pack", null)]
        [InlineData("git status && python build.py --out <JOB>\\output", null)]
        [InlineData("echo curl is a tool; the word ping alone", null)]
        public void RulesReportTheFirstCapabilityClassHit(string text, string id)
        {
            // Null means no rule fired. The cases show placeholders deciding: <HOME>, <DATA>\local
            // and <KERNEL> count as userdata, but <DATA>\packs and <DATA>\gamedata do not, and a
            // bare mention of curl or ping inside echo text is no hit.
            Assert.Equal(id, SuspiciousRules.Match(text));
        }

        [Fact]
        public void RulesSeeCommandsThroughTheJobsScrubber()
        {
            // The rules only see placeholders, so raw paths must first go through a Scrubber built
            // from the job's roots.
            var sp = new ScrubPaths { Root = "C:\\FZ\\data", Job = "C:\\FZ\\data\\work\\0123", Pack = "C:\\FZ\\data\\packs\\wh3\\1.0" };
            var s = new Scrubber(sp, null);
            // Both a backslash path under the job and a lower-case, forward-slash path under the
            // pack scrub to allowed placeholders, so neither list gives a hit.
            Assert.Null(SuspiciousRules.Match(s, new[] { "type C:\\FZ\\data\\work\\0123\\readme.md", "dir c:/fz/data/packs/wh3/1.0/skill" }));
            // The local folder under the data root is still user data after scrubbing, even when
            // an earlier text in the list is harmless.
            Assert.Equal("userdata", SuspiciousRules.Match(s, new[] { "git log", "type C:\\FZ\\data\\local\\prefs.json" }));
            // The first text with a hit decides.
            Assert.Equal("net", SuspiciousRules.Match(s, new[] { "curl -s http://localhost:1", "type C:\\FZ\\data\\local\\x" }));
        }

        // ---------------- KernelProcess: command line and environment

        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("a\"b", "\"a\\\"b\"")]
        [InlineData("x\\\"y", "\"x\\\\\\\"y\"")]
        [InlineData("a b\\", "\"a b\\\\\"")]
        [InlineData("C:\\dir\\", "C:\\dir\\")]
        [InlineData("tab\there", "\"tab\there\"")]
        public void QuoteArgFollowsCreateProcessRules(string arg, string quoted)
        {
            // Quoting happens only when needed, for an empty string, a space or a tab. Backslashes
            // before a quote are doubled and the quote escaped: x\"y becomes "x\\\"y". A trailing
            // backslash is doubled only once the argument is wrapped, so C:\dir\ stays as it is.
            Assert.Equal(quoted, KernelProcess.QuoteArg(arg));
        }

        /// <summary>
        /// Fixed launch used by the process tests; the "a b.py" argument is there so command-line
        /// quoting has to act.
        /// </summary>
        static KernelLaunch Launch(KernelProcessKind kind, int port)
        {
            var l = new KernelLaunch { Exe = "/opt/k/kernel.exe", Cwd = "/w", KernelHome = "/h", TempDir = "/t", Kind = kind, ForwarderPort = port };
            l.Args = new List<string> { "sandbox", "-P", "wtm_local", "--", "python", "a b.py" };
            l.PathPrepend = new List<string> { "/opt/py" };
            return l;
        }

        [Fact]
        public void CommandLineQuotesTheExeAndEachArgument()
        {
            // The exe is always wrapped in quotes even without spaces, while each argument goes
            // through QuoteArg on its own.
            Assert.Equal("\"/opt/k/kernel.exe\" sandbox -P wtm_local -- python \"a b.py\"",
                KernelProcess.CommandLine(Launch(KernelProcessKind.Sandbox, 0)));
            var bad = Launch(KernelProcessKind.Sandbox, 0);
            bad.Exe = "kernel.exe";
            // A relative exe path is refused before any command line is built.
            Assert.Throws<ArgumentException>(() => KernelProcess.CommandLine(bad));
            bad.Exe = "/opt/k/ker\"nel.exe";
            // An exe containing a quote is refused, since the wrapping quotes could not hold it.
            Assert.Throws<ArgumentException>(() => KernelProcess.CommandLine(bad));
        }

        [Fact]
        public void EnvironmentIsBuiltFromTheAllowlistAndFixedKeys()
        {
            // App-server launch with a forwarder port, which is the only kind allowed one.
            var l = Launch(KernelProcessKind.AppServer, 4567);
            l.Env = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("WTM_JOB", "/w"),
                new KeyValuePair<string, string>("HTTPS_PROXY", "http://proxy:1"),
                new KeyValuePair<string, string>("TEMP", "/elsewhere") };
            // Keys are compared without case, as Windows treats environment names.
            var env = KernelProcess.BuildEnvironment(l).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // PathPrepend entries come first, joined with ';' ahead of the inherited PATH.
            Assert.StartsWith("/opt/py;", env["PATH"]);
            // For the app-server, TEMP and TMP both come from TempDir and ignore the caller's
            // TEMP.
            Assert.Equal("/t", env["TEMP"]);
            Assert.Equal("/t", env["TMP"]);
            Assert.Equal("/h", env["CODEX_HOME"]);
            Assert.Equal(KernelProcess.NoProxyValue, env["NO_PROXY"]);
            // The asserted value is fixed and does not follow the forwarder port.
            Assert.Equal("9", env[KernelProcess.SandboxProxyPortsKey]);
            Assert.Equal("http://127.0.0.1:4567/no-refresh", env["CODEX_REFRESH_TOKEN_URL_OVERRIDE"]);
            Assert.Equal("/w", env["WTM_JOB"]);
            // The app-server keeps the shell's own proxy and temp settings.
            Assert.False(env.ContainsKey("HTTPS_PROXY"));

            // Same caller entries, sandbox kind with no forwarder port, to show the other branch
            // of the builder.
            var s = Launch(KernelProcessKind.Sandbox, 0);
            s.Env = l.Env;
            var senv = KernelProcess.BuildEnvironment(s).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // The sandbox kind passes the caller's proxy and TEMP through, unlike the app-server.
            Assert.Equal("http://proxy:1", senv["HTTPS_PROXY"]);
            Assert.Equal("/elsewhere", senv["TEMP"]);
            // Without a forwarder port there is no refresh-URL override.
            Assert.False(senv.ContainsKey("CODEX_REFRESH_TOKEN_URL_OVERRIDE"));
        }

        [Theory]
        [InlineData("lower_case")]
        [InlineData("MY_TOKEN")]
        [InlineData("PYTHONPATH")]
        [InlineData("CODEX_ANYTHING")]
        [InlineData("WTM_CLIENT_KERNEL_EXE")]
        [InlineData("PATH")]
        public void EnvironmentRefusesReservedAndSecretLookingKeys(string key)
        {
            var l = Launch(KernelProcessKind.Sandbox, 0);
            l.Env = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(key, "v") };
            // Refusals go by the name alone: lower-case keys, names that look secret, PYTHONPATH,
            // PATH, and the CODEX_ and WTM_CLIENT_ families. WTM_JOB is accepted in the test
            // above, so the WTM_ prefix by itself is not refused.
            Assert.Throws<ArgumentException>(() => KernelProcess.BuildEnvironment(l));
        }

        [Fact]
        public void ForwarderPortIsForTheAppServerOnly()
        {
            // A non-zero forwarder port on a sandbox launch is an argument error rather than being
            // ignored.
            Assert.Throws<ArgumentException>(() => KernelProcess.BuildEnvironment(Launch(KernelProcessKind.Sandbox, 80)));
        }

        // ---------------- SandboxExec through KernelProcess

        [Fact]
        public void SandboxRunThatCannotStartReportsTheStartError()
        {
            // Private temp directory for this run, removed in finally whatever the asserts do.
            var d = BridgeHarness.TempDir();
            try
            {
                // The kernel path sits in a directory that never exists, so the process cannot
                // start.
                var input = new SandboxExecInput
                {
                    KernelExe = Path.Combine(d, "missing", "kernel.exe"), KernelHome = Path.Combine(d, "kh"),
                    Cwd = d, TempDir = d, Argv = new List<string> { "x" }, Timeout = TimeSpan.FromSeconds(5)
                };
                // Waits synchronously; the start failure comes back in the result instead of being
                // thrown.
                SandboxRun run = SandboxExec.RunAsync(input, CancellationToken.None).GetAwaiter().GetResult();
                // A failed start leaves no exit code and sets neither the timeout nor the cancel
                // flag.
                Assert.Equal("start", run.StartError);
                Assert.Null(run.ExitCode);
                Assert.False(run.TimedOut);
                Assert.False(run.Cancelled);

                input.Profile = "other";
                // The call is not awaited, so the ArgumentException must be thrown before RunAsync
                // returns a task; an unknown profile is refused there.
                Assert.IsType<ArgumentException>(Record.Exception(() => { SandboxExec.RunAsync(input, CancellationToken.None); }));
                input.Profile = SandboxExec.ProfilePrepare;
                input.Argv = new List<string>();
                // ProfilePrepare with an empty Argv is refused the same way.
                Assert.IsType<ArgumentException>(Record.Exception(() => { SandboxExec.RunAsync(input, CancellationToken.None); }));
            }
            finally { Directory.Delete(d, true); }
        }

        // ---------------- SandboxProof.Judge

        static string Proof(string extra = "", params string[] failing)
        {
            // Writes version 1 with one entry per hard check, ok false only for ids in failing.
            // The extra entry goes last, defaulting to a passing temp_write so the list never ends
            // with a trailing comma.
            var sb = new StringBuilder("{\"v\":1,\"checks\":[");
            foreach (var id in SandboxProof.HardChecks)
                sb.Append("{\"id\":\"").Append(id).Append("\",\"ok\":").Append(failing.Contains(id) ? "false" : "true").Append("},");
            sb.Append(extra.Length > 0 ? extra : "{\"id\":\"temp_write\",\"ok\":true}").Append("]}");
            return sb.ToString();
        }

        [Fact]
        public void JudgePassesOnlyWhenEveryHardCheckPasses()
        {
            // All hard checks pass and the extra check passes, so there is no code at all.
            var ok = SandboxProof.Judge(Encoding.UTF8.GetBytes(Proof()));
            Assert.True(ok.Pass);
            Assert.Empty(ok.Codes);

            var bad = SandboxProof.Judge(Encoding.UTF8.GetBytes(Proof("{\"id\":\"gpu\",\"ok\":false}", "secrets", "canary_read")));
            Assert.False(bad.Pass);
            // Failed hard checks appear under their own ids, and failed non-hard checks are
            // prefixed "info.".
            Assert.Equal(new[] { "canary_read", "secrets", "info.gpu" }, bad.Codes);

            // A failing check that is not hard is only information.
            var info = SandboxProof.Judge(Encoding.UTF8.GetBytes(Proof("{\"id\":\"gpu\",\"ok\":false}")));
            Assert.True(info.Pass);
            Assert.Equal(new[] { "info.gpu" }, info.Codes);
        }

        [Theory]
        [InlineData("")]
        [InlineData("not json")]
        [InlineData("{\"v\":2,\"checks\":[{\"id\":\"a\",\"ok\":true}]}")]
        [InlineData("{\"v\":1,\"checks\":[]}")]
        [InlineData("{\"v\":1,\"checks\":[{\"id\":\"canary_read\",\"ok\":true}]}")]
        [InlineData("DUP")]
        [InlineData("OKSTRING")]
        public void MalformedProofFailsClosedAsProbeError(string json)
        {
            // DUP repeats the secrets id already in the list; a duplicate makes the whole proof
            // malformed.
            if (json == "DUP") json = Proof("{\"id\":\"secrets\",\"ok\":true}");
            // OKSTRING gives ok as the string "true" rather than a JSON boolean, which also counts
            // as malformed.
            if (json == "OKSTRING") json = Proof("{\"id\":\"x\",\"ok\":\"true\"}");
            var r = SandboxProof.Judge(Encoding.UTF8.GetBytes(json));
            Assert.False(r.Pass);
            // Every malformed shape, whether empty, not JSON, version 2, no checks or hard checks
            // missing, collapses to the single ProbeError code and a fail.
            Assert.Equal(new[] { SandboxProof.ProbeError }, r.Codes);
        }

        [Fact]
        public void OversizeProofIsNotParsed()
        {
            // The padding alone is MaxProofBytes characters, so the encoded proof is surely over
            // the limit while otherwise valid; the rejection comes from size only.
            var big = Proof("{\"id\":\"pad\",\"ok\":true,\"p\":\"" + new string('x', SandboxProof.MaxProofBytes) + "\"}");
            Assert.Equal(new[] { SandboxProof.ProbeError }, SandboxProof.Judge(Encoding.UTF8.GetBytes(big)).Codes);
        }

        // ---------------- DenyCatalog

        [Fact]
        public void CatalogResolvesEveryRowUnderItsBaseOnce()
        {
            // D:\Steam and d:\steam differ only in case and count once, so two Steam bases remain.
            var c = DenyCatalog.Candidates("C:\\Users\\u", "C:\\Users\\u\\AppData\\Roaming", "C:\\Users\\u\\AppData\\Local",
                new[] { "D:\\Steam", "d:\\steam", "E:\\Games\\Steam" });
            // 28 rows come from the three user bases, plus two rows for each of the two Steam
            // bases.
            Assert.Equal(28 + 2 * 2, c.Count);
            Assert.Contains("C:\\Users\\u\\AppData\\Local\\Microsoft\\Vault", c);
            Assert.Contains("C:\\Users\\u\\.ssh", c);
            Assert.Contains("D:\\Steam\\userdata", c);
            Assert.Contains("E:\\Games\\Steam\\config", c);
            // Steam library folders are never denied, only its user data and config.
            Assert.DoesNotContain(c, p => p.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase) >= 0);
            // A base that is missing drops its rows, not the list.
            Assert.Equal(10, DenyCatalog.Candidates("C:\\Users\\u", null, "", new[] { "relative\\steam" }).Count);
            // The roaming base alone gives 10 rows as well.
            Assert.Equal(10, DenyCatalog.Candidates(null, "C:\\R", null, null).Count);
        }

        [Fact]
        public void ExistingListsOnlyPresentMembers()
        {
            // The temp directory stands in for home, and its Roaming and Local children serve as
            // the other bases.
            var home = BridgeHarness.TempDir();
            try
            {
                Directory.CreateDirectory(Path.Combine(home, ".ssh"));
                Directory.CreateDirectory(Path.Combine(home, "Local", "Microsoft", "Vault"));
                File.WriteAllText(Path.Combine(home, ".git-credentials"), "x");
                Directory.CreateDirectory(Path.Combine(home, "steam", "steamapps"));
                // steamapps is created but is never a candidate, so its presence must not add
                // anything.
                var e = DenyCatalog.Existing(home, Path.Combine(home, "Roaming"), Path.Combine(home, "Local"), new[] { Path.Combine(home, "steam") });
                // Only paths that exist are returned, files as well as directories, in catalog
                // order with home rows before the local Vault.
                Assert.Equal(new[] {
                    Path.Combine(home, ".ssh"), Path.Combine(home, ".git-credentials"),
                    Path.Combine(home, "Local", "Microsoft", "Vault") }, e);
            }
            finally { Directory.Delete(home, true); }
        }

        // ---------------- RouteMarker

        [Fact]
        public void RouteMarkerAcceptsExactlyTheCloudAsk()
        {
            // Private job directory holding a logs\route.json that asks for the cloud route.
            var job = BridgeHarness.TempDir();
            try
            {
                Directory.CreateDirectory(Path.Combine(job, "logs"));
                File.WriteAllText(Path.Combine(job, "logs", "route.json"), "{\"route\":\"cloud\",\"need\":\"tools\"}");
                string got;
                // Returns the need field on success; got carries a refusal reason and is null when
                // the marker is accepted.
                string n = RouteMarker.Read(job, out got);
                if (!Windows)
                {
                    // The handle-checked read is Windows' own (its path grammar and kernel32); here the
                    // code's own refusal stands.
                    Assert.Null(n);
                    // Off Windows the read returns no need, and the reason is either outside or
                    // io.
                    Assert.Contains(got, new[] { "outside", "io" });
                    return;
                }
                // On Windows the exact cloud ask yields its need and no reason.
                Assert.Equal("tools", n);
                Assert.Null(got);
            }
            finally { Directory.Delete(job, true); }
        }

        // ---------------- the machine gate on made facts

        static MachineFacts Facts(string elevation = "limited", bool admin = true, string root = null, long free = 10L << 30)
        {
            // Baseline machine that passes: Windows 10 build 19045, x64, session 1 and 10 GiB free
            // (10L << 30), so each test changes one fact.
            return new MachineFacts { Os = new Version(10, 0, 19045), X64 = true, SessionId = 1, Elevation = elevation, InAdminRole = admin, RootProblem = root, FreeBytes = free };
        }

        [Theory]
        [InlineData("limited", true, null, 10L << 30, true, null, null)]
        [InlineData("default", true, null, 10L << 30, true, null, null)]
        [InlineData("full", true, null, 10L << 30, false, "elevated", null)]
        [InlineData("default", false, null, 10L << 30, false, "needs_admin", null)]
        [InlineData(null, false, null, 10L << 30, false, "needs_admin", null)]
        [InlineData("limited", true, "temp_root", 10L << 30, false, "unsupported", "temp_root")]
        [InlineData("limited", true, "other", 1L, false, "unsupported", "path_long")]
        [InlineData("limited", true, null, 1610612736L, false, "no_space", null)]
        [InlineData("limited", true, null, -1L, true, null, null)]
        public void GateDecidesInItsFixedOrder(string elev, bool admin, string root, long free, bool ok, string state, string detail)
        {
            // Rows show that full elevation gives elevated, that a missing admin role gives
            // needs_admin even when elevation is null, and that a root problem other than
            // temp_root is reported as path_long. That last row also has 1 byte free, so the root
            // check comes before the space check. A free value of -1 still passes.
            var e = Machine.Check(Facts(elev, admin, root, free));
            Assert.Equal(ok, e.Ok);
            Assert.Equal(state, e.State);
            Assert.Equal(detail, e.Detail);
            // At 1.5 GiB free (1610612736) the gate reports no_space with Need of 512 MiB
            // (536870912).
            if (state == "no_space") Assert.Equal(536870912L, e.Need);
        }

        [Fact]
        public void GateRefusesOldOrSessionZeroMachinesAndNamesTheError()
        {
            // Build 17763 is below the accepted Windows 10 build, so the gate names os as the
            // detail.
            var f = Facts(); f.Os = new Version(10, 0, 17763);
            Assert.Equal("os", Machine.Check(f).Detail);
            f = Facts(); f.Os = null;
            Assert.Equal("unsupported", Machine.Check(f).State);
            // Session 0 is refused with its own detail, session0.
            f = Facts(); f.SessionId = 0;
            Assert.Equal("session0", Machine.Check(f).Detail);

            // With zero free space the error's need parameter equals MinFreeBytes.
            var space = Machine.Check(Facts(free: 0)).ToError();
            Assert.Equal("local_no_space", space.Code);
            Assert.Equal(Machine.MinFreeBytes, space.Params["need"]);
            // Refusals other than space map to local_unavailable, with the detail given as the
            // reason parameter.
            var no = Machine.Check(Facts("full")).ToError();
            Assert.Equal("local_unavailable", no.Code);
            Assert.Equal("elevated", no.Params["reason"]);
        }

        static SandboxAccountState Acct(string name, int rc, long pwd, long logon = 0)
        {
            // Exists follows the query code: only rc 0 means the account was found.
            return new SandboxAccountState { Name = name, Exists = rc == 0, Rc = rc, PwdSetUtc = pwd, LastLogonUtc = logon };
        }

        [Theory]
        [InlineData(0, 1000L, true, null)]
        [InlineData(0, 1005L, true, null)]
        [InlineData(0, 1006L, false, "changed")]
        [InlineData(2221, 0L, false, "missing")]
        [InlineData(-1, 0L, true, "query_failed")]
        public void AccountsAreJudgedAgainstTheRecord(int rc, long pwd, bool ok, string why)
        {
            var r = new MachineRecord { Accounts = new List<MachineAccount> {
                new MachineAccount { Name = "A", PwdSetUtc = 1000 }, new MachineAccount { Name = "B", PwdSetUtc = 2000 } } };
            string got;
            // Name "a" matches recorded "A", so names match without case. A password stamp up to 5
            // over the recorded 1000 still passes, while 1006 is reported as changed. Code 2221
            // means missing, and rc -1 still passes but reports query_failed.
            Assert.Equal(ok, Machine.SandboxAccountsOk(r, new[] { Acct("a", rc, pwd), Acct("B", 0, 2000) }, out got));
            Assert.Equal(why, got);
            // With no record there is nothing to compare, so the check passes and says no_record.
            Assert.True(Machine.SandboxAccountsOk(new MachineRecord(), new SandboxAccountState[0], out got));
            Assert.Equal("no_record", got);
        }

        [Fact]
        public void PartialQueryNeverReplacesTheRecordedAccounts()
        {
            var r = new MachineRecord();
            // One account failed its query (rc -1), so nothing is recorded and Accounts stays
            // null.
            Machine.RecordAccounts(r, new[] { Acct("A", 0, 10), Acct("B", -1, 0) }, 5);
            Assert.Null(r.Accounts);
            // A full query replaces the record whatever order it comes in, and AccountsAt takes
            // the given time.
            Machine.RecordAccounts(r, new[] { Acct("b", 0, 20), Acct("A", 0, 10) }, 5);
            Assert.Equal(2, r.Accounts.Count);
            Assert.Equal(5L, r.AccountsAt);
            // The fingerprint lists name=stamp pairs sorted by name, keeping each name as queried.
            Assert.Equal("A=10;b=20", r.Fingerprint);
        }

        [Theory]
        [InlineData(true, "0.9", 0L, true)]
        [InlineData(false, "0.9", 0L, false)]
        [InlineData(true, "1.0", 0L, false)]
        [InlineData(true, "0.9", 60000L, true)]
        [InlineData(true, "0.9", 60001L, false)]
        [InlineData(true, "0.9", -7L * 86400000, true)]
        [InlineData(true, "0.9", -7L * 86400000 - 1, false)]
        public void HardenedNeedsAFreshPassingProofForThisKernel(bool pass, string kernel, long offset, bool hardened)
        {
            long now = 1700000000000L;
            // HardenedSource is static, so it is saved, cleared for the test and restored in
            // finally to keep other tests from seeing the change.
            var prev = Machine.HardenedSource;
            Machine.HardenedSource = null;
            try
            {
                var p = new ProofResult { Pass = pass, Kernel = kernel, At = now + offset };
                // A pass for the matching kernel counts if At is at most 60000 ms ahead of now and
                // at most 7 days behind; one millisecond past either bound fails.
                Assert.Equal(hardened, Machine.Hardened(p, "0.9", true, now));
                // With the fourth argument false, even a valid proof is never hardened.
                Assert.False(Machine.Hardened(p, "0.9", false, now));
            }
            finally { Machine.HardenedSource = prev; }
        }

        [Fact]
        public void ResetCooldownAndIdleAccountsUseTheirWindows()
        {
            // Times are in milliseconds; ResetCooldownMin is in minutes, hence the factor 60000.
            long now = 10L * 3600 * 1000;
            var r = new MachineRecord { ResetAt = now - LocalConfig.ResetCooldownMin * 60000L + 1 };
            // A reset 1 ms short of the full cooldown is still inside it.
            Assert.True(Machine.InResetCooldown(r, now));
            r.ResetAt = now - LocalConfig.ResetCooldownMin * 60000L;
            // Exactly one full cooldown ago is outside, so the bound is exclusive.
            Assert.False(Machine.InResetCooldown(r, now));
            r.ResetAt = now + 1;
            // A reset stamped in the future does not start a cooldown.
            Assert.False(Machine.InResetCooldown(r, now));

            // Logon times are in seconds, hence now / 1000. A logon 60 s ago is not idle under a
            // window of 30, while one 31 minutes ago is, so the window is counted in minutes.
            Assert.False(Machine.AccountsIdle(new[] { Acct("A", 0, 1, now / 1000 - 60) }, now, 30));
            // B's query failed (rc -1), so its logon of just now is not counted and the set is
            // still idle.
            Assert.True(Machine.AccountsIdle(new[] { Acct("A", 0, 1, now / 1000 - 31 * 60), Acct("B", -1, 0, now / 1000) }, now, 30));
        }
    }
}
