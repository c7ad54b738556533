/*
 * Parses and validates a component manifest given as UTF-8 JSON bytes into a ComponentFiles
 * object, rejecting anything unexpected with a FormatException. Parse decodes and parses the
 * object and uses Keys to demand the exact top-level and per-entry key sets. It then checks each
 * field in turn and builds a ComponentFile for every entry in array order. Any single failure
 * aborts the whole parse, so a returned instance has passed every check.
 */
using System;
using System.Collections.Generic;

namespace FenviZa.Client.Packs
{
    public sealed class ComponentFiles
    {
        public const string FileName = "files.json";
        /// <summary>
        /// Checked against the raw byte length before decoding, so an oversized input is refused
        /// without being parsed; a null input is refused by the same check.
        /// </summary>
        public const int MaxBytes = 16 * 1024 * 1024;
        public const int MaxFiles = 20000;
        public int Format;
        public string Name;
        public string Version;
        public IList<ComponentFile> Files = new List<ComponentFile>();

        public static ComponentFiles Parse(byte[] utf8)
        {
            if (utf8 == null || utf8.Length > MaxBytes)
                throw new FormatException("files.json: too large");
            var o = StrictJson.ParseObject(StrictJson.DecodeUtf8(utf8), FileName);
            // Keys runs before any indexing, which guarantees that every o[...] lookup below finds
            // its key; extra keys are errors too.
            Keys(o, "format", "name", "version", "files");
            var f = new ComponentFiles();
            object fo = o["format"];
            // Only a long equal to 1 passes; a value of any other type fails even if it reads as
            // one.
            if (!(fo is long) || (long)fo != 1) throw new FormatException("files.json: format");
            f.Format = 1;
            f.Name = o["name"] as string;
            if (f.Name == null || !RpcArgs.FullMatch(@"^(?:kernel|pyrt|rpfm|luacheck|mecha|dotnet)$", f.Name))
                throw new FormatException("files.json: name");
            f.Version = o["version"] as string;
            if (f.Version == null || !RpcArgs.FullMatch(@"^[A-Za-z0-9._-]{1,64}$", f.Version))
                throw new FormatException("files.json: version");
            var arr = o["files"] as List<object>;
            if (arr == null || arr.Count > MaxFiles) throw new FormatException("files.json: files");
            // Duplicate detection ignores case, so "Bin/a" and "bin/A" count as the same path and
            // the second one is rejected.
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (object e in arr)
            {
                var oo = e as JsonObject; if (oo == null) throw new FormatException("files.json: entry");
                Keys(oo, "path", "sha256", "size", "exec");
                var x = new ComponentFile();
                x.Path = oo["path"] as string;
                if (x.Path == null || PackPaths.Check(x.Path) != null) throw new FormatException("files.json: path");
                if (string.Equals(x.Path, FileName, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException("files.json: lists itself");
                if (seen.ContainsKey(x.Path)) throw new FormatException("files.json: duplicate path");
                seen[x.Path] = true;
                x.Sha256 = oo["sha256"] as string;
                if (x.Sha256 == null || !RpcArgs.FullMatch(@"^[0-9a-f]{64}$", x.Sha256))
                    throw new FormatException("files.json: sha256");
                object s = oo["size"];
                // Zero is an accepted size; negative and non-long values are not.
                if (!(s is long) || (long)s < 0) throw new FormatException("files.json: size");
                x.Size = (long)s;
                object ex = oo["exec"];
                if (!(ex is bool)) throw new FormatException("files.json: exec");
                x.Exec = (bool)ex;
                f.Files.Add(x);
            }
            return f;
        }

        private static void Keys(JsonObject o, params string[] names)
        {
            foreach (string k in o.Order) if (Array.IndexOf(names, k) < 0)
                throw new FormatException("files.json: unexpected key");
            foreach (string n in names) if (!o.ContainsKey(n)) throw new FormatException("files.json: missing " + n);
        }
    }
}
