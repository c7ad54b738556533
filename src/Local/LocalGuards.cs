using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Local
{
    /// <summary>Small records a run keeps beside kernel.json.</summary>
    public static class LocalGuards
    {
        public const string InterruptFile = "interrupt.json";

        /// <summary>
        /// Records that the user interrupted this round of the run and the hold that follows it:
        /// {v:1, run, round, at, until} in the job's private folder. Throws on a bad run id or a
        /// failed write; the caller only logs that.
        /// </summary>
        public static void MarkInterrupt(RunRecord rec, int round, string runId, long untilMs)
        {
            if (rec == null) throw new ArgumentNullException("rec");
            if (runId != null && (runId.Length > 128 || RunRecord.LooksSecret(runId)))
                throw new ArgumentException("runId");
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d["v"] = 1;
            d["run"] = runId;
            d["round"] = round;
            d["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            d["until"] = untilMs;
            System.IO.Directory.CreateDirectory(rec.Dir);
            AtomicFile.WriteAllText(SafePath.Under(rec.Dir, InterruptFile), new JavaScriptSerializer().Serialize(d));
        }
    }
}
