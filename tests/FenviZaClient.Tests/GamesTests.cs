/*
 * Exercises the games.* and install.* methods through BridgeHarness, then the pieces beneath them
 * one at a time: the VDF reader and library lookup, the per-game folder criteria, SafeZip's
 * archive checks and extraction, the path-length and file-name limits, and two Installer helpers.
 * Each bridge test builds its own harness and calls methods with anonymous-object arguments. It
 * reads back either the result (Ok), the error code (Err) or the emitted events, and checks the
 * harness store to see what was saved. Zip tests build archives in memory with ZipArchive and
 * patch header bytes to provoke each refusal. Tree lays out files under a folder from
 * BridgeHarness.TempDir, using backslash separators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace FenviZa.Client.Tests
{
    // games.* and install.* through the bridge, and the rules they rest on: Steam's files, the
    // folder criteria, zip validation and the path and name limits. Game folders are Windows
    // paths; on this machine the jobs answer as on a computer without such folders.
    public class GamesTests
    {
        const string JobId = "0a1b2c3d4e5f60718293a4b5c6d7e8f9"; // the stand-in server's rimworld job

        /// <summary>
        /// Results arrive as string-keyed dictionaries; the cast throws, and so fails the test, if
        /// a row or result has any other shape.
        /// </summary>
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        // ---------------------------------------------------------------- the six methods

        [Fact]
        public void ListGivesEveryGameInRuleOrderWithTheStoredChoice()
        {
            using (var h = new BridgeHarness())
            {
                // Confirms the context holds the concrete GameDirs, InstallRegistry and Installer,
                // so every later call runs through those implementations.
                Assert.IsType<GameDirs>(h.Ctx.Get<IGameDirs>());
                Assert.IsType<InstallRegistry>(h.Ctx.Get<IInstallRegistry>());
                Assert.IsType<Installer>(h.Ctx.Get<IInstaller>());
                // Stores a choice for stardew only, with manual set. The escaped JSON holds the
                // path E:\Steam\Stardew Valley\Mods, so the manual flag must come back on that row
                // alone.
                h.Ctx.Store.Write("games", "{\"stardew\":{\"path\":\"E:\\\\Steam\\\\Stardew Valley\\\\Mods\",\"manual\":true}}");
                // An empty anonymous object means no arguments. The result is an array with one
                // row per id in RpcArgs.Games, and the loop checks the rows in that same order.
                var rows = (object[])h.Ok("games.list", new { });
                Assert.Equal(RpcArgs.Games.Length, rows.Length);
                for (int i = 0; i < rows.Length; i++)
                {
                    var r = D(rows[i]);
                    Assert.Equal(RpcArgs.Games[i], r["game"]);
                    Assert.False((bool)r["valid"]);       // no game folder on this machine
                    Assert.False((bool)r["writable"]);
                    Assert.Equal(RpcArgs.Games[i] == "stardew", (bool)r["manual"]);
                }
                // An unknown argument is refused as bad_args, not ignored.
                Assert.Equal("bad_args", h.Err("games.list", new { x = 1 }));
            }
        }

        [Fact]
        public void DetectReportsEachGameAndSavesWhatItFound()
        {
            using (var h = new BridgeHarness())
            {
                // Detection reports found 0 out of total 7 here, because none of the seven games
                // has a folder on this machine.
                var v = D(h.Ok("games.detect", new { }));
                Assert.Equal(0, v["found"]);
                Assert.Equal(7, v["total"]);
                var ev = h.Events("detect");
                // Eight detect events: the first carries a null game, then one follows per game.
                // The last names rusted with done at 7, matching total.
                Assert.Equal(8, ev.Count);
                Assert.Null(D(ev[0]["d"])["game"]);
                Assert.Equal("rusted", D(ev[7]["d"])["game"]);
                Assert.Equal(7, D(ev[7]["d"])["done"]);
                // Even with nothing found, detection writes the games record, unlike the refused
                // setDir calls below.
                Assert.NotNull(h.Ctx.Store.Read("games"));
            }
        }

        [Fact]
        public void SetDirRefusesAFolderThatIsNotTheGames()
        {
            using (var h = new BridgeHarness())
            {
                // The same directory is registered twice under different kinds, so only the
                // token's kind differs between the first two calls.
                string dir = BridgeHarness.TempDir();
                string folder = h.Ctx.Handles.Register(dir, "folder");
                string file = h.Ctx.Handles.Register(dir, "file");
                // A folder token that fails the wh3 criteria is bad_dir. A file token is bad_args,
                // and so is an unknown game id with a valid folder token.
                Assert.Equal("bad_dir", h.Err("games.setDir", new { game = "wh3", token = folder }));
                Assert.Equal("bad_args", h.Err("games.setDir", new { game = "wh3", token = file }));
                Assert.Equal("bad_args", h.Err("games.setDir", new { game = "doom", token = folder }));
                // None of the three refusals writes a games record.
                Assert.Null(h.Ctx.Store.Read("games"));
            }
        }

        [Fact]
        public void StateNeedsAUserAndListsOnlyReadableRecords()
        {
            using (var h = new BridgeHarness())
            {
                // Sign-in is checked first, so the empty store gives not_signed_in before anything
                // else is read.
                Assert.Equal("not_signed_in", h.Err("install.state", new { }));
                h.SignIn();
                Assert.Empty((object[])D(h.Ok("install.state", new { }))["items"]);
                // A record holding only an id is unreadable as an install, so it is skipped
                // silently and the list stays empty rather than failing.
                h.Ctx.Store.Write("installs", "{\"items\":[{\"id\":\"x\"}]}");
                Assert.Empty((object[])D(h.Ok("install.state", new { }))["items"]);
            }
        }

        [Fact]
        public void RunStopsAtTheMissingGameFolderBeforeAnyDownload()
        {
            using (var s = new StubServer())
            using (var h = new BridgeHarness(s.BaseUrl))
            {
                // The run is refused before sign-in. Logging in through auth.login against
                // StubServer then makes JobId resolvable.
                Assert.Equal("not_signed_in", h.Err("install.run", new { jobId = JobId }));
                h.Ok("auth.login", new { login = "demo@fenviza.example", password = "demo-password" });
                // Call returns the whole reply, so the error's params can be read, not just its
                // code.
                var r = h.Call("install.run", new { jobId = JobId });
                var err = D(r["err"]);
                Assert.Equal("no_dir", err["code"]);
                Assert.Equal("rimworld", D(err["params"])["game"]);
                // No install events at all shows the missing folder stops the run before any
                // download starts.
                Assert.Empty(h.Events("install"));
                // A well-formed but unknown 32-character id is not_found, while a non-boolean
                // force is bad_args.
                Assert.Equal("not_found", h.Err("install.run", new { jobId = new string('f', 32) }));
                Assert.Equal("bad_args", h.Err("install.run", new { jobId = JobId, force = "yes" }));
            }
        }

        [Fact]
        public void RemoveOfAJobWithNothingInstalledIsNotFound()
        {
            using (var h = new BridgeHarness())
            {
                Assert.Equal("not_signed_in", h.Err("install.remove", new { jobId = JobId }));
                h.SignIn();
                // Even with force set, removing a job that has nothing installed is not_found.
                Assert.Equal("not_found", h.Err("install.remove", new { jobId = JobId, force = true }));
                // An id not shaped like JobId (32 lowercase hex characters) is refused as
                // bad_args.
                Assert.Equal("bad_args", h.Err("install.remove", new { jobId = "ABC" }));
            }
        }

        // ---------------------------------------------------------------- Steam's files

        [Fact]
        public void VdfKeysIgnoreCaseAndTheFirstWins()
        {
            // The text has a line comment, an escaped quote, the same key twice in different case,
            // and a nested block with an unquoted value. Reading appstate, NAME and K in other
            // cases shows lookups ignore case, and getting a"b rather than second shows the first
            // duplicate wins.
            var v = Vdf.Parse("// c\n\"AppState\"\n{\n \"Name\" \"a\\\"b\" \"name\" \"second\"\n \"sub\" { \"k\" bare }\n}\n");
            var app = D(v["appstate"]);
            Assert.Equal("a\"b", app["NAME"]);
            Assert.Equal("bare", D(app["sub"])["K"]);
        }

        /// <summary>
        /// Each case is broken a different way: an unclosed block, a stray closing brace, an
        /// unterminated string, a block with no key, and empty text. Parse returns null for each
        /// rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("\"a\" { \"b\" \"c\"")]
        [InlineData("\"a\" \"b\" }")]
        [InlineData("\"a\" \"unterminated")]
        [InlineData("{ \"a\" \"b\" }")]
        [InlineData("")]
        public void VdfRefusesBrokenText(string text)
        {
            Assert.Null(Vdf.Parse(text));
        }

        [Fact]
        public void VdfStopsAtSixteenLevels()
        {
            // StringBuilder.Insert(0, s, n) repeats s n times, so nest(2) gives "k" { "k" { "x"
            // "y"}}. Sixteen levels parse and seventeen return null.
            Func<int, string> nest = n => new StringBuilder().Insert(0, "\"k\" { ", n) + "\"x\" \"y\"" + new string('}', n);
            Assert.NotNull(Vdf.Parse(nest(16)));
            Assert.Null(Vdf.Parse(nest(17)));
        }

        /// <summary>
        /// The first row is the block format, where each numbered entry has a path. The second is
        /// the older flat format, where a numbered key maps straight to a path, mixed with stats
        /// keys. In both, only the C and D roots come back: the entry under 12345 and the relative
        /// path are not returned.
        /// </summary>
        [Theory]
        [InlineData("\"libraryfolders\" { \"contentstatsid\" \"123\" \"0\" { \"path\" \"C:\\\\Steam\" \"label\" \"\" } \"1\" { \"path\" \"D:\\\\SteamLibrary\" } \"12345\" { \"path\" \"F:\\\\Five\" } }")]
        [InlineData("\"LibraryFolders\" { \"TimeNextStatsReport\" \"1\" \"ContentStatsID\" \"2\" \"0\" \"C:\\\\Steam\" \"1\" \"D:\\\\SteamLibrary\" \"2\" \"relative\\\\lib\" }")]
        public void LibraryFoldersReadsBothFormats(string vdf)
        {
            var libs = SteamLibraries.ParseLibraryFolders(vdf);
            // Expected values go through NormalizeRoot, so the comparison holds whatever form
            // normalization gives.
            Assert.Equal(new[] { SteamLibraries.NormalizeRoot("C:\\Steam"), SteamLibraries.NormalizeRoot("D:\\SteamLibrary") }, libs);
        }

        [Fact]
        public void LibrariesPutTheRootFirstAndReadItsIndex()
        {
            string root = BridgeHarness.TempDir();
            Directory.CreateDirectory(Path.Combine(root, "steamapps"));
            File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\" { \"0\" { \"path\" \"D:\\\\Games\" } \"1\" { \"path\" \"d:\\\\GAMES\" } }");
            // The root is passed twice and the index lists D:\Games twice in different case. The
            // result has the root first and each library once.
            Assert.Equal(new[] { root, SteamLibraries.NormalizeRoot("D:\\Games") }, SteamLibraries.Libraries(new[] { root, root }));
        }

        [Fact]
        public void AppManifestNamesTheInstallFolder()
        {
            string lib = BridgeHarness.TempDir();
            string apps = Path.Combine(lib, "steamapps");
            Directory.CreateDirectory(apps);
            // A manifest is found by the app id in its file name, and installdir is read from it.
            File.WriteAllText(Path.Combine(apps, "appmanifest_294100.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"294100\"\n\t\"installdir\"\t\t\"RimWorld\"\n}\n");
            Assert.Equal("RimWorld", SteamLibraries.InstallDir(lib, 294100));
            // No manifest file for the id gives null.
            Assert.Null(SteamLibraries.InstallDir(lib, 1142710));
            // A manifest one byte over MaxVdfBytes gives null, even though spaces alone would
            // parse.
            File.WriteAllText(Path.Combine(apps, "appmanifest_413150.acf"), new string(' ', SteamLibraries.MaxVdfBytes + 1));
            Assert.Null(SteamLibraries.InstallDir(lib, 413150));
        }

        /// <summary>
        /// Refused here: a parent reference, either separator, a reserved device name, an empty
        /// name, and an installdir that sits only in a second top-level block instead of the
        /// AppState one.
        /// </summary>
        [Theory]
        [InlineData("\"AppState\" { \"installdir\" \"..\" }")]
        [InlineData("\"AppState\" { \"installdir\" \"a\\\\b\" }")]
        [InlineData("\"AppState\" { \"installdir\" \"a/b\" }")]
        [InlineData("\"AppState\" { \"installdir\" \"CON\" }")]
        [InlineData("\"AppState\" { \"installdir\" \"\" }")]
        [InlineData("\"AppState\" { \"name\" \"x\" } \"Other\" { \"installdir\" \"Fine\" }")]
        public void AppManifestRefusesAnythingButOneSafeName(string acf)
        {
            Assert.Null(SteamLibraries.ParseInstallDir(acf));
        }

        [Fact]
        public void RegistryRootsAreNormalizedAndKeptOnce()
        {
            // The first value is quoted and padded, the second is the same folder written with
            // forward slashes and lower case, and the third is relative. Only one normalized root
            // survives.
            var values = new Dictionary<string, string>
            {
                { GameRules.SteamRegistry[0], " \"C:\\Program Files (x86)\\Steam\" " },
                { GameRules.SteamRegistry[1], "c:/program files (x86)/steam" },
                { GameRules.SteamRegistry[2], "relative\\steam" },
            };
            var env = GameEnv.FromSystem(spec => values[spec]);
            Assert.True(env.UsedRegistry);
            Assert.Equal(new[] { SteamLibraries.NormalizeRoot("C:\\Program Files (x86)\\Steam") }, env.SteamRoots);
        }

        /// <summary>
        /// Drive roots and UNC shares normalize. Device-namespace prefixes (\\?\, \\.\),
        /// drive-relative paths, paths with | and POSIX paths all give null.
        /// </summary>
        [Theory]
        [InlineData("C:\\", true)]
        [InlineData("\\\\server\\share", true)]
        [InlineData("\\\\?\\C:\\x", false)]
        [InlineData("\\\\.\\pipe\\x", false)]
        [InlineData("C:relative", false)]
        [InlineData("C:\\a|b", false)]
        [InlineData("/home/user", false)]
        public void OnlyDriveAndUncRootsNormalize(string raw, bool ok)
        {
            Assert.Equal(ok, SteamLibraries.NormalizeRoot(raw) != null);
        }

        // ---------------------------------------------------------------- folder criteria

        // A game tree in a temp folder, written with Windows' separator as the code's paths are.
        static string Tree(params string[] files)
        {
            // Each entry is joined with a literal backslash rather than Path.Combine.
            string root = BridgeHarness.TempDir();
            foreach (string f in files)
            {
                string full = root + "\\" + f;
                // A trailing backslash marks a directory; any other entry becomes an empty file
                // after its parent folders are created.
                if (f.EndsWith("\\")) Directory.CreateDirectory(full);
                else { Directory.CreateDirectory(Path.GetDirectoryName(full)); File.WriteAllText(full, ""); }
            }
            return root;
        }

        /// <summary>
        /// Each row gives a game, the folder to test, one marker beside it, and whether the
        /// criteria accept the folder. The rows show: wh3 needs data plus Warhammer3.exe; rimworld
        /// takes either its exe or Data\Core, but not bare Data; stellaris needs dlc_load.json;
        /// minecraft needs saves; and the MODS row shows the folder name matches in any case.
        /// </summary>
        [Theory]
        [InlineData("wh3", "G\\data", "G\\Warhammer3.exe", true)]
        [InlineData("wh3", "G\\data", "G\\Warhammer2.exe", false)]
        [InlineData("wh3", "G\\Data2", "G\\Warhammer3.exe", false)]
        [InlineData("rimworld", "G\\Mods", "G\\RimWorldWin64.exe", true)]
        [InlineData("rimworld", "G\\Mods", "G\\Data\\Core\\", true)]
        [InlineData("rimworld", "G\\Mods", "G\\Data\\", false)]
        [InlineData("stellaris", "X\\mod", "X\\dlc_load.json", true)]
        [InlineData("stellaris", "X\\mod", "X\\other.txt", false)]
        [InlineData("minecraft", ".minecraft\\mods", ".minecraft\\saves\\", true)]
        [InlineData("minecraft", ".minecraft\\mods", ".minecraft\\logs\\", false)]
        [InlineData("stardew", "G\\MODS", "G\\Stardew Valley.exe", true)]
        public void GameFolderCriteria(string game, string folder, string marker, bool ok)
        {
            // The folder is created as a directory. Criteria are then evaluated on the folder's
            // own path, while the markers sit beside it under the same parent.
            string root = Tree(folder + "\\", marker);
            Assert.Equal(ok, GameRules.Get(game).Criteria.Eval(root + "\\" + folder));
        }

        [Fact]
        public void StardewWarnsOnlyWithoutSmapi()
        {
            var rule = GameRules.Get("stardew");
            string root = Tree("G\\Mods\\", "G\\Stardew Valley.exe");
            // The warning holds while no StardewModdingAPI.exe sits next to the Mods folder's
            // parent, and clears once that file exists.
            Assert.True(rule.WarningWhen.Eval(root + "\\G\\Mods"));
            File.WriteAllText(root + "\\G\\StardewModdingAPI.exe", "");
            Assert.False(rule.WarningWhen.Eval(root + "\\G\\Mods"));
            // Protected names are per game: stardew protects savebackup regardless of case, while
            // the rimworld rule does not protect SaveBackup.
            Assert.True(GameRules.IsProtectedName(rule, "savebackup"));
            Assert.False(GameRules.IsProtectedName(GameRules.Get("rimworld"), "SaveBackup"));
        }

        [Fact]
        public void GrandparentGlobMatchesOnlyNamedFiles()
        {
            var crit = Crit.GrandGlob("*.exe");
            string root = Tree("G\\mods\\units\\", "G\\.exe", "G\\tool.exe\\");
            Assert.False(crit.Eval(root + "\\G\\mods\\units"));
            File.WriteAllText(root + "\\G\\Game.EXE", "");
            Assert.True(crit.Eval(root + "\\G\\mods\\units"));
        }

        [Fact]
        public void CompositesAndLeafNames()
        {
            // With no children, All is true and Any is false.
            Assert.True(Crit.All().Eval("C:\\a"));
            Assert.False(Crit.Any().Eval("C:\\a"));
            // Leaf ignores a trailing separator.
            Assert.Equal("Mods", Crit.Leaf("D:\\Games\\Mods\\"));
            // GameRules.All must keep the same ids in the same order as RpcArgs.Games, which the
            // list test relies on.
            Assert.Equal(RpcArgs.Games, Array.ConvertAll(GameRules.All, r => r.Id));
        }

        // ---------------------------------------------------------------- zips

        static byte[] Zip(Encoding names, params string[] entries)
        {
            // The archive is created with leaveOpen true, so ms can still be read after the
            // archive is disposed; disposing writes the central directory. The names encoding sets
            // how entry names are stored.
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true, names))
                foreach (string e in entries)
                {
                    var entry = z.CreateEntry(e);
                    // An entry ending in / is a directory and gets no content. A file gets "data
                    // of " plus its own name, so reads can be checked against its name.
                    if (!e.EndsWith("/")) using (var w = new StreamWriter(entry.Open())) w.Write("data of " + e);
                }
            return ms.ToArray();
        }

        static string Refusal(byte[] zip)
        {
            // Opening the archive must throw BridgeError with the generic bad_archive code;
            // ReasonOf then gives the specific reason the tests compare.
            var e = Assert.Throws<BridgeError>(() => SafeZip.Open(new MemoryStream(zip)).Dispose());
            Assert.Equal("bad_archive", e.Code);
            return SafeZip.ReasonOf(e);
        }

        // Sets bits in every header's flags (local +6, central +8) and, when given, the method.
        static byte[] Patch(byte[] zip, int flags, int method)
        {
            // The archive is cloned, so the caller's bytes stay valid for other cases.
            var b = (byte[])zip.Clone();
            // The bound i + 12 < Length keeps every byte written in range. For a central header,
            // at + 3 is i + 11.
            for (int i = 0; i + 12 < b.Length; i++)
            {
                int at = -1;
                // In a local header (PK 3 4), the flags are at +6 and the method is at +8.
                if (b[i] == 'P' && b[i + 1] == 'K' && b[i + 2] == 3 && b[i + 3] == 4) at = i + 6;
                // In a central header (PK 1 2), the flags are at +8 and the method is at +10.
                if (b[i] == 'P' && b[i + 1] == 'K' && b[i + 2] == 1 && b[i + 3] == 2) at = i + 8;
                if (at < 0) continue;
                b[at] |= (byte)flags;
                // The method is written as a little-endian 16-bit value, high byte zero; a
                // negative method leaves it unchanged.
                if (method >= 0) { b[at + 2] = (byte)method; b[at + 3] = 0; }
            }
            return b;
        }

        [Fact]
        public void AValidArchiveHasBackslashPathsAndOneTopFolder()
        {
            // The __MACOSX entry makes a second top-level name: it is skipped when
            // GameRules.IgnoreTopEntries is passed, and without it there is no single top folder,
            // so the result is null.
            using (var a = SafeZip.Open(new MemoryStream(Zip(Encoding.UTF8, "Top/", "Top/About/About.xml", "__MACOSX/x", "Top/b.txt"))))
            {
                Assert.Equal("Top", a.SingleTopDir(GameRules.IgnoreTopEntries));
                Assert.Null(a.SingleTopDir());
                // Find ignores case and accepts forward slashes, but entry paths come back with
                // backslashes.
                var e = a.Find("top/about/about.xml");
                Assert.Equal("Top\\About\\About.xml", e.Path);
                Assert.Equal("About.xml", e.Name);
                Assert.Equal("data of Top/About/About.xml", Encoding.UTF8.GetString(a.ReadAllBytes(e, 1000)));
                // The entry holds 27 bytes ("data of " is 8 and the path is 19), so a cap of 1000
                // reads it and a cap of 3 throws too_large.
                Assert.Equal("too_large", Assert.Throws<BridgeError>(() => a.ReadAllBytes(e, 3)).Code);
            }
        }

        /// <summary>
        /// Names are split on |, and each case is refused for the given reason. A parent reference
        /// anywhere, a reserved device name, a colon or a segment ending in a dot is bad_name. Two
        /// paths equal except for case are a duplicate. A file a with a file a/b.txt under it is a
        /// file_dir_conflict.
        /// </summary>
        [Theory]
        [InlineData("../evil.txt", "bad_name")]
        [InlineData("Top/../../evil.txt", "bad_name")]
        [InlineData("Top/CON.txt", "bad_name")]
        [InlineData("Top/a:b.txt", "bad_name")]
        [InlineData("Top/dot./a.txt", "bad_name")]
        [InlineData("Top/a.txt|top/A.TXT", "duplicate")]
        [InlineData("Top/a|Top/a/b.txt", "file_dir_conflict")]
        public void RefusedNames(string names, string reason)
        {
            Assert.Equal(reason, Refusal(Zip(Encoding.UTF8, names.Split('|'))));
        }

        [Fact]
        public void RefusesEncryptedAndUnknownMethodsAndNonZips()
        {
            byte[] ok = Zip(Encoding.UTF8, "Top/a.txt");
            // Setting flag bit 0 is refused as encrypted. Setting the method to 14 leaves the
            // flags alone and is refused as an unknown method.
            Assert.Equal("encrypted", Refusal(Patch(ok, 1, -1)));
            Assert.Equal("method", Refusal(Patch(ok, 0, 14)));
            // One hundred x characters have no zip structure at all and are refused as corrupt.
            Assert.Equal("corrupt", Refusal(Encoding.ASCII.GetBytes(new string('x', 100))));
        }

        [Fact]
        public void RefusesABombAndTooManyEntries()
        {
            // Seventeen MiB of zeros compress to a tiny entry, so the size-to-compressed ratio
            // trips max_ratio under the default limits.
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var s = z.CreateEntry("Top/zeros.bin").Open())
                s.Write(new byte[17 * 1024 * 1024], 0, 17 * 1024 * 1024);
            Assert.Equal("max_ratio", Refusal(ms.ToArray()));
            // With MaxEntries lowered to 2, three entries are refused as max_entries while
            // opening.
            var few = new SafeZipLimits { MaxEntries = 2 };
            var e = Assert.Throws<BridgeError>(() => SafeZip.Open(new MemoryStream(Zip(Encoding.UTF8, "a", "b", "c")), few));
            Assert.Equal("max_entries", SafeZip.ReasonOf(e));
        }

        [Fact]
        public void GbkNamesAreReadAsGbk()
        {
            // Names are written in code page 936 without the UTF-8 flag; both the top folder and a
            // backslash lookup still find them.
            using (var a = SafeZip.Open(new MemoryStream(Zip(Encoding.GetEncoding(936), "模组/说明.txt"))))
            {
                Assert.Equal("模组", a.SingleTopDir());
                Assert.NotNull(a.Find("模组\\说明.txt"));
            }
        }

        [Fact]
        public void ExtractsOneTopFolderAndLeavesNothingWhenItFails()
        {
            string root = BridgeHarness.TempDir();
            string dest = Path.Combine(root, "out");
            using (var a = SafeZip.Open(new MemoryStream(Zip(Encoding.UTF8, "Top/a.txt", "Top/sub/b.txt", "Other/c.txt"))))
                Assert.Equal(2, a.ExtractTo(dest, "Top").Count);
            Assert.Equal("data of Top/sub/b.txt", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(dest, "Other")));
            string dest2 = Path.Combine(root, "out2");
            // A file already at sub\b.txt makes the second entry collide.
            Directory.CreateDirectory(Path.Combine(dest2, "sub"));
            File.WriteAllText(Path.Combine(dest2, "sub", "b.txt"), "mine");
            using (var a = SafeZip.Open(new MemoryStream(Zip(Encoding.UTF8, "Top/a.txt", "Top/sub/b.txt"))))
                Assert.ThrowsAny<IOException>(() => a.ExtractTo(dest2, "Top"));
            // a.txt comes before the colliding entry, yet it is absent afterwards; the user's own
            // file is left as it was.
            Assert.False(File.Exists(Path.Combine(dest2, "a.txt")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dest2, "sub", "b.txt")));
        }

        [Fact]
        public void NameEncodingTriesUtf8BeforeGbk()
        {
            byte[] utf8 = Encoding.UTF8.GetBytes("mod-é.txt");   // é is C3 A9, also a GBK character
            byte[] gbk = Encoding.GetEncoding(936).GetBytes("模组");
            // Decode tries UTF-8 first: these bytes are valid UTF-8, so they read as é, not as the
            // GBK character the existing note mentions.
            Assert.Equal("mod-é.txt", ZipNameEncoding.Decode(utf8, 0, utf8.Length));
            // The GBK bytes fail UTF-8 decoding, so they fall back to GBK.
            Assert.Equal("模组", ZipNameEncoding.Decode(gbk, 0, gbk.Length));
            // Encoding a name through the shared instance gives UTF-8 bytes.
            Assert.Equal(utf8, ZipNameEncoding.Instance.GetBytes("mod-é.txt"));
        }

        // ---------------------------------------------------------------- limits and names

        [Fact]
        public void PathLimitsAreInclusive()
        {
            // Both limits are inclusive. A file path may have 259 characters and a directory path
            // 247; one more is refused, and null is refused.
            Assert.True(PathLimit.FileOk(new string('a', 259)));
            Assert.False(PathLimit.FileOk(new string('a', 260)));
            Assert.True(PathLimit.DirOk(new string('a', 247)));
            Assert.False(PathLimit.DirOk(new string('a', 248)));
            Assert.False(PathLimit.FileOk(null));
            // RequireDir turns an over-long directory path into a BridgeError with code
            // path_too_long.
            Assert.Equal("path_too_long", Assert.Throws<BridgeError>(() => PathLimit.RequireDir(new string('a', 248), "x")).Code);
            // IsTooLong goes by the HResult carried by the IOException: the first code counts as
            // too long, the second does not.
            Assert.True(PathLimit.IsTooLong(new IOException("x", unchecked((int)0x800700CE))));
            Assert.False(PathLimit.IsTooLong(new IOException("x", unchecked((int)0x80070020))));
        }

        [Theory]
        [InlineData("PathTooLong", false, "path_too_long")]
        [InlineData("Denied", false, "no_permission")]
        [InlineData("Denied", true, "in_use")]
        [InlineData("Sharing", false, "in_use")]
        [InlineData("Other", false, "io_error")]
        public void FileSystemErrorsMapToCodes(string what, bool existing, string code)
        {
            // The what string picks the exception; the two IOExceptions differ only in their
            // HResult.
            Exception e = what == "PathTooLong" ? new PathTooLongException()
                : what == "Denied" ? new UnauthorizedAccessException()
                : what == "Sharing" ? new IOException("x", unchecked((int)0x80070020))
                : (Exception)new IOException("x", unchecked((int)0x80070057));
            // The flag for an existing target changes the mapping of a denied access: in_use for
            // an existing target, no_permission otherwise.
            Assert.Equal(code, (existing ? GameFs.Map(e, true) : GameFs.Map(e)).Code);
        }

        /// <summary>
        /// Clean keeps only the part after the last / or \, and compares the extension without
        /// regard to case. A bare extension with no stem, the wrong extension, a trailing dot or
        /// space, a reserved name, a colon, the control character U+0085 or an empty last part all
        /// give null. A null extension sets no extension rule.
        /// </summary>
        [Theory]
        [InlineData("a/b\\c.pack", ".pack", "c.pack")]
        [InlineData("Mod.PACK", ".pack", "Mod.PACK")]
        [InlineData(".pack", ".pack", null)]
        [InlineData("mod.zip", ".pack", null)]
        [InlineData("name.", null, null)]
        [InlineData("name ", null, null)]
        [InlineData("CON.pack", null, null)]
        [InlineData("a:b", null, null)]
        [InlineData("a\u0085b", null, null)]
        [InlineData("dir/", null, null)]
        public void SafeNames(string name, string ext, string expect)
        {
            Assert.Equal(expect, SafeName.Clean(name, ext));
        }

        [Fact]
        public void SafeNameLengthLimit()
        {
            // MaxLength itself is allowed and one character more is refused.
            Assert.NotNull(SafeName.Clean(new string('a', SafeName.MaxLength), null));
            Assert.Null(SafeName.Clean(new string('a', SafeName.MaxLength + 1), null));
        }

        // ---------------------------------------------------------------- install rules

        [Fact]
        public void StellarisDotModKeepsOnePathLine()
        {
            // The text starts with a BOM and uses CRLF on one line. The old path line is indented
            // and in mixed case, and an archive line is present.
            byte[] desc = Encoding.UTF8.GetBytes("\uFEFFname=\"X\"\r\n  Path = \"old\"\narchive=\"a.zip\"\npaths=\"keep\"");
            // The result drops the BOM, the old path line and the archive line, and keeps paths
            // because it is a different key. It ends with one new path line under mod/ with the
            // quote escaped, and every line ends in LF.
            Assert.Equal("name=\"X\"\npaths=\"keep\"\npath=\"mod/My\\\"Mod\"\n",
                Encoding.UTF8.GetString(Installer.DotModContent(desc, "My\"Mod")));
        }

        [Fact]
        public void ManifestNamesTheFirstFieldOfEachLine()
        {
            string dir = BridgeHarness.TempDir();
            // The file has three lines: data.pack with a tab-separated field, sub\x.pack, and
            // Local.PACK with no tab.
            File.WriteAllBytes(Path.Combine(dir, "manifest.txt"),
                Encoding.UTF8.GetBytes("data.pack\t123\r\nsub\\x.pack\t1\nLocal.PACK\n"));
            var names = Installer.ReadManifest(dir);
            // Only the first field of each line counts. Lookups ignore case, and sub\x.pack is
            // left out, so the count is 2.
            Assert.True(names.Contains("DATA.pack") && names.Contains("local.pack"));
            Assert.Equal(2, names.Count);
            // A folder with no manifest gives null, not an empty set.
            Assert.Null(Installer.ReadManifest(Path.Combine(dir, "none")));
        }
    }
}
