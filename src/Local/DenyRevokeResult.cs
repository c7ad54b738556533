/*
 * Plain mutable holder of integer counters and one flag, with no logic of its own.
 */
namespace FenviZa.Client.Local
{
    public sealed class DenyRevokeResult
    {
        public int Total, Changed, Removed, Unchanged, Missing, Reparse, Failed;
        public bool NoGroup;
        public int Descendants;
        public int Partial;
        public int NotApplied;
    }
}
