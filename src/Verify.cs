using System;
using System.Security.Cryptography;

namespace FenviZa.Client
{
    // ECDSA P-256 verification against a raw 64-byte public key (X || Y).
    // The signature is the raw 64-byte r||s form. The public key is
    // assembled in an ECCPUBLICBLOB and imported through CNG, and all
    // failures map to false.
    public static class Verify
    {
        public const int PublicKeyBytes = 64;
        public const int SignatureBytes = 64;

        public static bool Ecdsa(byte[] data, byte[] sig64, byte[] pubXY64)
        {
            // Null or wrong-length inputs return false instead of throwing.
            if (data == null || sig64 == null || pubXY64 == null) return false;
            if (sig64.Length != SignatureBytes || pubXY64.Length != PublicKeyBytes)
                return false;
            // An all-zero key is rejected without attempting an import.
            bool z = true;
            foreach (byte b in pubXY64) if (b != 0) { z = false; break; }
            if (z) return false;

            // BCRYPT "ECS1" blob: magic + cbKey + X + Y.
            byte[] blob = new byte[8 + 64];
            blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x53; blob[3] = 0x31;
            // cbKey is 32, the byte length of one P-256 coordinate.
            blob[4] = 32; blob[5] = blob[6] = blob[7] = 0;
            Buffer.BlockCopy(pubXY64, 0, blob, 8, 64);
            try
            {
                using (var cngKey = System.Security.Cryptography.CngKey.Import(
                           blob, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(cngKey))
                {
                    // VerifyData hashes data with SHA-256 before checking the signature.
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    // sig64 is r then s, 32 bytes each, the fixed-size form ECDsaCng expects.
                    return ecdsa.VerifyData(data, sig64);
                }
            }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
            catch (PlatformNotSupportedException) { return false; }
            catch (NotImplementedException) { return false; }
        }
    }
}
