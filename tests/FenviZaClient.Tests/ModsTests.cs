/*
 * Tests the mod-handling side of the client: artifact.inspect and the mods.* jobs are called
 * through BridgeHarness, and ModScanner and ModRules are called directly. The helpers build inputs
 * in memory or on disk. Png renders a tiny bitmap, Zip packs name/content pairs, Cache lays out
 * the per-user artifact folder that artifact.inspect reads, and Write creates a file together with
 * its parent folders. Harness tests sign in before checking success paths, because unsigned calls
 * answer not_signed_in first. Scanner tests work in a temp folder that their finally block
 * removes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using FenviZa.Client.Mods;
using Xunit;

namespace FenviZa.Client.Tests
{
    public class ModsTests
    {
        /// <summary>
        /// Both are 32-character lowercase hex strings. Cache builds the artifact folder path from
        /// both, and "XYZ" is the id used below to fail the argument check.
        /// </summary>
        const string Job = "00112233445566778899aabbccddeeff";
        const string Uid = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Returns PNG bytes of a w by h bitmap. The red pixel at (1,1) means w and h must each be
        /// at least 2. artifact.inspect reads the size back as w and h.
        /// </summary>
        static byte[] Png(int w, int h)
        {
            using (var b = new Bitmap(w, h))
            using (var ms = new MemoryStream())
            {
                b.SetPixel(1, 1, Color.Red);
                b.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Arguments alternate between entry name and content. Content is either a byte array or a
        /// string written as UTF-8, so Zip("a.txt", "hi") makes one two-byte entry.
        /// </summary>
        static byte[] Zip(params object[] nameThenBytes)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the archive can be disposed, which writes its central
                // directory, before ms.ToArray reads the finished bytes.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    for (int i = 0; i < nameThenBytes.Length; i += 2)
                    {
                        var data = nameThenBytes[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)nameThenBytes[i + 1]);
                        using (var s = z.CreateEntry((string)nameThenBytes[i]).Open()) s.Write(data, 0, data.Length);
                    }
                return ms.ToArray();
            }
        }

        // An artifact as artifact.ensure leaves it: artifact.bin and meta.json in the user's cache.
        static void Cache(BridgeHarness h, byte[] bin, string displayName)
        {
            // The folder is users/<Uid>/artifacts/<Job> under DataRoot. The sha256 stored beside
            // the bytes is lowercase hex with the dashes removed, so it matches the digest of
            // artifact.bin.
            string dir = Path.Combine(h.DataRoot, "users", Uid, "artifacts", Job);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "artifact.bin"), bin);
            string sha;
            using (var s = SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(bin)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(Path.Combine(dir, "meta.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "size", bin.Length }, { "sha256", sha }, { "displayName", displayName }, { "rev", "0123456789abcdef" }, { "game", "rimworld" } }));
        }

        static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Finds a scanned row by relative path and returns its result dictionary. The assert
        /// message names the path, so an absent row fails with a readable message rather than a
        /// null dereference.
        /// </summary>
        static Dictionary<string, object> Row(List<ModEntry> list, string rel)
        {
            var e = list.Find(x => x.Rel == rel);
            Assert.True(e != null, "no row " + rel);
            return e.ToResult();
        }

        /// <summary>
        /// The zip holds four entries under one top folder. About.xml is classed data, the PNG
        /// under Textures is a texture, the DLL is code, and hasCode is true because a code file is
        /// present.
        /// </summary>
        [Fact]
        public void ArtifactInspectListsTheFilesAndHandsThePngToTheImageCache()
        {
            using (var h = new BridgeHarness())
            {
                h.SignIn(Uid);
                Cache(h, Zip("Top/About/About.xml", "<ModMetaData/>", "Top/Textures/a.png", Png(4, 3),
                             "Top/Assemblies/x.dll", "MZ", "Top/Other/b.png", Png(2, 2)), "Top.zip");
                var v = (Dictionary<string, object>)h.Ok("artifact.inspect", new { jobId = Job });
                var kinds = new Dictionary<string, string>();
                foreach (Dictionary<string, object> f in (object[])v["files"]) kinds[(string)f["path"]] = (string)f["kind"];
                Assert.Equal("data", kinds["Top/About/About.xml"]);
                Assert.Equal("texture", kinds["Top/Textures/a.png"]);
                Assert.Equal("code", kinds["Top/Assemblies/x.dll"]);
                Assert.Equal(true, v["hasCode"]);
                // Only the in-scope PNG (Textures/) is a texture; Other/b.png is listed but not shown.
                var tex = (object[])v["textures"];
                var t = (Dictionary<string, object>)Assert.Single(tex);
                Assert.Equal("Top/Textures/a.png", t["path"]);
                // The 4 by 3 size is read from the image bytes. src points into the image cache
                // under this job's folder.
                Assert.Equal(4, t["w"]); Assert.Equal(3, t["h"]);
                Assert.StartsWith("https://cache.fenviza.example/" + Job + "/", (string)t["src"]);
            }
        }

        /// <summary>
        /// Checks the order of answers. not_signed_in comes before any lookup, then not_found while
        /// nothing is cached, and bad_args for a malformed id.
        /// </summary>
        [Fact]
        public void ArtifactInspectAnswersForPacksOddFilesAndMissingArtifacts()
        {
            using (var h = new BridgeHarness())
            {
                Assert.Equal("not_signed_in", h.Err("artifact.inspect", new { jobId = Job }));
                h.SignIn(Uid);
                Assert.Equal("not_found", h.Err("artifact.inspect", new { jobId = Job }));
                Assert.Equal("bad_args", h.Err("artifact.inspect", new { jobId = "XYZ" }));
                // A body named big.pack is answered as a pack: files and hasCode are null and
                // textures is empty, rather than an archive error.
                Cache(h, Encoding.ASCII.GetBytes("PFH5 pack body"), "big.pack");
                var v = (Dictionary<string, object>)h.Ok("artifact.inspect", new { jobId = Job });
                Assert.Null(v["files"]); Assert.Null(v["hasCode"]); Assert.Empty((object[])v["textures"]);
                // A .zip display name whose body is not an archive answers bad_archive.
                Cache(h, Encoding.ASCII.GetBytes("plain text, not an archive"), "x.zip");
                Assert.Equal("bad_archive", h.Err("artifact.inspect", new { jobId = Job }));
            }
        }

        // Without a game folder of the Windows host, every mods.* job answers no_dir for the game,
        // after its sign-in and argument checks.
        [Fact]
        public void ModsMethodsAnswerNoDirWithoutAGameFolder()
        {
            using (var h = new BridgeHarness())
            {
                Assert.Equal("not_signed_in", h.Err("mods.list", new { game = "stardew" }));
                h.SignIn(Uid);
                // Call returns the raw reply, so the error's params can be checked: no_dir names
                // the game it was asked about.
                var r = h.Call("mods.list", new { game = "stardew" });
                var err = (Dictionary<string, object>)r["err"];
                Assert.Equal("no_dir", err["code"]);
                Assert.Equal("stardew", ((Dictionary<string, object>)err["params"])["game"]);
                // mods.import needs a real file registered as a handle. With one, the call passes
                // its argument checks and reaches no_dir, while an unregistered token gives
                // bad_args instead.
                string file = Write(Path.Combine(h.DataRoot, "in", "m.zip"), "x");
                string tok = h.Ctx.Handles.Register(file, "file");
                Assert.Equal("no_dir", h.Err("mods.import", new { game = "stardew", files = new[] { tok }, force = true }));
                Assert.Equal("bad_args", h.Err("mods.import", new { game = "stardew", files = new[] { "AAAAAAAAAAAAAAAAAAAAAA" } }));
                // A well-formed id reaches no_dir, and "XYZ" fails with bad_args before that.
                Assert.Equal("no_dir", h.Err("mods.delete", new { game = "terraria", ids = new[] { "0123456789abcdef" } }));
                Assert.Equal("bad_args", h.Err("mods.delete", new { game = "terraria", ids = new[] { "XYZ" } }));
                // "doom" is not a known game key, so the argument check fails before any folder
                // lookup.
                Assert.Equal("bad_args", h.Err("mods.list", new { game = "doom" }));
            }
        }

        [Fact]
        public void ScanRegistryOnlyListsJustTheRegisteredPacks()
        {
            string d = BridgeHarness.TempDir();
            try
            {
                Write(Path.Combine(d, "a.pack"), "PFH5"); Write(Path.Combine(d, "b.pack"), "PFH5");
                // The entry "/A.pack" has a leading slash and upper case while the folder holds
                // "a.pack", so the match ignores both. b.pack has no registry row and is not
                // listed.
                var reg = new List<InstallItem> { new InstallItem { Id = "1", Game = "wh3", Source = "job", JobId = Job, Root = d + "/",
                    InstalledAt = "2024-01-02T03:04:05+08:00", Entries = new List<string> { "/A.pack" } } };
                var list = ModScanner.Scan("wh3", d, reg);
                var r = Assert.Single(list).ToResult();
                // The id comes from ModId over the game key and the on-disk file name.
                Assert.Equal(ModScanner.ModId("wh3", "a.pack"), r["id"]);
                Assert.Equal(true, r["fromFenviZa"]);
                Assert.Equal(Job, r["jobId"]);
                // installedAt is normalised to UTC: 03:04:05 at +08:00 becomes 19:04:05 at +00:00
                // on the previous day.
                Assert.Equal("2024-01-01T19:04:05+00:00", r["installedAt"]);
                // size is the byte length of a.pack, four ASCII characters.
                Assert.Equal(4L, r["size"]);
                // location is the scanned folder's own name joined with a backslash, not the full
                // temp path.
                Assert.Equal(Path.GetFileName(d) + "\\a.pack", r["location"]);
            }
            finally { Directory.Delete(d, true); }
        }

        [Fact]
        public void ScanFilesListsEveryMatchingFileAndRegisteredDatapacks()
        {
            string mc = BridgeHarness.TempDir();
            try
            {
                string d = Path.Combine(mc, "mods");
                // The name key has spaces around = and escaped quotes, and sits between other keys
                // and a multi-line block. The parser finds it there and turns \" into a quote.
                Write(Path.Combine(d, "b.mod"), "version=\"1\"\nname = \"Better \\\"UI\\\"\"\ntags={\n\"x\"\n}\n");
                // Without a name key, the row's name falls back to the file name.
                Write(Path.Combine(d, "c.mod"), "no name here");
                // A file whose name starts with a dot is skipped even though it has the .mod
                // extension. notes.txt does not match at all.
                Write(Path.Combine(d, ".hidden.mod"), "name=\"h\"");
                Write(Path.Combine(d, "notes.txt"), "");
                var list = ModScanner.Scan("stellaris", d, null);
                // Rows come back ordered by name: b.mod, then c.mod.
                Assert.Equal(new[] { "b.mod", "c.mod" }, list.ConvertAll(e => e.Rel).ToArray());
                Assert.Equal("Better \"UI\"", Row(list, "b.mod")["name"]);
                Assert.Equal("c.mod", Row(list, "c.mod")["name"]);
                Assert.Equal(false, Row(list, "c.mod")["fromFenviZa"]);

                // minecraft: the jars, plus a datapack zip a registry row put in a world beside mods.
                Write(Path.Combine(d, "x.jar"), "PK");
                string world = Path.Combine(mc, "saves", "W1", "datapacks");
                Write(Path.Combine(world, "Pack.zip"), "PK");
                var reg = new List<InstallItem> { new InstallItem { Id = "2", Game = "minecraft", Source = "import", Root = world,
                    Entries = new List<string> { "pack.zip" } } };
                list = ModScanner.Scan("minecraft", d, reg);
                // For minecraft only x.jar and the registered datapack count, so the .mod files
                // left in the folder add no rows.
                Assert.Equal(2, list.Count);
                var dp = list.Find(e => e.TypeKey == "mods.type.datapack");
                Assert.Equal("Pack.zip", dp.Name);
                // The datapack's Rel is relative to mc, the parent of the scanned mods folder, not
                // to the scanned folder itself.
                Assert.Equal(Path.Combine(Path.Combine(Path.Combine("saves", "W1"), "datapacks"), "Pack.zip"), dp.Rel);
                Assert.Same(reg[0], dp.Reg);
                // Source "import" with no JobId leaves fromFenviZa false even though the row
                // carries its registry entry.
                Assert.Equal(false, dp.ToResult()["fromFenviZa"]);
            }
            finally { Directory.Delete(mc, true); }
        }

        [Fact]
        public void ScanDirsWithListsFoldersHoldingTheMarker()
        {
            string d = BridgeHarness.TempDir();
            try
            {
                // Whitespace in the name is trimmed and collapsed: " Good  Mod " becomes "Good
                // Mod".
                Write(Path.Combine(d, "Good", "About", "About.xml"), "<ModMetaData><name> Good  Mod </name><packageId>me.good</packageId></ModMetaData>");
                // Core, the packageId starting with Ludeon. after trimming, and the marker-less
                // Empty folder are all absent from the expected list.
                Write(Path.Combine(d, "Core", "About", "About.xml"), "<ModMetaData><name>Core</name></ModMetaData>");
                Write(Path.Combine(d, "Lud", "About", "About.xml"), "<ModMetaData><packageId> Ludeon.X</packageId></ModMetaData>");
                Write(Path.Combine(d, "Empty", "readme.txt"), "");
                // A DTD is never read: the entity stays unexpanded and the folder's name stands.
                Write(Path.Combine(d, "Dtd", "About", "About.xml"), "<!DOCTYPE M [<!ENTITY e \"boom\">]><ModMetaData><name>&e;</name></ModMetaData>");
                var list = ModScanner.Scan("rimworld", d, null);
                // Rows are sorted by folder name, so Dtd comes before Good.
                Assert.Equal(new[] { "Dtd", "Good" }, list.ConvertAll(x => x.Rel).ToArray());
                Assert.Equal("Dtd", list[0].Name);
                var e = list[1];
                Assert.Equal("Good", e.Rel); Assert.Equal("Good Mod", e.Name); Assert.True(e.IsDir);
                // A folder row's Size here equals About.xml's length, because that is the folder's
                // only file.
                Assert.Equal((long)new FileInfo(Path.Combine(d, "Good", "About", "About.xml")).Length, e.Size);
                // Clearing the subfolders lets d be reused for the next game's case.
                foreach (string s in Directory.GetDirectories(d)) Directory.Delete(s, true);

                // stardew: a marker one level down makes one combined row; protected names stay out.
                Write(Path.Combine(d, "Combo", "[CP] Inner", "manifest.json"), "{\"Name\":\"Inner\",\"ContentPackFor\":{\"UniqueID\":\"x\"}}");
                // A lowercase "name" key is still read. Without ContentPackFor the type is smapi.
                Write(Path.Combine(d, "Smapi", "manifest.json"), "{\"name\":\"Plain\"}");
                // SaveBackup has a manifest but is a protected name, so it is never listed.
                Write(Path.Combine(d, "SaveBackup", "manifest.json"), "{\"Name\":\"SB\"}");
                list = ModScanner.Scan("stardew", d, null);
                Assert.Equal(new[] { "Combo", "Smapi" }, list.ConvertAll(x => x.Rel).ToArray());
                Assert.Equal("Inner", list[0].Name); Assert.Equal("mods.type.content_pack", list[0].TypeKey);
                Assert.Equal("Plain", list[1].Name); Assert.Equal("mods.type.smapi", list[1].TypeKey);
                foreach (string s in Directory.GetDirectories(d)) Directory.Delete(s, true);

                // rusted: folders with mod-info.txt, and .rwmod files as rows of their own.
                Write(Path.Combine(d, "Tanks", "mod-info.txt"), "[mod]\ntitle: Heavy Tanks\n");
                // A loose .rwmod file becomes its own row beside the folder rows.
                Write(Path.Combine(d, "pack.rwmod"), "PK");
                list = ModScanner.Scan("rusted", d, null);
                Assert.Equal("Heavy Tanks", Row(list, "Tanks")["name"]);
                Assert.Equal("mods.type.rwmod", list.Find(x => x.Rel == "pack.rwmod").TypeKey);
            }
            finally { Directory.Delete(d, true); }
        }

        [Theory]
        [InlineData("wh3", ".pack", true)]
        [InlineData("wh3", ".zip", false)]
        [InlineData("terraria", ".TMOD", true)]
        [InlineData("minecraft", ".jar", true)]
        [InlineData("rusted", ".rwmod", true)]
        [InlineData("stardew", ".jar", false)]
        [InlineData("stellaris", "", false)]
        [InlineData("rimworld", null, false)]
        public void ImportExtensionsFollowTheGamesRule(string game, string ext, bool ok)
        {
            // Extension matching ignores case, so ".TMOD" is accepted. An empty or null extension
            // is never accepted.
            Assert.Equal(ok, ModRules.For(game).AcceptsImport(ext));
        }

        [Fact]
        public void UnknownGameHasNoRule()
        {
            // Game keys are case-sensitive: "WH3" throws although "wh3" has a rule.
            Assert.Throws<ArgumentException>(() => ModRules.For("WH3"));
        }
    }
}
