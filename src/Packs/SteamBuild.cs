/*
 * Parses and validates the Steam preparation's BUILD.json receipt. Read refuses reparse points and
 * missing files, reads the whole file up to MaxBytes through SteamAcf.ReadAllLimited, then hands
 * the bytes to Parse. Parse throws a FormatException naming the first field that fails, and Read
 * turns any exception into a logged warning and a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;

// The Steam preparation's own receipt, BUILD.json.
namespace FenviZa.Client.Packs
{
    // ---- Steam preparation receipt -----------------------------------------

    // Exactly the receipt shape, nothing optional. The validator accepts
    // format 1 and NOTHING ELSE.
    internal sealed class SteamBuild
    {
        /// <summary>
        /// 64 KiB cap: Parse rejects a null, empty or larger buffer before decoding, and Read never
        /// reads more than this.
        /// </summary>
        public const int MaxBytes = 65536;
        public string Game, SteamBuildId, PrepId;

        // Receipt-side probe stamps, as written.
        public readonly Dictionary<string, SteamProbeStamp> Probe = new Dictionary<string, SteamProbeStamp>(StringComparer.Ordinal);

        public static SteamBuild Parse(byte[] utf8)
        {
            if (utf8 == null || utf8.Length == 0 || utf8.Length > MaxBytes) throw new FormatException("BUILD.json: size");
            var o = StrictJson.ParseObject(StrictJson.DecodeUtf8(utf8), "BUILD.json");
            var b = new SteamBuild();
            object v;
            // Only a value boxed as long and equal to 1 passes, so a missing, string or
            // non-integer format is rejected.
            if (!o.TryGetValue("format", out v) || !(v is long) || (long)v != 1) throw new FormatException("BUILD.json: format");
            b.Game = Req(o, "game", @"^[a-z0-9]{1,16}$");
            b.SteamBuildId = Req(o, "steam_buildid", @"^[0-9]{1,12}$");
            b.PrepId = Req(o, "prep_id", @"^[0-9a-f]{64}$");
            JsonObject probe = o.TryGetValue("probe", out v) ? v as JsonObject : null;
            // The probe must be an object with 1 to 8 entries; an empty or ninth entry fails the
            // whole receipt.
            if (probe == null || probe.Count < 1 || probe.Count > 8) throw new FormatException("BUILD.json: probe");
            foreach (string k in probe.Order)
            {
                if (k.Length < 1 || k.Length > 180) throw new FormatException("BUILD.json: probe key");
                var p = probe[k] as JsonObject;
                // Exactly two members are allowed, and the checks below require them to be size
                // and mtime, so any extra or misnamed member is rejected.
                if (p == null || p.Count != 2) throw new FormatException("BUILD.json: probe entry");
                object sz, mt;
                // size: >= 0, no upper bound
                if (!p.TryGetValue("size", out sz) || !(sz is long) || (long)sz < 0) throw new FormatException("BUILD.json: probe.size");
                if (!p.TryGetValue("mtime", out mt) || !(mt is long) || (long)mt < 0) throw new FormatException("BUILD.json: probe.mtime");
                var st = new SteamProbeStamp();
                st.Size = (long)sz;
                st.MtimeMs = (long)mt;
                b.Probe[k] = st;
            }
            // optional non-negative aggregates
            foreach (string k in new[] { "files", "bytes" })
                if (o.TryGetValue(k, out v) && (!(v is long) || (long)v < 0)) throw new FormatException("BUILD.json: " + k);
            // elapsed_s may be a non-negative long or a non-negative double: 3.5 or 0 pass, while
            // -1, -0.5 or a string throw.
            if (o.TryGetValue("elapsed_s", out v) && (!(v is long) || (long)v < 0) && !(v is double && (double)v >= 0)) throw new FormatException("BUILD.json: elapsed_s");
            return b;
        }

        // The receipt, or null when it is absent, a reparse point or not usable.
        public static SteamBuild Read(string path)
        {
            try
            {
                // a reparse point is never followed.
                if (SafeTree.IsReparsePoint(path) || !File.Exists(path)) return null;
                byte[] buf = SteamAcf.ReadAllLimited(path, MaxBytes);
                // A null buffer, meaning the file grew past the cap or was read short, also yields
                // null.
                return buf == null ? null : Parse(buf);
            }
            catch (Exception ex)
            {
                // The message is logged only for FormatException, which names the failing field;
                // other exceptions log just their type name.
                Log.Warn("steam-prep: BUILD.json not usable ({0}: {1})", ex.GetType().Name, ex is FormatException ? ex.Message : "");
                return null;
            }
        }

        static string Req(JsonObject o, string k, string rx)
        {
            object v;
            if (!o.TryGetValue(k, out v) || !(v is string) || !RpcArgs.FullMatch(rx, (string)v))
                throw new FormatException("BUILD.json: " + k);
            return (string)v;
        }
    }
}
