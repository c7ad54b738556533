/*
 * Exercises the local-run client from end to end against a `StubServer` data folder. Each `Env`
 * writes a queued job and a config switch to that folder, then signs a `BridgeHarness` in. The
 * tests drive `local.*` bridge commands and the service's `LocalApi`, and they check the results
 * against the job file on disk. The remaining tests call the pure rules directly, with no server
 * involved: error judging, package parsing, run-record limits, error mapping and delivery
 * planning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using FenviZa.Client.Local;
using Xunit;

namespace FenviZa.Client.Tests
{
    /// <summary>
    /// The tests share only these constants. Every `Env` and every `BridgeHarness` is created and
    /// disposed inside a single test, so no test depends on another's state.
    /// </summary>
    public class LocalTests
    {
        /// <summary>
        /// The queued job's id. `Env` writes its job folder, and the local commands address it.
        /// </summary>
        const string Job = "4c0ffee04c0ffee04c0ffee04c0ffee0";
        /// <summary>
        /// A run id that no server call ever issued. It makes `ResumeAsync` mismatch, and it is the
        /// run id in the packages and records built by hand.
        /// </summary>
        const string RunId = "0123456789abcdef0123456789abcdef";
        /// <summary>
        /// Written as the job's `owner`, so the account signed in by `Env` owns the job it is asked
        /// to start.
        /// </summary>
        const string Demo = "5f0c2a9e81d34b7c9a6e1f2d3c4b5a69";

        // The stand-in with a queued local job of the demo account, and a signed-in harness on it.
        sealed class Env : IDisposable
        {
            public readonly StubServer Server;
            public readonly BridgeHarness H;

            public Env(bool localBuild = false)
            {
                Server = new StubServer();
                // The `inputs` folder must exist before `brief.txt` is written into it. That file
                // is the input the runner later fetches.
                Directory.CreateDirectory(Path.Combine(Server.DataDir, "jobs", Job, "inputs"));
                // The job starts as queued with `exec` set to local. Tests read `state` and `exec`
                // back from this file to see what the server changed.
                File.WriteAllText(Path.Combine(Server.DataDir, "jobs", Job, "job.json"),
                    "{\"game\":\"wh3\",\"mode\":\"scratch\",\"state\":\"queued\",\"exec\":\"local\",\"owner\":\"" + Demo + "\"}");
                File.WriteAllText(Path.Combine(Server.DataDir, "jobs", Job, "inputs", "brief.txt"), "the brief");
                // The `features.local_build` flag here is the switch that `local.status` later
                // reports as `enabled`.
                File.WriteAllText(Path.Combine(Server.DataDir, "config.json"),
                    "{\"features\":{\"local_build\":" + (localBuild ? "true" : "false") + "}}");
                // The harness is built only after the server's files exist. Signing in straight
                // away means every `local.*` call goes out as the owner.
                H = new BridgeHarness(Server.BaseUrl);
                H.Ok("auth.login", new { login = "demo@fenviza.example", password = "demo-password" });
            }

            /// <summary>
            /// Returns the `LocalService` the bridge module is running, so tests can reach its
            /// `Api` and dependencies without going through the bridge.
            /// </summary>
            public LocalService Svc { get { return H.Ctx.TryGet<LocalModule>().Service; } }

            /// <summary>
            /// Reads `job.json` fresh on every call, so it shows the server's latest view of the
            /// job.
            /// </summary>
            public Dictionary<string, object> ServerJob()
            {
                return Obj(new JavaScriptSerializer().DeserializeObject(
                    File.ReadAllText(Path.Combine(Server.DataDir, "jobs", Job, "job.json"))));
            }

            /// <summary>
            /// The harness is disposed before the server it talks to.
            /// </summary>
            public void Dispose() { H.Dispose(); Server.Dispose(); }
        }

        /// <summary>
        /// A cast with no checks. `JavaScriptSerializer` gives JSON objects back as
        /// `Dictionary&lt;string, object&gt;`.
        /// </summary>
        static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }

        /// <summary>
        /// Waits on the task synchronously. A failure surfaces as the task's own exception, not an
        /// `AggregateException`.
        /// </summary>
        static T Run<T>(System.Threading.Tasks.Task<T> t) { return t.GetAwaiter().GetResult(); }

        /// <summary>
        /// Accepts the `LocalApiError` either thrown directly or wrapped once in an
        /// `AggregateException`. It fails on any other exception type.
        /// </summary>
        static LocalApiError ApiError(Action a)
        {
            var e = Assert.ThrowsAny<Exception>(a);
            return Assert.IsType<LocalApiError>(e is AggregateException ? e.InnerException : e);
        }

        /// <summary>
        /// Builds the body that `StartAsync` sends. Its `runtime.kernel` value comes back as
        /// `KernelVersion` in the package, and every optional part is null or false.
        /// </summary>
        static Dictionary<string, object> StartBody()
        {
            return new Dictionary<string, object> {
                { "pack_ref", "wh3@1.0+" + new string('a', 64) },
                { "runtime", new Dictionary<string, object> { { "kernel", "0.9.1" } } },
                { "thread", null }, { "game_build", null },
                { "client", new Dictionary<string, object> { { "hardened", false }, { "proof", null } } } };
        }

        // ---------------- local.* through the bridge

        [Fact]
        public void StatusSetPrefAndDismissOfferKeepThePrefsAndReadTheServersSwitch()
        {
            // The local build switch is turned on here, so `enabled` can become true once the
            // config has been read.
            using (var env = new Env(localBuild: true))
            {
                var h = env.H;
                // With no preference saved, the status reports `pref` as auto, the offer as not
                // dismissed and no busy run.
                var st = Obj(h.Ok("local.status", null));
                Assert.Equal("auto", st["pref"]);
                Assert.Equal(false, st["offerDismissed"]);
                Assert.Null(st["busy"]);
                Assert.IsType<Dictionary<string, object>>(st["machine"]);
                Assert.IsType<Dictionary<string, object>>(st["runtime"]);
                // GET /config is read in the background; the switch shows once it has answered.
                var until = DateTime.UtcNow.AddSeconds(10);
                while (!(bool)Obj(h.Ok("local.status", null))["enabled"] && DateTime.UtcNow < until) Thread.Sleep(100);
                // This fails if the config still had not answered after about ten seconds of
                // polling at 100 ms.
                Assert.True((bool)Obj(h.Ok("local.status", null))["enabled"]);

                // Once `pref` is off, dismissing the offer is refused, but dismissing the `live`
                // notice still works and sets `firstLiveShown`.
                Assert.Empty(Obj(h.Ok("local.setPref", new { mode = "off" })));
                Assert.Equal("local_disabled", h.Err("local.dismissOffer", new { what = "offer" }));
                Assert.Empty(Obj(h.Ok("local.dismissOffer", new { what = "live" })));
                st = Obj(h.Ok("local.status", null));
                Assert.Equal("off", st["pref"]);
                Assert.Equal(true, st["firstLiveShown"]);
                Assert.Equal(false, st["offerDismissed"]);

                // When `what` is left out, `dismissOffer` dismisses the offer, but only while
                // `pref` is not off. The mode `on` is refused as `bad_args`.
                Assert.Empty(Obj(h.Ok("local.setPref", new { mode = "auto" })));
                Assert.Empty(Obj(h.Ok("local.dismissOffer", new { })));
                Assert.Equal(true, Obj(h.Ok("local.status", null))["offerDismissed"]);
                Assert.Equal("bad_args", h.Err("local.setPref", new { mode = "on" }));
            }
        }

        [Fact]
        public void UsageAndCleanAnswerSizes()
        {
            // The default `Env` leaves `local_build` off, and usage and clean still answer.
            using (var env = new Env())
            {
                // The folders are measured by SafeTree's kernel32 walk (\\?\ paths, reparse points),
                // which this machine lacks: a folder it cannot read counts 0, so only the shape and the
                // sum are checked here.
                var u = Obj(env.H.Ok("local.usage", null));
                // The reported total must equal the sum of exactly these five folders, with none
                // counted twice or left out.
                long sum = 0;
                foreach (var k in new[] { "runtime", "packs", "gamedata", "work", "records" })
                {
                    long v = Convert.ToInt64(u[k]);
                    Assert.True(v >= 0, k);
                    sum += v;
                }
                Assert.Equal(sum, Convert.ToInt64(u["total"]));
                // `freed` is only checked for not being negative, because an unreadable folder
                // counts as zero.
                Assert.True(Convert.ToInt64(Obj(env.H.Ok("local.clean", new { what = "work" }))["freed"]) >= 0);
                Assert.True(Convert.ToInt64(Obj(env.H.Ok("local.clean", new { what = "all" }))["freed"]) >= 0);
                // `clean` takes only the names shown here; `some` is refused.
                Assert.Equal("bad_args", env.H.Err("local.clean", new { what = "some" }));
            }
        }

        [Fact]
        public void StartAndPrepareAreRefusedOnAMachineThatIsNotReady()
        {
            using (var env = new Env())
            {
                var h = env.H;
                // `Call` returns the raw reply, so the error's `params` can be read. The machine
                // is not ready, so `reason` is `needs_setup`.
                var r = h.Call("local.start", new { jobId = Job });
                Assert.False((bool)r["ok"]);
                var err = Obj(r["err"]);
                Assert.Equal("local_unavailable", err["code"]);
                Assert.Equal("needs_setup", Obj(err["params"])["reason"]);
                Assert.Equal("local_unavailable", h.Err("local.prepare", new { authorize = false }));
                // Nothing was claimed: the server still has the job queued for this computer.
                Assert.Equal("queued", env.ServerJob()["state"]);

                // With `pref` off, start, prepare and recheck all answer `local_disabled`. That
                // answer comes before the readiness check that gave `needs_setup` above.
                h.Ok("local.setPref", new { mode = "off" });
                Assert.Equal("local_disabled", h.Err("local.start", new { jobId = Job }));
                Assert.Equal("local_disabled", h.Err("local.prepare", new { }));
                Assert.Equal("local_disabled", h.Err("local.recheck", null));
            }
        }

        [Fact]
        public void PrepareOnAFullDiskAnswersNoSpaceWithWhatIsNeeded()
        {
            using (var env = new Env())
            {
                var s = env.Svc;
                // Fixed machine facts with `FreeBytes` set to exactly 2^30, which is
                // 1,073,741,824.
                var facts = new MachineFacts { Os = new Version(10, 0, 22631), X64 = true, SessionId = 1, Elevation = "limited", FreeBytes = 1L << 30 };
                // A second service that shares the module service's dependencies. Only its
                // eligibility check is swapped for one built from `facts`. It is not owned by the
                // module, so the `finally` disposes it.
                var svc = new LocalService(new LocalServiceDeps {
                    Ctx = s.Ctx, Paths = s.Paths, Api = s.Api, Store = s.Store, Index = s.Index, Setup = s.Setup,
                    Root = s.Root, Config = s.Config, Eligibility = () => Machine.Check(facts) });
                try
                {
                    // Not authorizing still lets the free-space check run. It answers with a
                    // `BridgeError` rather than a `LocalApiError`.
                    var e = Assert.Throws<BridgeError>(() => svc.PrepareAsync(false, CancellationToken.None).GetAwaiter().GetResult());
                    Assert.Equal("local_no_space", e.Code);
                    // `need` is the shortfall, `Machine.MinFreeBytes` minus the 2^30 free bytes.
                    Assert.Equal(Machine.MinFreeBytes - (1L << 30), Convert.ToInt64(e.Params["need"]));
                }
                finally { svc.Dispose(); }
            }
        }

        [Fact]
        public void RunCommandsWithoutALocalRunAnswerNotFound()
        {
            using (var env = new Env())
            {
                // Every run command behaves the same when the job has no local run.
                foreach (var m in new[] { "local.steer", "local.interrupt", "local.continue", "local.deliver",
                                          "local.resume", "local.cancel", "local.cloud", "local.live" })
                {
                    // Only `local.steer` also needs `text`, so a well-formed job id reaches the
                    // run lookup and gets `not_found`.
                    object args = m == "local.steer" ? (object)new { jobId = Job, text = "more red" } : new { jobId = Job };
                    Assert.Equal("not_found", env.H.Err(m, args));
                    // The job id is checked before anything else.
                    Assert.Equal("bad_args", env.H.Err(m, new { jobId = "NOT-A-JOB" }));
                }
                // None of the failed commands changed the server's job.
                Assert.Equal("queued", env.ServerJob()["state"]);
            }
        }

        // ---------------- the runner's server calls, through the service's own LocalApi

        [Fact]
        public void TheRunnersCallsSendTheirRequestsAndReadTheAnswers()
        {
            // These are the runner's own server calls, made without the bridge. The order matters:
            // start creates the run that the later calls name.
            using (var env = new Env())
            {
                var api = env.Svc.Api;
                var none = CancellationToken.None;
                // Starting claims the queued job. The package's round is 1, and its kernel version
                // is the one sent in `StartBody`.
                LocalPackage pkg = Run(api.StartAsync(Job, StartBody(), none));
                Assert.Equal(Job, pkg.JobId);
                Assert.Equal("wh3", pkg.Game);
                Assert.Equal(1, pkg.Round);
                Assert.Equal("0.9.1", pkg.KernelVersion);
                // The token can be taken exactly once. The second take gives null.
                Assert.NotNull(pkg.TakeToken());
                Assert.Null(pkg.TakeToken());
                using (var input = Run(api.FetchInputAsync(Job, pkg.Inputs[0], 4, none)))
                    Assert.Equal("brief", new StreamReader(input.Body).ReadToEnd());
                // The server's local state names the same run id that start returned.
                Assert.Equal(pkg.RunId, KJson.Str(KJson.At(Run(api.LocalStateAsync(Job, none)), "run", "run_id")));
                // The job has already been claimed, so a second start is refused with `bad_state`.
                Assert.Equal("bad_state", ApiError(() => Run(api.StartAsync(Job, StartBody(), none))).Code);

                // The heartbeat answers `cancelled: false` because nobody has cancelled the run
                // yet.
                Assert.Equal(false, Run(api.HeartbeatAsync(Job, pkg.RunId, "running", 2, none))["cancelled"]);
                api.NoteAsync(Job, pkg.RunId, "steer", "bigger", none).GetAwaiter().GetResult();
                // Resuming the current run returns a lite package that still holds a token.
                LocalPackage lite = Run(api.ResumeAsync(Job, pkg.RunId, null, "token", none));
                Assert.True(lite.Lite && lite.HasToken);
                // `RunId` was never issued, so resume fails with HTTP 409.
                var mismatch = ApiError(() => Run(api.ResumeAsync(Job, RunId, null, "token", none)));
                Assert.Equal(409, mismatch.Status);
                // `ResumeErrors` lets `local_run_mismatch` through to the bridge.
                Assert.Equal("local_run_mismatch", mismatch.ToBridge(LocalService.ResumeErrors).Code);

                // After the abort, the exec mode is switched to cloud. The job file then reports
                // `exec` as cloud.
                api.AbortAsync(Job, pkg.RunId, "needs_tools", "cloud", none).GetAwaiter().GetResult();
                Assert.Equal("cloud", Run(api.SetExecAsync(Job, "cloud", none)));
                Assert.Equal("cloud", Run(api.JobAsync(Job, none))["exec"]);
                api.CancelAsync(Job, none).GetAwaiter().GetResult();
            }
        }

        // ---------------- rules

        [Theory]
        [InlineData("bad_request", "sandboxError", "bad_request")]
        [InlineData("busy", "contextWindowExceeded", "busy")]
        [InlineData(null, "unauthorized", "auth")]
        [InlineData(null, "contextWindowExceeded", "context")]
        [InlineData(null, "sandboxError", "sandbox")]
        [InlineData(null, "rateLimitExceeded", "busy")]
        [InlineData("net", null, "net")]
        [InlineData(null, "somethingNew", "crash")]
        public void AFailedTurnIsJudgedByTheLastErrorFirst(string last, string key, string want)
        {
            // A non-null last error always decides. For example, `busy` with
            // `contextWindowExceeded` gives busy. Only when there is no last error is the key
            // mapped, and an unknown key becomes `crash`.
            Assert.Equal(want, LocalRunner.Judge(last, key));
        }

        [Theory]
        [InlineData("local_result", 0, null, "no_result")]
        [InlineData("http_503", 0, null, "transient")]
        [InlineData("offline", 0, null, "transient")]
        [InlineData("local_limit", 0, "upload_daily", "transient")]
        [InlineData("local_limit", 0, "other", "other")]
        [InlineData("api:local_limit", 429, "upload_daily", "transient")]
        [InlineData("api:", 413, null, "content")]
        [InlineData("api:local_result_incomplete", 409, null, "incomplete")]
        [InlineData("api:bad_state", 409, null, "gone")]
        [InlineData("api:", 404, null, "other")]
        public void DeliveryFailuresAreClassed(string code, int status, string what, string want)
        {
            var p = new Dictionary<string, object>();
            if (what != null) p["what"] = what;
            // The `api:` prefix builds a `LocalApiError` with the given HTTP status and the code
            // after the prefix, or null when nothing follows it. Any other code builds a
            // `BridgeError`. Both carry `what` in their params.
            Exception e = code.StartsWith("api:")
                ? (Exception)new LocalApiError("L11", status, code.Length > 4 ? code.Substring(4) : null, p)
                : new BridgeError(code, p);
            // The rows show that a daily upload limit is transient either way, 413 means content,
            // and 409 is split into incomplete or gone by its code.
            Assert.Equal(want, LocalRunner.DeliveryErrorKind(e));
        }

        [Fact]
        public void RunRecordKeepsOnlyListedValuesAndRefusesTokens()
        {
            // A paused kernel record with one completed build turn whose check is ok.
            var k = new KernelRecord { JobId = Job, Uid = "u1", Game = "wh3", RunId = RunId, Phase = "paused", Round = 3 };
            k.Turns.Add(new KernelTurn { N = 1, Run = RunId, Kind = "build", Status = "completed", Check = "ok" });
            // A round trip through real JSON, so the record is read back from the serialized form
            // and not from the original objects.
            var json = new JavaScriptSerializer().Serialize(RunRecord.KernelToJson(k));
            var back = RunRecord.KernelFromJson(Obj(new JavaScriptSerializer().DeserializeObject(json)), Job);
            Assert.Equal("paused", back.Phase);
            Assert.Equal(RunId, back.RunId);
            Assert.Equal(true, back.LastCheckOk(RunId));
            // Reading the record back under a different job id gives null.
            Assert.Null(RunRecord.KernelFromJson(Obj(new JavaScriptSerializer().DeserializeObject(json)), RunId));

            // Saving an unlisted phase throws. Reading one back drops it to null instead, and a
            // round of 12000 is clamped to 10000.
            k.Phase = "dreaming";
            Assert.Throws<ArgumentException>(() => RunRecord.KernelToJson(k));
            var tampered = Obj(new JavaScriptSerializer().DeserializeObject(json.Replace("\"paused\"", "\"dreaming\"").Replace("\"round\":3", "\"round\":12000")));
            back = RunRecord.KernelFromJson(tampered, Job);
            Assert.Null(back.Phase);
            Assert.Equal(10000, back.Round);

            using (var h = new BridgeHarness())
            {
                // `Save` refuses a `ThreadId` shaped like a token, and its message names the
                // token.
                var rec = RunRecord.Load(h.Ctx.TryGet<LocalPaths>(), Job);
                rec.Kernel.ThreadId = "wtmc1_leaked";
                Assert.Contains("token", Assert.Throws<ArgumentException>(() => rec.Save()).Message);
            }
            // An activity line is refused when a value looks like a token. It is also refused when
            // its id is bare digits, while `a3` is accepted.
            Assert.True(RunRecord.ActivityLineOk("{\"id\":\"a3\",\"kind\":\"edit\"}"));
            Assert.False(RunRecord.ActivityLineOk("{\"id\":\"a3\",\"kind\":\"edit\",\"t\":\"eyJhbGciOiJIUzI1.eyJzdWIiOiIx\"}"));
            Assert.False(RunRecord.ActivityLineOk("{\"id\":\"3\",\"kind\":\"edit\"}"));
        }

        // ---------------- package

        static Dictionary<string, object> MadePackage()
        {
            // A full package that is valid in every field. The theory below breaks one field at a
            // time.
            return new Dictionary<string, object> {
                { "run_id", RunId }, { "job_id", Job }, { "round", 2 }, { "issued_at", "2024-05-01T10:00:00Z" },
                { "pack_ref", "wh3@1.0+" + new string('a', 64) }, { "server_ref", "zz" },
                { "gateway", new Dictionary<string, object> { { "token", "wtmg1_" + new string('x', 43) }, { "base_url", "http://127.0.0.1:1/gw/v1" } } },
                { "limits", new Dictionary<string, object> { { "idle_s", 300 }, { "run_max_s", 0 } } },
                { "kernel", new Dictionary<string, object> { { "version", "0.9.1" }, { "model", "wtm-std" }, { "effort", "medium" }, { "summary", "auto" } } },
                { "flavor", "build" }, { "thread", new Dictionary<string, object> { { "mode", "new" } } },
                { "developer_instructions", "d" }, { "turn_prompt", "t" }, { "resume_prompt", "r" }, { "agents_md", "" },
                { "t1_files", new object[0] },
                { "target", new Dictionary<string, object> { { "game", "wh3" }, { "mode", "scratch" }, { "artifact_ext", ".zip" } } },
                { "templates", new Dictionary<string, object> { { "steer", "{text}" }, { "continue", "go {text}" }, { "continue_empty", "" } } } };
        }

        /// <summary>
        /// The row with no key must parse. Every other row changes a single field and must make the
        /// whole parse throw `FormatException`.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("run_id", "ABC")]
        [InlineData("round", 0)]
        [InlineData("flavor", "rebuild")]
        [InlineData("agents_md", null)]
        [InlineData("templates", null)]
        [InlineData("t1_files", null)]
        [InlineData("token", "wtmc1_" + "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx")]
        [InlineData("model", "wtm-max")]
        [InlineData("game", "doom")]
        public void APackageIsValidatedWhole(string key, object value)
        {
            var d = MadePackage();
            // Token, model and game sit inside nested objects. Every other key is replaced at the
            // top level.
            if (key == "token") Obj(d["gateway"])["token"] = value;
            else if (key == "model") Obj(d["kernel"])["model"] = value;
            else if (key == "game") Obj(d["target"])["game"] = value;
            else if (key != null) d[key] = value;
            // An empty `agents_md` is accepted, but a null one is rejected.
            if (key != null) { Assert.Throws<FormatException>(() => LocalPackage.Parse(d, false)); return; }
            var p = LocalPackage.Parse(d, false);
            Assert.Equal(2, p.Round);
            // The invalid `server_ref` `zz` is dropped to null rather than failing the parse.
            Assert.Null(p.ServerRef);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), p.IssuedAt);
            // `Limit` returns the given default when a limit is zero. So `idle_s` gives 300 while
            // `run_max_s`, set to 0, gives 9.
            Assert.Equal(300, p.Limit("idle_s", 9));
            Assert.Equal(9, p.Limit("run_max_s", 9));
            // Parsing removes the token from the source dictionary. After one take, the package no
            // longer holds it.
            Assert.Null(KJson.At(d, "gateway", "token"));
            Assert.Equal("wtmg1_" + new string('x', 43), p.TakeToken());
            Assert.False(p.HasToken);
        }

        [Fact]
        public void ALitePackageOnlyCarriesRunGatewayAndLimits()
        {
            // A lite package carries only the run id, the gateway token and the limits.
            var d = new Dictionary<string, object> {
                { "run_id", RunId },
                { "gateway", new Dictionary<string, object> { { "token", "wtmg1_" + new string('y', 43) } } },
                { "limits", new Dictionary<string, object> { { "idle_s", 60 }, { "heartbeat_s", 5 } } } };
            // Parsed as lite, it needs no job fields, and `JobId` stays null.
            var lite = LocalPackage.Parse(d, true);
            Assert.Null(lite.JobId);
            var full = LocalPackage.Parse(MadePackage(), false);
            // Merging replaces `idle_s` 300 with 60 and adds `heartbeat_s` 5.
            full.MergeLimits(lite);
            Assert.Equal(60, full.Limit("idle_s", 0));
            Assert.Equal(5, full.Limit("heartbeat_s", 0));
        }

        // ---------------- error mapping

        [Fact]
        public void LocalApiErrorReachesTheBridgeOnlyWithAllowedCodesAndScalarParams()
        {
            // Two scalar params, one nested object and one empty list.
            var p = new Dictionary<string, object> { { "reason", "pack" }, { "n", 3 }, { "deep", new Dictionary<string, object>() }, { "list", new object[0] } };
            var e = new LocalApiError("L4", 409, "local_unavailable", p);
            var b = e.ToBridge(new[] { "local_unavailable" });
            Assert.Equal("local_unavailable", b.Code);
            // Only `reason` and `n` pass to the bridge. The object and the list are dropped.
            Assert.Equal(2, b.Params.Count);
            Assert.Equal("pack", b.Params["reason"]);
            Assert.Equal("pack", e.Param("reason"));
            // `Param` returns string values only, so the number 3 under `n` reads as null.
            Assert.Null(e.Param("n"));
            var other = e.ToBridge(new[] { "bad_state" });
            // A code missing from the allowed list becomes `http_` plus the status, with null
            // params. A null list allows nothing.
            Assert.Equal("http_409", other.Code);
            Assert.Null(other.Params);
            Assert.Equal("http_502", new LocalApiError("L4", 502, null, null).ToBridge(new[] { "internal" }).Code);
            Assert.Equal("http_409", e.ToBridge(null).Code);
        }

        // ---------------- delivery

        static DeliveryLimits Limits(params string[] magic)
        {
            // Adds the result rules to a valid package: the accepted artifact leading bytes as
            // hex, and the preview file name pattern.
            var d = MadePackage();
            d["result"] = new Dictionary<string, object> { { "artifact_magic_hex", magic }, { "preview_name_re", "^[a-z]{1,8}\\.png$" } };
            return DeliveryLimits.FromPackage(d);
        }

        static readonly byte[] Png1x1 = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        [Fact]
        public void DeliveryPlansOneArtifactAReadmeAndTheNamedPreviews()
        {
            using (var h = new BridgeHarness())
            {
                var paths = h.Ctx.TryGet<LocalPaths>();
                string job = paths.Job(Job);
                Directory.CreateDirectory(Path.Combine(job, "output"));
                Directory.CreateDirectory(Path.Combine(job, "preview"));
                // Mod.zip's first four bytes match the `504b0304` given as the allowed hex.
                File.WriteAllBytes(Path.Combine(job, "output", "Mod.zip"), new byte[] { 0x50, 0x4b, 3, 4, 9 });
                File.WriteAllText(Path.Combine(job, "output", "README.md"), "# mod");
                File.WriteAllBytes(Path.Combine(job, "preview", "cover.png"), Png1x1);
                // This file name has a capital and a space, so it fails the preview name pattern.
                // The manifest does not list it either.
                File.WriteAllBytes(Path.Combine(job, "preview", "Bad Name.png"), Png1x1);
                // The manifest gives `cover.png` the use `title`. That use comes back on the
                // planned preview.
                File.WriteAllText(Path.Combine(job, "preview", "manifest.json"),
                    "[{\"file\":\"cover.png\",\"used_for\":\"title\",\"redrawn\":true}]");
                var d = new Delivery(paths, Job, Limits("504b0304"));
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The plan reads the folder through kernel32 (reparse points, file identity):
                    // joined up to the Windows host, it fails here before choosing anything.
                    var e = Assert.ThrowsAny<Exception>(() => d.Plan());
                    Assert.True(e is EntryPointNotFoundException || e is DllNotFoundException, e.GetType().Name);
                    return;
                }
                // The plan keeps the single artifact, the readme and `cover.png`, and counts one
                // skipped preview.
                var plan = d.Plan();
                Assert.True(plan.CanDeliver);
                Assert.Equal("Mod.zip", plan.Artifact.Name);
                Assert.Equal("README.md", plan.Readme.Name);
                Assert.Single(plan.Previews);
                Assert.Equal("title", plan.Previews[0].UsedFor);
                Assert.Equal(1, plan.SkippedPreviews);
                // A second file with the same leading bytes makes the artifact ambiguous, so the
                // plan refuses with `multi_artifact`.
                File.WriteAllBytes(Path.Combine(job, "output", "Other.zip"), new byte[] { 0x50, 0x4b, 3, 4 });
                Assert.Equal("multi_artifact", d.Plan().Why);
                // The output files do not start with this hex, so no artifact qualifies.
                Assert.Equal("no_artifact", new Delivery(paths, Job, Limits("7f454c46")).Plan().Why);
            }
        }

        [Fact]
        public void TheResultBodyIsClampedToTheContract()
        {
            // 45 previews, each with a 1200-character prompt, to push past the clamps.
            var up = new UploadedResult { ArtifactId = RunId, ReadmeId = Job };
            for (int i = 0; i < 45; i++)
                up.Previews.Add(new KeyValuePair<DeliveryFile, string>(new DeliveryFile { Slot = "preview", Prompt = new string('p', 1200) }, RunId));
            // The status is unknown, 120 turns is too many, the duration is negative and the last
            // value is a thread id that is not a UUID.
            var body = Delivery.ResultBody(RunId, up, new DeliveryExit { Status = "odd", Turns = 120, DurationS = -5 }, null, "not-a-uuid");
            var exit = Obj(body["exit"]);
            // The unknown status falls back to completed. Turns are capped at 50, and the duration
            // is raised to 0 as a long.
            Assert.Equal("completed", exit["status"]);
            Assert.Equal(50, exit["turns"]);
            Assert.Equal(0L, exit["duration_s"]);
            // Only 40 previews are kept, each prompt is cut to `Delivery.MaxPrompt`, and the bad
            // thread id becomes null.
            Assert.Equal(40, ((object[])body["previews"]).Length);
            Assert.Equal(Delivery.MaxPrompt, ((string)Obj(((object[])body["previews"])[0])["prompt"]).Length);
            Assert.Null(body["thread_id"]);

            // A plan is covered only when the upload also holds an id for every planned preview.
            var plan = new DeliveryPlan { CanDeliver = true, Artifact = new DeliveryFile { Slot = "artifact" }, Readme = new DeliveryFile { Slot = "readme" } };
            var shot = new DeliveryFile { Slot = "preview" };
            plan.Previews.Add(shot);
            var got = new UploadedResult { ArtifactId = RunId, ReadmeId = RunId };
            Assert.False(got.Covers(plan));
            got.Previews.Add(new KeyValuePair<DeliveryFile, string>(shot, RunId));
            Assert.True(got.Covers(plan));
        }
    }
}
