using System;
using System.Collections.Generic;

namespace FenviZa.Client
{
    /// <summary>
    /// Tunables of local runs. A limit the task package carries (idle_s, run_wall_s,
    /// run_max_s, interrupt_hold_s, heartbeat_s) overrides the default here.
    /// </summary>
    internal static class LocalConfig
    {
        /// <summary>Unexpected kernel exits that resume on their own; the next one stalls.</summary>
        public static readonly int AutoResumeMax = 2;

        /// <summary>Least gap between two progress events of one kind.</summary>
        public static readonly int EventThrottleMs = 250;

        /// <summary>A live event goes out at least this often while a run is not terminal.</summary>
        public static readonly int LiveKeepAliveS = 15;

        /// <summary>A model note stays the headline this long.</summary>
        public static readonly int HeadlineHoldS = 8;

        /// <summary>Quiet time after which "thinking" becomes "thinking long".</summary>
        public static readonly int HeadlineQuietS = 60;

        /// <summary>Authenticated connections the loopback forwarder serves at once.</summary>
        public static readonly int ForwarderMaxConn = 8;

        /// <summary>Largest request body the forwarder relays, in MiB.</summary>
        public static readonly int ForwarderMaxBodyMb = 32;

        /// <summary>Connect + response head budget of an image route.</summary>
        public static readonly int ImageTimeoutS = 300;

        /// <summary>Token renewals one forwarder spawns.</summary>
        public static readonly int RenewMax = 3;

        /// <summary>The kernel process gets a protected DACL (SYSTEM and the user only).</summary>
        public static readonly bool HardenKernelProcess = true;

        /// <summary>A passing sandbox proof is trusted this long.</summary>
        public static readonly int ProofMaxAgeDays = 7;

        /// <summary>Deadline of one proof run in the sandbox.</summary>
        public static readonly int ProofTimeoutS = 120;

        /// <summary>Deadline of one reap run in the sandbox.</summary>
        public static readonly int ReapTimeoutS = 60;

        /// <summary>After a machine reset, preparing waits this long.</summary>
        public static readonly int ResetCooldownMin = 10;

        /// <summary>Needs a route marker may name when it asks for the cloud builder.</summary>
        public static readonly HashSet<string> RouteNeeds = new HashSet<string>(StringComparer.Ordinal)
        {
            "tools", "network", "gpu", "memory", "time"
        };

        /// <summary>Default idle limit of a run (no kernel activity).</summary>
        public static readonly int IdleS = 300;

        /// <summary>Default wall-clock limit of a run's running time.</summary>
        public static readonly int RunWallS = 3000;

        /// <summary>Default admission cap of a run; the run stops 120 s before it.</summary>
        public static readonly int RunMaxS = 3600;

        /// <summary>Default hold after an interrupt before the run is paused for good.</summary>
        public static readonly int InterruptHoldS = 300;

        /// <summary>Wait for turn/interrupt and for the turn to complete after it.</summary>
        public static readonly int InterruptWaitS = 5;

        /// <summary>Default heartbeat interval.</summary>
        public static readonly int HeartbeatS = 30;

        /// <summary>Wait for the game pack before the run gives up on it.</summary>
        public static readonly int PackWaitS = 600;

        /// <summary>Wait for windowsSandbox/readiness.</summary>
        public static readonly int ReadinessS = 30;

        /// <summary>Wait for one kernel RPC.</summary>
        public static readonly int RpcS = 30;

        /// <summary>Wait for the kernel to exit after stdin closes.</summary>
        public static readonly int StdinCloseWaitS = 10;

        /// <summary>429 answers a result upload retries.</summary>
        public static readonly int UploadRetry429 = 5;

        /// <summary>How much of the runtime a preflight hashes.</summary>
        public static readonly LocalPreflightMode PreflightMode = LocalPreflightMode.Daily;
    }
}
