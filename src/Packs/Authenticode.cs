using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// The Authenticode part of the component-integrity check: that a
    /// runtime executable carries a signature the machine's policy trusts
    /// (WinVerifyTrust), and that the signer is the one the manifest names.
    ///
    /// The expected name is compared to the signing certificate's Subject O=
    /// value as the .NET distinguished-name decoding yields it, not to a
    /// canonical RFC 4514 string.
    /// </summary>
    public static class Authenticode
    {
        /// <summary>The file carries no Authenticode signature at all.</summary>
        public const string ReasonNotSigned = "not_signed";
        /// <summary>Signed, but the chain / policy does not trust it.</summary>
        public const string ReasonUntrusted = "untrusted";
        /// <summary>Signed and trusted, but by someone other than the expected signer.</summary>
        public const string ReasonSubject = "subject";
        /// <summary>The file could not be read / the check could not run.</summary>
        public const string ReasonIo = "io";

        // ---- WinVerifyTrust P/Invoke (wintrust.dll, ships with the OS) -----

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // Native WINTRUST_DATA layout, declared flat in the native order.
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// cbStruct is filled from Marshal.SizeOf of this struct. Field order and count must
            /// match the native layout, or WinVerifyTrust reads the wrong fields.
            /// </summary>
            public uint    cbStruct;
            public IntPtr  pPolicyCallbackData;
            public IntPtr  pSIPClientData;
            public uint    dwUIChoice;
            public uint    fdwRevocationChecks;
            public uint    dwUnionChoice;
            public IntPtr  pFile;
            public uint    dwStateAction;
            public IntPtr  hWVTStateData;
            public IntPtr  pwszURLReference;
            public uint    dwProvFlags;
            public uint    dwUIContext;
            public IntPtr  pSignatureSettings;
        }

        /// <summary>
        /// Unicode paired with LPWStr marshals the path as the wide string this API expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint   cbStruct;                 // 4   (+4 pad)
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;            // 8
            public IntPtr hFile;                    // 8
            public IntPtr pgKnownSubject;          // 8   (= 32)
        }

        private const uint WTD_UI_NONE                    =     2;
        private const uint WTD_REVOKE_NONE                =     0;
        private const uint WTD_CHOICE_FILE                =     1;
        private const uint WTD_STATEACTION_VERIFY         =     1;
        private const uint WTD_STATEACTION_CLOSE          =     2;
        // Revocation would reach for the network; the check runs offline.
        // Chain and policy checks stay on.
        private const uint WTD_REVOCATION_CHECK_NONE       = 0x00000010;
        /// <summary>
        /// The chain is built from cached data only. Together with the revocation flag,
        /// verification does no network retrieval.
        /// </summary>
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL    = 0x00001000;

        // Trust error codes we distinguish: no signature at all vs. an
        // unverifiable / untrusted signature.
        private const int TRUST_E_NOSIGNATURE        = unchecked((int)0x800B0100);
        /// <summary>
        /// A file form or provider the trust system does not recognise is reported as not signed,
        /// not as untrusted.
        /// </summary>
        private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
        private const int TRUST_E_PROVIDER_UNKNOWN    = unchecked((int)0x800B0001);

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid action,
            ref WINTRUST_DATA data);

        /// <summary>
        /// Whether the file at <paramref name="path"/> carries an Authenticode signature
        /// the Windows trust provider accepts, whose signer's Subject Organization is
        /// exactly <paramref name="expectedSubject"/>.
        /// 
        /// On failure <paramref name="reason"/> is <see cref="ReasonNotSigned"/>,
        /// <see cref="ReasonUntrusted"/>, <see cref="ReasonSubject"/> or
        /// <see cref="ReasonIo"/>; on success it is null.
        /// </summary>
        public static bool Check(string path, string expectedSubject, out string reason)
        {
            reason = null;
            // Relative paths are refused so the result cannot depend on the current directory.
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)
                || string.IsNullOrEmpty(expectedSubject))
            {
                reason = ReasonIo;
                return false;
            }

            FileStream fs;
            try
            {
                // Open for read, sharing only reads, so it cannot change under us.
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
            }
            catch (Exception)
            {
                reason = ReasonIo;
                return false;
            }

            try
            {
                int rc;
                // The handle is passed with the path so the provider reads the file already
                // opened. The stream stays open through SignerOrganization, so writers stay
                // blocked for the whole check.
                try { rc = Trust(path, fs.SafeFileHandle.DangerousGetHandle()); }
                catch (Exception ex)
                {
                    // WinVerifyTrust could not even run; refuse.
                    Log.Warn("authenticode: WinVerifyTrust failed to run ({0})", ex.GetType().Name);
                    // A failure to run is reported as untrusted rather than io, so it never reads
                    // as a missing signature.
                    reason = ReasonUntrusted;
                    return false;
                }

                if (rc != 0)
                {
                    // Every other non-zero code, for example an untrusted root or a policy
                    // refusal, becomes untrusted.
                    reason = (rc == TRUST_E_NOSIGNATURE
                              || rc == TRUST_E_SUBJECT_FORM_UNKNOWN
                              || rc == TRUST_E_PROVIDER_UNKNOWN)
                             ? ReasonNotSigned : ReasonUntrusted;
                    return false;
                }

                string org = SignerOrganization(path);
                // Exact ordinal match, case-sensitive and with no trimming of expectedSubject.
                if (org == null || !string.Equals(org, expectedSubject, StringComparison.Ordinal))
                {
                    reason = ReasonSubject;
                    return false;
                }

                return true;
            }
            finally
            {
                fs.Dispose();
            }
        }

        /// <summary>
        /// The signer certificate's Subject `O=` value, decoded without quotes
        /// and one component per line. `null` when the file carries no readable
        /// signer certificate or no `O=` component.
        /// </summary>
        public static string SignerOrganization(string path)
        {
            try
            {
                // Reads the signer certificate by path, independently of the handle passed to
                // WinVerifyTrust.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
                using (var x = new X509Certificate2(cert))
                {
                    // Without quotes, "O=Foo, Inc." comes back as the bare value. With one
                    // component per line, a comma inside the value does not split it.
                    string subject = x.SubjectName.Decode(
                        X500DistinguishedNameFlags.DoNotUseQuotes
                        | X500DistinguishedNameFlags.UseNewLines);
                    foreach (string lineRaw in subject.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string line = lineRaw.Trim();
                        // The first O= line wins. "OU=" never matches, because '=' must be the
                        // second character.
                        if (line.StartsWith("O=", StringComparison.Ordinal))
                            return line.Substring(2).Trim();
                    }
                    return null;
                }
            }
            catch (System.Security.Cryptography.CryptographicException) { return null; }
            catch (ArgumentException) { return null; }
            catch (System.IO.IOException) { return null; }
            catch (System.UnauthorizedAccessException) { return null; }
        }

        private static int Trust(string path, IntPtr hFile)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path,
                hFile = hFile,
                pgKnownSubject = IntPtr.Zero,
            };
            // WINTRUST_DATA holds a pointer, so the file info needs an unmanaged copy, released in
            // the finally block.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;

            // Start zeroed: no prior state; the VERIFY call allocates its own.
            var data = new WINTRUST_DATA();
            data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            data.dwUIChoice = WTD_UI_NONE;
            data.fdwRevocationChecks = WTD_REVOKE_NONE;        // no network work for verification
            data.dwUnionChoice = WTD_CHOICE_FILE;
            data.pFile = pFile;
            data.dwStateAction = WTD_STATEACTION_VERIFY;
            data.dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL;

            try
            {
                // A handle of -1 together with WTD_UI_NONE keeps the check from showing any
                // dialog.
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
            finally
            {
                // Release the provider state.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // CLOSE reuses data, which now carries the hWVTStateData set by VERIFY. The call
                // must follow the verify on the same struct.
                try { WinVerifyTrust(new IntPtr(-1), ref action, ref data); }
                catch { /* state release failure must not mask the trust decision */ }
                // DestroyStructure frees the marshalled path string and must run before the block
                // holding its pointer is freed.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
