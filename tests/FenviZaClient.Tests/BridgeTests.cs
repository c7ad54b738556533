using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

namespace FenviZa.Client.Tests
{
    public class BridgeTests
    {
        static string Code(Dictionary<string, object> reply)
        {
            Assert.False((bool)reply["ok"]);
            return (string)((Dictionary<string, object>)reply["err"])["code"];
        }

        [Fact]
        public void ReadyIsAnsweredWithHelloNamingEveryModule()
        {
            using (var h = new BridgeHarness())
            {
                h.Send("{\"t\":\"ready\",\"proto\":2}");
                var hello = BridgeHarness.Parse(h.Posted.Find(p => p.Contains("\"hello\"")));
                Assert.Equal(2, hello["proto"]);
                Assert.Equal(typeof(ShellHost).Assembly.GetName().Version.ToString(3), hello["shell"]);
                var caps = new List<object>((object[])hello["caps"]);
                foreach (var head in new[] { "api", "app", "artifact", "attention", "auth", "cache", "drop", "files",
                                             "folder", "games", "install", "local", "media", "mods", "packs", "prefs",
                                             "runtime", "sources", "storage", "upload" })
                    Assert.Contains(head, caps);
            }
        }

        [Fact]
        public void CallReachesTheModulesHandler()
        {
            using (var h = new BridgeHarness())
            {
                Assert.Empty((Dictionary<string, object>)h.Ok("attention.set", new { reason = "done" }));
                Assert.Equal("bad_args", h.Err("attention.set", new { reason = "bogus" }));
            }
        }

        [Theory]
        [InlineData("{\"t\":\"call\",\"id\":7,\"m\":\"Attention.set\",\"a\":{}}", "unsupported")]
        [InlineData("{\"t\":\"call\",\"id\":7,\"m\":\"nothing.here\",\"a\":{}}", "unsupported")]
        [InlineData("{\"t\":\"call\",\"id\":7,\"m\":\"attention.set\",\"a\":{\"reason\":\"done\"},\"x\":1}", "bad_args")]
        [InlineData("{\"t\":\"call\",\"id\":7,\"m\":\"attention.set\",\"a\":[1]}", "bad_args")]
        [InlineData("{\"t\":\"call\",\"id\":7,\"m\":\"attention.set\",\"a\":{\"reason\":\"done\",\"y\":2}}", "bad_args")]
        public void MalformedCallsAreRefused(string json, string code)
        {
            using (var h = new BridgeHarness())
                Assert.Equal(code, Code(h.Send(json)));
        }

        [Fact]
        public void ExtraKeyIsNamed()
        {
            using (var h = new BridgeHarness())
            {
                var r = h.Send("{\"t\":\"call\",\"id\":3,\"m\":\"attention.set\",\"a\":{},\"zz\":1}");
                Assert.Contains("zz", new JavaScriptSerializer().Serialize(r["err"]));
            }
        }

        [Fact]
        public void MessagesFromAnotherOriginAreDropped()
        {
            using (var h = new BridgeHarness())
            {
                h.Bridge.OnMessage("https://evil.example/app/index.html",
                    "{\"t\":\"call\",\"id\":1,\"m\":\"attention.set\",\"a\":{\"reason\":\"done\"}}", null);
                h.Bridge.OnMessage("https://evil.example/", "{\"t\":\"ready\",\"proto\":2}", null);
                // Not under /app/: calls are refused even from the app origin.
                h.Bridge.OnMessage("https://app.fenviza.example/other.html",
                    "{\"t\":\"call\",\"id\":2,\"m\":\"attention.set\",\"a\":{\"reason\":\"done\"}}", null);
                System.Threading.Thread.Sleep(200);
                Assert.Empty(h.Posted);
            }
        }
    }

    public class RpcArgsTests
    {
        static RpcArgs Args(string json)
        {
            return new RpcArgs(new JavaScriptSerializer().DeserializeObject(json));
        }

        static string Refusal(Action a)
        {
            var e = Assert.Throws<BridgeError>(a);
            Assert.Equal("bad_args", e.Code);
            return (string)e.Params["arg"];
        }

        [Fact]
        public void ReadersTakeValidValuesAndNoExtraNamesTheUnread()
        {
            var a = Args("{\"s\":\"abc\",\"g\":\"wh3\",\"j\":\"0123456789abcdef0123456789abcdef\",\"b\":true," +
                         "\"l\":[\"x1\",\"y2\"],\"m\":{\"k1\":\"v\"},\"t\":\"AAAAAAAAAAAAAAAAAAAAAA\",\"o\":\"two\",\"extra\":1}");
            Assert.Equal("abc", a.Str("s", 1, 3, "^[a-z]+$"));
            Assert.Equal("wh3", a.Game("g"));
            Assert.Equal("0123456789abcdef0123456789abcdef", a.JobId("j"));
            Assert.True(a.Bool("b", false));
            Assert.False(a.Bool("missing", false));
            Assert.Equal(new[] { "x1", "y2" }, a.StrList("l", 2, 2, "^[a-z][0-9]$"));
            Assert.Equal("v", a.StrMap("m", 1, "^k[0-9]$", 1, false)["k1"]);
            Assert.Null(a.StrMap("none", 1, "^k$", 1, true));
            Assert.Equal("AAAAAAAAAAAAAAAAAAAAAA", a.Token("t"));
            Assert.Equal("two", a.OneOf("o", "one", "two"));
            Assert.Null(a.Str("absent", 1, 2, null, optional: true));
            Assert.True(a.Has("extra"));
            Assert.Equal("extra", Refusal(() => a.NoExtra()));
        }

