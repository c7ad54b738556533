using System;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// A local run stops: Reason is the run's failure code ("bad_request", "source"),
    /// Fallback where the job goes on ("cloud"); the message is log detail only.
    /// </summary>
    public sealed class LocalAbortException : Exception
    {
        public string Reason { get; private set; }
        public string Fallback { get; private set; }

        public LocalAbortException(string reason, string fallback, string detail) : base(detail)
        {
            Reason = reason;
            Fallback = fallback;
        }
    }
}
