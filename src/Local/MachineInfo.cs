using System;
using System.Collections.Generic;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// The machine as the Setup card and the settings panel see it: a state from
    /// Machine.StoredStates (or "preparing" while a prepare runs), an optional detail, when it
    /// was last checked, and the proof's {pass, at}.
    /// </summary>
    public sealed class MachineInfo
    {
        /// <summary>Every detail a state may carry: the eligibility gate's (os, session0,
        /// temp_root, path_long) and the prepare steps' (runtime, authenticode, setup, acl).</summary>
        public static readonly string[] Details =
        {
            "os", "session0", "temp_root", "path_long", "runtime", "authenticode", "setup", "acl"
        };

        public string State;
        public string Detail;
        public long? CheckedAt;
        public MachineProof Proof;

        public Dictionary<string, object> ToBridge()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["state"] = State;
            d["detail"] = Detail;
            d["checkedAt"] = CheckedAt.HasValue ? (object)CheckedAt.Value : null;
            if (Proof == null) d["proof"] = null;
            else
            {
                var p = new Dictionary<string, object>(StringComparer.Ordinal);
                p["pass"] = Proof.Pass;
                p["at"] = Proof.At;
                d["proof"] = p;
            }
            return d;
        }
    }
}
