/*
 * Bundles the paths, configuration and delegates the Steam preparation receives; each is a public
 * field set by whoever builds it, with no defaults or checks here.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Packs
{
    // The injected dependencies of the Steam preparation.
    internal sealed class SteamPrepDeps
    {
        public FenviZa.Client.Local.LocalPaths Paths;
        public Func<IList<string>> Libraries;      // all Steam library folders
        public Func<bool> MachineReady;
        public Func<bool> InUse;
        public Func<string, long> FreeBytes;
        public Func<IDisposable> AcquireLock;
        public Func<Local.SandboxCall, CancellationToken, Task<SandboxRun>> Run;
        public Local.KernelConfig Config;
    }
}
