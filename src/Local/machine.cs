using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

// Machine state + eligibility: machine.json is this machine's one running truth, beside
// runtimes/, and the state is never a bare string.
//
// This file reads Windows facts and machine.json, and owns that file's bytes. Everything decodes
// fail-closed: an unreadable or oversize file is ignored, and every write is atomic.

namespace FenviZa.Client.Local
{
    /// The machine's own facts, gathered once (each fact is reported and then decided, never
    /// blindly folded). Tests build one directly.
    public sealed class MachineFacts
    {
        /// RtlGetVersion, not GetVersionEx: the latter lies about the Windows major version of
        /// unmanifested executables.
        public System.Version Os;
        public bool X64;
        public int SessionId = -1;
        /// token_elevation_type, lower-cased: "default" (UAC off / a standard account), "full",
        /// "limited", or null when the token could not be read.
        public string Elevation;
        public bool InAdminRole;
        /// "path_long" (an installed copy that would overflow the runtime's fixed buffers),
        /// "temp_root" (local data under a temp folder: a per-install scratch that cleanup deletes),
        /// or null — from LocalPaths.Unsupported.
        public string RootProblem;
        /// Free bytes on the local-data volume; -1 when it cannot be read (treated as unknown — the
        /// real error surfaces at prepare on a full disk rather than guessing from here).
        public long FreeBytes = -1;
        /// Set only through Simulate: which proof to apply when the facts came from
        /// WTM_CLIENT_TEST_ELEVATION (null = not simulated).
        public string Simulated;

        const int TokenElevationTypeClass = 18; // TOKEN_INFORMATION_CLASS.TokenElevationType

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        static extern int RtlGetVersion(ref OSVERSIONINFOEXW info);
        /// <summary>
        /// The field order and sizes must match the native structure exactly, because the size
        /// passed in is computed from this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OSVERSIONINFOEXW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(System.IntPtr token, int cls, out int info,
            int len, out int ret);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetDiskFreeSpaceExW(string dir, out ulong freeToCaller, out ulong total,
            out ulong totalFree);

