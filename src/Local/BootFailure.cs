using System;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// A boot that did not come up, classified. The reason is the only thing the
    /// UI is told: never a path, a stderr line, a PID, or a key.
    /// </summary>
    sealed class BootFailure : Exception
    {
        public readonly string Reason;
        public readonly string Note;
        public readonly string Stalled;

        /// <summary><c>true</c> when the failure should turn the run over to the cloud;
        /// <c>false</c> when the client stays up without the local engine and shows the reason.</summary>
        public readonly bool ForceCloud;

        /// <summary>
        /// The exception message carries only the reason; note and stalled never enter it, and
        /// ForceCloud plays no part in it.
        /// </summary>
        public BootFailure(string reason, string note, string stalled, bool forceCloud)
            : base("local boot failed: " + reason)
        {
            Reason = reason; Note = note; Stalled = stalled; ForceCloud = forceCloud;
        }
    }
}
