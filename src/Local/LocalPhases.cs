using System;

namespace FenviZa.Client.Local
{
    /// <summary>The phases of a local job, in the order a run passes them, then the three
    /// terminal ones a run finishes with.</summary>
    public static class LocalPhases
    {
        public static readonly string[] Terminal = { "submitted", "failed", "cancelled" };

        public static readonly string[] All =
        {
            "preflight", "probing", "claiming", "preparing", "booting", "opening", "starting_turn",
            "running", "interrupting", "checking", "uploading", "paused", "stalled",
            "submitted", "failed", "cancelled"
        };

        public static bool IsTerminal(string phase)
        {
            return phase != null && Array.IndexOf(Terminal, phase) >= 0;
        }
    }
}
