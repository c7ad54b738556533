namespace FenviZa.Client
{
    /// <summary>
    /// The outcome of one sandbox run (SandboxExec). ExitCode is null when the process never
    /// exited on its own (start error, deadline or cancellation); StartError holds the bridge's
    /// "why" when the kernel could not be started.
    /// </summary>
    public sealed class SandboxRun
    {
        public int? ExitCode;
        public bool TimedOut;
        public bool Cancelled;
        public string StartError;
        public int StdoutLines;
        public string LastLine;
        public string StderrTail;
        public long ElapsedMs;
    }
}
