namespace FenviZa.Client.Local
{
    /// <summary>What TaskRoot.Sanitize changed in a job's task tree.</summary>
    public sealed class SanitizeResult
    {
        public int Removed;
        public int Reparse;
        public bool Any { get { return Removed > 0 || Reparse > 0; } }
    }
}
