/*
 * Exercises the local pack and runtime store in two layers: first through the BridgeHarness's Ok,
 * Err, Call and Events helpers, then by calling the parsers and helpers beneath it directly. The
 * bridge tests build a data root, a StubServer or a listener that never answers. They call methods
 * such as runtime.ensure and packs.remove, and check the reply's error code, its why parameter and
 * the events on the runtime and packs channels. Each parser test starts from one well-formed text
 * and applies a single string replacement, so each row proves that exactly one deviation turns a
 * good parse into a FormatException. Timing tests poll with WaitFor and use fixed sleeps only
 * where the absence of a send must be shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Net;
using FenviZa.Client.Packs;
using Xunit;

namespace FenviZa.Client.Tests
{
    // The eight packs.* / runtime.* methods through the bridge, and the rules they rest on.
    // Verifying the signed index needs CNG (Windows): here every index, however well signed,
    // ends in the code's own "sig".
    public class PacksTests
    {
        /// <summary>
        /// Sixty-four lowercase hex digits, the shape of a SHA-256 digest in hex, used for every
        /// digest field so that the payloads differ only where a test means them to.
        /// </summary>
        const string H = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Fails the test unless the reply is an error, then hands back the err object so callers
        /// can read code and params.
        /// </summary>
        static Dictionary<string, object> Err(Dictionary<string, object> reply)
        {
            Assert.False((bool)reply["ok"]);
            return (Dictionary<string, object>)reply["err"];
        }

        /// <summary>
        /// Reads err.params.why, which tells causes apart when two failures share one code such as
        /// local_runtime.
        /// </summary>
        static string Why(Dictionary<string, object> reply)
        {
            return (string)((Dictionary<string, object>)Err(reply)["params"])["why"];
        }

        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        /// <summary>
        /// Encodes UTF-8 bytes as base64, the encoding the envelope's payload field is read with.
        /// </summary>
        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// Builds the signed envelope by plain concatenation with no escaping, so keyId must not
        /// contain quotes or backslashes.
        /// </summary>
        static string Envelope(string payload, string keyId)
        {
            // The signature is 64 bytes long, the size of an ES256 signature in P1363 form, that
            // is r then s at 32 bytes each.
            return "{\"payload\":\"" + B64(payload) + "\",\"sig\":\"" + Convert.ToBase64String(new byte[64]) +
                   "\",\"key_id\":\"" + keyId + "\",\"alg\":\"ES256-P1363\"}";
        }

        /// <summary>
        /// Polls cond every 20 ms for up to 20 seconds, so a broken wait fails with "timed out"
        /// instead of hanging the test run.
        /// </summary>
        static void WaitFor(Func<bool> cond)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!cond())
            {
                // Checked only while cond is false, so a condition that comes true right at the
                // deadline still passes.
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(20);
            }
        }

        // ---- through the bridge ------------------------------------------------------------

        [Fact]
        public void ListAndStatusReadTheCachedIndexOnly()
        {
            using (var h = new BridgeHarness())
            {
                // A cached index is checked again on load; one whose signature fails is no index.
                Directory.CreateDirectory(Path.Combine(h.DataRoot, "local"));
                // The envelope is serialized a second time, so the cached file holds it as a JSON
                // string inside the wrapper and not as a nested object, while the payload inside
                // it is the well-formed one with seq 3.
                File.WriteAllText(Path.Combine(h.DataRoot, "local", "index.json"),
                    "{\"format\":1,\"envelope\":" + new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Serialize(Envelope(Payload(), "pk1")) + ",\"maxSeq\":1,\"fetchedAt\":\"2025-01-01T00:00:00+00:00\"}");
                // The status comes from re-checking the cached file, so a file already on disk is
                // not believed just because it is there.
                var rt = D(h.Ok("runtime.status", new { }));
                Assert.Equal("bad", rt["state"]);
                Assert.Equal("sig", rt["why"]);
                // One entry per game in RpcArgs.Games, in the same order, each unavailable because
                // no index passed its check.
                var list = (object[])h.Ok("packs.list", new { });
                Assert.Equal(RpcArgs.Games.Length, list.Length);
                for (int i = 0; i < list.Length; i++)
                {
                    Assert.Equal(RpcArgs.Games[i], D(list[i])["game"]);
                    Assert.Equal("unavailable", D(list[i])["state"]);
                }
                // Even a method that takes no arguments refuses an unknown one.
                Assert.Equal("bad_args", h.Err("packs.list", new { x = 1 }));
            }
        }

        [Fact]
        public void EnsureWithoutASessionIsNotSignedIn()
        {
            using (var h = new BridgeHarness())
            {
                Assert.Equal("not_signed_in", h.Err("runtime.ensure", new { }));
                Assert.Equal("not_signed_in", h.Err("packs.ensure", new { game = "wh3" }));
                // bad_args wins over not_signed_in here, so game and argument checks run before
                // the session check.
                Assert.Equal("bad_args", h.Err("packs.ensure", new { game = "doom" }));
                Assert.Equal("bad_args", h.Err("packs.ensure", new { game = "wh3", x = 1 }));
                // Cancel is keyed by game, so packs.cancel without one is malformed.
                Assert.Equal("bad_args", h.Err("packs.cancel", new { }));
            }
        }

        [Fact]
        public void EnsureFetchesTheIndexFromTheServer()
        {
            // The harness is disposed before the server, since nested using blocks unwind in
            // reverse order.
            using (var srv = new StubServer())
            using (var h = new BridgeHarness(srv.BaseUrl))
            {
                // Nothing offered yet (the stand-in data's index taken away): the server answers 404.
                File.Delete(Path.Combine(srv.DataDir, "local", "payload.json"));
                // Logging in moves the later calls past not_signed_in, so the next failures come
                // from the index itself.
                h.Ok("auth.login", new { login = "demo@fenviza.example", password = "demo-password" });
                // With no payload on the server, the 404 is reported as missing.
                Assert.Equal("missing", Why(h.Call("runtime.ensure", new { })));
                // CreateDirectory does nothing if the folder already exists, so this works
                // whatever the deletion left behind.
                Directory.CreateDirectory(Path.Combine(srv.DataDir, "local"));
                File.WriteAllText(Path.Combine(srv.DataDir, "local", "payload.json"), Payload());
                // The server's test key is not a trusted key unless WTM_CLIENT_TEST_PACK_KEY names it.
                var r = h.Call("runtime.ensure", new { });
                // The code names the side that failed, local_runtime here and local_pack at the
                // packs.ensure call below, while why carries the cause.
                Assert.Equal("local_runtime", Err(r)["code"]);
                Assert.Equal("sig", Why(r));
                var rt = D(h.Ok("runtime.status", new { }));
                Assert.Equal("bad", rt["state"]);
                Assert.Equal("sig", rt["why"]);
                // A failing ensure still publishes progress on the runtime channel.
                Assert.NotEmpty(h.Events("runtime"));
                r = h.Call("packs.ensure", new { game = "wh3" });
                Assert.Equal("local_pack", Err(r)["code"]);
                Assert.Equal("sig", Why(r));
                // Pack events carry the game in their d object, which is how a listener can tell
                // which pack's operation they concern.
                Assert.Contains(h.Events("packs"), e => "wh3".Equals(D(e["d"])["game"]));
            }
        }

        [Fact]
        public void CancelEndsARunningEnsure()
        {
            // An API server that takes the request and never answers.
            var hang = new TcpListener(IPAddress.Loopback, 0);
            hang.Start();
            try
            {
                using (var h = new BridgeHarness("http://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port))
                {
                    // A session is started directly, because there is no server to log in against;
                    // the values only have to have the shapes StartSession accepts.
                    h.Ctx.Get<NetCore>().StartSession("wtmc1_" + new string('a', 43), "t1", "0123456789abcdef0123456789abcdef", "test");
                    // Call blocks until the operation ends, so it runs on a pool thread while this
                    // thread sends the cancel.
                    var rt = Task.Run(() => h.Call("runtime.ensure", new { }));
                    // The operation's first event goes out before the index is asked for.
                    WaitFor(() => h.Events("runtime").Count > 0);
                    // Cancel answers at once with an empty object, and the blocked ensure then
                    // returns cancelled; rt.Result waits for that return.
                    Assert.Empty(D(h.Ok("runtime.cancel", new { })));
                    Assert.Equal("cancelled", Err(rt.Result)["code"]);

                    // The same sequence for packs, where the cancel must name the same game as the
                    // ensure.
                    var pk = Task.Run(() => h.Call("packs.ensure", new { game = "wh3" }));
                    WaitFor(() => h.Events("packs").Count > 0);
                    Assert.Empty(D(h.Ok("packs.cancel", new { game = "wh3" })));
                    Assert.Equal("cancelled", Err(pk.Result)["code"]);
                }
            }
            finally { hang.Stop(); }
        }

        [Fact]
        public void RemoveIsRefusedWhileSomethingUsesTheStore()
        {
            using (var h = new BridgeHarness())
            {
                // The store is the same instance the bridge uses, so holds taken here block the
                // bridge's removals.
                var store = h.Ctx.Get<ComponentStore>();
                // Removing a pack that is not installed succeeds with freed 0 and still posts a
                // packs event.
                Assert.Equal(0L, Convert.ToInt64(D(h.Ok("packs.remove", new { game = "wh3" }))["freed"]));
                Assert.Contains(h.Events("packs"), e => "wh3".Equals(D(e["d"])["game"]));
                // UsePack returns a disposable use; while it lives, removal is refused, and once
                // it ends, the runtime remove below goes through.
                using (store.UsePack("wh3", "1.0.0"))
                    Assert.Equal("local_busy", h.Err("packs.remove", new { game = "wh3" }));
                Assert.Equal(0L, Convert.ToInt64(D(h.Ok("runtime.remove", new { }))["freed"]));

                // A preflight of a component that is not there fails and holds nothing.
                string why;
                PreflightHold hold;
                // A failed preflight hands out a null hold, so the caller has nothing to release.
                Assert.False(store.Preflight(new[] { "kernel@1.0.0" }, out why, out hold));
                Assert.Equal("missing", why);
                Assert.Null(hold);
                Assert.False(store.RuntimeInUse);
                // An empty component list still succeeds and takes a hold, and the hold alone
                // marks the runtime as in use until it is disposed.
                Assert.True(store.Preflight(new string[0], out why, out hold));
                Assert.True(store.RuntimeInUse);
                Assert.Equal("local_busy", h.Err("runtime.remove", new { }));
                hold.Dispose();
                Assert.False(store.RuntimeInUse);

                // BuildRunning is a Func<bool> hook the store asks before removing; while it
                // returns true, both removals are refused, even for a game with no use.
                store.BuildRunning = () => true;
                Assert.Equal("local_busy", h.Err("runtime.remove", new { }));
                Assert.Equal("local_busy", h.Err("packs.remove", new { game = "stellaris" }));
                // A hook that throws counts as busy, so a failed check refuses the removal instead
                // of allowing it.
                store.BuildRunning = () => { throw new InvalidOperationException(); };
                Assert.Equal("local_busy", h.Err("runtime.remove", new { }));
            }
        }

        // ---- the signed index -----------------------------------------------------------------

        static string Payload(string runtime = null, string packs = null)
        {
            runtime = runtime ?? "{\"name\":\"kernel\",\"version\":\"1.0.0\",\"platform\":\"win-x64\",\"label\":\"Kernel\"," +
                "\"file\":{\"path\":\"runtime/kernel/1.0.0/k.zip\",\"sha256\":\"" + H + "\",\"size\":10},\"unpacked_size\":20," +
                "\"files_json_sha256\":\"" + H + "\",\"authenticode\":[{\"file\":\"bin/kernel.exe\",\"subject\":\"Example\"}]," +
                "\"license\":\"MIT\",\"min_client\":\"0.0.0\"}";
            // pack_ref repeats game and version before the digest, and the grammar rows below show
            // that a version which disagrees is refused.
            packs = packs ?? "{\"game\":\"wh3\",\"version\":\"1.0.0\",\"pack_ref\":\"wh3@1.0.0+" + H + "\",\"label\":\"WH3\"," +
                "\"file\":{\"path\":\"packs/wh3/1.0.0/p.zip\",\"sha256\":\"" + H + "\",\"size\":10},\"unpacked_size\":20," +
                "\"pack_json_sha256\":\"" + H + "\",\"requires\":[\"kernel@1.0.0\"],\"validator_ref\":\"wh3-validator@sha256:" + H + "\"," +
                "\"min_client\":\"0.0.0\",\"state\":\"current\"}";
            // The wrapper has seq 3, expires far in the future and lists runtime before packs,
            // which the slicing in the repeats test depends on.
            return "{\"purpose\":\"packs\",\"format\":1,\"seq\":3,\"issued_at\":\"2025-01-01T00:00:00+00:00\"," +
                   "\"expires\":\"2099-01-01T00:00:00+00:00\",\"min_client\":\"0.0.0\",\"runtime\":[" + runtime + "],\"packs\":[" + packs + "]}";
        }

        static IndexDoc Read(string payload)
        {
            // SignedIndex.Read is private static, so it is reached by reflection with the object
            // StrictJson.ParseObject produces.
            var read = typeof(SignedIndex).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static);
            // Invoke wraps any exception in TargetInvocationException; rethrowing the inner one
            // lets Assert.Throws<FormatException> see the parser's own type.
            try { return (IndexDoc)read.Invoke(null, new object[] { StrictJson.ParseObject(payload, "payload") }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void PayloadGrammarReadsAWellFormedIndex()
        {
            var doc = Read(Payload());
            Assert.Equal(3, doc.Seq);
            // An expiry written with a +00:00 offset comes back as a UTC DateTime; the grammar
            // rows show the Z form is refused.
            Assert.Equal(new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc), doc.Expires);
            // Ref joins name and version as name@version, the same form requires uses.
            Assert.Equal("kernel@1.0.0", doc.Runtime[0].Ref);
            Assert.Equal("bin/kernel.exe", doc.Runtime[0].Authenticode[0].File);
            // Current returns the very entry from Packs whose state is current, and null for a
            // game the index does not list.
            Assert.Same(doc.Packs[0], doc.Current("wh3"));
            Assert.Null(doc.Current("rimworld"));
            Assert.Equal(10, doc.FindPack("wh3", "1.0.0").File.Size);
        }

        /// <summary>
        /// Each row is one deviation: seq 0, a Z offset, an unknown runtime name or platform, a
        /// 17-character label, a path under the wrong top folder, size 0, a .. segment, a missing
        /// or extra key, a pack_ref version that disagrees, empty or extra requires, an unknown
        /// state or game, and a negative unpacked size.
        /// </summary>
        [Theory]
        [InlineData("\"seq\":3", "\"seq\":0")]
        [InlineData("\"expires\":\"2099-01-01T00:00:00+00:00\"", "\"expires\":\"2099-01-01T00:00:00Z\"")]
        [InlineData("\"name\":\"kernel\"", "\"name\":\"bash\"")]
        [InlineData("\"platform\":\"win-x64\"", "\"platform\":\"linux-x64\"")]
        [InlineData("\"label\":\"Kernel\"", "\"label\":\"Seventeen chars..\"")]
        [InlineData("runtime/kernel/1.0.0/k.zip", "packs/kernel/1.0.0/k.zip")]
        [InlineData("\"size\":10", "\"size\":0")]
        [InlineData("\"bin/kernel.exe\"", "\"bin/../kernel.exe\"")]
        [InlineData("\"license\":\"MIT\",", "")]
        [InlineData("\"license\":\"MIT\",", "\"license\":\"MIT\",\"extra\":1,")]
        [InlineData("\"pack_ref\":\"wh3@1.0.0+", "\"pack_ref\":\"wh3@2.0.0+")]
        [InlineData("\"requires\":[\"kernel@1.0.0\"]", "\"requires\":[]")]
        [InlineData("\"requires\":[\"kernel@1.0.0\"]", "\"requires\":[\"kernel@1.0.0\",\"kernel@2\"]")]
        [InlineData("\"state\":\"current\"", "\"state\":\"old\"")]
        [InlineData("\"game\":\"wh3\"", "\"game\":\"doom\"")]
        [InlineData("\"unpacked_size\":20,\"pack_json", "\"unpacked_size\":-1,\"pack_json")]
        public void PayloadGrammarRefusesEveryDeviation(string from, string to)
        {
            string p = Payload();
            // Guards that the text being replaced still occurs, so a change to Payload shows up
            // here and not as a puzzling parse result.
            Assert.Contains(from, p);
            Assert.Throws<FormatException>(() => Read(p.Replace(from, to)));
        }

        [Fact]
        public void PayloadGrammarRefusesRepeatsAndTwoCurrentPacks()
        {
            // A pack template with V for the version and S for the state; H is lowercase hex and
            // no other V occurs, so only the placeholders change.
            string pack = "{\"game\":\"wh3\",\"version\":\"V\",\"pack_ref\":\"wh3@V+" + H + "\",\"label\":\"WH3\"," +
                "\"file\":{\"path\":\"packs/wh3/V/p.zip\",\"sha256\":\"" + H + "\",\"size\":10},\"unpacked_size\":20," +
                "\"pack_json_sha256\":\"" + H + "\",\"requires\":[\"kernel@1.0.0\"],\"validator_ref\":\"wh3-validator@sha256:" + H + "\"," +
                "\"min_client\":\"0.0.0\",\"state\":\"S\"}";
            // For example, pk("2", "deprecated") yields version 2, path packs/wh3/2/p.zip and
            // pack_ref wh3@2+ followed by the digest.
            Func<string, string, string> pk = (v, s) => pack.Replace("V", v).Replace("\"S\"", "\"" + s + "\"");
            // Two versions of one game are allowed when at most one is current.
            Assert.Equal(2, Read(Payload(null, pk("1", "current") + "," + pk("2", "deprecated"))).Packs.Count);
            Assert.Throws<FormatException>(() => Read(Payload(null, pk("1", "current") + "," + pk("2", "current"))));
            // The same version twice is refused even though only one copy is current.
            Assert.Throws<FormatException>(() => Read(Payload(null, pk("1", "current") + "," + pk("1", "revoked"))));
            // The first '[' in the payload opens the runtime array, because no bracket comes
            // before it in the wrapper; the cut ends at ],"packs" and so keeps the authenticode
            // array inside.
            string rt = Payload().Substring(Payload().IndexOf("[") + 1);
            rt = rt.Substring(0, rt.IndexOf("],\"packs\""));
            // The same runtime entry listed twice is refused.
            Assert.Throws<FormatException>(() => Read(Payload(rt + "," + rt)));
        }

        [Theory]
        [InlineData("{\"payload\":\"e30=\",\"sig\":\"S\",\"key_id\":\"pk1\",\"alg\":\"ES256-P1363\"}")]
        public void EnvelopeChecksEndInSig(string env)
        {
            // The S placeholder becomes a 64-byte signature, so the envelope is well formed down
            // to its signature.
            env = env.Replace("\"S\"", "\"" + Convert.ToBase64String(new byte[64]) + "\"");
            var key = new byte[64];
            key[0] = 1;
            // The key id matches the envelope's key_id, so the key is found and checking goes on
            // as far as the signature.
            var keys = new List<KeyValuePair<string, byte[]>> { new KeyValuePair<string, byte[]>("pk1", key) };
            IndexDoc doc;
            // Check reports its verdict as a why string and gives out no document on failure.
            Assert.Equal("sig", SignedIndex.Check(env, DateTime.UtcNow, 0, "0.0.0", keys, out doc));
            Assert.Null(doc);
        }

        [Theory]
        [InlineData("1.10.0", "1.9.0", 1)]
        [InlineData("0.0.0", "0.0.1", -1)]
        [InlineData("2.0.0", "2.0.0", 0)]
        [InlineData("01.2.3", "0.0.0", 0)]
        [InlineData(null, "1.0.0", -1)]
        public void VersionsCompareByNumber(string a, string b, int r)
        {
            Assert.Equal(r, SignedIndex.CompareVersion(a, b));
        }

        // ---- pack.json / runtime.json / prep.json through ContractRead --------------------------

        const string PackJson = "{\"format\":1,\"game\":\"wh3\",\"version\":\"1.0.0\",\"adapter_rev\":2,\"min_client\":\"0.0.0\"," +
            "\"validator_ref\":\"wh3-validator@sha256:" + H + "\",\"validator_files\":[\"rules/a.json\"]," +
            "\"kb\":{\"steam_buildid\":\"123\",\"generated\":\"2024-01-02\",\"counts\":{\"units\":5},\"note\":\"x\"}," +
            "\"requires\":[\"kernel@1.0.0\",\"pyrt@3.12\"],\"source_refs\":[{\"ref\":\"git:abc\",\"sha256\":\"" + H + "\"}]," +
            "\"files\":[{\"path\":\"runtime.json\",\"tier\":\"T0\",\"in\":\"client\",\"sha256\":\"" + H + "\",\"size\":10}," +
            "{\"path\":\"skill/SKILL.md\",\"tier\":\"T1\",\"in\":\"server\"}]}";

        /// <summary>
        /// In PackJson, a file held on the client carries sha256 and size, while one held on the
        /// server carries neither.
        /// </summary>
        [Fact]
        public void PackJsonParses()
        {
            // Parse reads bytes, and numbers inside kb come back as long, as the 5L check shows.
            var p = PackManifest.Parse(Encoding.UTF8.GetBytes(PackJson));
            Assert.Equal(2, p.AdapterRev);
            Assert.Equal(new[] { "kernel@1.0.0", "pyrt@3.12" }, p.Requires);
            Assert.Equal(5L, ((IDictionary<string, object>)p.Kb["counts"])["units"]);
            // A source ref without server_check reads as false.
            Assert.False(p.SourceRefs[0].ServerCheck);
            // Find matches paths without regard to case, so RUNTIME.json finds runtime.json.
            Assert.Equal(10, p.Find("RUNTIME.json").Size);
            // A server-held file, listed without a size, reports -1.
            Assert.Equal(-1, p.Find("skill/SKILL.md").Size);
        }

        /// <summary>
        /// Rows cover the fields, including validator files outside rules/, server files outside
        /// skill/, runtime.json held on the server and a size on a server entry. Paths that collide
        /// by case, a path that is a folder of another, and pack.json listing itself are refused
        /// too, and so is strict JSON: duplicate keys, leading zeros, trailing commas, single
        /// quotes, lone surrogates, raw tabs, overflow, a non-object root and trailing text.
        /// </summary>
        [Theory]
        [InlineData("\"adapter_rev\":2,", "\"adapter_rev\":2,\"extra\":1,")]
        [InlineData("\"adapter_rev\":2,", "")]
        [InlineData("\"adapter_rev\":2,", "\"adapter_rev\":2.5,")]
        [InlineData("\"rules/a.json\"", "\"skill/a.json\"")]
        [InlineData("\"rules/a.json\"", "\"rules/../a.json\"")]
        [InlineData("\"pyrt@3.12\"", "\"kernel@2\"")]
        [InlineData("\"steam_buildid\":\"123\"", "\"Steam\":\"123\"")]
        [InlineData("\"units\":5", "\"units\":-5")]
        [InlineData("\"note\":\"x\"", "\"note\":true")]
        [InlineData("\"in\":\"client\"", "\"in\":\"server\"")]
        [InlineData("\"skill/SKILL.md\"", "\"docs/SKILL.md\"")]
        [InlineData("\"tier\":\"T1\",\"in\":\"server\"", "\"tier\":\"T1\",\"in\":\"server\",\"size\":1")]
        [InlineData("\"path\":\"runtime.json\"", "\"path\":\"SKILL/skill.md\"")]
        [InlineData("\"path\":\"runtime.json\"", "\"path\":\"skill\"")]
        [InlineData("\"path\":\"runtime.json\"", "\"path\":\"pack.json\"")]
        [InlineData("\"sha256\":\"" + H + "\"}]", "\"sha256\":\"" + H + "\",\"server_check\":1}]")]
        [InlineData("\"adapter_rev\":2,", "\"adapter_rev\":2,\"adapter_rev\":2,")]
        [InlineData("\"adapter_rev\":2,", "\"adapter_rev\":02,")]
        [InlineData("\"note\":\"x\"}", "\"note\":\"x\",}")]
        [InlineData("\"note\":\"x\"", "'note':\"x\"")]
        [InlineData("\"note\":\"x\"", "\"note\":\"\\ud800\"")]
        [InlineData("\"note\":\"x\"", "\"note\":\"\tx\"")]
        [InlineData("\"units\":5", "\"units\":99999999999999999999")]
        [InlineData(PackJson, "[" + PackJson + "]")]
        [InlineData(PackJson, PackJson + " x")]
        public void PackJsonRefusesDeviations(string from, string to)
        {
            Assert.Contains(from, PackJson);
            var e = Assert.Throws<FormatException>(() => PackManifest.Parse(PackJson.Replace(from, to)));
            // Every refusal is prefixed with pack.json: so the message names the file that failed.
            Assert.StartsWith("pack.json: ", e.Message);
        }

        const string RuntimeJsonText = "{\"format\":1,\"game\":\"wh3\",\"command_env\":{\"LANG\":\"C\"},\"path_prepend\":[\"{rt:pyrt}\"]," +
            "\"sandbox\":{\"write\":[\"{job}/workspace\"],\"read_only\":[\"{game_root}/data\"]},\"activity\":{\"check\":[\"lint\"],\"package\":[]}," +
            "\"health\":[{\"argv\":[\"{rt:pyrt}/python.exe\",\"-c\",\"print(1)\"],\"expect_last_line\":\"1\",\"timeout_s\":30}]," +
            "\"selfcheck\":{\"argv\":[\"{rt:pyrt}/python.exe\",\"--version\"],\"timeout_s\":10}}";
        /// <summary>
        /// Appended after RuntimeJsonText's final brace is cut off, so it closes the object itself;
        /// its 7200-second timeout is accepted.
        /// </summary>
        const string PrepareBlock = ",\"prepare\":{\"argv\":[\"{rt:pyrt}/python.exe\",\"{game_root}\"],\"env\":{\"MODE\":\"{staging}\"},\"timeout_s\":7200}}";

        [Fact]
        public void RuntimeJsonParses()
        {
            var d = RuntimeJson.Parse(RuntimeJsonText);
            // A runtime.json without a prepare block gives a null Prepare.
            Assert.Null(d.Prepare);
            Assert.Equal("{game_root}/data", d.SandboxReadOnly[0]);
            Assert.Equal("1", d.Health[0].ExpectLastLine);
            var p = RuntimeJson.Parse(RuntimeJsonText.Substring(0, RuntimeJsonText.Length - 1) + PrepareBlock).Prepare;
            Assert.Equal(7200, p.TimeoutS);
            // Env keeps its entries as ordered key/value pairs, so the first key is read by index.
            Assert.Equal("MODE", p.Env[0].Key);
        }

        /// <summary>
        /// Rows refuse PATH and key-like names in command_env, placeholders in env values, a
        /// literal path in path_prepend, and sandbox writes outside {job}. Unknown or unclosed
        /// placeholders, an empty write list, .. in an activity name, and a health timeout of 3601
        /// are refused as well, while prepare accepts 7200, so limits differ by block.
        /// </summary>
        [Theory]
        [InlineData("\"LANG\":\"C\"", "\"PATH\":\"C\"")]
        [InlineData("\"LANG\":\"C\"", "\"MY_API_KEY\":\"C\"")]
        [InlineData("\"LANG\":\"C\"", "\"LANG\":\"{game_root}\"")]
        [InlineData("\"{rt:pyrt}\"]", "\"C:/python\"]")]
        [InlineData("\"{job}/workspace\"", "\"{game_root}/w\"")]
        [InlineData("\"{job}/workspace\"", "\"{nope}/w\"")]
        [InlineData("\"{job}/workspace\"", "\"{job/w\"")]
        [InlineData("\"write\":[\"{job}/workspace\"]", "\"write\":[]")]
        [InlineData("\"lint\"", "\"../lint\"")]
        [InlineData("\"timeout_s\":30", "\"timeout_s\":3601")]
        [InlineData("\"format\":1,", "\"format\":1,\"x\":1,")]
        public void RuntimeJsonRefusesDeviations(string from, string to)
        {
            Assert.Contains(from, RuntimeJsonText);
            Assert.Throws<FormatException>(() => RuntimeJson.Parse(RuntimeJsonText.Replace(from, to)));
        }

        const string PrepJson = "{\"format\":1,\"game\":\"stellaris\",\"steam\":{\"appid\":281990,\"folders\":[\"Stellaris\"]}," +
            "\"must_exist\":[\"launcher-settings.json\",\"common/\"],\"version\":{\"file\":\"launcher-settings.json\",\"kind\":\"json_key\"," +
            "\"key\":\"rawVersion\",\"max_bytes\":65536,\"regex\":\"^v([0-9]+)\"},\"match\":{\"kind\":\"group1_int_eq\",\"kb_key\":\"major\"}," +
            "\"probe\":[\"launcher-settings.json\"],\"min_free_mb\":100,\"outputs\":[\"data/\"]}";

        /// <summary>
        /// PrepJson names an app id and folders, files and folders (a trailing slash) that must
        /// exist, a version read from a JSON key through a regex, and a match of capture group 1 as
        /// an integer against the pack's kb major.
        /// </summary>
        [Fact]
        public void PrepJsonParsesAndMatchesThePack()
        {
            var d = PrepDescriptor.Parse(Encoding.UTF8.GetBytes(PrepJson));
            Assert.Equal(281990, d.SteamAppId);
            Assert.Equal("common/", d.MustExist[1]);
            Assert.Equal("rawVersion", d.VersionKey);
            var pack = new PackManifest { Game = "stellaris", Kb = new Dictionary<string, object> { { "major", 3L } } };
            // A long kb value of 3 gives no mismatch, while the string "3" does, so the kb value's
            // type matters and not only its text.
            Assert.Null(d.MismatchWith(pack));
            pack.Kb["major"] = "3";
            Assert.NotNull(d.MismatchWith(pack));
            // Empty input is refused, not read as an empty descriptor.
            Assert.Throws<FormatException>(() => PrepDescriptor.Parse(new byte[0]));
        }

        /// <summary>
        /// Rows show that the version file must also be in must_exist, that the regex needs a valid
        /// capture group, that json_key needs key and kind line1 may not keep one, and that folders
        /// are single names. Names may not collide by case, probe must name a listed file, the
        /// version file may not be a folder, and a min_free_mb of 10 is refused where 100 passes.
        /// </summary>
        [Theory]
        [InlineData("\"must_exist\":[\"launcher-settings.json\",", "\"must_exist\":[")]
        [InlineData("\"regex\":\"^v([0-9]+)\"", "\"regex\":\"^v[0-9]+\"")]
        [InlineData("\"regex\":\"^v([0-9]+)\"", "\"regex\":\"^v([0-9]+\"")]
        [InlineData("\"key\":\"rawVersion\",", "")]
        [InlineData("\"kind\":\"json_key\",", "\"kind\":\"line1\",")]
        [InlineData("\"Stellaris\"", "\"a/b\"")]
        [InlineData("\"common/\"", "\"launcher-settings.JSON\"")]
        [InlineData("\"probe\":[\"launcher-settings.json\"]", "\"probe\":[\"other.txt\"]")]
        [InlineData("\"file\":\"launcher-settings.json\"", "\"file\":\"common/\"")]
        [InlineData("\"min_free_mb\":100", "\"min_free_mb\":10")]
        public void PrepJsonRefusesDeviations(string from, string to)
        {
            Assert.Contains(from, PrepJson);
            Assert.Throws<FormatException>(() => PrepDescriptor.Parse(PrepJson.Replace(from, to)));
        }

        // ---- files.json, appmanifest, runtime.json expansion ------------------------------------

        const string FilesJson = "{\"format\":1,\"name\":\"pyrt\",\"version\":\"3.12\",\"files\":[" +
            "{\"path\":\"python.exe\",\"sha256\":\"" + H + "\",\"size\":10,\"exec\":true}," +
            "{\"path\":\"Lib/os.py\",\"sha256\":\"" + H + "\",\"size\":0,\"exec\":false}]}";

        /// <summary>
        /// FilesJson lists a component's files with digest, size and exec flag; a size of 0 is
        /// accepted.
        /// </summary>
        [Fact]
        public void ComponentFilesParses()
        {
            var f = ComponentFiles.Parse(Encoding.UTF8.GetBytes(FilesJson));
            Assert.Equal("pyrt", f.Name);
            Assert.True(f.Files[0].Exec);
            Assert.Equal("Lib/os.py", f.Files[1].Path);
        }

        /// <summary>
        /// Rows refuse a list naming files.json itself, a path that collides by case, a .. segment,
        /// a non-boolean exec, a negative size, an unknown name, format 2 and an extra key.
        /// </summary>
        [Theory]
        [InlineData("\"Lib/os.py\"", "\"files.json\"")]
        [InlineData("\"Lib/os.py\"", "\"PYTHON.exe\"")]
        [InlineData("\"Lib/os.py\"", "\"Lib/../os.py\"")]
        [InlineData("\"exec\":false", "\"exec\":0")]
        [InlineData("\"size\":0", "\"size\":-1")]
        [InlineData("\"name\":\"pyrt\"", "\"name\":\"bash\"")]
        [InlineData("\"format\":1", "\"format\":2")]
        [InlineData("\"exec\":false}", "\"exec\":false,\"mode\":1}")]
        public void ComponentFilesRefusesDeviations(string from, string to)
        {
            Assert.Contains(from, FilesJson);
            Assert.Throws<FormatException>(() => ComponentFiles.Parse(Encoding.UTF8.GetBytes(FilesJson.Replace(from, to))));
        }

        /// <summary>
        /// A null verdict means the game can be used. A missing appid is tolerated, a TargetBuildID
        /// of 0 or one equal to buildid passes, another appid is game_missing, and another
        /// StateFlags value, a non-numeric buildid or a differing target is game_updating.
        /// </summary>
        [Theory]
        [InlineData("\"appid\" \"440\" \"StateFlags\" \"4\" \"buildid\" \"123\" \"TargetBuildID\" \"0\"", null)]
        [InlineData("\"appid\" \"440\" \"StateFlags\" \"4\" \"buildid\" \"123\" \"TargetBuildID\" \"123\"", null)]
        [InlineData("\"StateFlags\" \"4\" \"buildid\" \"123\"", null)]
        [InlineData("\"appid\" \"441\" \"StateFlags\" \"4\" \"buildid\" \"123\"", "game_missing")]
        [InlineData("\"appid\" \"440\" \"StateFlags\" \"6\" \"buildid\" \"123\"", "game_updating")]
        [InlineData("\"appid\" \"440\" \"StateFlags\" \"4\" \"buildid\" \"x\"", "game_updating")]
        [InlineData("\"appid\" \"440\" \"StateFlags\" \"4\" \"buildid\" \"123\" \"TargetBuildID\" \"124\"", "game_updating")]
        public void AppManifestVerdict(string body, string verdict)
        {
            // Each body is wrapped in an AppState block with installdir Game, so readability and
            // the install dir hold for every row.
            var acf = SteamAcf.Parse("\"AppState\"\n{\n" + body + "\n\"installdir\" \"Game\"\n}\n");
            Assert.True(acf.Readable);
            Assert.Equal(verdict, acf.Verdict(440));
            Assert.Equal("Game", acf.SafeInstallDir());
            // A file whose root block is not AppState reads as game_missing.
            Assert.Equal("game_missing", SteamAcf.Parse("\"Other\" { \"a\" \"b\" }").Verdict(440));
        }

        [Fact]
        public void CommandEnvExpandsOnlyUnderADriveRoot()
        {
            // Builds every path from one root with backslashes, so a root without a drive letter
            // shows how Expand treats non-drive paths.
            Func<string, ExpandContext> ctx = root =>
            {
                var c = new ExpandContext { Root = root, Job = root + "\\work\\j", Pack = root + "\\packs\\wh3\\1", CodexHome = root + "\\kh" };
                c.Runtimes["pyrt"] = root + "\\runtime\\pyrt\\3.12";
                return c;
            };
            // Every refusal is a BridgeError with code local_pack and why bad_runtime, not a
            // FormatException.
            Action<string, string> refused = (root, text) =>
            {
                var e = Assert.Throws<BridgeError>(() => CommandEnv.Expand(RuntimeJson.Parse(text), ctx(root)));
                Assert.Equal("local_pack", e.Code);
                Assert.Equal("bad_runtime", e.Params["why"]);
            };
            // Refused everywhere: a root that is not a drive path, a {rt:} the pack does not require.
            refused("/data/fz", RuntimeJsonText);
            // Only the health argv is changed, so the selfcheck still names pyrt and the refusal
            // comes from the kernel reference alone.
            refused("D:\\W", RuntimeJsonText.Replace("{rt:pyrt}/python.exe\",\"-c", "{rt:kernel}/k.exe\",\"-c"));
            // A drive root expands on Windows; elsewhere the same text ends in the code's own error.
            if (Path.DirectorySeparatorChar == '\\')
                Assert.Equal("D:\\W\\work\\j\\workspace", CommandEnv.Expand(RuntimeJson.Parse(RuntimeJsonText), ctx("D:\\W")).SandboxWrite[0]);
            else
                refused("D:\\W", RuntimeJsonText);
        }

        // ---- events and holds -------------------------------------------------------------------

        [Fact]
        public void EventThrottleSendsFirstAtOnceAndCoalescesTheRest()
        {
            var sent = new List<object>();
            // The sink appends under a lock, because sends after the first may come from a timer
            // thread.
            var t = new EventThrottle(o => { lock (sent) sent.Add(o); }, 300);
            // The first post is sent at once; 2 and 3 fall inside the 300 ms window, and only the
            // latest, 3, is sent when it closes.
            t.Post(() => 1);
            t.Post(() => 2);
            t.Post(() => 3);
            lock (sent) Assert.Equal(new object[] { 1 }, sent.ToArray());
            WaitFor(() => { lock (sent) return sent.Count == 2; });
            // 400 ms is longer than the window, so this shows 2 is never sent and that the window
            // has closed.
            Thread.Sleep(400);
            lock (sent) Assert.Equal(new object[] { 1, 3 }, sent.ToArray());
            // After the quiet period 4 goes out at once; 5 waits, Flush drops it and sends 6, and
            // a factory that yields null sends nothing, giving 1, 3, 4, 6.
            t.Post(() => 4);
            t.Post(() => 5);
            t.Flush(() => 6);
            t.Post(() => null);
            Thread.Sleep(700);
            lock (sent) Assert.Equal(new object[] { 1, 3, 4, 6 }, sent.ToArray());
        }

        [Fact]
        public void PreflightHoldClosesOnceAndRefusesLateHandles()
        {
            int calls = 0;
            // The callback runs when the hold closes; the counter shows it runs once.
            var hold = new PreflightHold(h => calls++);
            string f = Path.GetTempFileName();
            try
            {
                // FileShare.Read lets a second stream open the same temp file later.
                var a = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read);
                hold.Add(a);
                hold.AddRef("kernel@1");
                // Handles counts streams only; AddRef records a component without adding a handle.
                Assert.Equal(1, hold.Handles);
                hold.Dispose();
                // A second Dispose is ignored, so the callback ran only once.
                hold.Dispose();
                Assert.Equal(1, calls);
                Assert.True(hold.Disposed);
                // Disposing the hold closed the stream added to it.
                Assert.False(a.CanRead);
                var b = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A stream added after disposal is closed at once and not counted.
                hold.Add(b);
                Assert.False(b.CanRead);
                Assert.Equal(0, hold.Handles);
                // Component refs are still readable after disposal.
                Assert.Equal(new[] { "kernel@1" }, hold.Components);
            }
            finally { File.Delete(f); }
        }
    }
}
