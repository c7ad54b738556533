using System;
using System.Collections.Generic;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// One sandbox invocation as SandboxExec takes it: absolute kernel paths, the profile and
    /// the argv run under it. SandboxCall is the caller's form; SandboxSetup turns one into this.
    /// </summary>
    public sealed class SandboxExecInput
    {
        public string KernelExe;
        public string KernelHome;
        public string Profile = SandboxExec.ProfileLocal;
        public IList<string> Argv = new List<string>();
        public string Cwd;
        public string TempDir;
        /// <summary>Folders put in front of the kernel's PATH, in order.</summary>
        public IList<string> PathPrepend = new List<string>();
        public IList<KeyValuePair<string, string>> Env = new List<KeyValuePair<string, string>>();
        public TimeSpan Timeout;
        public Action<string> OnStdoutLine;
        /// <summary>Null for a probe run: its stderr goes to the probe log.</summary>
        public string JobId;
    }
}
