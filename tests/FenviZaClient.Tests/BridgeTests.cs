/*
 * Checks the bridge's message protocol end to end through BridgeHarness: the ready and hello
 * handshake with its module list, the dispatch of calls to module handlers, the error codes given
 * to malformed calls, the forwarding of win and open messages to the host, and the silence toward
 * senders that are not the app page. Each test builds and disposes its own harness, so nothing
 * carries over between tests.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

namespace FenviZa.Client.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Asserts that the reply is a failure and returns its err.code.
        /// </summary>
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
                // ready carries no id, so Send returns at once, and the hello is then found among
                // the posted messages by substring.
                h.Send("{\"t\":\"ready\",\"proto\":2}");
                var hello = BridgeHarness.Parse(h.Posted.Find(p => p.Contains("\"hello\"")));
                // The protocol number comes back as an int; the shell field is the first three
                // parts of the ShellHost assembly version.
                Assert.Equal(2, hello["proto"]);
                Assert.Equal(typeof(ShellHost).Assembly.GetName().Version.ToString(3), hello["shell"]);
                var caps = new List<object>((object[])hello["caps"]);
                // Contains, not equality: the hello may name more modules than these.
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
                // A valid reason succeeds with an empty object as its value, and an unknown reason
                // is refused as bad_args.
                Assert.Empty((Dictionary<string, object>)h.Ok("attention.set", new { reason = "done" }));
                Assert.Equal("bad_args", h.Err("attention.set", new { reason = "bogus" }));
            }
        }

        [Fact]
        public void WindowActionsAndHttpLinksReachTheHost()
        {
            using (var h = new BridgeHarness())
            {
                foreach (var m in new[] { "{\"t\":\"win\",\"a\":\"toggleMax\"}", "{\"t\":\"win\",\"a\":\"resize\"}",
                                          "{\"t\":\"open\",\"url\":\"https://example.com/a\"}", "{\"t\":\"open\",\"url\":\"file:///c:/x\"}" })
                    h.Send(m);
                Assert.Equal(new[] { "win toggleMax", "open https://example.com/a" }, h.HostCalls.ToArray());
            }
        }

        /// <summary>
        /// Method names are case-sensitive, and an unknown method is unsupported. An extra
        /// top-level key, an array in place of the argument object, or an unknown argument key each
        /// give bad_args.
        /// </summary>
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
                // The arguments are empty and the top level has an extra key; the error text names
                // zz, the key that was refused.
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
                // Nothing would reply synchronously to these messages, so the pause gives any late
                // reply or hello time to arrive before the test asserts that none did.
                System.Threading.Thread.Sleep(200);
                Assert.Empty(h.Posted);
            }
        }
    }
}
