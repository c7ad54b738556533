/*
 * Tests the networked jobs through BridgeHarness pointed at StubServer's BaseUrl, with one test
 * per job, followed by the rules beneath them. Those rules cover error folding, 401 handling,
 * resumed downloads, PNG checks and the upload order protocol. Most tests sign in first, then read
 * or change files in the server's DataDir (tokens.json, config.json, jobs, uploads) to check what
 * reached it. Progress is followed through harness events read back by topic: "auth", "artifact"
 * and "upload". Loopback is a small HttpListener server whose replies come from a delegate; it is
 * used where each response must be scripted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FenviZa.Client.Net;
using Xunit;

namespace FenviZa.Client.Tests
{
    // Net jobs through the bridge against the API server stand-in, then the rules they rest on.
    public class NetTests
    {
        /// <summary>
        /// Uid is the user a StubServer sign-in reports. Job is the job whose files sit under the
        /// server's jobs folder.
        /// </summary>
        const string Job = "0a1b2c3d4e5f60718293a4b5c6d7e8f9";
        const string Uid = "5f0c2a9e81d34b7c9a6e1f2d3c4b5a69";
        /// <summary>
        /// The pair StubServer accepts. Rejected pairs appear in LoginFailuresCarryTheServersCode.
        /// </summary>
        const string Login = "demo@fenviza.example", Password = "demo-password";

        /// <summary>
        /// Short casts for JSON-shaped results. D reads an object, N reads a number that may arrive
        /// as int or long, and Data reads an event's d payload.
        /// </summary>
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
        static long N(object o) { return Convert.ToInt64(o); }
        static Dictionary<string, object> Data(Dictionary<string, object> evt) { return D(evt["d"]); }

        static Dictionary<string, object> SignIn(BridgeHarness h)
        {
            return D(h.Ok("auth.login", new { login = Login, password = Password }));
        }

        /// <summary>
        /// Joins parts under the server's DataDir, where tests read and change server-side files
        /// directly.
        /// </summary>
        static string ServerFile(StubServer s, params string[] parts)
        {
            return Path.Combine(new[] { s.DataDir }.Concat(parts).ToArray());
        }

        static string Sha256(byte[] b)
        {
            // Returns the 64-character lowercase hex digest, the form compared against the cache's
            // Sha256 and used in the etag markers below.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        // ---------- one per job ----------

        [Fact]
        public void LoginStartsASessionAndStatusNamesTheUser()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                // Before sign-in, status answers signedIn false rather than an error.
                Assert.Equal(false, D(h.Ok("auth.status", new { }))["signedIn"]);
                var me = D(SignIn(h)["me"]);
                Assert.Equal(Uid, D(me["user"])["id"]);
                Assert.Equal(Uid, h.Ctx.UserId);
                // A successful login persists the session to auth.bin under DataRoot and raises an
                // auth event with reason login.
                Assert.True(File.Exists(Path.Combine(h.DataRoot, "auth.bin")));
                Assert.Equal("login", Data(h.Events("auth").Last())["reason"]);
                var st = D(h.Ok("auth.status", new { }));
                Assert.Equal(true, st["signedIn"]);
                Assert.Equal("demo", st["username"]);
            }
        }

        [Fact]
        public void LogoutEndsTheSessionHereAndOnTheServer()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                // Logout answers an empty object. Afterwards auth.bin is gone, UserId is null and
                // every token row on the server is marked revoked.
                Assert.Empty(D(h.Ok("auth.logout", new { })));
                Assert.Equal("logout", Data(h.Events("auth").Last())["reason"]);
                Assert.False(File.Exists(Path.Combine(h.DataRoot, "auth.bin")));
                Assert.Null(h.Ctx.UserId);
                var tokens = BridgeHarness.Parse(File.ReadAllText(ServerFile(s, "tokens.json")));
                Assert.All(tokens.Values, t => Assert.Equal(true, D(t)["revoked"]));
            }
        }

        [Fact]
        public void ApiCallProxiesWhitelistedRoutesAndReturnsAnyStatus()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                // /jobs needs a session, but /hello is answered without one.
                Assert.Equal("not_signed_in", h.Err("api.call", new { method = "GET", path = "/jobs" }));
                var hello = D(h.Ok("api.call", new { method = "GET", path = "/hello" }));
                Assert.Equal(200, hello["status"]);
                // Policy.Allowed is checked directly for an https URL on the site's www host.
                Assert.True(h.Ctx.Get<NetCore>().Policy.Allowed(new Uri("https://www.fenviza.example/x")));
                SignIn(h);
                var jobs = D(h.Ok("api.call", new { method = "GET", path = "/jobs" }));
                Assert.Equal(200, jobs["status"]);
                Assert.Contains(Job, (string)jobs["body"]);
                // The reply carries the server's date alongside status and body.
                Assert.NotNull(jobs["date"]);
                // A route the server lacks still comes back ok with status 404. Only a route
                // outside the allowed list, such as /uploads, is refused with bad_args.
                var missing = D(h.Ok("api.call", new { method = "GET", path = "/ledger" }));
                Assert.Equal(404, missing["status"]);
                Assert.Equal("bad_args", h.Err("api.call", new { method = "GET", path = "/uploads" }));
            }
        }

        [Fact]
        public void AppInfoDescribesThisClient()
        {
            using (var h = new BridgeHarness())
            {
                var info = D(h.Ok("app.info", new { }));
                Assert.Equal(h.Ctx.Version, info["version"]);
                Assert.Equal(h.Ctx.Dev, info["dev"]);
                // The os string starts with "Windows", and deviceName is never empty.
                Assert.StartsWith("Windows", (string)info["os"]);
                Assert.NotEqual("", info["deviceName"]);
            }
        }

        [Fact]
        public void PrefsAreKeptInTheMachineState()
        {
            using (var h = new BridgeHarness())
            {
                // autoFetch has a default of "1". lang has none and reads as null.
                Assert.Equal("1", D(h.Ok("prefs.get", new { k = "autoFetch" }))["v"]);
                Assert.Null(D(h.Ok("prefs.get", new { k = "lang" }))["v"]);
                h.Ok("prefs.set", new { k = "lang", v = "ru" });
                h.Ok("prefs.set", new { k = "lastGame", v = "wh3" });
                Assert.Equal("ru", D(h.Ok("prefs.get", new { k = "lang" }))["v"]);
                // Prefs are written to the machine-wide "state" store, which is why no sign-in is
                // needed here.
                Assert.Equal("wh3", BridgeHarness.Parse(h.Ctx.Store.Read("state"))["lastGame"]);
                // Values are checked per key: "de" is refused for lang, and an empty value is
                // refused for autoFetch.
                Assert.Equal("bad_args", h.Err("prefs.set", new { k = "lang", v = "de" }));
                Assert.Equal("bad_args", h.Err("prefs.set", new { k = "autoFetch", v = "" }));
            }
        }

        [Fact]
        public void CacheIsPerUser()
        {
            using (var h = new BridgeHarness())
            {
                Assert.Equal("not_signed_in", h.Err("cache.set", new { k = "jobs", v = "[1]" }));
                h.SignIn();
                h.Ok("cache.set", new { k = "jobs", v = "[1]" });
                Assert.Equal("[1]", D(h.Ok("cache.get", new { k = "jobs" }))["v"]);
                Assert.Null(D(h.Ok("cache.get", new { k = "works" }))["v"]);
                // Signing in as a different user hides the first user's entry, so the cache is
                // keyed by user.
                h.SignIn("fedcba9876543210fedcba9876543210");
                Assert.Null(D(h.Ok("cache.get", new { k = "jobs" }))["v"]);
            }
        }

        [Fact]
        public void MediaImageIsFetchedCheckedAndServedFromTheCache()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                var a = new { jobId = Job, name = "preview.png", v = "1" };
                var m = D(h.Ok("media.image", a));
                // src is built from the job folder, a 40-hex-character file name and .png.
                Assert.Matches("^https://cache\\.fenviza\\.example/" + Job + "/[0-9a-f]{40}\\.png$", (string)m["src"]);
                Assert.Null(m["poster"]);
                // w, alpha and bounds describe the server's preview.png as read from its bytes.
                Assert.Equal(8, m["w"]);
                Assert.Equal(true, m["alpha"]);
                Assert.Equal(new object[] { 2, 2, 4, 3 }, (object[])m["bounds"]);
                // The file name in src is the name of the file stored under Paths.Media/<Job>.
                string file = Path.Combine(h.Ctx.Paths.Media, Job, ((string)m["src"]).Split('/').Last());
                Assert.True(File.Exists(file));
                // A second call is a cache hit: the server's copy is no longer needed.
                File.Delete(ServerFile(s, "jobs", Job, "images", "preview.png"));
                Assert.Equal(m["src"], D(h.Ok("media.image", a))["src"]);
                // A different v is a separate cache key. It misses the cache and, with the
                // server's file deleted, answers not_found.
                Assert.Equal("not_found", h.Err("media.image", new { jobId = Job, name = "preview.png", v = "2" }));
                // v is validated, and a trailing newline makes it bad_args.
                Assert.Equal("bad_args", h.Err("media.image", new { jobId = Job, name = "preview.png", v = "1\n" }));
            }
        }

        [Fact]
        public void ArtifactEnsureDownloadsVerifiesAndCaches()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                byte[] want = File.ReadAllBytes(ServerFile(s, "jobs", Job, "Sample.zip"));
                var r = D(h.Ok("artifact.ensure", new { jobId = Job }));
                Assert.Equal("Sample.zip", r["name"]);
                Assert.Equal((long)want.Length, N(r["size"]));
                // rev is the first 16 hex characters of the file's SHA-256.
                Assert.Equal(Sha256(want).Substring(0, 16), r["rev"]);
                Assert.Equal(false, r["stale"]);
                // The last artifact event reports got equal to the full size.
                Assert.Equal((long)want.Length, N(Data(h.Events("artifact").Last())["got"]));
                var info = h.Ctx.Get<IArtifactCache>().Cached(Job);
                Assert.Equal(want, File.ReadAllBytes(info.Path));
                Assert.Equal(Sha256(want), info.Sha256);
            }
        }

        [Fact]
        public void ArtifactSaveAsCopiesTheCachedFile()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                // Before artifact.ensure there is nothing cached to copy.
                Assert.Equal("not_found", h.Err("artifact.saveAs", new { jobId = Job }));
                h.Ok("artifact.ensure", new { jobId = Job });
                string target = Path.Combine(h.DataRoot, "out", "copy.zip");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The hook maps the suggested file name to a target path, and null means no
                // target. It is static, so finally resets it for other tests.
                DownloadModule.SaveDialogForTests = name => name == "Sample.zip" ? target : null;
                try
                {
                    Assert.Equal(target, D(h.Ok("artifact.saveAs", new { jobId = Job }))["path"]);
                    Assert.Equal(File.ReadAllBytes(ServerFile(s, "jobs", Job, "Sample.zip")), File.ReadAllBytes(target));
                }
                finally { DownloadModule.SaveDialogForTests = null; }
            }
        }

        [Fact]
        public void StorageInfoCountsTheUsersCaches()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                h.Ok("artifact.ensure", new { jobId = Job });
                var st = D(h.Ok("storage.info", new { }));
                Assert.Equal(h.Ctx.Paths.UserRoot, st["path"]);
                Assert.True(N(st["artifacts"]) >= 178);
                // used must cover at least the artifact and media totals together.
                Assert.True(N(st["used"]) >= N(st["artifacts"]) + N(st["media"]));
            }
        }

        [Fact]
        public void StorageClearFreesAndIsRateLimited()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                h.Ok("artifact.ensure", new { jobId = Job });
                h.Ok("media.image", new { jobId = Job, name = "preview.png", v = "1" });
                // Clearing artifacts removes the cached entry, so Cached returns null afterwards.
                Assert.True(N(D(h.Ok("storage.clear", new { what = "artifacts" }))["freed"]) >= 178);
                Assert.Null(h.Ctx.Get<IArtifactCache>().Cached(Job));
                Assert.True(N(D(h.Ok("storage.clear", new { what = "media" }))["freed"]) > 0);
                // A second media clear straight after the first is rate_limited, with retry_after
                // between 1 and 60.
                var r = h.Call("storage.clear", new { what = "media" });
                Assert.Equal("rate_limited", D(r["err"])["code"]);
                Assert.InRange(N(D(D(r["err"])["params"])["retry_after"]), 1, 60);
            }
        }

        static string TempFile(BridgeHarness h, int size)
        {
            string p = Path.Combine(h.DataRoot, "src-" + size + ".bin");
            // Byte i is i*7 truncated to a byte, so chunks at different offsets differ: the first
            // four bytes are 0, 7, 14, 21.
            File.WriteAllBytes(p, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
            return p;
        }

        /// <summary>
        /// Overwrites the server's config.json so the next upload uses n-byte chunks.
        /// </summary>
        static void ChunkSize(StubServer s, int n) { File.WriteAllText(ServerFile(s, "config.json"), "{\"chunk_size\":" + n + "}"); }

        [Fact]
        public void UploadStartSendsTheFileInChunks()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                // 10 bytes at chunk size 4 go as three chunks of 4, 4 and 2 bytes.
                ChunkSize(s, 4);
                string p = TempFile(h, 10);
                var r = D(h.Ok("upload.start", new { file = h.Ctx.Handles.Register(p, "file"), game = "rimworld" }));
                Assert.Equal(File.ReadAllBytes(p), File.ReadAllBytes(ServerFile(s, "uploads", (string)r["uploadId"], "data.bin")));
                var last = Data(h.Events("upload").Last());
                // The last upload event carries the same ref as the reply, with sent equal to the
                // whole 10 bytes.
                Assert.Equal(r["ref"], last["ref"]);
                Assert.Equal(10L, N(last["sent"]));
                // Without a file or a sourceOf there is nothing to upload, so the call is
                // bad_args.
                Assert.Equal("bad_args", h.Err("upload.start", new { game = "rimworld" }));
            }
        }

        [Fact]
        public void SourcesRememberLetsALaterUploadStartByJob()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                string p = TempFile(h, 6);
                var r = D(h.Ok("upload.start", new { file = h.Ctx.Handles.Register(p, "file"), game = "rimworld" }));
                // Until sources.remember links the upload's ref to Job, starting by sourceOf has
                // no file to reuse.
                Assert.Equal("source_gone", h.Err("upload.start", new { sourceOf = Job, game = "rimworld" }));
                h.Ok("sources.remember", new { @ref = r["ref"], jobId = Job });
                var again = D(h.Ok("upload.start", new { sourceOf = Job, game = "rimworld" }));
                Assert.Equal(File.ReadAllBytes(p), File.ReadAllBytes(ServerFile(s, "uploads", (string)again["uploadId"], "data.bin")));
                // Appending one byte changes the file, so the remembered source no longer counts
                // and the start answers source_gone.
                File.AppendAllText(p, "x");
                Assert.Equal("source_gone", h.Err("upload.start", new { sourceOf = Job, game = "rimworld" }));
                // An unknown ref cannot be remembered.
                Assert.Equal("not_found", h.Err("sources.remember", new { @ref = "AAAAAAAAAAAAAAAAAAAAAA", jobId = Job }));
            }
        }

        [Fact]
        public void UploadCancelStopsTheChunkLoop()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                // 16-byte chunks over 64 KiB make 4096 chunk requests, leaving time to cancel
                // mid-loop.
                ChunkSize(s, 16);
                string p = TempFile(h, 64 * 1024);
                var token = h.Ctx.Handles.Register(p, "file");
                // The upload runs on another task because Call blocks until the upload ends.
                var run = Task.Run(() => h.Call("upload.start", new { file = token, game = "rimworld" }));
                string reference = null;
                // Polls up to 500 times at 10 ms for the first upload event, which carries the ref
                // that upload.cancel needs.
                for (int i = 0; i < 500 && reference == null; i++)
                {
                    var e = h.Events("upload").FirstOrDefault();
                    if (e != null) reference = (string)Data(e)["ref"]; else Thread.Sleep(10);
                }
                Assert.NotNull(reference);
                h.Ok("upload.cancel", new { @ref = reference });
                var r = run.Result;
                Assert.Equal("cancelled", D(r["err"])["code"]);
                // The last reported sent is short of the whole file, so the loop stopped early.
                Assert.True(N(Data(h.Events("upload").Last())["sent"]) < 64 * 1024);
            }
        }

        // ---------- rules ----------

        [Theory]
        [InlineData(401, "{\"ok\":false,\"error\":{\"code\":\"bad_credentials\"}}", "auth.login", "bad_credentials")]
        [InlineData(403, "{\"ok\":false,\"error\":{\"code\":\"no_credit\"}}", "media.image", "http_403")]
        [InlineData(400, "{\"ok\":false,\"error\":{\"code\":\"bad_args\"}}", "media.image", "bad_args")]
        [InlineData(401, "<html>", "media.image", "unauthorized")]
        [InlineData(502, "", null, "http_502")]
        [InlineData(409, "{\"ok\":false,\"error\":{\"code\":\"Upload_order\"}}", null, "http_409")]
        public void ErrorEnvelopeFoldsToTheCallsCodes(int status, string body, string method, string code)
        {
            // A 401 on auth.login keeps the server's bad_credentials. For media.image, bad_args is
            // kept, while no_credit on 403 becomes http_403. A 401 with a non-JSON body becomes
            // unauthorized. Otherwise the code is http_<status>, as shown by 502 with an empty
            // body and by 409 with a wrongly cased Upload_order.
            var r = new NetReply { Status = status, Body = Encoding.UTF8.GetBytes(body) };
            Assert.Equal(code, ServerErrors.From(r, method).Code);
        }

        [Theory]
        [InlineData("demo@fenviza.example", "wrong-password", "bad_credentials")]
        [InlineData("off@fenviza.example", "off-password", "account_disabled")]
        public void LoginFailuresCarryTheServersCode(string login, string password, string code)
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                // A failed login keeps the server's code and leaves no user signed in.
                Assert.Equal(code, h.Err("auth.login", new { login, password }));
                Assert.Null(h.Ctx.UserId);
            }
        }

        [Fact]
        public void A401SignsOutOnlyTheSessionThatSentIt()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                var core = h.Ctx.Get<NetCore>();
                // A 401 carrying a token other than the current session's leaves this session
                // signed in.
                core.HandleUnauthorized(new NetReply { Status = 401, TokenUsed = "wtmc1_" + new string('a', 43) });
                Assert.True(core.SignedIn);
                // The server revokes the token; the next call answers 401 and signs out here. The
                // sign-in's own background calls (packs index, local config) may meet the 401
                // first, so the reply is 401 or not_signed_in, and exactly one event follows.
                string tf = ServerFile(s, "tokens.json");
                // A text replace flips every token in tokens.json to revoked. It relies on the
                // file's exact "revoked": false spacing.
                File.WriteAllText(tf, File.ReadAllText(tf).Replace("\"revoked\": false", "\"revoked\": true"));
                var r = h.Call("api.call", new { method = "GET", path = "/me" });
                Assert.True((bool)r["ok"] ? N(D(r["v"])["status"]) == 401 : (string)D(r["err"])["code"] == "not_signed_in");
                Func<List<Dictionary<string, object>>> revoked = () => h.Events("auth").Where(e => (string)Data(e)["reason"] == "token_revoked").ToList();
                // Waits up to 200 times 25 ms for a token_revoked event, then 100 ms more so a
                // second one would have time to arrive before Assert.Single.
                for (int i = 0; i < 200 && revoked().Count == 0; i++) Thread.Sleep(25);
                Thread.Sleep(100);
                Assert.Single(revoked());
                Assert.False(core.SignedIn);
                Assert.False(File.Exists(Path.Combine(h.DataRoot, "auth.bin")));
                // Once signed out, later jobs answer not_signed_in.
                Assert.Equal("not_signed_in", h.Err("artifact.ensure", new { jobId = Job }));
            }
        }

        // A partial file with a marker resumes with Range + If-Range when the validator still
        // holds; a changed validator gets the whole body from the server (200) instead.
        [Theory]
        [InlineData(true, 100)]
        [InlineData(false, 0)]
        public void ArtifactResumesWithRangeAndIfRange(bool sameValidator, long firstGot)
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                byte[] want = File.ReadAllBytes(ServerFile(s, "jobs", Job, "Sample.zip"));
                string sha = Sha256(want);
                string dir = Path.Combine(h.Ctx.Paths.Artifacts, Job);
                Directory.CreateDirectory(dir);
                // A 100-byte partial file and its marker are laid out as an interrupted download
                // leaves them.
                byte[] head = want.Take(100).ToArray();
                if (!sameValidator) head[0] ^= 0xff;   // bytes of another revision
                File.WriteAllBytes(Path.Combine(dir, ArtifactCache.PartName), head);
                var marker = new Dictionary<string, object> {
                    { "rev", sha.Substring(0, 16) }, { "size", want.Length },
                    { "etag", "\"" + (sameValidator ? sha : new string('0', 64)) + "\"" } };
                File.WriteAllText(Path.Combine(dir, ArtifactCache.PartMeta), new JavaScriptSerializer().Serialize(marker));
                h.Ok("artifact.ensure", new { jobId = Job });
                // The first artifact event reports got 100 when the partial is kept, and 0 when
                // the download starts over.
                Assert.Equal(firstGot, N(Data(h.Events("artifact").First())["got"]));
                // Either way the finished artifact.bin equals the server's file.
                Assert.Equal(want, File.ReadAllBytes(Path.Combine(dir, ArtifactCache.BinName)));
            }
        }

        [Theory]
        [InlineData("junk.png", "io_error")]
        [InlineData("cut.png", "io_error")]
        [InlineData("absent.png", "not_found")]
        public void MediaRefusesWhatIsNotAWholePng(string name, string code)
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                SignIn(h);
                string dir = ServerFile(s, "jobs", Job, "images");
                // Bytes that are not a PNG answer io_error.
                File.WriteAllBytes(Path.Combine(dir, "junk.png"), Encoding.ASCII.GetBytes("not a picture at all"));
                byte[] png;
                using (var bmp = new Bitmap(64, 64))
                using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); png = ms.ToArray(); }
                // The first half of a valid PNG is also refused with io_error.
                File.WriteAllBytes(Path.Combine(dir, "cut.png"), png.Take(png.Length / 2).ToArray());
                Assert.Equal(code, h.Err("media.image", new { jobId = Job, name, v = "1" }));
                // No PNG is left in the media cache after any refusal.
                Assert.Empty(Directory.GetFiles(h.Ctx.Paths.Media, "*.png", SearchOption.AllDirectories));
            }
        }

        // A scripted loopback server: the upload loop follows 409 upload_order to the index the
        // server names, and refuses one outside the file.
        [Theory]
        [InlineData(1, null)]
        [InlineData(9, "http_409")]
        public void UploadFollowsUploadOrder(int named, string code)
        {
            var chunks = new List<Tuple<string, byte[]>>();
            // The delegate answers login and upload creation with 4-byte chunks. It fails the
            // first chunk request with 409 upload_order naming next_index, then accepts later
            // chunks, reporting received capped at 10 and the next index.
            using (var fake = new Loopback((method, path, body) =>
            {
                if (path.EndsWith("/auth/login"))
                    return Tuple.Create(200, "{\"token\":\"wtmc1_" + new string('b', 43) + "\",\"token_id\":\"t\",\"me\":{\"user\":{\"id\":\"" + Uid + "\",\"username\":\"demo\"}}}");
                if (path.EndsWith("/uploads"))
                    return Tuple.Create(200, "{\"upload_id\":\"" + Job + "\",\"chunk_size\":4}");
                if (!path.Contains("/chunks?index=")) return Tuple.Create(404, "");
                // The chunk index is the text after the last '=' in the path.
                int index = int.Parse(path.Split('=').Last());
                // The lock guards the list, since replies are produced on Loopback's thread.
                lock (chunks) chunks.Add(Tuple.Create(path.Split('=').Last(), body));
                if (chunks.Count == 1)
                    return Tuple.Create(409, "{\"ok\":false,\"error\":{\"code\":\"upload_order\",\"params\":{\"next_index\":" + named + "}}}");
                // For index 2, received is min(10, 12) = 10 and next_index is 3.
                return Tuple.Create(200, "{\"received\":" + Math.Min(10, (index + 1) * 4) + ",\"next_index\":" + (index + 1) + "}");
            }))
            using (var h = new BridgeHarness(fake.BaseUrl))
            {
                SignIn(h);
                string p = TempFile(h, 10);
                var r = h.Call("upload.start", new { file = h.Ctx.Handles.Register(p, "file"), game = "rimworld" });
                // Index 9 lies past a 10-byte file cut into 4-byte chunks (indices 0 to 2), so the
                // loop stops with http_409 after the single refused chunk.
                if (code != null) { Assert.Equal(code, D(r["err"])["code"]); Assert.Single(chunks); return; }
                Assert.True((bool)r["ok"]);
                // Told to go to index 1 after the refused chunk 0, the loop sends 1 and 2. Chunk 1
                // holds bytes 4 to 7, and chunk 2 the last 2 bytes.
                Assert.Equal(new[] { "0", "1", "2" }, chunks.Select(c => c.Item1).ToArray());
                Assert.Equal(File.ReadAllBytes(p).Skip(4).Take(4).ToArray(), chunks[1].Item2);
                Assert.Equal(2, chunks[2].Item2.Length);
            }
        }

        /// <summary>
        /// Minimal HTTP server on 127.0.0.1. Every request body is read fully, and the delegate's
        /// status and text become a JSON response.
        /// </summary>
        sealed class Loopback : IDisposable
        {
            readonly HttpListener _l = new HttpListener();
            public readonly string BaseUrl;

            public Loopback(Func<string, string, byte[], Tuple<int, string>> answer)
            {
                // Binding a TcpListener to port 0 yields a free port number, which is released for
                // HttpListener to take.
                var t = new TcpListener(IPAddress.Loopback, 0);
                t.Start();
                int port = ((IPEndPoint)t.LocalEndpoint).Port;
                t.Stop();
                BaseUrl = "http://127.0.0.1:" + port;
                _l.Prefixes.Add(BaseUrl + "/");
                _l.Start();
                // A background thread serves requests one at a time. GetContext throws once the
                // listener is closed, which ends the loop.
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        try { c = _l.GetContext(); } catch { return; }
                        var ms = new MemoryStream();
                        c.Request.InputStream.CopyTo(ms);
                        var a = answer(c.Request.HttpMethod, c.Request.Url.PathAndQuery, ms.ToArray());
                        byte[] b = Encoding.UTF8.GetBytes(a.Item2);
                        c.Response.StatusCode = a.Item1;
                        c.Response.ContentType = "application/json";
                        c.Response.ContentLength64 = b.Length;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closing the listener stops the serving thread, and any error from Close is ignored.
            /// </summary>
            public void Dispose() { try { _l.Close(); } catch { } }
        }
    }
}
