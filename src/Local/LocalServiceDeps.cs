/*
 * Bundles the services a local run needs into one object of public fields that callers fill in.
 * Values that can change between uses are exposed as delegates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Local
{
	internal sealed class LocalServiceDeps
	{
		public ShellContext Ctx;

		public LocalPaths Paths;

		public LocalApi Api;

		public FenviZa.Client.Packs.ComponentStore Store;

		public FenviZa.Client.Packs.SignedIndex Index;

		public SandboxSetup Setup;

		public SandboxProof Proof;

		public SandboxReaper Reaper;

		public FenviZa.Client.Packs.TaskRoot Root;

		public IResultUploader Uploader;

		public IMediaCache Media;

		public KernelConfig Config;

		public string ApiBase;

		/// <summary>
		/// Being delegates, these are evaluated each time they are invoked rather than once at
		/// construction.
		/// </summary>
		public Func<Eligibility> Eligibility;

		public Func<string> KernelVersion;

		public Func<string, string> KernelExe;

		public Func<string, CancellationToken, Task<int>> Reap;

		public Func<IDictionary<string, object>> ClientInfo;

		public Func<bool> NoPromptMachine;

		public Func<bool> LocalBuildEnabled;
	}
}
