/*
 * Inspects an uploaded mod artifact and builds a result map with its file listing, a flag for
 * code, and previews of selected PNG textures. Inspect sniffs the file head; for a ZIP it lists
 * every entry through KindOf, collects PNG candidates from the archive and from up to two nested
 * jars, filters them by sidecar flags and by duplicates in source folders, sorts them, and hands
 * them to Extract, which fills the media cache. Opened jars are shared through a list that Inspect
 * disposes only after Extract, because candidates keep reading from them. Most dropped items
 * become InspectSkip entries on the outcome, while a missing file, head I/O failure, unknown
 * format or broken outer archive raises BridgeError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;   // SHA1 only — names an asset
using System.Text;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Mods {
    /// <summary>
    /// One dropped item: Path is the slash-separated display path and Reason a short
    /// colon-separated code such as png:over_2048; ToString puts the reason first for the debug
    /// log.
    /// </summary>
    internal sealed class InspectSkip {
        public string Path, Reason;
        public override string ToString() { return Reason + " " + Path; }
    }
    /// <summary>
    /// Result is the map built by Shape; OuterBytesRead is set only on the ZIP path and stays 0 for
    /// packs.
    /// </summary>
    internal sealed class InspectOutcome {
        public Dictionary<string, object> Result;
        public long OuterBytesRead;
        public readonly List<InspectSkip> Skipped = new List<InspectSkip>();
    }
    internal static class ArtifactInspector {
        /// <summary>
        /// MaxTextures and MaxCandidates apply to candidates in sorted display order, so the same
        /// archive always yields the same selection.
        /// </summary>
        public const int MaxTextures = 24;
        public const int MaxTextureSide = 2048;
        public const int MaxCandidates = 200;
        public const int MaxJars = 2;
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes, passed as the cap to ReadAllBytes for each sidecar.
        /// </summary>
        public const long SidecarMaxBytes = 1024L * 1024;
        public const string SidecarName = "FenviZa.AIGC.json";
        /// <summary>
        /// Only the result's paths are clipped; cache keys and skip entries keep the full display
        /// path.
        /// </summary>
        public const int MaxPathChars = 520;
        /// <summary>
        /// Ordinal comparison keeps the order independent of culture, so the limits in Extract pick
        /// the same candidates on every machine.
        /// </summary>
        private static Comparison<Cand> byDisplay = delegate(Cand a, Cand b) {
            return string.CompareOrdinal(a.Display, b.Display);
        };
        private static Comparison<SafeZipEntry> byPath = delegate(SafeZipEntry a, SafeZipEntry b) {
            return string.CompareOrdinal(a.Path, b.Path);
        };
        public static InspectOutcome Inspect(string jobId, ArtifactInfo info, IMediaCache media, string tempDir, SafeZipLimits limits) {
            // A missing info or empty path fails before the file is opened.
            if (info == null || string.IsNullOrEmpty(info.Path)) throw new BridgeError("not_found");
            var outcome = new InspectOutcome();
            byte[] head = ReadHead(info.Path);
            // PK\3\4 starts a ZIP local file header and PK\5\6 the end record of an empty ZIP, so
            // an empty archive still takes the ZIP path.
            bool isZip = head.Length >= 4
                && head[0] == 0x50 && head[1] == 0x4B
                && ((head[2] == 3 && head[3] == 4) || (head[2] == 5 && head[3] == 6));
            if (!isZip) {
                // && binds tighter than ||, so the file counts as a pack if it starts with the
                // bytes PFH or if its display name ends in .pack.
                bool pack = head.Length >= 3 && head[0] == (byte)'P' && head[1] == (byte)'F' && head[2] == (byte)'H'
                    || (info.DisplayName != null
                        && info.DisplayName.EndsWith(".pack", StringComparison.OrdinalIgnoreCase));
                if (!pack) throw new BridgeError("bad_archive");
                // Packs are not opened: the result has null files, an empty texture list and null
                // hasCode, which keeps it distinct from a ZIP with no entries (empty list, false).
                outcome.Result = Shape(null, new List<object>(), null);
                return outcome;
            }
            // Collects every jar Candidates opens; they must stay open until the finally below
            // because Extract reads candidate bytes from them.
            var jars = new List<SafeZipArchive>();
            try {
                // Default SafeZipLimits apply when the caller passes none.
                using (SafeZipArchive z = SafeZip.Open(info.Path, limits ?? new SafeZipLimits())) {
                    var files = new List<object>();
                    bool hasCode = false;
                    foreach (SafeZipEntry e in z.Entries) {
                        // Directories are left out of the listing; each other entry gets a kind,
                        // and any entry of kind code sets hasCode.
                        if (e.IsDirectory) continue;
                        string kind = KindOf(e.Path);
                        if (kind == "code") hasCode = true;
                        var row = new Dictionary<string, object>(StringComparer.Ordinal);
                        // Backslashes become slashes before clipping; size is the entry's Length
                        // as the archive reports it.
                        row["path"] = ModText.Clip(e.Path.Replace('\\', '/'), MaxPathChars);
                        row["size"] = e.Length;
                        row["kind"] = kind;
                        files.Add(row);
                    }
                    // DropDuplicates runs after ApplySidecar, so a source copy rejected by a
                    // sidecar no longer knocks out its twin outside source; sorting comes last so
                    // the limits in Extract fall on a stable order.
                    var cands = Candidates(z, jars, outcome);
                    cands = ApplySidecar(z, cands, outcome);
                    cands = DropDuplicates(cands, outcome);
                    cands.Sort(byDisplay);
                    var textures = Extract(jobId, info, media, tempDir, cands, outcome);
                    // Taken only after every stage has read from z.
                    outcome.OuterBytesRead = z.ReadBytes;
                    outcome.Result = Shape(files, textures, hasCode);
                }
            } finally {
                // Runs even when a stage throws, so nested jars are disposed on every path; the
                // outer archive is closed by its using block.
                foreach (SafeZipArchive j in jars) j.Dispose();
            }
            foreach (InspectSkip s in outcome.Skipped) Log.Debug("inspect: skipped {0}", s); // Reason/Path only — never bytes
            return outcome;
        }
        private static Dictionary<string, object> Shape(List<object> files, List<object> textures, object hasCode) {
            var r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["files"] = files;
            r["textures"] = textures;
            r["hasCode"] = hasCode;
            return r;
        }
        private static byte[] ReadHead(string path) {
            try {
                // Reads at most 8 bytes, looping because Read may return fewer than asked; a
                // shorter file yields a shorter array and an empty file an empty one, which fails
                // every signature check.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64)) {
                    var h = new byte[8];
                    int n = 0;
                    while (n < h.Length) {
                        int r = f.Read(h, n, h.Length - n);
                        if (r <= 0) break;
                        n += r;
                    }
                    if (n < h.Length) Array.Resize(ref h, n);
                    return h;
                }
            } catch (FileNotFoundException) { throw new BridgeError("not_found");
            } catch (DirectoryNotFoundException) { throw new BridgeError("not_found");
            } catch (UnauthorizedAccessException) { throw new BridgeError("io_error");
            } catch (IOException) { throw new BridgeError("io_error"); }
        }
        public static string KindOf(string path) {
            // Both separators are accepted, so callers may pass either path style.
            string[] seg = path.Replace('/', '\\').Split('\\');
            string name = seg[seg.Length - 1];
            // README and license files are docs, wherever they sit.
            if (name.StartsWith("README", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("LICENSE", StringComparison.OrdinalIgnoreCase)) return "doc";
            int dot = name.LastIndexOf('.');
            // The extension runs from the last dot and is lower-cased, so "archive.tar.gz" is
            // judged by ".gz"; a name without a dot gets an empty extension, which In rejects,
            // ending as other.
            string ext = dot >= 0 ? name.Substring(dot).ToLowerInvariant() : "";
            // The immediate folder, empty for a bare file name.
            string parent = seg.Length >= 2 ? seg[seg.Length - 2] : "";
            // JSON under lang/ or i18n/ is translation text.
            if (ext == ".json" && (Eq(parent, "lang") || Eq(parent, "i18n"))) return "text";
            if (In(CodeExts, ext)) return "code";
            if (In(ScriptExts, ext)) return "script";
            if (In(DataExts, ext)) return "data";
            if (In(TextureExts, ext)) return "texture";
            if (In(TextExts, ext)) return "text";
            return "other";
        }
        private static bool In(string[] list, string ext) {
            return ext.Length > 0 && Array.IndexOf(list, ext) >= 0;
        }
        private static bool Eq(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        // rel is the entry path below its top segment.
        public static bool InScope(string rel) {
            string[] sub = rel.Split('\\');
            int n = sub.Length;
            string name = sub[n - 1];
            // Only backslashes split rel here. Examples that pass: "units\a.png", "thumbnail.png",
            // "assets\b.png", "About\Preview.png", "Textures\x\c.png".
            if (n >= 2 && Eq(sub[0], "units")) return true;
            if (n == 1 && Eq(name, "thumbnail.png")) return true;
            if (n >= 2 && Eq(sub[0], "assets")) return true;
            // assets one folder down, e.g. "Lib\assets\x.png".
            if (n >= 3 && Eq(sub[1], "assets")) return true;
            // e.g. "source\X\Content\y.png"; at least one name must sit under Content.
            if (n >= 4 && Eq(sub[0], "source") && Eq(sub[2], "Content")) return true;
            // icon.png counts only at the top or exactly one folder inside source:
            // "source\X\icon.png" passes, "source\X\Y\icon.png" does not.
            if (Eq(name, "icon.png")) {
                if (n == 1 || (n == 3 && Eq(sub[0], "source"))) return true;
            }
            if (n >= 2 && Eq(sub[0], "Textures")) return true;
            if (n == 2 && Eq(sub[0], "About") && Eq(name, "Preview.png")) return true;
            return false;
        }
        // assets/<id>/textures/... inside a jar.
        public static bool InJarScope(string jarRel) {
            // "assets\mymod\textures\block\a.png" passes; "assets\mymod\a.png" has three segments
            // and fails.
            string[] s = jarRel.Split('\\');
            return s.Length >= 4 && Eq(s[0], "assets") && Eq(s[2], "textures");
        }
        private static bool IsPng(string path) {
            return path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        }
        // The path below its first segment, or null when there is no separator.
        private static string BelowTop(string path) {
            // "Mod\textures\a.png" gives "textures\a.png"; a root-level "a.png" gives null, so
            // root files are never candidates.
            int i = path.IndexOf('\\');
            return i < 0 ? null : path.Substring(i + 1);
        }
        // In-scope PNGs of the archive, plus in-scope PNGs of at most MaxJars jars that sit
        // directly below the top folder. An unreadable jar is skipped, not fatal.
        private static List<Cand> Candidates(SafeZipArchive z, List<SafeZipArchive> jars, InspectOutcome o) {
            var r = new List<Cand>();
            var jarEntries = new List<SafeZipEntry>();
            foreach (SafeZipEntry e in z.Entries) {
                if (e.IsDirectory) continue;
                string rel = BelowTop(e.Path);
                if (rel == null) continue;
                // An in-scope PNG becomes a candidate; otherwise a .jar lying directly below the
                // top folder is queued, e.g. "Mod\lib.jar" but not "Mod\libs\lib.jar".
                if (IsPng(e.Path) && InScope(rel)) r.Add(NewCand(z, e, e.Path.Replace('\\', '/'), e.Path));
                else if (rel.IndexOf('\\') < 0 && e.Path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) jarEntries.Add(e);
            }
            // Sorting by path makes the choice of the first MaxJars jars the same on every run.
            jarEntries.Sort(byPath);
            foreach (SafeZipEntry e in jarEntries) {
                string display = e.Path.Replace('\\', '/');
                // Both checks come before reading, so excess or oversized jars cost no bytes but
                // still get a skip entry.
                if (jars.Count >= MaxJars) { Skip(o, display, "jar:too_many"); continue; }
                if (e.Length > SafeZipLimits.NestedJarMaxBytes) { Skip(o, display, "jar:too_large"); continue; }
                byte[] bytes;
                try { bytes = z.ReadAllBytes(e, SafeZipLimits.NestedJarMaxBytes); }
                catch (BridgeError be) { if (be.Code == "bad_archive") throw; Skip(o, display, "jar:" + be.Code); continue; }
                SafeZipArchive jz;
                // The jar is opened from memory with fresh default limits rather than the
                // caller's.
                try { jz = SafeZip.Open(new MemoryStream(bytes, false), new SafeZipLimits(), false); }
                catch (BridgeError be) {
                    string reason = SafeZip.ReasonOf(be);
                    Skip(o, display, "jar:" + be.Code + (reason != null ? ":" + reason : ""));
                    continue;
                }
                // Added before its entries are scanned so Inspect disposes it even if later code
                // throws.
                jars.Add(jz);
                foreach (SafeZipEntry je in jz.Entries) {
                    if (je.IsDirectory || !IsPng(je.Path) || !InJarScope(je.Path)) continue;
                    // Display joins the jar path and inner path with "!/", e.g.
                    // "Mod/lib.jar!/assets/m/textures/a.png"; OuterPath stays the jar's own entry
                    // path.
                    var c = NewCand(jz, je, display + "!/" + je.Path.Replace('\\', '/'), e.Path);
                    c.Nested = true;
                    r.Add(c);
                }
            }
            return r;
        }
        private static Cand NewCand(SafeZipArchive arc, SafeZipEntry e, string display, string outerPath) {
            var c = new Cand();
            c.Arc = arc;
            c.E = e;
            c.Display = display;
            c.OuterPath = outerPath;
            // The entry's own name without folders, used by DropDuplicates.
            c.FileName = e.Name;
            c.InSource = false;
            // InSource is set when any segment of the outer path equals source, ignoring case; for
            // a jar candidate that is the jar's path.
            foreach (string s in outerPath.Split('\\')) {
                if (Eq(s, "source")) { c.InSource = true; break; }
            }
            return c;
        }
        private static void Skip(InspectOutcome o, string path, string reason) {
            var s = new InspectSkip();
            s.Path = path;
            s.Reason = reason;
            o.Skipped.Add(s);
        }
        // When sidecars exist one or two levels deep, only candidates they mark as
        // ai_generated are kept; the rest are skipped as sidecar:not_ai. If any sidecar
        // cannot be read, every candidate is skipped as sidecar:unreadable.
        private static List<Cand> ApplySidecar(SafeZipArchive z, List<Cand> cands, InspectOutcome o) {
            var entries = new List<SafeZipEntry>();
            foreach (SafeZipEntry e in z.Entries) {
                if (e.IsDirectory || !Eq(e.Name, SidecarName)) continue;
                // Only 2 or 3 segments count, e.g. "Mod\FenviZa.AIGC.json" or
                // "Mod\sub\FenviZa.AIGC.json".
                int d = e.Path.Split('\\').Length;
                if (d == 2 || d == 3) entries.Add(e);
            }
            // With no sidecar there is no filter and every candidate passes unchanged.
            if (entries.Count == 0) return cands;
            // Keys are full backslash paths in the outer archive, compared without case, because
            // candidates are matched by OuterPath.
            var ai = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (SafeZipEntry e in entries) {
                // This is the sidecar's folder without a trailing backslash.
                // "Mod\sub\FenviZa.AIGC.json" gives "Mod\sub".
                string dir = e.Path.Substring(0, e.Path.Length - e.Name.Length).TrimEnd('\\');
                // One unreadable sidecar discards the whole set, including candidates another
                // sidecar marks.
                if (!ReadSidecar(z, e, dir, ai)) {
                    Skip(o, e.Path.Replace('\\', '/'), "sidecar:unreadable");
                    foreach (Cand c in cands) Skip(o, c.Display, "sidecar:unreadable");
                    return new List<Cand>();
                }
            }
            var named = new List<Cand>();
            foreach (Cand c in cands) {
                // A sidecar at "Mod\FenviZa.AIGC.json" listing "./textures/a.png" keeps
                // "Mod\textures\a.png". A jar candidate's OuterPath is the .jar entry, so IsPng
                // fails and it is skipped as sidecar:not_ai whenever any sidecar exists.
                if (ai.ContainsKey(c.OuterPath) && IsPng(c.OuterPath)) named.Add(c);
                else Skip(o, c.Display, "sidecar:not_ai");
            }
            return named;
        }
        // Every value is read through `as`, so a wrongly typed value fails the read instead of throwing.
        private static bool ReadSidecar(SafeZipArchive z, SafeZipEntry e, string dir, Dictionary<string, bool> ai) {
            try {
                byte[] b = z.ReadAllBytes(e, SidecarMaxBytes);
                // A UTF-8 byte order mark (EF BB BF) is skipped before decoding.
                int s = (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) ? 3 : 0;
                // Throws on invalid UTF-8.
                string text = new UTF8Encoding(false, true).GetString(b, s, b.Length - s);
                // The parser is limited to 2,097,152 characters and 16 nesting levels.
                var js = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 16 };
                var doc = js.DeserializeObject(text) as Dictionary<string, object>;
                object files;
                // The root must be an object with a Files list whose rows are all objects carrying
                // a string path; any other shape makes the whole sidecar unreadable.
                if (doc == null || !doc.TryGetValue("Files", out files)) return false;
                var rows = files as System.Collections.IList;
                if (rows == null) return false;
                foreach (object row in rows) {
                    var f = row as Dictionary<string, object>;
                    if (f == null) return false;
                    object path, flag;
                    f.TryGetValue("path", out path);
                    f.TryGetValue("ai_generated", out flag);
                    string p = path as string;
                    if (p == null) return false;
                    // Only a JSON true marks a file; false, missing or non-boolean flags are
                    // accepted but record nothing.
                    if (flag is bool && (bool)flag) {
                        // The path is made relative to the sidecar's folder: "/./img/a.png"
                        // becomes ".\img\a.png", then "img\a.png", stored as dir + "\img\a.png".
                        string rel = p.Replace('/', '\\').TrimStart('\\');
                        while (rel.StartsWith(".\\", StringComparison.Ordinal)) rel = rel.Substring(2);
                        // A path that reduces to nothing, such as "./", is ignored.
                        if (rel.Length > 0) ai[dir + "\\" + rel] = true;
                    }
                }
                return true;
            } catch (BridgeError be) {
                // A broken outer archive still aborts the inspection instead of counting as an
                // unreadable sidecar.
                if (be.Code == "bad_archive") throw;
                return false;
            } catch (DecoderFallbackException) { return false;
            } catch (ArgumentException) { return false;
            } catch (InvalidOperationException) { return false; }
        }
        // A PNG outside source/ whose file name also appears inside source/ is dropped.
        private static List<Cand> DropDuplicates(List<Cand> cands, InspectOutcome o) {
            // Names are compared without folders or case: "Mod\source\X\icon.png" drops
            // "Mod\icon.png", while two copies both inside source are kept.
            var inSource = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (Cand c in cands) if (c.InSource) inSource[c.FileName] = true;
            var kept = new List<Cand>();
            foreach (Cand c in cands) {
                if (!c.InSource && inSource.ContainsKey(c.FileName)) Skip(o, c.Display, "duplicate_outside_source");
                else kept.Add(c);
            }
            return kept;
        }
        // Up to MaxTextures textures out of at most MaxCandidates candidates, 8 MB per PNG.
        // The media cache is asked first; on a miss the PNG is checked, written to a temp
        // file, handed to the cache and the temp file deleted.
        private static List<object> Extract(string jobId, ArtifactInfo info, IMediaCache media, string tempDir,
                                            List<Cand> cands, InspectOutcome o) {
            var textures = new List<object>();
            var keys = new Dictionary<string, bool>(StringComparer.Ordinal);
            int candSeen = 0;
            // Revision and hash salt every cache key, so a changed artifact does not reuse
            // previews cached for an older one; missing values count as empty.
            string jobSalt = (info.Rev ?? "") + "|" + (info.Sha256 ?? "");
            foreach (Cand c in cands) {
                // The texture limit is checked first, so once 24 textures exist the rest are
                // skipped as limit:24 without counting toward MaxCandidates.
                if (textures.Count >= MaxTextures) { Skip(o, c.Display, "limit:24"); continue; }
                // candSeen counts every candidate that gets here, including ones later skipped for
                // size or bad data; the 201st onward is skipped.
                if (++candSeen > MaxCandidates) { Skip(o, c.Display, "limit:candidates"); continue; }
                // 8L * 1024 * 1024 = 8,388,608 bytes; the declared length is checked before any
                // cache lookup or read.
                if (c.E.Length > 8L * 1024 * 1024) { Skip(o, c.Display, "png:over_8mb"); continue; }
                string key = "t|" + c.Display + "|" + jobSalt;
                MediaRef m = null;
                // A failing lookup is logged by exception type only and treated as a miss.
                try { m = media.Get(jobId, key); } catch (Exception ex) { Log.Warn("inspect: image cache lookup failed: {0}", ex.GetType().Name); }
                if (m == null) {
                    byte[] bytes;
                    try { bytes = c.Arc.ReadAllBytes(c.E, 8L * 1024 * 1024); }
                    // A bad outer archive stays fatal; a bad entry inside a jar is only skipped.
                    catch (BridgeError be) { if (be.Code == "bad_archive" && !c.Nested) throw; Skip(o, c.Display, "png:" + be.Code); continue; }
                    MemoryStream ms = new MemoryStream(bytes, false);
                    PngInfo png;
                    try { png = PngInfo.Read(ms); } finally { ms.Dispose(); }
                    // Bytes PngInfo cannot read, or whose header fails Fits or exceeds
                    // MaxTextureSide on either side, are skipped without touching the cache.
                    if (png == null) { Skip(o, c.Display, "png:not_png"); continue; }
                    if (!png.Fits(8192, 16700000L)) { Skip(o, c.Display, "png:ihdr_too_large"); continue; }
                    if (png.Width > MaxTextureSide || png.Height > MaxTextureSide) { Skip(o, c.Display, "png:over_2048"); continue; }
                    // Unique name under tempDir, or the system temp folder when none is given.
                    string path = Path.Combine(string.IsNullOrEmpty(tempDir) ? Path.GetTempPath() : tempDir,
                        "wtm-tex-" + Guid.NewGuid().ToString("N") + ".png");
                    // The finally runs on every exit, including the continue statements, so the
                    // temp file is removed whether Put succeeded or not; delete errors are
                    // swallowed.
                    try {
                        // Put takes a file path, so the bytes are written out first.
                        try { File.WriteAllBytes(path, bytes); m = media.Put(jobId, key, path); }
                        catch (BridgeError be) { Skip(o, c.Display, "media:" + be.Code); continue; }
                        catch (IOException) { Skip(o, c.Display, "media:io"); continue; }
                        catch (UnauthorizedAccessException) { Skip(o, c.Display, "media:io"); continue; }
                    } finally { try { if (File.Exists(path)) File.Delete(path); } catch { } }
                }
                // Whether from the cache or from Put, a reference without a source or with a zero
                // dimension yields no texture.
                if (m == null || string.IsNullOrEmpty(m.Src) || m.W < 1 || m.H < 1) { Skip(o, c.Display, "media:none"); continue; }
                // The key is "tex-" plus the first 12 hex digits of the display path's SHA-1; if
                // this result already uses it, "-2", "-3" and so on are appended until it is free.
                string b = "tex-" + Sha1Hex(c.Display).Substring(0, 12);
                int sfx = 2;
                while (keys.ContainsKey(b)) { b = "tex-" + Sha1Hex(c.Display).Substring(0, 12) + "-" + sfx; sfx++; }
                keys[b] = true;
                var h = new Dictionary<string, object>(StringComparer.Ordinal);
                h["key"] = b;
                h["src"] = m.Src;
                h["poster"] = m.Poster;
                h["w"] = m.W;
                h["h"] = m.H;
                h["alpha"] = m.Alpha;
                h["bounds"] = m.Bounds;
                // The display path, clipped like the file listing.
                h["path"] = ModText.Clip(c.Display, MaxPathChars);
                textures.Add(h);
            }
            return textures;
        }
        // Lower-case hex SHA-1 of the UTF-8 bytes.
        public static string Sha1Hex(string s) {
            // Each of the 20 digest bytes becomes two digits, giving 40 characters; Extract keeps
            // the first 12.
            using (SHA1 md = SHA1.Create()) {
                byte[] d = md.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder(40);
                foreach (byte x in d) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
        /// <summary>
        /// KindOf checks these lists in order code, script, data, texture, text; .json here is
        /// overridden by the lang/i18n rule.
        /// </summary>
        private static readonly string[] CodeExts = { ".dll", ".jar", ".class", ".tmod" };
        private static readonly string[] ScriptExts = { ".lua", ".cs", ".java", ".mcfunction" };
        private static readonly string[] DataExts = { ".json", ".xml", ".txt", ".ini", ".toml", ".mod", ".tsv" };
        private static readonly string[] TextureExts = { ".png", ".dds", ".tga" };
        private static readonly string[] TextExts = { ".loc", ".yml", ".hjson" };
        // One image candidate. Display is the path shown to the UI and used in the cache key;
        // OuterPath is the entry in the outer archive; Nested marks an entry read from a jar.
        private sealed class Cand {
            /// <summary>
            /// The archive E must be read from: the outer one, or a jar kept open until Inspect
            /// disposes it.
            /// </summary>
            public SafeZipArchive Arc;
            public SafeZipEntry E;
            public string Display, OuterPath;
            /// <summary>
            /// InSource feeds DropDuplicates; Nested lets Extract skip rather than abort when a jar
            /// entry reports bad_archive.
            /// </summary>
            public bool InSource, Nested;
            /// <summary>
            /// Entry name without folders.
            /// </summary>
            public string FileName;
        }
    }
}
