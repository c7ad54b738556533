/*
 * DenyCatalog — the machine-global list of user folders that must never be
 * routed through the agent.
 *
 * Existing() is recomputed on every call from the current user's well-known
 * folders and the Steam roots.
 *
 * base is part of the catalog identity: "profile" / "appdata" /
 * "localappdata" / "steam".  steam expands over userdata + config and never
 * includes steamapps.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviZa.Client.Local
{
    /// <summary>The fixed, offline catalog (30 entries).</summary>
    public static class DenyCatalog
    {
        /// <summary>One catalog row.</summary>
        public sealed class Entry
        {
            /// <summary>Risk group (credentials / browsers / chat / games).</summary>
            public readonly string Group;
            /// <summary>Base name: profile / appdata / localappdata / steam.</summary>
            public readonly string Base;
            /// <summary>Relative path under the base (steam uses config|userdata).</summary>
            public readonly string Rel;

            /// <summary>Construct one row.</summary>
            public Entry(string group, string b, string rel)
            {
                Group = group;
                Base = b;
                Rel = rel;
            }
        }

        /// <summary>The complete fixed catalog, in catalog order.</summary>
        public static readonly Entry[] Entries = new Entry[]
        {
            new Entry("credentials","profile",".codex\\auth.json"),
            new Entry("credentials","profile",".ssh"),
            new Entry("credentials","profile",".aws"),
            new Entry("credentials","profile",".azure"),
            new Entry("credentials","profile",".docker"),
            new Entry("credentials","profile",".kube"),
            new Entry("credentials","profile",".gnupg"),
            new Entry("credentials","profile",".git-credentials"),
            new Entry("credentials","appdata","Microsoft\\Protect"),
            new Entry("credentials","appdata","Microsoft\\Credentials"),
            new Entry("credentials","localappdata","Microsoft\\Credentials"),
            new Entry("credentials","localappdata","Microsoft\\Vault"),
            new Entry("browsers","localappdata","Google\\Chrome\\User Data"),
            new Entry("browsers","localappdata","Microsoft\\Edge\\User Data"),
            new Entry("browsers","localappdata","BraveSoftware\\Brave-Browser\\User Data"),
            new Entry("browsers","appdata","Mozilla\\Firefox\\Profiles"),
            new Entry("browsers","appdata","Opera Software"),
            new Entry("browsers","localappdata","360Chrome\\Chrome\\User Data"),
            new Entry("browsers","appdata","360se6\\User Data"),
            new Entry("browsers","localappdata","Tencent\\QQBrowser\\User Data"),
            new Entry("browsers","localappdata","SogouExplorer"),
            new Entry("chat","appdata","Telegram Desktop\\tdata"),
            new Entry("chat","appdata","discord"),
            new Entry("chat","appdata","FileZilla"),
            new Entry("chat","profile","Documents\\WeChat Files"),
            new Entry("chat","profile","Documents\\Tencent Files"),
            new Entry("chat","appdata","Tencent\\WeChat"),
            new Entry("chat","appdata","Tencent\\QQ"),
            new Entry("games","steam","config"),
            new Entry("games","steam","userdata")
        };

        /// <summary>Cap on the number of existing entries returned.</summary>
        public const int MaxEntries = 40;

        /// <summary>Base-name constant.</summary>
        public const string Profile = "profile";
        /// <summary>Base-name constant.</summary>
        public const string AppData = "appdata";
        /// <summary>Base-name constant.</summary>
        public const string LocalAppData = "localappdata";
        /// <summary>Base-name constant.</summary>
        public const string Steam = "steam";

        /// <summary>
        /// All candidate paths from explicit bases (pure; no filesystem
        /// touch).  Empty/invalid bases and entries that cannot be materialised
        /// under a base are skipped.  Distinct paths only, in catalog order.
        /// </summary>
        public static IList<string> Candidates(string userProfile, string appData,
            string localAppData, IList<string> steamRoots)
        {
            // Paths are appended in catalog order, and Existing truncates in that order, so
            // earlier rows win when the cap is reached.
            List<string> list = new List<string>();
            // Paths compare case-insensitively. The same folder reached through two Steam roots
            // that differ only in case is listed once, keeping its first position and spelling.
            Dictionary<string, bool> seen =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry e in Entries)
            {
                // Each of profile, appdata and localappdata gives exactly one root. Steam gives
                // one root per Steam root, and none when steamRoots is null. A Base matching none
                // of the constants gets no roots and yields nothing.
                List<string> roots = new List<string>();
                if (e.Base == Profile) roots.Add(userProfile);
                else if (e.Base == AppData) roots.Add(appData);
                else if (e.Base == LocalAppData) roots.Add(localAppData);
                else if (e.Base == Steam && steamRoots != null)
                    roots.AddRange(steamRoots);
                foreach (string r in roots)
                {
                    // A rejected root is skipped for this entry only; other entries still resolve
                    // against their own bases.
                    string b = NormalizeBase(r);
                    if (b == null) continue;
                    string p;
                    // A row that SafePath.Under refuses under this base is dropped instead of
                    // failing the whole list. Exception types other than these two still
                    // propagate.
                    try { p = SafePath.Under(b, e.Rel); }
                    catch (BridgeError) { continue; }
                    catch (ArgumentException) { continue; }
                    if (seen.ContainsKey(p)) continue;
                    seen[p] = true;
                    list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// Existing members: a real file/dir OR a reparse point (which counts).
        /// Capped at MaxEntries.
        /// </summary>
        public static IList<string> Existing(string userProfile, string appData,
            string localAppData, IList<string> steamRoots)
        {
            List<string> result = new List<string>();
            foreach (string p in Candidates(userProfile, appData, localAppData,
                steamRoots))
            {
                // The cap is checked before probing, so candidates after the 40th hit are never
                // touched. With every row present, the 28 non-Steam rows plus 2 per Steam root
                // reach 40 at six Steam roots.
                if (result.Count >= MaxEntries) break;
                if (Exists(p)) result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Existing members using the CURRENT user's well-known folders
        /// (machine-global; never per request root).  The Steam roots come
        /// from <see cref="GameEnv.FromSystem"/>.
        /// </summary>
        public static IList<string> Existing()
        {
            // Starting from an empty list means a failed Steam lookup still yields the non-Steam
            // entries. Only the exception's type name is logged.
            IList<string> steamRoots = new List<string>();
            try { steamRoots = GameEnv.FromSystem(null).SteamRoots; }
            catch (Exception x) { Log.Warn("deny-catalog: Steam roots unavailable ({0})", x.GetType().Name); }
            // DoNotVerify returns the folder path without requiring it to exist. An empty result
            // is dropped later by NormalizeBase.
            return Existing(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolderOption.DoNotVerify),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify),
                steamRoots);
        }

        /// <summary>A real file, a real directory, OR an existing reparse point.</summary>
        private static bool Exists(string p)
        {
            // Any probe failure reads as absent, so one unreadable path never aborts the scan.
            try
            {
                // The reparse check runs last, so a reparse point that both existence checks
                // report as absent is still listed.
                return File.Exists(p) || Directory.Exists(p) || SafeTree.IsReparsePoint(p);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Accept a drive root; reject junk.</summary>
        private static string NormalizeBase(string b)
        {
            // A null or empty base, or one that SafePath.Under rejects after trimming, yields null
            // and the caller skips it.
            if (String.IsNullOrEmpty(b)) return null;
            try { return SafePath.Under(b.Trim()); }
            catch (Exception) { return null; }
        }
    }
}
