/*
 * Holds the outcome of one reap run; Survivors is Found minus Killed, and is never below zero.
 */
using System;

namespace FenviZa.Client.Local {
    public sealed class ReapReport {
        public string Why;
        public int Found;
        public int Killed;
        public bool Skipped;
        public string Error;
        public int? ExitCode;
        public long ElapsedMs;
        public int Survivors { get { return Math.Max(0, Found - Killed); } }
    }
}
