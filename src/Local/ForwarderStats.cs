/*
 * Holds counters and flags for a local forwarder and turns part of them into a dictionary ready
 * for JSON. Per-path counts are stored under the fixed PathKeys names, and replies are tallied per
 * status code. ToJson emits only per-path requests, the status tally, the byte totals and
 * renewals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenviZa.Client.Local
{
    public sealed class ForwarderPathStats
    {
        public long Requests;
        public long Ok;
    }

    public sealed class ForwarderStats
    {
        public static readonly string[] PathKeys =
        {
            "responses", "images_generations", "images_edits", "models",
        };

        /// <summary>
        /// Keys are compared ordinally, and ToJson reads only keys listed in PathKeys, so entries
        /// under other keys are kept but never emitted.
        /// </summary>
        public readonly Dictionary<string, ForwarderPathStats> Paths = new Dictionary<string, ForwarderPathStats>(StringComparer.Ordinal);
        /// <summary>
        /// Sorted, so ToJson lists codes in ascending order, e.g. 200 before 404.
        /// </summary>
        public readonly SortedDictionary<int, long> Status = new SortedDictionary<int, long>();

        public long Requests;
        public long BytesUp;
        public long BytesDown;

        public int Renewals;
        public int RenewAttempts;
        public int LateRenewals;

        public string Last;
        public int LastStatus;
        public string LastCode;
        public bool ResponsesOk;
        public string LastBudgetReason;

        public long NoRefresh;
        public long BadToken;
        public long Refused;
        public long OverLimit;

        public long Evicted;

        public long SlowHeads;

        public long KernelGone;
        public long UpstreamCut;
        public long Unreachable;

        public int Active;

        public bool Armed;
        public bool HasTaskToken;

        public Dictionary<string, object> ToJson()
        {
            // Each path always reports, as zero until the bridge has forwarded anything.
            var requests = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach(var path in PathKeys)
            {
                ForwarderPathStats stats;
                // The fallback is 0L, not 0, so every value in requests is a long.
                requests[path] = Paths.TryGetValue(path, out stats) ? stats.Requests : 0L;
            }

            var status = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach(var item in Status)
            {
                // Formatting uses the invariant culture so the keys don't vary with the machine's
                // locale.
                status[item.Key.ToString(CultureInfo.InvariantCulture)] = item.Value;
            }

            // Fields such as Last, Refused and Active are left out of this output.
            var data = new Dictionary<string, object>(StringComparer.Ordinal);
            data["requests"] = requests;
            data["status"] = status;
            data["bytesUp"] = BytesUp;
            data["bytesDown"] = BytesDown;
            data["renewals"] = Renewals;
            return data;
        }
    }
}
