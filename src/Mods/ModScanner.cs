/*
 * Turns a game's mod folder and the install registry into display rows. Scan picks a listing
 * strategy from the game's ModRule: files with one extension, registry-only files, or first-level
 * folders holding a marker file, plus extra loose files and registered data packs where the rule
 * asks for them. Make builds each row, ModId gives it a stable Id, FindReg matches it to a
 * registry item, and the rows are sorted and capped before they are returned. Disk reads swallow
 * I/O and permission errors, so unreadable folders count as empty and unknown sizes as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace FenviZa.Client.Mods
{
    // 「装了啥」的一条扫描结果
    // Id 是 sha1("<game>|<rel>") 的前 16 个十六进制
    // Location 是列表那一行的"位置"那格
    sealed class ModEntry
    {
        public string Game;
        public string Id;
        public string Rel;          // 规范相对路径(反斜杠), 和登记 entries 匹配用
        public string Name;
        public string TypeKey;      // locale 的 mods.type.*
        public string Location;     // 列表那一行看到的"位置"(相对)
        public string FullPath;     // 磁盘上那一行的绝对路径
        public bool IsDir;          // 一行指向的是目录还是单个文件
        public long? Size;          // 字节数(算不出来时为 null)
        public InstallItem Reg;     // 配上这一行的登记条目(没配上就是 null)

        /// <summary>
        /// True only when a registry item was matched and its Source is exactly "job"; the test is
        /// case-sensitive, so "Job" gives false.
        /// </summary>
        public bool FromFenviZa { get { return Reg != null && string.Equals(Reg.Source, "job", StringComparison.Ordinal); } } // 装在「FenviZa 安装」那格
        /// <summary>
        /// Builds the ordinal-keyed dictionary returned for one row; FullPath, Rel, IsDir and Game
        /// are not included in it.
        /// </summary>
        public Dictionary<string, object> ToResult()
        {
            var r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["id"] = Id;
            r["name"] = Name;
            r["typeKey"] = TypeKey;
            r["size"] = Size.HasValue ? (object)Size.Value : null;
            r["location"] = Location;
            bool from = FromFenviZa;
            r["fromFenviZa"] = from;
            // A job id is passed on only for rows from a job whose id passes RpcArgs.FullMatch
            // against 32 lowercase hex characters; any other case gives null.
            r["jobId"] = (from && Reg.JobId != null && RpcArgs.FullMatch("^[0-9a-f]{32}$", Reg.JobId)) ? Reg.JobId : null;
            // installedAt is null both when no registry item matched and when NormIso cannot parse
            // the stored time.
            r["installedAt"] = Reg != null ? ModScanner.NormIso(Reg.InstalledAt) : null;
            return r;
        }
    }

    static class ModScanner
    {
        // 扫描上限(防御: 符号链接循环 / 游戏目录里海量文件)
        public const int MaxListed = 2000;
        /// <summary>
        /// Caps how many entries Dirs and Files enumerate in one folder; entries beyond the cap are
        /// silently ignored.
        /// </summary>
        public const int MaxScanned = 20000;
        public const int SizeFilesPerDir = 5000;
        public const int SizeFilesPerScan = 50000;
        public const int MaxLocation = 520;

        // Mod 编号
        public static string ModId(string game, string rel)
        {
            using (var sha = SHA1.Create())
            {
                // Hashes the UTF-8 text "<game>|<rel>" and keeps the first 8 of the 20 bytes,
                // which gives a 16-character Id. Rel is hashed exactly as given, so "Foo.tmod" and
                // "foo.tmod" get different Ids even though FindReg matches them alike.
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(game + "|" + rel));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture)); // 每字节固定 2 位
                }
                return sb.ToString();
            }
        }

        // 按名字排(同名再按 rel), 最多 MaxListed 行
        // registry 里的 null 条目一律跳过
        public static List<ModEntry> Scan(string game, string modDir, IList<InstallItem> registry)
        {
            // An unknown game throws here, before any disk access.
            var rule = ModRules.For(game);
            var root = NormDir(modDir);
            var list = new List<ModEntry>();
            if (root == null || !Directory.Exists(root))
            {
                return list;
            }
            var all = new List<InstallItem>();     // 该游戏的全部登记条目
            var here = new List<InstallItem>();    // 根目录就是这个模组文件夹的登记条目
            if (registry != null)
            {
                // Items are sorted into two lists in one pass. all keeps every item for this game,
                // while here keeps only items whose Root normalises to this same folder. Rows
                // inside the folder are matched against here; data packs live outside the folder
                // and need all.
                foreach (var it in registry)
                {
                    if (it != null && string.Equals(it.Game, game, StringComparison.Ordinal))
                    {
                        all.Add(it);
                        if (SamePath(it.Root, root))
                        {
                            here.Add(it);
                        }
                    }
                }
            }
            int scanBudget = ModScanner.SizeFilesPerScan; // 目录大小统计在一次扫描里共用的文件数预算
            // For root C:\Games\Mods this is "Mods", so a file Foo.tmod shows as Mods\Foo.tmod.
            var folderName = Path.GetFileName(root);      // 位置那格的前缀
            switch (rule.List)
            {
                case ListKind.RegistryOnly:
                    // Unregistered files are dropped here, so a folder full of .pack files with no
                    // registry entries lists nothing.
                    foreach (var f in Files(root, ModRule.ExtOf(rule.Match)))
                    {
                        var hit = FindReg(here, f.Name);
                        if (hit != null)
                        {
                            list.Add(Make(game, f.Name, f.Name, rule.TypeKey, f.FullName, false, f.Length, hit, folderName));
                        }
                    }
                    break;
                case ListKind.Files:
                    foreach (var f in Files(root, ModRule.ExtOf(rule.Match)))
                    {
                        var nm = NameOf(rule.NameFrom, f.FullName, f.Name, false);
                        // Every matching file is listed; a registry match is optional and only
                        // fills Reg.
                        list.Add(Make(game, f.Name, nm, rule.TypeKey, f.FullName, false, f.Length, FindReg(here, f.Name), folderName));
                    }
                    break;
                case ListKind.DirsWith:
                    ScanDirs(rule, game, root, folderName, here, ref scanBudget, list);
                    break;
            }
            if (rule.AlsoFilesMatch != null) // Rusted: 模组文件夹里的 .rwmod 也作为独立行
            {
                // Extra files go into the same list and take part in the later sort and cap.
                foreach (FileInfo f in Files(root, ModRule.ExtOf(rule.AlsoFilesMatch)))
                {
                    string nm = NameOf(rule.AlsoFilesNameFrom, f.FullName, f.Name, false);
                    list.Add(Make(game, f.Name, nm, rule.AlsoFilesTypeKey, f.FullName, false, f.Length,
                        FindReg(here, f.Name), folderName));
                }
            }
            if (rule.RegistryExtraTypeKey != null)
            {
                // Passes all rather than here, because registered data packs are rooted in folders
                // other than the mod folder.
                AddRegisteredDataPacks(rule, game, root, all, list);
            }
            list.Sort((a, b) =>
            {
                // Name order ignores case. Equal names fall back to an ordinal compare of Rel, so
                // the order is the same on every run.
                int r = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (r == 0)
                {
                    r = string.CompareOrdinal(a.Rel, b.Rel);
                }
                return r;
            });
            if (list.Count > MaxListed)
            {
                // Trimming after the sort keeps the first MaxListed rows in alphabetical order,
                // not the first ones found on disk.
                list.RemoveRange(MaxListed, list.Count - MaxListed);
            }
            return list;
        }

        // `dir` 一级里每个非隐藏子目录, marker 在它自己或(Depth >= 2 时)下一级子目录里
        static void ScanDirs(ModRule rule, string game, string dir, string leaf, List<InstallItem> here,
            ref int budget, List<ModEntry> list)
        {
            // Dirs returns subfolders already sorted by name and capped at MaxScanned.
            foreach (DirectoryInfo sub in Dirs(dir))
            {
                if (Hidden(sub.Name) || rule.IsProtected(sub.Name))
                {
                    continue;
                }
                string markerDir = null;
                // A marker directly in the folder takes priority. Only when it is absent, and
                // Depth is 2 or more, is the level below searched.
                if (File.Exists(Path.Combine(sub.FullName, rule.Marker)))
                {
                    markerDir = sub.FullName;
                }
                else if (rule.Depth >= 2 && !IsReparse(sub))
                { // 符号链接 / junction 不往下找
                    // The first inner folder in name order that holds the marker is used. For
                    // Mods\Pack\Sub\manifest.json the row is still Pack, named from Sub's
                    // manifest, and its size covers all of Pack.
                    foreach (DirectoryInfo inner in Dirs(sub.FullName))
                    {
                        if (!Hidden(inner.Name) && File.Exists(Path.Combine(inner.FullName, rule.Marker)))
                        {
                            markerDir = inner.FullName;
                            break;
                        }
                    }
                }
                if (markerDir == null || Skipped(rule, sub.Name, markerDir))
                {
                    continue;
                }
                var nm = NameOf(rule.NameFrom, markerDir, sub.Name, true);
                // Rules with no fixed TypeKey choose a type for each folder from its manifest.
                var tk = rule.TypeKey ?? StardewType(rule, markerDir);
                // Rel is always the first-level folder name, so deletion and registry matching
                // work on the outer folder. Reparse points get a null size so links are not
                // followed; other folders draw on the shared budget.
                list.Add(Make(game, sub.Name, nm, tk, sub.FullName, true,
                    IsReparse(sub) ? null : DirSize(sub.FullName, ref budget), FindReg(here, sub.Name), leaf));
            }
        }

        // 这个子目录该不该跳过: 目录名在 SkipDirNames 里,
        // 或 packageId 带 SkipPackageIdPrefixes 的头部(都忽略大小写)
        static bool Skipped(ModRule rule, string dirName, string markerDir)
        {
            foreach (var n in rule.SkipDirNames)
            {
                if (string.Equals(n, dirName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            // The XML is read only when the rule has prefixes and a packageId source. A missing
            // file or field leaves the folder listed.
            if (rule.SkipPackageIdPrefixes.Length > 0 && rule.PackageIdFrom != null)
            {
                var id = ReadXmlField(rule.PackageIdFrom, markerDir);
                if (id != null)
                {
                    id = id.Trim();
                    foreach (var p in rule.SkipPackageIdPrefixes)
                    {
                        if (id.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // manifest.json 里有 ContentPackFor 才算「内容包」
        static string StardewType(ModRule r, string markerDir)
        {
            string val;
            bool present;
            // Only the presence flag decides the type; the value read into val is not used.
            ModText.StardewManifest(ModText.ReadText(Path.Combine(markerDir, r.TypeKeyIfJsonFile)),
                out val, out present);
            return present ? r.TypeKeyThen : r.TypeKeyElse;
        }

        // 登记内、根目录在模组文件夹的上级目录之下(但不是模组文件夹本身)的那些条目里,
        // 直接位于其根目录下的 .zip 作为数据包补列
        static void AddRegisteredDataPacks(ModRule rule, string game, string dir, List<InstallItem> mine,
            List<ModEntry> list)
        {
            // A mod folder at a drive root has no parent, so no data packs are added.
            string parent = Path.GetDirectoryName(dir);
            if (string.IsNullOrEmpty(parent))
            {
                return;
            }
            foreach (var it in mine)
            {
                // Items rooted in the mod folder itself and items with no entries are skipped.
                if (SamePath(it.Root, dir) || it.Entries == null)
                {
                    continue;
                }
                string r = NormDir(it.Root);
                // The item's root must exist and be the parent folder or lie below it. With mod
                // folder C:\Game\mods the parent is C:\Game, so a root of
                // C:\Game\saves\W\datapacks qualifies and D:\Other does not.
                if (r == null || !IsUnder(r, parent) || !Directory.Exists(r))
                {
                    continue;
                }
                foreach (var e in it.Entries)
                {
                    var rel = NormRel(e);
                    // Only entries that name a single .zip directly in the item's root are taken;
                    // a nested path such as a\b.zip is dropped.
                    if (rel == null || rel.IndexOf('\\') >= 0 || !rel.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The name is looked up on disk ignoring case; a registered file that is no
                    // longer present adds no row.
                    FileInfo df = DiskFile(r, rel);
                    if (df == null)
                    {
                        continue;
                    }
                    // 相对模组文件夹上级目录的路径
                    var leaf = df.FullName.Substring(parent.TrimEnd('\\').Length + 1);
                    // For parent C:\Game and file C:\Game\saves\W\datapacks\p.zip, leaf is
                    // saves\W\datapacks\p.zip. TrimEnd keeps the cut correct when the parent is a
                    // root such as C:\. leaf serves as rel, so the Id covers the whole path, while
                    // the row is named by the bare file name.
                    var entry = Make(game, leaf, df.Name, rule.RegistryExtraTypeKey, df.FullName, false, df.Length, it, null);
                    entry.Location = ModText.Clip(leaf, MaxLocation);
                    list.Add(entry);
                }
            }
        }

        static ModEntry Make(string game, string rel, string name, string typeKey, string full, bool isDir,
            long? size, InstallItem reg, string leaf)
        {
            // Id is derived from rel, and rel is also the fallback passed to ModText.CleanName for
            // the display name.
            return new ModEntry
            {
                Game = game, Rel = rel, Id = ModId(game, rel), Name = ModText.CleanName(name, rel),
                TypeKey = typeKey, FullPath = full, IsDir = isDir, Size = size, Reg = reg,
                // 有 leaf 时位置写成 leaf\rel
                Location = ModText.Clip(leaf == null ? rel : leaf + @"\" + rel, MaxLocation),
            };
        }

        // ---- 显示名 ----

        // nameFrom 是 "file_name" 或 "<kind>:<file>:<key>"; 读不出来就用 fallback
        static string NameOf(string nameFrom, string path, string fallback, bool pathIsDir)
        {
            // A missing source or "file_name" means the caller's fallback is used, which is the
            // file or folder name.
            if (nameFrom == null || nameFrom == "file_name")
            {
                return fallback;
            }
            // Splitting into at most three parts turns "xml:About\About.xml:name" into kind, file
            // and key; any further colons stay in the key.
            var spec = nameFrom.Split(new[] { ':' }, 3);
            if (spec.Length != 3)
            {
                return fallback;
            }
            string raw = null;
            switch (spec[0])
            {
                case "xml":
                    // The whole spec goes to ReadXmlField, which splits it again. For a file path,
                    // the XML is looked for beside the file.
                    raw = ReadXmlField(nameFrom, pathIsDir ? path : Path.GetDirectoryName(path));
                    break;
                case "kv":
                    // For a file row the file itself is read and spec[1] is ignored; this is how
                    // "kv:self:name" reads each .mod file.
                    raw = ModText.ParadoxName(ModText.ReadText(pathIsDir ? Path.Combine(path, spec[1]) : path));
                    break;
                case "json":
                    string name; bool cp;
                    ModText.StardewManifest(ModText.ReadText(Path.Combine(path, spec[1])), out name, out cp);
                    raw = name;
                    break;
                case "ini":
                    raw = ModText.RustedTitle(ModText.ReadText(Path.Combine(path, spec[1])));
                    break;
            }
            return ModText.CleanName(raw, fallback);
        }

        // "xml:<file>:<key>": 读 dir 下那个 XML 根元素下名为 key 的子元素; 读不到返回 null
        static string ReadXmlField(string spec, string dir)
        {
            var parts = spec.Split(new[] { ':' }, 3);
            // dir can be null when the caller passed Path.GetDirectoryName of a root path.
            if (parts.Length != 3 || parts[0] != "xml" || dir == null)
            {
                return null;
            }
            var vals = ModText.XmlRootChildren(ModText.ReadText(Path.Combine(dir, parts[1])), new[] { parts[2] });
            string v;
            return vals.TryGetValue(parts[2], out v) ? v : null;
        }

        // 找 entries 里有这个 rel 的登记条目(忽略大小写); 没有就是 null
        static InstallItem FindReg(List<InstallItem> here, string rel)
        {
            // The first item in registry order that lists rel wins. Entries are normalised first,
            // so an entry "Foo/" matches a folder named Foo.
            foreach (var it in here)
            {
                if (it.Entries == null)
                {
                    continue;
                }
                foreach (var e in it.Entries)
                {
                    if (string.Equals(NormRel(e), rel, StringComparison.OrdinalIgnoreCase))
                    {
                        return it;
                    }
                }
            }
            return null;
        }

        // 斜杠统一成反斜杠并去掉首尾的分隔符; 空的返回 null
        public static string NormRel(string rel)
        {
            if (string.IsNullOrEmpty(rel))
            {
                return null;
            }
            // For example, "/Foo/Bar/" becomes "Foo\Bar", and a value made only of separators
            // becomes null.
            var r = rel.Replace('/', '\\').Trim('\\');
            return r.Length > 0 ? r : null;
        }

        // ---- 枚举 ----
        // 读不到的目录当作空的
        private static IEnumerable<DirectoryInfo> Dirs(string dir)
        {
            // If an error occurs part-way through, the folders already collected are kept and
            // still sorted before return.
            var list = new List<DirectoryInfo>();
            try
            {
                int n = 0;
                foreach (var d in new DirectoryInfo(dir).EnumerateDirectories())
                {
                    // Every subfolder counts toward the cap, so at most MaxScanned folders are
                    // returned.
                    if (++n > MaxScanned)
                    {
                        break;
                    }
                    list.Add(d);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            // The case-insensitive sort makes ScanDirs visit folders, and pick inner marker
            // folders, in a stable order.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }
        private static IEnumerable<FileInfo> Files(string dir, string ext)
        {
            var list = new List<FileInfo>();
            if (ext == null)
            {
                return list;
            }
            try
            {
                int n = 0;
                foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
                {
                    // Every file counts toward the cap, including files that do not match, so
                    // matches beyond the first MaxScanned entries are missed.
                    if (++n > MaxScanned)
                    {
                        break;
                    }
                    // The length test rejects a name that is only the extension. Results are left
                    // unsorted because Scan sorts the rows.
                    if (!Hidden(f.Name) && f.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && f.Name.Length > ext.Length)
                    {
                        list.Add(f);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            return list;
        }

        // 读不到目录时当没找到
        private static FileInfo DiskFile(string dir, string name)
        {
            try
            {
                foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
                {
                    if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return f;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            return null;
        }

        private static bool Hidden(string name)
        {
            return name.Length == 0 || name[0] == '.';
        }

        // 符号链接 / junction 之类的重解析点
        private static bool IsReparse(FileSystemInfo i)
        {
            // A true result makes ScanDirs skip the inner search and report no size, and makes
            // DirSize skip that entry.
            try
            {
                return (i.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch (IOException) { return true; }            // 读不到属性的按重解析点处理
            catch (UnauthorizedAccessException) { return true; }
        }

        // 目录的总大小: 不跟重解析点; 超出文件数预算或读不到时返回 null
        private static long? DirSize(string dir, ref int budget)
        {
            long bytes = 0;
            int nFiles = 0;
            var todo = new Stack<string>();
            todo.Push(dir);
            try
            {
                while (todo.Count > 0)
                {
                    var d = new DirectoryInfo(todo.Pop());
                    foreach (var info in d.EnumerateFileSystemInfos())
                    {
                        // Reparse points are skipped whether they are files or folders, so linked
                        // content is neither counted nor entered.
                        if (IsReparse(info))
                        {
                            continue;
                        }
                        if (info is DirectoryInfo)
                        {
                            todo.Push(info.FullName);
                            continue;
                        }
                        // There are two limits: 5000 files in this folder tree, and the scan-wide
                        // budget. With a budget of 50000 and a tree of 30000 files, file 5001
                        // returns null after using 5000 of the budget. Once the budget goes
                        // negative, every later folder holding a file also gets null.
                        if (++nFiles > ModScanner.SizeFilesPerDir || --budget < 0)
                        {
                            return null;
                        }
                        bytes += ((FileInfo)info).Length;
                    }
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (SecurityException) { return null; }
            return bytes;
        }

        // ---- 路径 ----
        // 只认绝对的盘符路径或 UNC 路径(不是 Windows 的主机上另认它自己以 / 开头的绝对路径); 规范化后去掉末尾分隔符(根目录保留)
        public static string NormDir(string p)
        {
            if (string.IsNullOrEmpty(p) || !Path.IsPathRooted(p))
            {
                return null;
            }
            // "C:\Games" passes as a drive path and "\\host\share" as a UNC path, while "D:" alone
            // and "\Games" are rejected.
            bool localDrive = p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
            bool uncShare = p.Length >= 5 && (p[0] == '\\' || p[0] == '/') && (p[1] == '\\' || p[1] == '/'); // UNC = \\host\share
            bool hostRoot = Path.DirectorySeparatorChar == '/' && p[0] == '/';
            if (!localDrive && !uncShare && !hostRoot)
            {
                return null;
            }
            try
            {
                var full = Path.GetFullPath(p); // 处理 .. / .
                // Trailing separators are removed until only three characters remain, so
                // "C:\Games\" becomes "C:\Games" while "C:\" keeps its separator.
                while (full.Length > 3 && (full.EndsWith("\\", StringComparison.Ordinal) || full.EndsWith("/", StringComparison.Ordinal)))
                {
                    full = full.Substring(0, full.Length - 1);
                }
                return full;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
            catch (SecurityException) { return null; }
        }

        public static bool SamePath(string a, string b)
        {
            var x = NormDir(a);
            var y = NormDir(b);
            // Both sides are normalised first, so "C:\Games\" equals "c:\games"; if either side is
            // invalid the result is false.
            return x != null && y != null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        // path 在 root 之下(包括 root 本身), 忽略大小写
        public static bool IsUnder(string path, string root)
        {
            if (path == null || root == null)
            {
                return false;
            }
            if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var sep = Path.DirectorySeparatorChar.ToString();
            // Adding the separator stops a sibling from matching by prefix, so C:\Game2 is not
            // under C:\Game.
            var prefix = root.EndsWith(sep, StringComparison.Ordinal) ? root : root + sep;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // 时间字符串 → UTC 的 "yyyy-MM-ddTHH:mm:ss+00:00"; 没带时区的按 UTC 算, 解析不了返回 null
        public static string NormIso(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            DateTime dt;
            // Times without an offset are read as UTC, and times with an offset are shifted to
            // UTC, so a +08:00 input moves back eight hours.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dt))
            {
                return null;
            }
            // The quoted separators keep the output fixed in every culture; fractions of a second
            // are dropped.
            return dt.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture) + "+00:00";
        }
    }
}
