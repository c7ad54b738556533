using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Dependencies of the sandbox journal janitor.
    ///
    /// A SIDECAR-LOCAL maintenance pass over jobs whose KERNEL was rolled back mid-run: their
    /// authoritative journal lives in a kernel profile and is reconciled through the sandbox
    /// subcommand. The pass never touches the cloud (it must keep working while the api bridge
    /// is down).
    /// </summary>
    public sealed class SandboxJanitorDeps
    {
        /// <summary>Local data paths.</summary>
        public LocalPaths Paths;
        /// <summary>Gate: the janitor may run (recovery is gated on "the gated loop is usable").</summary>
        public Func<bool> Usable;
        /// <summary>Evidence check: the kernel binary exists (the main-flow gate).</summary>
        public Func<bool> KernelInstalled;
        /// <summary>The sandbox_run wrapper (the ISandboxRun contract).</summary>
        public Func<SandboxCall, CancellationToken, Task<SandboxRun>> Run;
        /// <summary>Effective poll/drain knobs (the arming seam).</summary>
        public KernelConfig Config;
        /// <summary>PID-scoped survivor cleanup.</summary>
        public Func<string, CancellationToken, Task<int>> Reap;
        /// <summary>Sidecar-local cross-process PASS-lock seam: null = lock taken → the
        /// driver skips.</summary>
        public Func<IDisposable> AcquireLock;
        /// <summary>Per-job runner-active probe (lock liveness probe evidence) —
        /// gates the per-job recovery so a run in flight never races its own journal.</summary>
        public Func<string, bool> InUse;
        /// <summary>Driver skip gate (skip, never queue the pass).</summary>
        public Func<bool> Busy;

        /// <summary>
        /// Every field starts null and the constructor assigns none, so whoever creates this must
        /// set each dependency. Invoking an unset delegate throws NullReferenceException.
        /// </summary>
        public SandboxJanitorDeps()
        {
        }
    }
}
