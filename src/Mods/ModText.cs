/*
 * Turns raw text from a mod folder into display names: CleanName strips and collapses characters
 * and then cuts the result with Clip. The other methods pull a candidate name out of each game's
 * descriptor format: SMAPI manifest JSON, a Paradox descriptor, a mod-info.txt with a [mod]
 * section, or chosen children of an XML root. The parsers return null, or an empty dictionary for
 * XML, when the text is missing or has no such entry. JSON or XML that will not parse gives the
 * same result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;

namespace FenviZa.Client.Mods
{
    // 模组文件夹里的小文本: 显示名清理、截断, 以及各游戏描述文件里的名字
    static class ModText
    {
        /// <summary>
        /// A cleaned display name is cut to this many characters.
        /// </summary>
        public const int MaxName = 200;

        // 显示名: 控制/格式字符去掉, 空白并成一个空格, 首尾去空白; 空的或带 U+FFFD(解码失败)的用 fallback
        public static string CleanName(string raw, string fallback)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return fallback;
            }
            var sb = new StringBuilder(raw.Length);
            // True after a whitespace or control run has been turned into a space, so a run gives
            // one space. Because of the sb.Length check, leading whitespace adds nothing. Example:
            // "\t a\r\n b" becomes "a b".
            bool space = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // A replacement character means the text was not decodable, so the name is not
                // shown at all.
                if (c == '\uFFFD')
                {
                    return fallback;
                }
                // A valid surrogate pair is copied whole before the category check. A lone half
                // reports UnicodeCategory.Surrogate and is dropped by the branch below.
                if (char.IsHighSurrogate(c) && i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
                {
                    sb.Append(c).Append(raw[++i]);
                    space = false;
                    continue;
                }
                UnicodeCategory cat = char.GetUnicodeCategory(c);
                if (char.IsWhiteSpace(c) || cat == UnicodeCategory.Control)
                {
                    // Runs of whitespace and line breaks become one space.
                    if (!space && sb.Length > 0) sb.Append(' ');
                    space = true;
                    continue;
                }
                if (cat == UnicodeCategory.Format || cat == UnicodeCategory.Surrogate
                    || cat == UnicodeCategory.PrivateUse || cat == UnicodeCategory.OtherNotAssigned)
                {
                    continue;
                }
                sb.Append(c);
                space = false;
            }
            // A trim runs again after clipping because the cut can end on a space. If every
            // character was removed, the fallback is used.
            string name = Clip(sb.ToString().Trim(), MaxName).Trim();
            return name.Length > 0 ? name : fallback;
        }

        // 最多 max 个 UTF-16 单元, 不留半个代理对; null 仍是 null
        public static string Clip(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            int n = max;
            // Steps back one unit when the cut would keep only the high half of a pair. Example:
            // "ab😀" has length 4; with max 3, s[2] is a high surrogate, so the result is "ab".
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }

        // 小文本文件(≤1 MiB); 不存在、太大或读不了都是 null
        public static string ReadText(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            return SteamLibraries.ReadSmallText(path);
        }

        // SMAPI 的 manifest.json: Name, 以及有没有 ContentPackFor(键名不分大小写)
        public static void StardewManifest(string json, out string name, out bool contentPackForPresent)
        {
            name = null;
            contentPackForPresent = false;
            if (string.IsNullOrEmpty(json)) return;
            Dictionary<string, object> doc;
            try
            {
                // A top-level array or scalar is not a Dictionary, so the cast gives null and the
                // method returns with both outputs unset. The two catch clauses turn malformed or
                // too-deep JSON into the same empty answer.
                doc = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 32 }
                    .DeserializeObject(json) as Dictionary<string, object>;
            }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            if (doc == null) return;
            foreach (var kv in doc)
            {
                // Keys are matched without case. Name is only taken while still null, so a
                // non-string Name value leaves room for a later key spelled differently.
                // ContentPackFor counts only when its value is not null.
                if (string.Equals(kv.Key, "Name", StringComparison.OrdinalIgnoreCase) && name == null)
                {
                    name = kv.Value as string;
                }
                else if (string.Equals(kv.Key, "ContentPackFor", StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                {
                    contentPackForPresent = true;
                }
            }
        }

        // Paradox 描述文件里顶层的 name="..."(也认不带引号的单词); 没有就是 null
        public static string ParadoxName(string descriptorText)
        {
            if (string.IsNullOrEmpty(descriptorText)) return null;
            // The first line that begins with name, after spaces, tabs or a BOM, gives the match.
            // Group 1 is the quoted text and group 2 a bare word ending at whitespace, a quote, a
            // brace or #. Example: name = "A \"B\"" gives A "B", and name=Foo #x gives Foo. The
            // pattern is case-sensitive.
            var m = ParadoxNameRegex.Match(descriptorText);
            if (!m.Success) return null;
            if (m.Groups[2].Success) return m.Groups[2].Value;
            // \" and \\ inside the quotes are the only escapes the format writes.
            return Regex.Replace(m.Groups[1].Value, @"\\([""\\])", "$1");
        }
        private static readonly Regex ParadoxNameRegex = new Regex(
            @"^[ \t\uFEFF]*name[ \t]*=[ \t]*(?:""((?:[^""\\\r\n]|\\.)*)""|([^\s""{}#]+))",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        // mod-info.txt 的 title: [mod] 段里的 "title: x" 或 "title = x"
        public static string RustedTitle(string iniText)
        {
            if (string.IsNullOrEmpty(iniText)) return null;
            bool inMod = false;
            foreach (string raw in iniText.Split('\n'))
            {
                // Splitting on '\n' leaves '\r' at line ends, and Trim removes it. The BOM is
                // stripped after the trim, so only a BOM at the start of the line is removed.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                if (line[0] == '[')
                {
                    // Any section header updates the flag, so a section after [mod] turns matching
                    // off again.
                    inMod = string.Equals(line, "[mod]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inMod) continue;
                // The first ':' or '=' splits key from value. Example: "title = My Mod" gives "My
                // Mod". An empty first title returns null without looking for a later one.
                int sep = line.IndexOfAny(new[] { ':', '=' });
                if (sep <= 0) continue;
                if (!string.Equals(line.Substring(0, sep).Trim(), "title", StringComparison.OrdinalIgnoreCase)) continue;
                string v = line.Substring(sep + 1).Trim();
                return v.Length > 0 ? v : null;
            }
            return null;
        }

        // XML 根元素下名字在 keys 里的子元素的文本(同名取第一个); 解析不了就是空表, 从不返回 null
        public static Dictionary<string, string> XmlRootChildren(string xml, string[] keys)
        {
            var r = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(xml) || keys == null || keys.Length == 0) return r;
            // No DTD and no resolver: a mod's XML never pulls in other files or expands entities.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                IgnoreComments = true, IgnoreProcessingInstructions = true,
            };
            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                using (var sr = new StringReader(xml))
                using (var xr = XmlReader.Create(sr, settings))
                {
                    doc.Load(xr);
                }
                if (doc.DocumentElement == null) return r;
                // Only direct children of the root are read, by LocalName, so a namespace prefix
                // is ignored. InnerText joins the text of all descendants.
                foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                {
                    if (n.NodeType != XmlNodeType.Element || r.ContainsKey(n.LocalName)) continue;
                    if (Array.IndexOf(keys, n.LocalName) < 0) continue;
                    r[n.LocalName] = n.InnerText;
                }
            }
            catch (XmlException) { r.Clear(); }
            return r;
        }
    }
}
