using System;
using System.Collections.Generic;

namespace FenviZa.Client
{
    /// <summary>
    /// The runtime component set as the page sees it (runtime.status, runtime.ensure, the
    /// "runtime" event, local.status). PackInfo adds a pack's game and stage.
    /// </summary>
    public class RuntimeInfo
    {
        public static readonly string[] Whys = new[] { "sig", "expired", "version", "missing", "hash", "unzip", "authenticode" };

        public string State;
        public string Why;
        public string Label;
        public long Size;
        public long DiskSize;
        public long Got;
        public long Total;

        public virtual Dictionary<string, object> ToBridge()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["state"] = State;
            d["why"] = Why;
            d["label"] = Label;
            d["size"] = Size;
            d["diskSize"] = DiskSize;
            d["got"] = Got;
            d["total"] = Total;
            return d;
        }
    }
}
