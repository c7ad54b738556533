using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Runs a claimed job on this device with the local kernel: prepares the pack and the task root, boots the
    /// kernel, opens or resumes its thread and starts the turns.
    /// </summary>
    internal sealed partial class LocalRunner
    {
        /// <summary>
        /// Hands the task token to the forwarder, makes sure the pack for the job's game is installed and the
        /// kernel version matches, starts a new mapper and records the job in kernel.json. Returns the boot
        /// failure, or null when the job can go on.
        /// </summary>
        private async Task<BootFailure> AdoptPackageAsync(LocalPackage pkg, CancellationToken ct)
        {
            EnsureForwarder();
            // A gateway address that fails the checks is refused: no token is forwarded.
            string whyBase;
            var gatewayBase = LoopbackForwarder.ResolveGatewayBase(pkg.GatewayBaseUrl, _svc.ApiBase, out whyBase);
            // The token leaves the package before the address check, so it is taken on every path,
            // and the local is cleared on each exit.
            var token = pkg.TakeToken();
            _runId = pkg.RunId;
            if (gatewayBase == null)
            {
                Log.Warn("local-run: gateway address refused ({0})", whyBase ?? "?");
                token = null;
                return new BootFailure("bad_request", "server", "local_runtime", true);
            }
            try { _fw.SetTaskToken(token, pkg.RunId, gatewayBase); }
            catch (ArgumentException)
            {
                token = null;
                return new BootFailure("bad_request", "server", "local_runtime", true);
            }
            token = null;
            // Read from the current mapper before it is replaced, so the sequence carries over
            // into the new mapper.
            var activitySeq = _map.ActivitySeq;
            _pkg = pkg;
            _round = pkg.Round;
            // MinValue means the package carries no issue time, so the current time is used.
            _issuedMs = pkg.IssuedAt == DateTime.MinValue
                      ? NowMs()
                      : new DateTimeOffset(pkg.IssuedAt).ToUnixTimeMilliseconds();
            // Only the first package sets the game.
            if (_game == null) _game = pkg.Game;
            _mode = pkg.Mode;

            if (_pack == null || _pack.Game != pkg.Game)
            {
                _pack = _svc.Store.InstalledPack(pkg.Game);
                if (_pack == null)
                {
                    // No pack installed yet: wait for it; if it does not arrive, the boot fails.
                    _pack = await WaitPackAsync(ct).ConfigureAwait(false);
                    if (_pack == null)
                        return new BootFailure("pack", "pack", "local_runtime", true);
                }
                _requires = new List<string>(_pack.Manifest.Requires);
                var hasKernelRequire = false;
                foreach (var r in _requires)
                    if (r.StartsWith("kernel@", StringComparison.Ordinal)) hasKernelRequire = true;
                if (_kernelVersion == null) _kernelVersion = _svc.KernelVersion();
                if (!hasKernelRequire && _kernelVersion != null)
                    _requires.Add("kernel@" + _kernelVersion);
            }
            // Covers the case where the pack was already loaded and the block above was skipped.
            if (_kernelVersion == null) _kernelVersion = _svc.KernelVersion();
            // A mismatch fails only when both versions are known; an unknown version on either
            // side lets the job go on.
            if (pkg.KernelVersion != null && _kernelVersion != null
                && pkg.KernelVersion != _kernelVersion)
                return new BootFailure("runtime", "runtime", "local_runtime", true);
            if (_packUse == null)
            {
                // A failure here is ignored; _packUse stays null, so a later call tries again.
                try { _packUse = _svc.Store.UsePack(_pack.Game, _pack.Version); }
                catch (Exception) { }
            }

            // The old mapper is disposed only after the new one has begun and taken the last check
            // state.
            var oldMap = _map;
            _map = NewMapper(pkg, activitySeq);
            _map.Begin(_round, _turnCount, _issuedMs, _rec.Kernel.RunningMs, activitySeq);
            _map.SetLastCheckOk(_rec.Kernel.LastCheckOk(_runId));
            oldMap.Dispose();
            var kr = _rec.Kernel;
            // A different run drops the previous run's delivery flag and last status.
            if (kr.RunId != _runId) { kr.Deliver = false; kr.LastStatus = null; }
            kr.Uid = _uid;
            kr.Game = _game;
            kr.RunId = _runId;
            kr.Round = _round;
            // Limits that cannot be read from the package are left unset.
            try
            {
                var lim = DeliveryLimits.FromPackage(pkg.Raw);
                // The limits are converted before they are assigned, so limits that fail to
                // convert raise ArgumentException and leave Limits unset rather than half set.
                lim.ToRecord();
                kr.Limits = lim;
            }
            catch (ArgumentException) { kr.Limits = null; }
            kr.PackRef = _pack.PackRef;
            kr.ServerRef = pkg.ServerRef;
            kr.KernelVersion = _kernelVersion;
            kr.PyrtVersion = _pyrtVersion;
            try { _rec.Save(); } catch (Exception ex) { Log.Warn("local-run: kernel.json not saved ({0})", ex.GetType().Name); }
            SetPhase(_phase == "claiming" ? "claiming" : _phase, _pausedFor, _stalledCode);
            StartTimer();
            return null;
        }

        /// <summary>
        /// Stocks the task root for the job: resets it, unpacks the pack, writes the root files, places the
        /// inputs and writes the agents file. Returns the boot failure, or null when the root is ready.
        /// </summary>
        private async Task<BootFailure> PrepareRootAsync(CancellationToken ct)
        {
            var root = _svc.Root;
            try
            {
                try { root.UserRoot = _svc.Ctx.Paths.UserRoot; }
                catch (Exception) { root.UserRoot = null; }
                root.Fetch = FetchInputAsync;
                root.Reset(_jobId, _round, ct);
                root.Materialize(_jobId, _pack, _pkg.T1);
                root.WriteRootFiles(_jobId, _pkg.RootFiles);
                await root.PlaceInputsAsync(_jobId, _game, _pkg.Inputs, ct).ConfigureAwait(false);
                root.WriteAgents(_jobId, _pkg.AgentsMd);
                _agentsWritten = true;
                return null;
            }
            catch (OperationCanceledException) { throw; }
            catch (LocalAbortException ex)
            {
                Log.Warn("local-run: task root refused ({0})", ex.Reason);
                // The cloud fallback is offered only when the abort asks for "cloud".
                return new BootFailure(ex.Reason,
                             ex.Reason == "source" ? "source" : ex.Reason == "pack" ? "pack" : "server",
                             "local_runtime", ex.Fallback == "cloud");
            }
            catch (BridgeError bex)
            {
                Log.Warn("local-run: task root failed ({0})", bex.Code);
                return new BootFailure(bex.Code == "offline" ? "net" : "other",
                             "not_ready", "local_net", true);
            }
            catch (Exception ex)
            {
                Log.Warn("local-run: task root failed ({0})", ex.GetType().Name);
                return new BootFailure("other", "server", "local_crash", true);
            }
        }

        /// <summary>
        /// Boots the kernel, resumes or opens a thread and starts a turn. Only a BootFailure is
        /// reported; other exceptions reach the caller.
        /// </summary>
        private async Task BootAndTurnAsync(bool resume, string kind, string prompt, string fallbackPrompt,
                                           CancellationToken ct)
        {
            BootFailure failure = null;
            try
            {
                SetPhase("booting");
                await BootKernelAsync(ct).ConfigureAwait(false);
                SetPhase("opening");
                var turnPrompt = prompt; var resumed = false;
                if (resume && _threadId != null)
                {
                    // A thread that can no longer be resumed is replaced by a fresh one with the fallback prompt.
                    resumed = await OpenThreadAsync(true, ct).ConfigureAwait(false);
                    if (!resumed) turnPrompt = fallbackPrompt;
                }
                if (!resumed)
                    await OpenThreadAsync(false, ct).ConfigureAwait(false);
                // A fresh thread opened in place of a resume cannot take a "resume" turn, so it
                // becomes "build"; any other kind stays as given.
                await StartTurnAsync(resumed || !resume ? kind : (kind == "resume" ? "build" : kind), turnPrompt, ct).ConfigureAwait(false);
            }
            catch (BootFailure ex) { failure = ex; }
            if (failure != null)
                await BootFailedAsync(failure).ConfigureAwait(false);
        }

        private async Task RunTurnOrBootAsync(string kind, string text, CancellationToken ct)
        {
            // A kernel that is not running is booted together with the turn.
            if (_k == null || _k.Exited.Task.IsCompleted)
            {
                // The same text serves as prompt and fallback prompt; a resume is tried only when
                // a thread id exists.
                await BootAndTurnAsync(_threadId != null, kind, text, text, ct).ConfigureAwait(false);
                return;
            }
            BootFailure failure = null;
            try { await StartTurnAsync(kind, text, ct).ConfigureAwait(false); }
            catch (BootFailure ex) { failure = ex; }
            if (failure != null)
                await BootFailedAsync(failure).ConfigureAwait(false);
        }
    }
}
