/*
 * Holds the parameters for running a sandboxed process and for a self-check. SelfCheckSpec.Run
 * takes a SandboxCall and a cancellation token and returns the run asynchronously, while Sanitize
 * produces its own result on demand.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    public sealed class SandboxCall
    {
        public string Profile = "wtm_local";
        public IList<string> Argv = new List<string>();
        public IList<string> Requires = new List<string>();
        public string Cwd;
        public TimeSpan Timeout;
        public Action<string> OnStdoutLine;
        public Expanded Env;
        public string JobId;
    }

    public sealed class SelfCheckSpec
    {
        public IList<string> Requires = new List<string>();
        public IList<string> ExtraCodes = new List<string>();
        public Func<SanitizeResult> Sanitize;
        public Func<SandboxCall, CancellationToken, Task<SandboxRun>> Run;
        public Expanded Env;
    }
}
