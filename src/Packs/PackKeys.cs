using System;
using System.Collections.Generic;

namespace FenviZa.Client.Packs {
    /// <summary>
    /// Pack-signing public keys: bare P-256 keys (X || Y) as base64, trusted by key id.
    /// Rotation: pk2 is the spare, ready to take over without any code change.
    /// </summary>
    public static class PackKeys {
        /// <summary>Active pack-signing key. DO NOT edit by hand.</summary>
        public const string Pk1 = "f9MsPIwQ1p0Mt17Qtnbvy3nkT5QPTtX0X3CG6Of3zDtTMZ9daHdZEkeaJO03ATWn+YQqCoWCVNfYI/rvcVXFmA==";
        /// <summary>Spare pack key.</summary>
        public const string Pk2 = "gjHkVhEwbZ2eOjpbB4v3CF7OyeoVUy1XvmBFuRBQlbIJVrfIFVZPt6Q6BT5iNVBoE9ccuXm8eRcwZikoGcYF4g==";

        /// <summary>Key id used for the dev key when the override names none.</summary>
        public const string TestKeyId = "test";
        /// <summary>Dev environment override, "keyid:base64" or just "base64".</summary>
        public const string DevKeyVariable = "WTM_CLIENT_TEST_PACK_KEY";
        /// <summary>The shape of a key id.</summary>
        public const string KeyIdPattern = @"^(?:test|pk[0-9]{1,2})$";

        /// <summary>Trusted public keys, active first, plus the dev key when one is set.</summary>
        public static IList<KeyValuePair<string, byte[]>> Keys() {
            var list = new List<KeyValuePair<string, byte[]>>();
            Add(list, "pk1", Pk1);
            Add(list, "pk2", Pk2);
            string dev = DevEnv.Get(DevKeyVariable);
            if (dev != null) {
                string id = TestKeyId, b64 = dev.Trim();
                int colon = b64.IndexOf(':');
                if (colon > 0) { id = b64.Substring(0, colon); b64 = b64.Substring(colon + 1); }
                if (!RpcArgs.FullMatch(KeyIdPattern, id)) Log.Warn("packs: {0} has a bad key id, ignored", DevKeyVariable);
                else if (!Add(list, id, b64)) Log.Warn("packs: {0} is not a base64 64-byte public key, ignored", DevKeyVariable);
            }
            return list;
        }

        /// <summary>
        /// A base64 64-byte public key, or null when it is not one - nothing may throw,
        /// because a bad key must only disable signed packs, never start a trust path.
        /// </summary>
        public static byte[] Decode(string b64) {
            if (String.IsNullOrEmpty(b64)) return null;
            byte[] key;
            try { key = Convert.FromBase64String(b64.Trim()); } catch (FormatException) { return null; }
            return key.Length == 64 ? key : null;
        }

        private static bool Add(List<KeyValuePair<string, byte[]>> list, string id, string b64) {
            byte[] key = Decode(b64);
            if (key == null) return false;
            list.Add(new KeyValuePair<string, byte[]>(id, key));
            return true;
        }
    }
}
