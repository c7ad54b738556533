/*
 * Plain data holders with public fields and no logic: a set of callbacks, the settings for one job
 * with those callbacks attached, and a record describing a command.
 */
using System;
using System.Collections.Generic;

namespace FenviZa.Client.Local
{
    public sealed class KernelMapperHooks
    {
        /// <summary>
        /// Each hook starts as null until a caller assigns it, so invoking one without a null check
        /// throws.
        /// </summary>
        public Action<string, string> Suspicious;
        public Action<int> SandboxBroken;
        public Action SystemError;
        public Action<bool, bool> SetupCompleted;
        public Action<string> ActivityLine;
    }

    public sealed class KernelMapperOptions
    {
        public string JobId;
        public Scrubber Scrub;
        public string JobRoot;
        public string KernelHome;
        public IList<string> CheckNames;
        public IList<string> PackageNames;
        public IMediaCache Media;
        public Action<string, object> Emit;
        public Func<long> Clock;
        public KernelMapperHooks Hooks;
    }

    public sealed class CommandKind
    {
        public string Kind;
        public string Key;
        public string Name;
        public string Q;
        public string Why;
    }
}
