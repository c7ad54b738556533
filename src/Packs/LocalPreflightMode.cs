namespace FenviZa.Client
{
    /// <summary>How much of the runtime a preflight hashes: executables again at least once a
    /// day (remembered by file identity in between), or every executable on every preflight.</summary>
    public enum LocalPreflightMode
    {
        Daily,
        Full
    }
}