        [Fact]
        public void ReadersRefuseBadValuesNamingTheKey()
        {
            var a = Args("{\"s\":\"abcd\",\"g\":\"doom\",\"j\":\"0123\",\"b\":1,\"l\":[\"x1\",\"y2\",\"z3\"],\"n\":5}");
            Assert.Equal("s", Refusal(() => a.Str("s", 1, 3, null)));
            Assert.Equal("g", Refusal(() => a.Game("g")));
            Assert.Equal("j", Refusal(() => a.JobId("j")));
            Assert.Equal("b", Refusal(() => a.Bool("b", false)));
            Assert.Equal("l", Refusal(() => a.StrList("l", 2, 2, null)));
            Assert.Equal("n", Refusal(() => a.Str("n", 0, 9, null)));
            Assert.Equal("q", Refusal(() => a.Str("q", 0, 9, null)));
            Assert.Equal("a", Refusal(() => new RpcArgs("text")));
        }

        [Theory]
        [InlineData("[a-z]{1,3}", "abc", true)]
        [InlineData("[a-z]{1,3}", "abcd", false)]
        [InlineData("^[a-z]+$", "abc\n", false)]
        [InlineData("a|b", "ab", false)]
        [InlineData("^x$", null, false)]
        public void FullMatchAnchorsItself(string pattern, string value, bool match)
        {
            Assert.Equal(match, RpcArgs.FullMatch(pattern, value));
        }
    }

    public class SafePathTests
    {
        static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fz-safe");

        [Fact]
        public void JoinsPartsUnderTheRoot()
        {
            string sep = System.IO.Path.DirectorySeparatorChar.ToString();
            Assert.Equal(Root + sep + "a" + sep + "b" + sep + "c.txt", SafePath.Under(Root, "a\\b", "c.txt"));
            Assert.Equal(Root, SafePath.Under(Root + sep));
        }

        [Theory]
        [InlineData("..")]
        [InlineData("a/../../x")]
        [InlineData("CON")]
        [InlineData("nul.txt")]
        [InlineData("a:b")]
        [InlineData("dot.")]
        public void RefusesWhatLeavesTheRootOrWindowsRefuses(string part)
        {
            Assert.Equal("forbidden_path", Assert.Throws<BridgeError>(() => SafePath.Under(Root, part)).Code);
        }

        [Fact]
        public void RefusesARelativeRoot()
        {
            Assert.Throws<BridgeError>(() => SafePath.Under("relative", "a"));
        }

        [Theory]
        [InlineData("name.txt", true)]
        [InlineData("..", false)]
        [InlineData("a\\b", false)]
        [InlineData("LPT1", false)]
        [InlineData("trailing ", false)]
        [InlineData("", false)]
        public void Segments(string s, bool ok)
        {
            Assert.Equal(ok, SafePath.IsSafeSegment(s));
        }
    }

    public class StrictJsonTests
    {
        [Fact]
        public void KeepsOrderAndTypes()
        {
            var o = StrictJson.ParseObject("{\"b\":1,\"a\":[true,null,\"x\\u00e9\"],\"c\":{\"d\":1.5},\"e\":-9007199254740993}", "t");
            Assert.Equal(new[] { "b", "a", "c", "e" }, new List<string>(o.Order));
            Assert.IsType<long>(o["b"]);
            Assert.Equal(-9007199254740993L, o["e"]);
            var arr = Assert.IsType<List<object>>(o["a"]);
            Assert.Equal("x\u00e9", arr[2]);
            Assert.Equal(1.5, ((JsonObject)o["c"])["d"]);
        }

        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1,2]")]
        [InlineData("{\"a\":01}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{'a':1}")]
        [InlineData("{\"a\":\"\\ud800\"}")]
        [InlineData("{\"a\":99999999999999999999}")]
        [InlineData("{\"a\":\"tab\there\"}")]
        public void RefusesWhatIsNotStrictJson(string json)
        {
            Assert.Throws<FormatException>(() => StrictJson.ParseObject(json, "t"));
        }

        [Fact]
        public void DecodeRefusesBadUtf8AndBom()
        {
            Assert.Equal("é", StrictJson.DecodeUtf8(new byte[] { 0xC3, 0xA9 }));
            Assert.Throws<FormatException>(() => StrictJson.DecodeUtf8(new byte[] { 0xC3 }));
            Assert.Throws<FormatException>(() => StrictJson.DecodeUtf8(new byte[] { 0xEF, 0xBB, 0xBF, 0x7B, 0x7D }));
        }
    }
}
