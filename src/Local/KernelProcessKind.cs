namespace FenviZa.Client.Local
{
    /// <summary>What a KernelLaunch starts: the app-server build process, or a one-shot
    /// sandbox run (the kernel's sandbox subcommand, or a pack's own command).</summary>
    public enum KernelProcessKind
    {
        AppServer,
        Sandbox
    }
}
