/*
 * Handles three ways a local run can end early: a user cancel, handing the job over to cloud
 * execution, and stopping for a work switch. Each path stops the kernel first, then reports to the
 * service API where needed, and settles the runner's phase through FinishAsync or SetPhase. Failed
 * API calls are sorted into cases that still finish the run, leave it "stalled" with a reason, or
 * rethrow as a BridgeError.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    internal sealed partial class LocalRunner
    {
        internal async Task<bool> RunCancelAsync()
        {
            // A runner that has already ended counts as a success only if it ended as cancelled;
            // any other ending is reported as not_found.
            if (this.Terminal)
            {
                if (string.Equals(_phase, "cancelled", StringComparison.Ordinal))
                {
                    return true;
                }
                throw new BridgeError("not_found", null);
            }
            // Read before any other step, because a missing run id means the service never claimed
            // this job as a local run.
            bool unclaimed = _runId == null;
            await StopKernelAsync(true).ConfigureAwait(false);
            bool cloudNetFailure = false;
            try
            {
                await _svc.Api.CancelAsync(_jobId, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("local-run: POST cancel failed ({0}); stopped locally anyway",
                        ex is LocalApiError lae
                                ? lae.Status.ToString(CultureInfo.InvariantCulture)
                                : ex.GetType().Name);
                // Non-API exceptions and 5xx statuses count as network failures; a 4xx status such
                // as 404 does not.
                cloudNetFailure = !(ex is LocalApiError l) || l.Status >= 500;
            }
            await FinishAsync("cancelled", null).ConfigureAwait(false);
            // The run is finished as cancelled locally either way; io_error is raised only for an
            // unclaimed job whose cancel may not have reached the service.
            if (unclaimed && cloudNetFailure)
            {
                throw new BridgeError("io_error", null);
            }
            return true;
        }

        /// <summary>
        /// Returns the job id once the job has been handed over to the cloud; uploading and
        /// checking phases are rejected through State.
        /// </summary>
        internal async Task<string> RunCloudAsync()
        {
            string phase = _phase;
            if (LocalPhases.IsTerminal(phase))
            {
                throw new BridgeError("not_found", null);
            }
            if (phase == "uploading" || phase == "checking")
            {
                throw State(phase);
            }
            // For an unclaimed job only the execution mode needs switching to cloud, and then the
            // local side ends as failed.
            if (_runId == null)
            {
                try
                {
                    await _svc.Api.SetExecAsync(_jobId, "cloud", CancellationToken.None).ConfigureAwait(false);
                }
                catch (LocalApiError ae)
                {
                    throw ae.ToBridge(LocalService.CloudErrors);
                }
                await FinishAsync("failed", null).ConfigureAwait(false);
                return _jobId;
            }
            await StopKernelAsync(true).ConfigureAwait(false);
            BridgeError localBridge = null;
            LocalApiError localApi = null;
            try
            {
                // Sends the stored failure reason, or "other" when none was recorded.
                await _svc.Api.AbortAsync(_jobId, _runId, _failReason ?? "other", "cloud",
                        CancellationToken.None).ConfigureAwait(false);
            }
            catch (LocalApiError ae)
            {
                localApi = ae;
            }
            catch (BridgeError be)
            {
                localBridge = be;
            }
            if (localApi != null)
            {
                // These two codes end the local run for good; any other API error, like a
                // transport BridgeError, leaves the runner stalled with reason local_net.
                if (localApi.Code == "bad_state"
                        || localApi.Code == "local_run_mismatch")
                {
                    await FinishAsync("failed", null).ConfigureAwait(false);
                }
                else if (_phase != "stalled")
                {
                    SetPhase("stalled", null, "local_net");
                }
                throw localApi.ToBridge(LocalService.CloudErrors);
            }
            if (localBridge != null)
            {
                if (_phase != "stalled")
                {
                    SetPhase("stalled", null, "local_net");
                }
                throw localBridge;
            }
            await FinishAsync("failed", null).ConfigureAwait(false);
            return _jobId;
        }

        internal async Task<bool> StopForSwitchWorkAsync()
        {
            if (this.Terminal)
            {
                return true;
            }
            await StopKernelAsync(true).ConfigureAwait(false);
            LoopbackForwarder fw = _fw;
            // Cleared before disposing, so later code sees no forwarder.
            _fw = null;
            if (fw != null)
            {
                fw.Dispose();
            }
            StopTimer();
            ReleaseHolds();
            SetPhase("stalled", null, "local_restart");
            // The runner ends here with phase stalled and reason local_restart, without going
            // through FinishAsync.
            _terminal = true;
            _map.Dispose();
            return true;
        }
    }
}
