namespace FenviZa.Client.Local
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Helpers for the sandbox proof: writes this session's kernel config,
    /// removes probe work folders, and provides path, hex, hash, time and
    /// JSON helpers.
    /// </summary>
    internal static class SandboxRig
    {
        /// <summary>The one built-in model.</summary>
        public const string Model = "wtm-std";

        /// <summary>The one effort level.</summary>
        public const string Effort = "low";

        /// <summary>Reasoning summaries are off.</summary>
        public const string Summary = "none";

        /// <summary>The kernel port written into the config.</summary>
        public const int Port = 1;

        /// <summary>Regenerate this session's config, write it, and return the
        /// deny entries that were written, without duplicates.</summary>
        public static List<string> WriteConfig(LocalPaths p, string cwd)
        {
            var env = new Expanded();
            env.SandboxWrite.Add(cwd);
            return WriteConfig(p, env);
        }

        /// <summary>The same, with the sandbox paths of a call's Env.</summary>
        public static List<string> WriteConfig(LocalPaths p, Expanded env)
        {
            var input = new KernelConfigInput();
            input.KernelHome = p.KernelHome;
            input.Model = Model;
            input.Effort = Effort;
            input.Summary = Summary;
            input.Port = Port;
            input.Env = env;
            input.Deny = p.DenyEntries();
            input.ExtraDeny = p.ExtraDenyEntries();
            // The catalog is left out of the config when its file is absent.
            input.OmitCatalog = !File.Exists(p.CatalogFile);
            var renderer = new KernelConfig();
            // The config is written before deduplication, so the file holds the lists as given.
            renderer.WriteConfig(p.KernelHome, renderer.Render(input));
            // Keeps the first spelling of each entry and compares case-insensitively, so "C:\X"
            // and "c:\x" count once. Deny entries come before ExtraDeny entries, and empty entries
            // are dropped.
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var written = new List<string>();
#pragma warning disable CS0618
            foreach (IList<string> list in new[] { input.Deny, input.ExtraDeny })
            {
                foreach (string entry in list)
                {
                    if (!string.IsNullOrEmpty(entry) && !seen.ContainsKey(entry))
                    {
                        seen[entry] = true;
                        written.Add(entry);
                    }
                }
            }
            // A failed record update is only logged. The config is already written, and the caller
            // still gets the list.
            try
            {
                DenyApplied.Merge(p, written);
            }
            catch (Exception ex)
            {
                Log.Warn("sandbox-rig: deny-applied.json not updated ({0})", ex.GetType().Name);
            }
#pragma warning restore CS0618
            return written;
        }

        /// <summary>Remove a probe work directory, retrying with a growing
        /// delay while it is still in use.</summary>
        public static void DeleteProbe(LocalPaths p, string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }
            for (int attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    // A dangling link fails both Exists checks, so the reparse-point test keeps it
                    // from being treated as already gone.
                    if (!Directory.Exists(dir) && !File.Exists(dir)
                        && !SafeTree.IsReparsePoint(dir))
                    {
                        return;
                    }
                    p.DeleteProbeWork(dir);
                    return;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                // Only I/O and access errors are retried; any other exception propagates. Waits
                // are 40, 80 … 480 ms, about 3.1 s over 12 attempts.
                System.Threading.Thread.Sleep(40 * (attempt + 1));
            }
            Log.Warn("sandbox-rig: a probe folder could not be removed (left for the start-up clean-up)");
        }

        public static bool IsAbsolute(string p)
        {
            if (string.IsNullOrEmpty(p))
            {
                return false;
            }
            foreach (char ch in p)
            {
                // Rejects control characters, including DEL.
                if (ch < ' ' || ch == 0x7F)
                {
                    return false;
                }
            }
            // Needs a letter, colon and backslash, as in "C:\". "C:", "C:x" and forward slashes
            // fail.
            bool drive = p.Length >= 3
                         && ((p[0] >= 'A' && p[0] <= 'Z') || (p[0] >= 'a' && p[0] <= 'z'))
                         && p[1] == ':' && p[2] == '\\';
            // UNC needs at least five characters, such as "\\s\x". The \\?\ and \\.\ prefixes and
            // a third leading backslash fail.
            bool unc = p.Length >= 5 && p[0] == '\\' && p[1] == '\\' && p[2] != '?' && p[2] != '.'
                       && p[2] != '\\';
            return drive || unc;
        }

        /// <summary>Canonical form for a path pin, or null when the path is not
        /// absolute.  A <c>\\?\</c> prefix is folded, and a control character
        /// fails in <see cref="IsAbsolute" />.</summary>
        public static string Normalize(string p)
        {
            if (string.IsNullOrEmpty(p))
            {
                return null;
            }
            string s = p;
            // "\\?\UNC\srv\share" becomes "\\srv\share"; 8 is the prefix length.
            if (s.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
            {
                s = "\\\\" + s.Substring(8);
            }
            else if (s.StartsWith("\\\\?\\", StringComparison.Ordinal))
            {
                s = s.Substring(4);
            }
            // Checked before GetFullPath so a relative path is never resolved against the working
            // directory.
            if (!IsAbsolute(s))
            {
                return null;
            }
            string full;
            try
            {
                full = Path.GetFullPath(s);
            }
            catch (Exception)
            {
                return null;
            }
            // Trailing backslashes are dropped, but a drive root such as "C:\" keeps its one.
            if (full.Length > 3)
            {
                full = full.TrimEnd('\\');
            }
            // Checked again because GetFullPath can change the path's form.
            return IsAbsolute(full) ? full : null;
        }

        /// <summary>
        /// Two lowercase digits per byte, so { 0x0A, 0xFF } gives "0aff".
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte x in b)
            {
                sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }


        /// <summary>
        /// Result is twice as many characters as bytes.
        /// </summary>
        public static string RandomHex(int bytes)
        {
            var buf = new byte[bytes];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(buf);
            }
            return Hex(buf);
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(data));
            }
        }

        public static long UnixMs(DateTime utc)
        {
            // Floor rounds times before 1970 down, so -0.5 ms gives -1. A Local time is converted
            // first.
            return (long)Math.Floor((utc.ToUniversalTime()
                                    - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                                    .TotalMilliseconds);
        }

        /// <summary>Whole JSON number — integer literals, or a float that is one
        /// (<c>1e3</c> included).</summary>
        public static bool ToLong(object v, out long n)
        {
            n = 0;
            // These are the boxed number types JavaScriptSerializer produces.
            if (v is int)
            {
                n = (int)v;
                return true;
            }
            if (v is long)
            {
                n = (long)v;
                return true;
            }
            if (v is decimal)
            {
                decimal d = (decimal)v;
                if (d != decimal.Truncate(d) || d < long.MinValue || d > long.MaxValue)
                {
                    return false;
                }
                n = (long)d;
                return true;
            }
            if (v is double)
            {
                double d = (double)v;
                // The ±9e18 bound is below long's range (about 9.22e18), so the cast cannot
                // overflow. Infinity also fails here.
                if (double.IsNaN(d) || d != Math.Floor(d) || d < -9e18 || d > 9e18)
                {
                    return false;
                }
                n = (long)d;
                return true;
            }
            return false;
        }

        /// <summary>A bounded JSON reader: a small length and recursion ceiling
        /// turns a hostile or malformed input into a failed parse rather than
        /// a deep descent.</summary>
        public static JavaScriptSerializer Json()
        {
            // Length limit is 1,048,576 characters.
            return new JavaScriptSerializer { MaxJsonLength = 1 << 20, RecursionLimit = 16 };
        }
    }
}
