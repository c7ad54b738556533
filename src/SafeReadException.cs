/*
 * An IOException that also carries a short reason code, fixed at construction, beside its message.
 */
using System.IO;

namespace FenviZa.Client
{
    public sealed class SafeReadException : IOException
    {
        // Machine-readable reason for the failure.
        public readonly string Why;
        public SafeReadException(string why, string message) : base(message) { Why = why; }
    }
}
