/*
 * Holds a fixed per-game table of listing and deletion rules, built once when the class is first
 * used and keyed by exact game name. For looks up one rule and rejects unknown names, while All
 * returns the rules in the order of RpcArgs.Games. ModScanner reads each rule's List kind, Marker,
 * Depth and name and type sources to decide what rows a mod folder produces.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;

namespace FenviZa.Client.Mods
{
    // 每个游戏「装了啥」的规则: 怎么列、显示名从哪读、类型、删除范围
    static class ModRules
    {
        /// <summary>
        /// Filled by Build during type initialisation; the Ordinal comparer makes lookups
        /// case-sensitive, so "WH3" is not found.
        /// </summary>
        static readonly Dictionary<string, ModRule> Table = Build();

        // 未知游戏名抛 ArgumentException
        public static ModRule For(string game)
        {
            ModRule r;
            // The null test must come first, because TryGetValue with a null key throws
            // ArgumentNullException instead of the ArgumentException callers expect.
            if (game == null || !Table.TryGetValue(game, out r))
            {
                throw new ArgumentException("unknown game: " + game);
            }
            return r;
        }

        public static IList<ModRule> All()
        {
            var l = new List<ModRule>();
            // Each name in RpcArgs.Games is looked up with the indexer, so a name with no entry in
            // Table throws KeyNotFoundException rather than being skipped.
            foreach (var g in RpcArgs.Games)
            {
                l.Add(Table[g]);
            }
            return l;
        }

        static Dictionary<string, ModRule> Build()
        {
            var t = new Dictionary<string, ModRule>(StringComparer.Ordinal);
            // RegistryOnly means a .pack in the folder becomes a row only if a registry item
            // rooted there lists its file name.
            t["wh3"] = new ModRule
            {
                Game = "wh3", UploadExt = ".pack", ImportExts = new[] { ".pack" },
                List = ListKind.RegistryOnly, Match = "*.pack",
                NameFrom = "file_name", TypeKey = "mods.type.wh3_pack",
                Delete = DeleteScope.RegistryOnly,
                DeleteScopeText = "登记里的那个 .pack 文件(rel = 文件名);登记外的 .pack 不列也不删",
            };
            // A first-level folder counts only if About\About.xml sits directly inside it. Skipped
            // drops the folder named Core and any folder whose packageId starts with the listed
            // prefix.
            t["rimworld"] = new ModRule
            {
                Game = "rimworld", UploadExt = ".zip", ImportExts = new[] { ".zip" },
                List = ListKind.DirsWith, Marker = @"About\About.xml", Depth = 1,
                NameFrom = "xml:About\\About.xml:name", TypeKey = "mods.type.rimworld",
                SkipDirNames = new[] { "Core" }, SkipPackageIdPrefixes = new[] { "ludeon." },
                PackageIdFrom = "xml:About\\About.xml:packageId",
                Delete = DeleteScope.FirstLevelDir,
                DeleteScopeText = "该一级子目录(rel = 目录名)",
            };
            // Each *.mod file is its own row, named by ParadoxName from that same file, because
            // "self" is ignored when the scanned path is a file.
            t["stellaris"] = new ModRule
            {
                Game = "stellaris", UploadExt = ".zip", ImportExts = new[] { ".zip" },
                List = ListKind.Files, Match = "*.mod",
                NameFrom = "kv:self:name", TypeKey = "mods.type.stellaris",
                Delete = DeleteScope.ModFileOnly,
                DeleteScopeText = "登记外:只删这个 <X>.mod 文件本身(rel = 文件名),不解析 path=、不删任何目录(创意工坊的 ugc_*.mod 指向 mod 目录之外);登记内:按登记 entries(目录 + .mod)",
            };
            t["terraria"] = new ModRule
            {
                Game = "terraria", UploadExt = ".zip", ImportExts = new[] { ".zip", ".tmod" },
                List = ListKind.Files, Match = "*.tmod",
                NameFrom = "file_name", TypeKey = "mods.type.tmod",
                Delete = DeleteScope.OwnFile,
                DeleteScopeText = "该 .tmod 文件(rel = 文件名)",
            };
            // Only *.jar files are listed from the folder itself. RegistryExtraTypeKey makes Scan
            // also call AddRegisteredDataPacks for registered .zip files kept elsewhere.
            t["minecraft"] = new ModRule
            {
                // 模组文件夹里的 .jar 逐个列出; 登记内的数据包 zip 另外补列
                Game = "minecraft", UploadExt = ".zip", ImportExts = new[] { ".zip", ".jar" },
                List = ListKind.Files, Match = "*.jar",
                NameFrom = "file_name", TypeKey = "mods.type.jar",
                RegistryExtraTypeKey = "mods.type.datapack",
                Delete = DeleteScope.OwnFile,
                DeleteScopeText = "该 .jar 文件(rel = 文件名);数据包只有登记内的,按登记 entries",
            };
            // 组合包(一级目录下再套一层带 manifest.json 的子目录)整个算成一项
            t["stardew"] = new ModRule
            {
                Game = "stardew", UploadExt = ".zip", ImportExts = new[] { ".zip" },
                List = ListKind.DirsWith, Marker = "manifest.json", Depth = 2,
                CombinedCountsAsOne = true,
                NameFrom = "json:manifest.json:Name",
                TypeKeyIfJsonFile = "manifest.json", TypeKeyIfJsonKey = "ContentPackFor",
                TypeKeyThen = "mods.type.content_pack", TypeKeyElse = "mods.type.smapi",
                ProtectedNames = new[] { "ConsoleCommands", "SaveBackup", "ErrorHandler" },
                Delete = DeleteScope.FirstLevelDir,
                DeleteScopeText = "该一级子目录(组合包整个算一项;rel = 一级目录名);protected_names 不列不删",
            };
            // 一级子目录(带 mod-info.txt)和模组文件夹里的 .rwmod 文件都列出
            t["rusted"] = new ModRule
            {
                Game = "rusted", UploadExt = ".zip", ImportExts = new[] { ".zip", ".rwmod" },
                List = ListKind.DirsWith, Marker = "mod-info.txt", Depth = 1,
                NameFrom = "ini:mod-info.txt:title", TypeKey = "mods.type.rusted_folder",
                AlsoFilesMatch = "*.rwmod", AlsoFilesNameFrom = "file_name",
                AlsoFilesTypeKey = "mods.type.rwmod",
                Delete = DeleteScope.FirstLevelDir,
                DeleteScopeText = "该一级子目录或 .rwmod 文件(rel = 目录名或文件名)",
            };
            return t;
        }
    }
}
