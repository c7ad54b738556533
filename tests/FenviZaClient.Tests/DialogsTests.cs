/*
 * Tests the file and folder surface through the bridge: a drop message turns the paths the window
 * reports into handle tokens, the pickers check their arguments, folder.open refuses paths the
 * client does not own, and SavedLocations keeps a bounded record of where job results were saved.
 * Where the final step belongs to Windows (the pickers, Explorer), an io_error shows that the
 * request passed every check before it. The ownership rule is also reached directly, by calling
 * FolderOpener's private OpenPath through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using FenviZa.Client.Ui;
using Xunit;

namespace FenviZa.Client.Tests
{
    // files.pick, folder.pick, folder.open and the bridge's drop message. The pickers and Explorer
    // are Windows' own; here they answer with the code's own errors.
    public class DialogsTests
    {
        /// <summary>
        /// 32 lowercase hex digits, the form Remember accepts; the last test shows "ABC" being
        /// refused.
        /// </summary>
        const string JobId = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// File i holds i+1 bytes, so sizes tell the files apart: mod0.zip is 1 byte and mod1.zip
        /// is 2.
        /// </summary>
        static List<string> Files(int n, string dir)
        {
            var list = new List<string>();
            for (int i = 0; i < n; i++)
            {
                string f = Path.Combine(dir, "mod" + i + ".zip");
                File.WriteAllText(f, new string('x', i + 1));
                list.Add(f);
            }
            return list;
        }

        static object Args(string json) { return new JavaScriptSerializer().DeserializeObject(json); }

        [Fact]
        public void ADropOfTwoFilesAnswersTwoHandles()
        {
            using (var h = new BridgeHarness())
            {
                var files = Files(2, BridgeHarness.TempDir());
                // A path that is not rooted is left out.
                var r = h.Send("{\"t\":\"drop\",\"id\":5}", () => new List<string> { files[0], "relative.zip", files[1] });
                Assert.True((bool)r["ok"]);
                var v = (object[])r["v"];
                Assert.Equal(2, v.Length);
                for (int i = 0; i < 2; i++)
                {
                    var one = (Dictionary<string, object>)v[i];
                    // The handle object has exactly these keys, in this order.
                    Assert.Equal(new[] { "token", "name", "size" }, new List<string>(one.Keys));
                    Assert.Equal("mod" + i + ".zip", one["name"]);
                    Assert.Equal(i + 1, Convert.ToInt32(one["size"]));
                    // Each token resolves back to the full path under the kind "file".
                    Assert.Equal(files[i], h.Ctx.Handles.Resolve((string)one["token"], "file"));
                }
            }
        }

        /// <summary>
        /// No files and 21 files are refused, while two files pass in the test above; two files
        /// whose folder has been deleted are refused too.
        /// </summary>
        [Theory]
        [InlineData(0, true)]
        [InlineData(21, true)]
        [InlineData(2, false)]
        public void ADropOfNoneOrTooManyIsBadArgs(int n, bool exist)
        {
            using (var h = new BridgeHarness())
            {
                string dir = BridgeHarness.TempDir();
                var files = Files(n, dir);
                // After the delete, both paths name files that are gone, and the drop answers
                // bad_args rather than not_found.
                if (!exist) Directory.Delete(dir, true);
                var r = h.Send("{\"t\":\"drop\",\"id\":6}", () => files);
                Assert.False((bool)r["ok"]);
                Assert.Equal("bad_args", ((Dictionary<string, object>)r["err"])["code"]);
            }
        }

        [Fact]
        public void PickersCheckTheirArgumentsAndTheFolderPickerIsWindows()
        {
            using (var h = new BridgeHarness())
            {
                // export is refused as a purpose, import is refused without a game, and an extra
                // key x is refused even with valid arguments.
                Assert.Equal("bad_args", h.Err("files.pick", new { purpose = "export", game = "wh3" }));
                Assert.Equal("bad_args", h.Err("files.pick", new { purpose = "import" }));
                Assert.Equal("bad_args", h.Err("folder.pick", new { purpose = "gameDir", game = "wh3", x = 1 }));
                // The shell's COM folder picker does not exist on this machine.
                Assert.Equal("io_error", h.Err("folder.pick", new { purpose = "gameDir", game = "wh3" }));
            }
        }

        /// <summary>
        /// gameDir and mod lookups with no directory known give no_dir, and unknown job or saved
        /// ids give not_found. A missing id, an unknown kind, an extra key or a relative path gives
        /// bad_args.
        /// </summary>
        [Theory]
        [InlineData("{\"kind\":\"gameDir\",\"game\":\"wh3\"}", "no_dir")]
        [InlineData("{\"kind\":\"mod\",\"game\":\"wh3\",\"id\":\"0123456789abcdef\"}", "no_dir")]
        [InlineData("{\"kind\":\"job\",\"id\":\"" + JobId + "\"}", "not_found")]
        [InlineData("{\"kind\":\"saved\",\"id\":\"" + JobId + "\"}", "not_found")]
        [InlineData("{\"kind\":\"job\"}", "bad_args")]
        [InlineData("{\"kind\":\"desktop\"}", "bad_args")]
        [InlineData("{\"kind\":\"storage\",\"x\":1}", "bad_args")]
        [InlineData("{\"path\":\"relative\\\\x\"}", "bad_args")]
        public void OpenAnswersForWhatItCannotShow(string args, string code)
        {
            using (var h = new BridgeHarness())
            {
                h.SignIn();
                Assert.Equal(code, h.Err("folder.open", Args(args)));
            }
        }

        [Fact]
        public void OpenRevealsOnlyWhatTheClientOwns()
        {
            using (var h = new BridgeHarness())
            {
                h.SignIn();
                // A drive path outside every owned root; this machine has no drive paths at all.
                Assert.Equal(Path.DirectorySeparatorChar == '\\' ? "forbidden_path" : "bad_args",
                    h.Err("folder.open", new { path = "Q:\\Elsewhere\\notes.txt" }));
                // The owned-root rule itself, on this machine's own paths: outside every root is
                // refused; under the user's data root it is the client's own.
                var opener = new FolderOpener(h.Ctx, h.Ctx.Get<ISavedLocations>());
                // OpenPath is private. A reflected call wraps its BridgeError in
                // TargetInvocationException, so the lambda unwraps it and returns the error's
                // Code.
                var openPath = typeof(FolderOpener).GetMethod("OpenPath", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<string, string> open = p =>
                    Assert.IsType<BridgeError>(Assert.Throws<TargetInvocationException>(() => openPath.Invoke(opener, new object[] { p })).InnerException).Code;
                // Neither file exists. The temporary one is refused as forbidden_path and the one
                // under UserRoot as not_found, which shows ownership is checked before existence.
                Assert.Equal("forbidden_path", open(Path.Combine(BridgeHarness.TempDir(), "elsewhere.txt")));
                Assert.Equal("not_found", open(Path.Combine(h.Ctx.Paths.UserRoot, "missing.txt")));
                string dir = BridgeHarness.TempDir();
                // This file exists and is remembered for the job, yet a double quote in its path
                // gets it refused as forbidden_path.
                string quoted = Path.Combine(dir, "a\"b.zip");
                File.WriteAllText(quoted, "x");
                h.Ctx.Get<ISavedLocations>().Remember(JobId, quoted);
                Assert.Equal("forbidden_path", h.Err("folder.open", new { kind = "saved", id = JobId }));
                // A saved file is found and handed to Explorer, which is Windows' own.
                string plain = Path.Combine(dir, "result.zip");
                File.WriteAllText(plain, "x");
                h.Ctx.Get<ISavedLocations>().Remember(JobId, plain);
                Assert.Equal("io_error", h.Err("folder.open", new { kind = "saved", id = JobId }));
                // The saved file is owned, the folder it was saved in is not.
                Assert.Equal("forbidden_path", open(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName));
            }
        }

        [Fact]
        public void SavedLocationsKeepTheLastTwoHundredJobs()
        {
            var s = new SavedLocations();
            string dir = BridgeHarness.TempDir();
            // Zero-padded to 32 hex digits, so 1 becomes thirty-one zeros followed by 1.
            Func<int, string> job = i => i.ToString("x32");
            // MaxJobs + 1 entries are stored, so the oldest, job 0, is evicted and job 1 survives.
            for (int i = 0; i <= SavedLocations.MaxJobs; i++) s.Remember(job(i), Path.Combine(dir, i + ".zip"));
            Assert.Null(s.Get(job(0)));
            Assert.Equal(Path.Combine(dir, "1.zip"), s.Get(job(1)));
            s.Remember(job(1), Path.Combine(dir, "again.zip"));          // a repeat counts as the newest
            // Job 1 was refreshed just before this, so the new entry evicts job 2, now the oldest,
            // and the count stays at MaxJobs.
            s.Remember(job(SavedLocations.MaxJobs + 1), Path.Combine(dir, "x.zip"));
            Assert.Equal(Path.Combine(dir, "again.zip"), s.Get(job(1)));
            Assert.Null(s.Get(job(2)));
            Assert.Equal(SavedLocations.MaxJobs, s.All().Count);
            // An id not in the 32-hex form, or a path that is not rooted, is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => s.Remember("ABC", Path.Combine(dir, "y.zip")));
            Assert.Throws<ArgumentException>(() => s.Remember(job(3), "relative.zip"));
        }
    }
}
