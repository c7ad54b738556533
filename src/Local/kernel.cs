using System;
using System.Collections.Generic;
using Microsoft.Win32;

// Kernel job records: the per-job continuation
// record, its numbered turn history, and the per-turn agent record.

namespace FenviZa.Client.Local
{
    /// One delivery turn's numbered record (kernel_record.json turns[]). N is the contract
    /// turn_number; Run names the run the turn belonged to (continuation turns carry their own).
    public sealed class KernelTurn
    {
        public int N;
        public string TurnId;
        public string Kind; // normal | continuation
        public string Cmid;
        public string Status;
        public string Code;
        public long? StartedAt;
        public long? EndedAt;
        public string Check; // null | ok | failed
        public string Run;
    }

    /// The per-job continuation record (local data root kernel_record.json): the UI's job
    /// phase, round/turn counters and the bounded numbered turn history.
    public sealed class KernelRecord
    {
        public string JobId;
        public string Uid;
        public string Game;
        public string RunId;
        public string PackRef;
        public string ServerRef;
        public string KernelVersion;
        public string PyrtVersion;
        public string ThreadId;
        public string Phase;
        public string LastStatus;
        public int Round;
        public long? PhaseAt;
        public long? UpdatedAt;
        /// Accumulated running time, the runtime budget's base.
        public long RunningMs;
        /// Forced-termination events (crash) this job already handled.
        public int Crashes;
        /// Scheduler passes that already resumed this job.
        public int AutoResumes;
        /// The RunId whose repair turn had a passing check observed: one resume per check.
        public string GatewayOkRun;
        /// The run's newest recorded check result (turns without a check are skipped), or null.
        public System.Nullable<bool> LastCheckOk() { return LastCheckOk(RunId); }
        public System.Nullable<bool> LastCheckOk(string run)
        {
            // The scan goes newest first, and the newest turn with any non-null Check decides; a
            // value other than ok or failed yields null instead of looking further back.
            for (int i = Turns.Count - 1; i >= 0; i--)
            {
                var t = Turns[i];
                // Runs are compared ordinally, so a null run only matches turns whose Run is also
                // null.
                if (t == null || t.Check == null || !string.Equals(t.Run, run, StringComparison.Ordinal)) continue;
                if (t.Check == "ok") return true;
                if (t.Check == "failed") return false;
                return null;
            }
            return null;
        }
        /// Newest turns[] entry for turn number n in the run, or null.
        public KernelTurn Turn(int n) { return Turn(RunId, n); }
        public KernelTurn Turn(string run, int n)
        {
            // When a turn number appears more than once in a run, the newest entry wins.
            for (int i = Turns.Count - 1; i >= 0; i--)
            {
                var t = Turns[i];
                if (t != null && t.N == n && string.Equals(t.Run, run, StringComparison.Ordinal)) return t;
            }
            return null;
        }
        /// The run's newest recorded turn (agent or delivery).
        public KernelTurn LastTurnOf(string run)
        {
            for (int i = Turns.Count - 1; i >= 0; i--)
            {
                var t = Turns[i];
                if (t != null && string.Equals(t.Run, run, StringComparison.Ordinal)) return t;
            }
            return null;
        }
        /// The run's highest recorded turn number (0 when it has none).
        public int TurnCountOf(string run)
        {
            // This is the highest N, not the number of entries. For example, turns numbered 1, 2,
            // 2 and 4 give 4.
            int n = 0;
            foreach (var t in Turns)
                if (t != null && string.Equals(t.Run, run, StringComparison.Ordinal) && t.N > n) n = t.N;
            return n;
        }
        /// <summary>
        /// The lookups above iterate this list without a null check, so it must never be set to
        /// null.
        /// </summary>
        public List<KernelTurn> Turns = new List<KernelTurn>();
        // Delivery behavior carried from Enqueue, so a continuation arms the same floor/limits/
        // gateway shape the run was queued with (not from config, which may have changed since).
        public bool Deliver;
        public DeliveryLimits Limits;
    }

    /// One agent turn's own numbered record: how THIS turn ended and what its forwarder
    /// surface contained.
    public sealed class TurnRecord
    {
        public int N;
        public string Run;
        public string Status;
        public long Ms;
        public long UsageInput;
        public long UsageCached;
        public long UsageOutput;
        public long UsageReasoning;
        public System.Collections.Generic.Dictionary<string, object> Forwarder;
        /// <summary>
        /// The dictionary reference is fixed and its keys are compared ordinally; callers add
        /// counts into it and never replace it.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, long> Counts =
            new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
        public CheckResult Check;
        /// Freeze this turn's forwarder snapshot: NEVER alias the shared mutable
        /// forwarder dictionary - replay after a later turn must still show THIS turn's surface.
        public void SetForwarder(System.Collections.Generic.IDictionary<string, object> snapshot)
        {
            // The assigned value comes from the whitelist, so the caller's dictionary is never
            // stored here.
            Forwarder = RunRecord.ForwarderWhitelist(snapshot);
        }
    }
}
