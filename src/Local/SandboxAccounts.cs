using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Kernel-account queries. The kernel's sandbox accounts
    /// (CodexSandboxOffline, CodexSandboxOnline) are reset by `elevation setup` itself; any
    /// password change the app sees means the account was rebuilt.
    ///
    ///  * QueryOne: NetUserGetInfo at level 2 (USER_INFO_2). The password set time is now minus
    ///    usri2_password_age; the last logon is usri2_last_logon. Seconds are Unix UTC throughout
    ///    (the external setup-marker schema). The buffer is freed exactly once with
    ///    NetApiBufferFree — the CALLER frees NetUserGetInfo buffers.
    ///  * Query returns the states in the kernel’s own fixed order (CodexSandboxOffline,
    ///    CodexSandboxOnline).
    ///  * Fingerprint is the canonical string "NAME=PWD_SET;…" sorted case-insensitively by name;
    ///    a missing account contributes the literal token "missing". The evidence.new_kernel_accounts
    ///    prepare attempt is derived from it with Same(), tolerance ±5 s (external setup-marker
    ///    schema).
    ///  * Call sites read SandboxAccounts.Current.
    /// </summary>
    public sealed class SandboxAccounts : ISandboxAccounts
    {
        /// <summary>
        /// Query reports in this order. Fingerprint re-sorts by name, so reordering this array
        /// leaves fingerprints unchanged.
        /// </summary>
        public static readonly string[] KernelAccountNames =
            new string[] { "CodexSandboxOffline", "CodexSandboxOnline" };

        /// <summary>The well-known NERR_UserNotFound code.</summary>
        public const int UserNotFound = 2221;
        public const int DefaultToleranceSeconds = 5;

        public static ISandboxAccounts Override { get { return null; } }

        /// <summary>The live path. Evaluated per call; never cached.</summary>
        public static ISandboxAccounts Current { get { return Override ?? new SandboxAccounts(); } }

        private readonly string[] _names;

        public SandboxAccounts() : this(KernelAccountNames) { }
        public SandboxAccounts(IList<string> names)
        {
            if (names == null) throw new ArgumentNullException("names");
            // Copied so later changes to the caller's list do not change which accounts are
            // queried.
            _names = new string[names.Count];
            names.CopyTo(_names, 0);
        }

        /// <summary>The kernel's order. A missing account is not an error — its state says so.</summary>
        public IList<SandboxAccountState> Query()
        {
            List<SandboxAccountState> r = new List<SandboxAccountState>();
            foreach (string n in _names) r.Add(QueryOne(n));
            return r;
        }

        // ------------------------------------------------------------- NetUserGetInfo P/Invoke

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int NetUserGetInfo(string server, string user, int level, out IntPtr buffer);

        [DllImport("netapi32.dll", SetLastError = false)]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>USER_INFO_2 (windows-rs declaration; 32-bit field widths). Field order is
        /// ABI — pwd_age sits at usri2_password_age, last_logon at usri2_last_logon.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct USER_INFO_2
        {
            public IntPtr usri2_name;
            public IntPtr usri2_password;
            public uint usri2_password_age;
            public uint usri2_priv;
            public IntPtr usri2_home_dir;
            public IntPtr usri2_comment;
            public uint usri2_flags;
            public IntPtr usri2_script_path;
            public uint usri2_auth_flags;
            public IntPtr usri2_full_name;
            public IntPtr usri2_usr_comment;
            public IntPtr usri2_parms;
            public IntPtr usri2_workstations;
            public uint usri2_last_logon;
            public uint usri2_last_logoff;
            public uint usri2_acct_expires;
            public uint usri2_max_storage;
            public uint usri2_units_per_week;
            public IntPtr usri2_logon_hours;
            public uint usri2_bad_pw_count;
            public uint usri2_num_logons;
            public IntPtr usri2_logon_server;
            public uint usri2_country_code;
            public uint usri2_code_page;
        }

        /// <summary>One account. Never throws: I/O failures become Rc=–1 / state degradation
        /// (the caller owns the decision level: kernel-account I/O failure
        /// proceeds with a skip).</summary>
        public static SandboxAccountState QueryOne(string name)
        {
            SandboxAccountState s = new SandboxAccountState();
            s.Name = name == null ? "" : name;
            // A null or empty name is reported as not found without calling NetUserGetInfo. Its
            // Name is the empty string, so Fingerprint drops the state and Same rejects it.
            if (string.IsNullOrEmpty(name)) { s.Rc = UserNotFound; return s; }

            IntPtr buf = IntPtr.Zero;
            long now;
            USER_INFO_2 info;
            try
            {
                // now is read once, before the query, and truncated from TotalSeconds. The derived
                // set time can therefore shift by about a second between calls, so Same compares
                // with a tolerance rather than exact equality.
                now = NowUnix();
                s.Rc = NetUserGetInfo(null, name, 2, out buf);
                if (s.Rc == 0 && buf != IntPtr.Zero)
                {
                    info = (USER_INFO_2)Marshal.PtrToStructure(buf, typeof(USER_INFO_2));
                    s.Exists = true;
                    // Example: now 10000 and usri2_password_age 300 give PwdSetUtc 9700. The uint
                    // age widens to long, so the subtraction cannot wrap.
                    s.PwdSetUtc = now - info.usri2_password_age;
                    s.LastLogonUtc = info.usri2_last_logon;
                }
                else if (s.Rc == 0)
                {
                    s.Rc = -1;   // rc0 with a null buffer — treat as a failed read.
                }
            }
            catch (Exception)
            {
                // Any throw resets every field, so a half-filled state is never reported as
                // existing.
                s.Rc = -1;
                s.Exists = false;
                s.PwdSetUtc = 0;
                s.LastLogonUtc = 0;
            }
            finally
            {
                // Freed in finally so the native buffer is released even when PtrToStructure
                // throws. If buf was never assigned it stays Zero, and nothing is freed.
                if (buf != IntPtr.Zero)
                {
                    try { NetApiBufferFree(buf); }
                    catch { }
                }
            }
            return s;
        }

        private static long NowUnix()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>Canonical "NAME=PWD_SET;NAME=PWD_SET", sorted case-insensitively by name.
        /// A missing account contributes "missing".</summary>
        public static string Fingerprint(IList<SandboxAccountState> states)
        {
            if (states == null) return "";
            List<SandboxAccountState> sorted = new List<SandboxAccountState>();
            foreach (SandboxAccountState s in states)
                if (s != null && !string.IsNullOrEmpty(s.Name)) sorted.Add(s);
            // The ordinal case-insensitive sort makes the string independent of Query's order.
            // Names keep their own casing in the output.
            sorted.Sort(delegate(SandboxAccountState a, SandboxAccountState b)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            });
            StringBuilder sb = new StringBuilder();
            foreach (SandboxAccountState s in sorted)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(s.Name).Append('=');
                // Invariant formatting lets Same's invariant TryParse read the number back.
                // Example: accounts set at 9700 and 9800 give
                // "CodexSandboxOffline=9700;CodexSandboxOnline=9800".
                sb.Append(s.Exists
                    ? s.PwdSetUtc.ToString(CultureInfo.InvariantCulture)
                    : "missing");
            }
            return sb.ToString();
        }

        /// <summary>True iff the recorded fingerprint matches the live states within the given
        /// tolerance: each recorded account must still be present in the live list with its
        /// password set time, ±tolerance seconds (default 5 — external setup-marker schema).
        /// The two accounts must be the same set. An unparsable fingerprint is
        /// "not the same".</summary>
        public static bool Same(string recordedFingerprint, IList<SandboxAccountState> states,
                                int toleranceSeconds = DefaultToleranceSeconds)
        {
            // An empty recording, an empty live list or a negative tolerance is never the same.
            if (string.IsNullOrEmpty(recordedFingerprint) || states == null || states.Count == 0
                || toleranceSeconds < 0)
                return false;

            Dictionary<string, long> recorded = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // A "missing" token fails the long parse below, so a fingerprint recorded while any
            // account was absent never matches. A trailing ';' gives an empty item, which also
            // fails.
            foreach (string item in recordedFingerprint.Split(';'))
            {
                int at = item.IndexOf('=');
                // at == 0 rejects an item with an empty name; -1 rejects an item with no '='.
                if (at <= 0) return false;
                long age;
                if (!long.TryParse(item.Substring(at + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out age))
                    return false;
                string name = item.Substring(0, at);
                if (recorded.ContainsKey(name)) return false; // duplicate record was ambiguous
                recorded[name] = age;
            }

            Dictionary<string, SandboxAccountState> live =
                new Dictionary<string, SandboxAccountState>(StringComparer.OrdinalIgnoreCase);
            foreach (SandboxAccountState s in states)
            {
                if (s == null || string.IsNullOrEmpty(s.Name)) return false;
                if (!recorded.ContainsKey(s.Name)) return false; // live account we never recorded
                // A repeated live name replaces the earlier entry, so the last state with that
                // name is the one checked.
                live[s.Name] = s;
            }

            foreach (KeyValuePair<string, long> kv in recorded)
            {
                SandboxAccountState s;
                if (!live.TryGetValue(kv.Key, out s)) return false;
                // A live account that failed to read (Rc != 0) or is absent fails the match, even
                // when its times would agree.
                if (!s.Exists || s.Rc != 0) return false;
                // Example with tolerance 5: a recorded 9700 matches a live 9695 through 9705, but
                // not 9706.
                if (Math.Abs(s.PwdSetUtc - kv.Value) > toleranceSeconds) return false;
            }
            return true;
        }
    }
}