        /// The real reading for a local-data root. Every probe degrades to "unknown" on its own —
        /// none of them ever turns a working setup into a refusal by throwing.
        public static MachineFacts Current(string root)
        {
            var f = new MachineFacts();
            // Version: RtlGetVersion returns the true NT version; .NET's Environment.OSVersion
            // the same lie as GetVersionEx. On failure the Os stays unknown.
            try
            {
                var info = new OSVERSIONINFOEXW();
                // RtlGetVersion reads this size to tell which structure it was given, so it must
                // be set before the call; Marshal.SizeOf counts the 128-char inline string as 256
                // bytes.
                info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEXW));
                if (RtlGetVersion(ref info) == 0)
                    f.Os = new Version(info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber);
            }
            catch (Exception e) { Log.Warn("machine: RtlGetVersion failed ({0})", e.GetType().Name); }

            // Both must hold: a 32-bit process on a 64-bit Windows counts as not X64 and is
            // refused as unsupported.
            f.X64 = Environment.Is64BitOperatingSystem && Environment.Is64BitProcess;

            try { using (var p = Process.GetCurrentProcess()) f.SessionId = p.SessionId; }
            catch (Exception e) { Log.Warn("machine: session id unknown ({0})", e.GetType().Name); }

            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    int t;
                    // The elevation type is a 4-byte enum, so 4 is the exact buffer length. Type 3
                    // maps to limited, 2 to full, and any other value to default; if the call
                    // fails, Elevation stays null.
                    if (GetTokenInformation(id.Token, TokenElevationTypeClass, out t, 4, out _))
                        f.Elevation = t == 3 ? "limited" : t == 2 ? "full" : "default";
                    // The admin role is read even when the elevation type could not be, so a null
                    // Elevation can still pass Check through the role.
                    f.InAdminRole = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception e) { Log.Warn("machine: elevation type unknown ({0})", e.GetType().Name); }

            f.RootProblem = LocalPaths.Unsupported(root);
            f.FreeBytes = FreeBytesOf(root);

            // Proof-subject test seam: name the elevation shape without driving real prompts.
            var sim = DevEnv.Get("WTM_CLIENT_TEST_ELEVATION");
            // This runs after every real probe so that a simulated shape overrides what was read.
            if (sim != null) f.Simulate(sim);
            return f;
        }

        /// Overrides the elevation facts with "standard", "elevated" or "limited"; any other
        /// value leaves them as read.
        public void Simulate(string what)
        {
            // Input is trimmed and case-folded, so " Elevated " matches; null is treated as an
            // empty string and changes nothing.
            switch ((what ?? "").Trim().ToLowerInvariant())
            {
                case "standard": Elevation = "default"; InAdminRole = false; Simulated = "standard"; break;
                case "elevated": Elevation = "full"; InAdminRole = true; Simulated = "elevated"; break;
                case "limited": Elevation = "limited"; InAdminRole = false; Simulated = "limited"; break;
            }
        }

        /// The root volume's free bytes; -1 on any failure. A target that does not exist yet is
        /// walked up to its nearest existing directory first.
        public static long FreeBytesOf(string root)
        {
            try
            {
                var dir = Path.GetFullPath(root);
                // GetDirectoryName returns null past a drive root, which ends the loop. For
                // example, C:\a\b\c with only C:\a existing queries C:\a\.
                while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    dir = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(dir)) return -1;
                ulong free, total, avail;
                // The free-to-caller count is used, not the volume total, so a per-user quota is
                // respected. A root such as C:\ already ends in a separator and is passed
                // unchanged.
                if (!GetDiskFreeSpaceExW(dir.EndsWith("\\", StringComparison.Ordinal) ? dir : dir + "\\",
                    out free, out total, out avail)) return -1;
                // Clamped so that a reading above long.MaxValue never turns negative, which would
                // read as "unknown".
                return free > long.MaxValue ? long.MaxValue : (long)free;
            }
            catch (Exception) { return -1; }
        }
    }

    /// Whether the machine under the setups is one we can run — a floor crossed once, not the
    /// per-runtime dependency comparison.
    public sealed class Eligibility
    {
        public bool Ok;
        /// A machine state id when !Ok ("no_space", "needs_admin", "elevated",
        /// "unsupported"), else null.
        public string State;
        /// Machine detail for the WINDOWS blocking dialog only (the three states that have one),
        /// else null.
        public string Detail;
        /// The missing bytes for "no_space": the minimum less what Windows reports free.
        public long? Need;

        public static Eligibility Pass() { return new Eligibility { Ok = true }; }

        /// The typed error a failed gate carries. no_space is its own numbered code (it has the
        /// shrink/cleanup/migrate affordances); the rest refuse as local_unavailable.
        public BridgeError ToError()
        {
            // Only failed gates carry an error; calling this on a pass is a programming error.
            if (Ok) throw new InvalidOperationException("Eligibility.ToError on a pass");
            var det = new Dictionary<string, object>(StringComparer.Ordinal);
            if (State == "no_space")
            {
                // A missing or non-positive Need is written as 0, never as a negative amount.
                det["need"] = Need.HasValue && Need.Value > 0 ? Need.Value : 0L;
                return new BridgeError("local_no_space", det);
            }
            det["reason"] = State;
            return new BridgeError("local_unavailable", det);
        }
    }

    /// One sandbox account's recorded password-set time.
    public sealed class MachineAccount
    {
        public string Name;
        /// The account's password-set time, 0 if unknown — a query must fail soft, never block
        /// runtime preparation.
        public long PwdSetUtc;
    }

    /// machine.json. v, state, detail, userSid,
    /// kernelHome, runtime.kernel, setupAt, checkedAt, hardened, proof, sandbox, resetAt,
    /// autoReprepare — every field the Rust machine.json type carries: a full save must rewrite
    /// exactly what was read (machine.json is a proof input; strict readers reject unknown
    /// keys).
    public sealed class MachineRecord
    {
        /// v1; the numbers/meanings are frozen additive.
        public const int Format = 1;
        public string State = "needs_setup";
        public string Detail;
        public string UserSid;
        public string KernelHome;
        /// The kernel build under THIS record's AppRoot: hardening and the proof are keyed on it,
        /// so a build-first update drops both the flag and the proof until a re-prep records the
        /// new build (proof.json and runtimes/sandbox_accounts.json carry the same version).
        public string KernelVersion;
        public long? SetupAt;
        public long? CheckedAt;
        /// true once setup recorded the allow ACE (set only from machine_check's writable
        /// state — never from a proof file).
        public bool Hardened;
        public ProofResult Proof;
        public List<MachineAccount> Accounts;
        public long? AccountsAt;
        /// sandbox_accounts.Fingerprint at the observation above, so records from a previous
        /// prep flow are detected instead of being raced into the new kernel.
        public string Fingerprint;
        public long? ResetAt;
        public List<long> AutoReprepare = new List<long>();

        public bool EverReady
        {
            // Any recorded SetupAt counts, whatever the current state.
            get { return SetupAt.HasValue || State == "ready" || State == "reset" || State == "upgrade"; }
        }
    }

    public static class Machine
    {
        /// Windows 10 build 18362 or later.
        public static readonly Version MinOs = new Version(10, 0, 18362);

        /// At least 2 GiB free before any change.
        public const long MinFreeBytes = 2147483648L;

        /// machine.json's own decode cap (state files are 64 KiB).
        public const int MaxFileBytes = 65536;

        /// The exhaustive set of states machine.json ever holds (the rest of machine_stale is a
        /// presentation derivation, machine_check.cs).
        public static readonly string[] StoredStates = new string[] {
            "ready", "needs_setup", "needs_admin",
            "declined", "timeout", "elevated",
            "unsupported", "reset", "upgrade",
            "blocked", "failed", "no_space"
        };

        // sandbox-runtime shapes (validated before any argv traffic / before they can gate a
        // proof): SIDs, versions and account names.
        const string SidRx = "^S-1-[0-9-]{1,180}$";
        const string VersionRx = "^[A-Za-z0-9._-]{1,64}$";
        const string AccountRx = "^[A-Za-z0-9_.-]{1,64}$";

        // ------------------------------------------------------------ eligibility

        /// The facts the Windows reports, decided in one fixed order: floor, session,
        /// elevation, admin, path/temp shape, then free space.
        public static Eligibility Check(LocalPaths paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            return Check(MachineFacts.Current(paths.Root));
        }

        public static Eligibility Check(MachineFacts f)
        {
            if (f == null) throw new ArgumentNullException("f");
            // An unreadable OS version is refused here, unlike the other unknown facts, which
            // pass.
            if (f.Os == null || f.Os < MinOs || !f.X64) return No("unsupported", "os");
            // Session 0: Windows terminal services and sandboxing refuse it — unsupported, never
            // an "administrator permission" dialog the service desktop cannot show.
            if (f.SessionId == 0) return No("unsupported", "session0");
            // An already elevated process is refused; otherwise the setup needs a limited token
            // (UAC on, an Administrators member) or an administrator role.
            if (f.Elevation == "full") return No("elevated", null);
            // A "default" token still passes when the account is in the admin role. A null
            // Elevation with no admin role lands on needs_admin.
            if (f.Elevation != "limited" && !f.InAdminRole) return No("needs_admin", null);
            // Shape before space: asking for 2 GiB before saying the install path is too long is
            // backwards — expand first, THEN check the disk.
            if (f.RootProblem == "temp_root" || f.RootProblem == "path_long")
                return No("unsupported", f.RootProblem);
            // Any other problem value is reported as path_long, so Detail only ever holds these
            // known ids.
            if (f.RootProblem != null) return No("unsupported", "path_long");
            // FreeBytes of -1 (unknown) skips the space check. For example, 1610612736 bytes free
            // gives a Need of 536870912 (512 MiB).
            if (f.FreeBytes >= 0 && f.FreeBytes < MinFreeBytes)
            {
                var ne = No("no_space", null);
                ne.Need = MinFreeBytes - f.FreeBytes;
                return ne;
            }
            return Eligibility.Pass();
        }

        static Eligibility No(string state, string detail)
        {
            return new Eligibility { Ok = false, State = state, Detail = detail };
        }

        /// The opening screen's UAC decision: true only when the
        /// ConsentPromptBehaviorAdmin policy is readable and set to 0 (elevate without prompting)
        /// and the current token is limited, full or in the administrator role. An unreadable
        /// registry is NOT a no-prompt machine.
        public static bool NoPromptMachine()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", false))
                {
                    var v = k == null ? null : k.GetValue("ConsentPromptBehaviorAdmin");
                    // Only a boxed int counts. A REG_DWORD reads back as int, so a string value
                    // "0" still means a prompt.
                    if (!(v is int) || (int)v != 0) return false; // absent or non-zero: prompt
                }
                // The temp path is only a root for the probe; just the elevation fields are used.
                // Current also applies WTM_CLIENT_TEST_ELEVATION here.
                var f = MachineFacts.Current(Path.GetTempPath());
                return f.Elevation == "limited" || f.Elevation == "full" || f.InAdminRole;
            }
            catch (Exception e)
            {
                Log.Warn("machine: consent prompt policy unreadable ({0})", e.GetType().Name);
                return false;
            }
        }

        public static string CurrentUserSid()
        {
            using (var id = WindowsIdentity.GetCurrent())
                return id.User == null ? "" : id.User.Value;
        }

        // ------------------------------------------------------------ machine.json

        /// The persisted record, or null when it is missing/unreadable/stale: a different user's
        /// file, or one whose kernel_home no longer matches this install.
        public static MachineRecord Load(LocalPaths paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            var path = paths.MachineFile;
            try
            {
                // A missing file is the normal first-run case, so it returns null without a
                // warning.
                if (!File.Exists(path)) return null;
                // Behind-a-link reads are ignored exactly like oversize.
                if (SafeTree.AnyReparseUpTo(path, paths.Local))
                {
                    Log.Warn("machine: machine.json is behind a reparse point; ignored");
                    return null;
                }
                byte[] bytes;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The size is checked before allocating, so an oversize file is never read
                    // into memory.
                    if (fs.Length > MaxFileBytes)
                    {
                        Log.Warn("machine: machine.json too large; ignored");
                        return null;
                    }
                    bytes = new byte[fs.Length];
                    int off = 0, n;
                    while (off < bytes.Length && (n = fs.Read(bytes, off, bytes.Length - off)) > 0) off += n;
                    // A file that shrank between the length check and the read is treated as
                    // unreadable.
                    if (off != bytes.Length) return null;
                }
                var r = FromJson(StrictJson.ParseObject(StrictJson.DecodeUtf8(bytes), "machine.json"));
                if (r == null)
                {
                    Log.Warn("machine: machine.json has an unexpected shape; ignored");
                    return null;
                }
                // SIDs are compared case-insensitively, as are the kernel homes below, since both
                // come from Windows strings.
                if (!string.Equals(r.UserSid, CurrentUserSid(), StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("machine: machine.json belongs to another Windows user; starting over");
                    return null;
                }
                if (!string.Equals(r.KernelHome, paths.KernelHome, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("machine: the kernel home moved; starting over");
                    return null;
                }
                return r;
            }
            catch (Exception e)
            {
                Log.Warn("machine: machine.json unreadable ({0}); ignored", e.GetType().Name);
                return null;
            }
        }

        /// Load, or a fresh empty record stamped with this install's identity (the Rust
        /// machine_record_from: caller fields win, the rest defaults).
        public static MachineRecord LoadOrNew(LocalPaths paths)
        {
            var r = Load(paths);
            if (r != null) return r;
            // A new record starts in needs_setup.
            r = new MachineRecord();
            r.UserSid = CurrentUserSid();
            r.KernelHome = paths.KernelHome;
            return r;
        }

        /// Atomic persistence of the whole record.
        public static void Save(LocalPaths paths, MachineRecord r)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (r == null) throw new ArgumentNullException("r");
            // A state the loader would reject: a bad value in a saved record is the
            // all-states-unreadable condition on the NEXT load, never a quiet corruption of
            // this one — and it is no enum value this client can mean.
            if (Array.IndexOf(StoredStates, r.State) < 0)
                throw new ArgumentException("MachineRecord.State: " + (r.State ?? "(null)"));
            // Identity is filled in so that the saved record passes Load's user and kernel-home
            // checks on the next read.
            if (r.UserSid == null) r.UserSid = CurrentUserSid();
            if (r.KernelHome == null) r.KernelHome = paths.KernelHome;
            // The machine file is this user's data — a link there is ignored, so the write
            // must not follow one either.
            Directory.CreateDirectory(paths.Local);
            if (SafeTree.AnyReparseUpTo(paths.MachineFile, paths.Root))
                throw new IOException("machine: machine.json path has a reparse point");
            AtomicFile.WriteAllText(paths.MachineFile,
                Bridge.Serialize(ToJson(r)) + "\n");
        }

        /// The Rust serde shape, every field explicit (the Rust type IS the reference).
        public static Dictionary<string, object> ToJson(MachineRecord r)
        {
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            o["v"] = MachineRecord.Format;
            o["state"] = r.State;
            o["detail"] = r.Detail;
            o["userSid"] = r.UserSid;
            o["kernelHome"] = r.KernelHome;
            var runtime = new Dictionary<string, object>(StringComparer.Ordinal);
            runtime["kernel"] = r.KernelVersion;
            o["runtime"] = runtime;
            // Absent values are written as explicit nulls, not left out, so every key is present
            // in the file.
            o["setupAt"] = r.SetupAt.HasValue ? (object)r.SetupAt.Value : null;
            o["checkedAt"] = r.CheckedAt.HasValue ? (object)r.CheckedAt.Value : null;
            o["hardened"] = r.Hardened;
            if (r.Proof == null) o["proof"] = null;
            else
            {
                var p = new Dictionary<string, object>(StringComparer.Ordinal);
                p["v"] = r.Proof.V;
                p["pass"] = r.Proof.Pass;
                p["at"] = r.Proof.At;
                p["kernel"] = r.Proof.Kernel;
                // Codes are cleaned again on write, so a caller's unchecked list never reaches the
                // file.
                p["codes"] = CleanCodes(r.Proof.Codes).ToArray();
                o["proof"] = p;
            }
            // AccountsAt and Fingerprint live only inside sandbox, so they are not written when
            // Accounts is null.
            if (r.Accounts == null) o["sandbox"] = null;
            else
            {
                var s = new Dictionary<string, object>(StringComparer.Ordinal);
                var accts = new List<object>();
                foreach (var a in r.Accounts)
                {
                    var x = new Dictionary<string, object>(StringComparer.Ordinal);
                    x["name"] = a.Name;
                    x["pwdSetUtc"] = a.PwdSetUtc;
                    accts.Add(x);
                }
                s["accounts"] = accts.ToArray();
                s["at"] = r.AccountsAt.HasValue ? (object)r.AccountsAt.Value : null;
                s["fingerprint"] = r.Fingerprint;
                o["sandbox"] = s;
            }
            o["resetAt"] = r.ResetAt.HasValue ? (object)r.ResetAt.Value : null;
            o["autoReprepare"] = r.AutoReprepare.ToArray();
            return o;
        }

        /// Reads a JSON object into a record, or null on anything unrecognizable. Tolerant per
        /// field inside a known shape: a bad nested value drops that field, not the record.
        public static MachineRecord FromJson(IDictionary<string, object> o)
        {
            // A missing v reads as -1, so a file with no version is rejected.
            if (o == null || KJson.Long(KJson.At(o, "v"), -1) != MachineRecord.Format) return null;
            var r = new MachineRecord();
            r.State = KJson.Str(KJson.At(o, "state"));
            // An unknown state rejects the whole record, while an unknown detail below only clears
            // that one field.
            if (Array.IndexOf(StoredStates, r.State) < 0) return null;
            r.Detail = KJson.Str(KJson.At(o, "detail"));
            if (r.Detail != null && Array.IndexOf(MachineInfo.Details, r.Detail) < 0) r.Detail = null;
            r.UserSid = KJson.Str(KJson.At(o, "userSid"));
            if (r.UserSid == null || !RpcArgs.FullMatch(SidRx, r.UserSid)) return null;
            r.KernelHome = KJson.Str(KJson.At(o, "kernelHome"));
            if (string.IsNullOrEmpty(r.KernelHome)) return null;
            r.KernelVersion = KJson.Str(KJson.At(o, "runtime", "kernel"));
            if (r.KernelVersion != null && !RpcArgs.FullMatch(VersionRx, r.KernelVersion))
                r.KernelVersion = null;
            r.SetupAt = KJson.Long(KJson.At(o, "setupAt"));
            r.CheckedAt = KJson.Long(KJson.At(o, "checkedAt"));
            r.Hardened = KJson.Bool(KJson.At(o, "hardened"), false);
            var proof = KJson.Obj(KJson.At(o, "proof"));
            if (proof != null)
            {
                var p = new ProofResult();
                // A proof with no v reads as 1, and one with no at reads as 0.
                p.V = (int)KJson.Long(KJson.At(proof, "v"), 1);
                p.Pass = KJson.Bool(KJson.At(proof, "pass"), false);
                p.At = KJson.Long(KJson.At(proof, "at"), 0);
                p.Kernel = KJson.Str(KJson.At(proof, "kernel"));
                if (p.Kernel != null && !RpcArgs.FullMatch(VersionRx, p.Kernel)) p.Kernel = null;
                var codes = KJson.Arr(KJson.At(proof, "codes"));
                var raw = new List<string>();
                if (codes != null) foreach (var x in codes) { var c = x as string; if (c != null) raw.Add(c); }
                p.Codes = CleanCodes(raw);
                r.Proof = p;
            }
            var sbox = KJson.Obj(KJson.At(o, "sandbox"));
            if (sbox != null)
            {
                var arr = KJson.Arr(KJson.At(sbox, "accounts"));
                if (arr != null)
                {
                    var accts = new List<MachineAccount>();
                    foreach (var x in arr)
                    {
                        var n = KJson.Str(KJson.At(x, "name"));
                        var p = KJson.Long(KJson.At(x, "pwdSetUtc"));
                        // Each bad entry is skipped on its own; an entry with no pwdSetUtc is
                        // dropped rather than stored as 0.
                        if (n != null && RpcArgs.FullMatch(AccountRx, n) && p.HasValue)
                            accts.Add(new MachineAccount { Name = n, PwdSetUtc = p.Value });
                    }
                    // A sandbox block with no valid accounts leaves Accounts null, which
                    // SandboxAccountsOk treats as no_record.
                    if (accts.Count > 0) r.Accounts = accts;
                }
                r.AccountsAt = KJson.Long(KJson.At(sbox, "at"));
                r.Fingerprint = KJson.Str(KJson.At(sbox, "fingerprint"));
                // A fingerprint longer than 512 characters is dropped, but the rest of the record
                // is kept.
                if (r.Fingerprint != null && r.Fingerprint.Length > 512) r.Fingerprint = null;
            }
            r.ResetAt = KJson.Long(KJson.At(o, "resetAt"));
            var re = KJson.Arr(KJson.At(o, "autoReprepare"));
            if (re != null)
                foreach (var x in re)
                {
                    var v = KJson.Long(x);
                    // Only the first 64 numeric entries are kept; non-numbers are skipped.
                    if (v.HasValue && r.AutoReprepare.Count < 64) r.AutoReprepare.Add(v.Value);
                }
            return r;
        }

        /// Proof codes: lower-case tokens, de-duplicated, capped at 20 — proof.json may gain
        /// codes without this round's validation blocking the machine ON the older client.
        public static List<string> CleanCodes(IEnumerable<string> codes)
        {
            var outc = new List<string>();
            if (codes == null) return outc;
            foreach (var c in codes)
            {
                // The cap counts only kept codes. For example, 25 inputs with 10 invalid yield 15
                // codes.
                if (outc.Count >= 20) break;
                // Upper-case codes are dropped, not lower-cased; duplicates keep their first
                // position.
                if (c != null && RpcArgs.FullMatch("^[a-z_.]{1,40}$", c) && !outc.Contains(c))
                    outc.Add(c);
            }
            return outc;
        }

        // ------------------------------------------------------------ account recording

        /// Refresh the recorded accounts from a query. Only a
        /// FULL observation — every account exists and reported rc 0 — replaces the recorded
        /// list; a partial or failed query KEEPS the recorded ones so querying never becomes a
        /// delete command.
        public static void RecordAccounts(MachineRecord r, IList<SandboxAccountState> states, long nowMs)
        {
            if (r == null) throw new ArgumentNullException("r");
            var acc = new List<MachineAccount>();
            // An empty result is not a full observation, so it never clears the recorded accounts.
            bool full = states != null && states.Count > 0;
            if (states != null)
                foreach (var s in states)
                {
                    // One bad entry marks the whole query partial; the loop continues, but its
                    // list is then discarded.
                    if (s == null || !s.Exists || s.Rc != 0) { full = false; continue; }
                    acc.Add(new MachineAccount { Name = s.Name, PwdSetUtc = s.PwdSetUtc });
                }
            if (!full)
            {
                Log.Warn("machine: the sandbox accounts could not all be read; the recorded ones are kept");
                return;
            }
            r.Accounts = acc;
            r.AccountsAt = nowMs;
            // The fingerprint is taken from the same full result that set the account list.
            r.Fingerprint = SandboxAccounts.Fingerprint(states);
        }

        /// The CURRENT account facts (password-set times) versus
        /// what machine.json recorded at prepare. A missing account or a changed password-set
        /// time fails; everything unknown — no record, a query that failed, an account with no
        /// result — passes.
        public static bool SandboxAccountsOk(LocalPaths paths, out string why)
        {
            return SandboxAccountsOk(Load(paths), SandboxAccounts.Current.Query(), out why);
        }

        public static bool SandboxAccountsOk(MachineRecord r, out string why)
        {
            return SandboxAccountsOk(r, SandboxAccounts.Current.Query(), out why);
        }

        public static bool SandboxAccountsOk(MachineRecord r, IList<SandboxAccountState> now, out string why)
        {
            why = null;
            if (r == null || r.Accounts == null || r.Accounts.Count == 0) { why = "no_record"; return true; }
            // Names match case-insensitively; if a name appears twice, the later entry wins.
            var by = new Dictionary<string, SandboxAccountState>(StringComparer.OrdinalIgnoreCase);
            if (now != null)
                foreach (var s in now) if (s != null && s.Name != null) by[s.Name] = s;
            bool unknown = false;
            foreach (var a in r.Accounts)
            {
                SandboxAccountState s;
                // No query result for this account is not evidence FOR stale: keep the
                // recorded age and say so.
                if (!by.TryGetValue(a.Name, out s))
                {
                    unknown = true;
                    continue;
                }
                // Reported absent (2221, NERR_UserNotFound) is STALE: the ready flag must not
                // survive a missing account.
                if (s.Rc == SandboxAccounts.UserNotFound) { why = "missing"; return false; }
                if (s.Rc != 0 || !s.Exists) { unknown = true; continue; }
                // Only a KNOWN password-set time against a KNOWN record can prove
                // staleness; a small tolerance absorbs timestamp rounding.
                if (Math.Abs(s.PwdSetUtc - a.PwdSetUtc) > SandboxAccounts.DefaultToleranceSeconds) { why = "changed"; return false; }
            }
            // Unknown accounts still pass; why only records that some could not be compared.
            if (unknown)
            {
                why = "query_failed";
                Log.Warn("machine: the sandbox accounts could not be queried; carrying on");
            }
            return true;
        }

        /// Presentation's sandbox_accounts_missing condition: a confirmed-absent account,
        /// against the same live facts as the gate above.
        public static bool AnyAccountMissing(IList<SandboxAccountState> now)
        {
            if (now == null) return false;
            foreach (var s in now)
                if (s != null && s.Rc == SandboxAccounts.UserNotFound) return true;
            return false;
        }

        /// Pass when no account is present, or every present, confirmed account has NO recorded
        /// logon inside the window; any known recent logon fails. An unknown logon — a failed or
        /// unreadable query — is no evidence of recency, so it never holds.
        public static bool AccountsIdle(IList<SandboxAccountState> now, long nowMs, int minutes)
        {
            if (now == null) return true;
            // The cutoff is in seconds, like LastLogonUtc. For example, nowMs 3600000 with 30
            // minutes gives a cutoff of 1800.
            long cutoff = nowMs / 1000 - (long)minutes * 60;
            foreach (var s in now)
            {
                if (s == null || !s.Exists || s.Rc != 0) continue;
                // A LastLogonUtc of 0 (never or unknown) does not count as recent.
                if (s.LastLogonUtc > 0 && s.LastLogonUtc > cutoff) return false;
            }
            return true;
        }

        // ------------------------------------------------------------ reset / staleness gates

        /// Self-service reset, client half (accounts-lost recovery): mark machine.json for
        /// re-prepare — the kernel files and the running
        /// kernel are untouched. A conflict also starts the reset cooldown. Always clears the
        /// hardened flag.
        public static MachineRecord MarkReset(LocalPaths paths, bool conflict, long nowMs)
        {
            var r = LoadOrNew(paths);
            // A machine that was never ready stays needs_setup (nothing to reset); after any
            // ready shape the reset picture continues.
            if (r.EverReady) r.State = "reset";
            if (conflict) r.ResetAt = nowMs;
            r.Hardened = false;
            // A failed save is only logged; the returned record still carries the in-memory
            // changes.
            try { Save(paths, r); }
            catch (Exception e) { Log.Warn("machine: could not save machine.json ({0})", e.GetType().Name); }
            Log.Write("machine: sandbox needs to be prepared again ({0})",
                conflict ? "conflict" : "accounts");
            return r;
        }

        /// The conflict-cooldown gate. A reset time in the future never keeps the gate closed
        /// forever.
        public static bool InResetCooldown(MachineRecord r, long nowMs)
        {
            // The window is [ResetAt, ResetAt + cooldown). A ResetAt later than now returns false,
            // so the gate opens.
            return r != null && r.ResetAt.HasValue &&
                nowMs - r.ResetAt.Value < LocalConfig.ResetCooldownMin * 60000L &&
                nowMs >= r.ResetAt.Value;
        }

        /// Test seam: when set, replaces the whole hardened decision (a throw counts as not
        /// hardened). Null outside tests.
        public static Func<bool> HardenedSource;

        /// Test seam: when set, a non-null result means the proof is stale (a throw counts as
        /// stale). Null outside tests.
        public static Func<string> ProofNeedsRunSource;

        /// The true hardened condition: every part must hold.
        public static bool Hardened(ProofResult proof, string kernelVersion, bool aclOk, long nowMs)
        {
            // Read once into a local so that a concurrent reset of the seam between the test and
            // the call cannot cause a null call.
            var substitute = HardenedSource;
            if (substitute != null)
                try { return substitute(); }
                catch (Exception) { return false; }
            // The ACL, the config switch and a passing proof are all required before the kernel
            // and age are compared.
            if (!aclOk || !LocalConfig.HardenKernelProcess || proof == null || !proof.Pass) return false;
            if (kernelVersion == null || !string.Equals(proof.Kernel, kernelVersion, StringComparison.Ordinal))
                return false;
            // A proof may be at most 60 seconds in the future, to allow for clock skew. An age of
            // exactly ProofMaxAgeDays still counts, matching ProofStale's strict greater-than.
            return nowMs - proof.At <= LocalConfig.ProofMaxAgeDays * (long)86400000 &&
                proof.At <= nowMs + 60000L;
        }

        /// Informational only — never blocks: a missing proof, a proof for a different kernel
        /// build, or one older than the configured maximum age.
        public static bool ProofStale(ProofResult proof, string kernelVersion, long nowMs)
        {
            var substitute = ProofNeedsRunSource;
            if (substitute != null)
                try { return substitute() != null; }
                catch (Exception) { return true; }
            // Pass is not looked at here, so a failed proof for the current kernel within age is
            // not stale; Hardened is what requires Pass.
            if (proof == null || kernelVersion == null ||
                !string.Equals(proof.Kernel, kernelVersion, StringComparison.Ordinal)) return true;
            return nowMs - proof.At > LocalConfig.ProofMaxAgeDays * (long)86400000;
        }

        // ------------------------------------------------------------ settings view

        /// The Settings/machine panel's slice of the record.
        public static MachineInfo Info(MachineRecord r)
        {
            var info = new MachineInfo();
            // A missing record shows as needs_setup, with no detail or proof.
            if (r == null)
            {
                info.State = "needs_setup";
                return info;
            }
            info.State = r.State;
            info.Detail = r.Detail;
            info.CheckedAt = r.CheckedAt;
            if (r.Proof != null)
                info.Proof = new MachineProof { Pass = r.Proof.Pass, At = r.Proof.At };
            return info;
        }

        internal static long NowMs(DateTime utc)
        {
            // ToUniversalTime treats an Unspecified DateTime as local time. Floor rounds instants
            // before 1970 toward the more negative millisecond.
            return (long)Math.Floor((utc.ToUniversalTime() -
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
        }
    }
}
