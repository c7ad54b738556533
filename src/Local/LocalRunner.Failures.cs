/*
 * Handles the failure paths of a local run: interrupting a turn, reacting to a failed turn or
 * boot, and ending the run by handing the job to cloud or stalling locally. InterruptTurnAsync
 * sends turn/interrupt, then races the turn's completion against kernel exit and a timeout,
 * killing the kernel if neither finishes first. TurnFailedAsync and BootFailedAsync choose between
 * pausing, stalling and AbortToCloudAsync, mostly by whether GatewayEverOk reports success. A boot
 * failure before a run id exists goes through PreClaimFallbackAsync instead. Both cloud paths
 * return early once Terminal is set and end in FinishAsync("failed", note).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    // The local-execution state machine on the worker.
    internal sealed partial class LocalRunner
    {
        // Asks the kernel to interrupt the current turn; if no turn/completed arrives in time the kernel is stopped.
        private async Task InterruptTurnAsync()
        {
            // Copies the fields into locals so the whole method, across its awaits, works on the
            // turn and kernel present at entry.
            TurnRef turn = _turn;
            Kern kernel = _k;
            if (turn == null || turn.Handled || kernel == null)
            {
                return;
            }
            SetPhase("interrupting");
            Dictionary<string, object> reqParams = new Dictionary<string, object>(StringComparer.Ordinal);
            reqParams["threadId"] = _threadId;
            reqParams["turnId"] = turn.Id;
            try
            {
                // A failed call is only logged. The wait below still runs, so the kernel is killed
                // unless the turn finishes or the kernel exits.
                await kernel.Conn.CallAsync("turn/interrupt", reqParams, TimeSpan.FromSeconds(Math.Max(1, LocalConfig.InterruptWaitS)), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warn("local-run: turn/interrupt failed ({0})", e.GetType().Name);
            }
            // Math.Max floors the wait at 1 second, so a setting of 0 waits 1 s. The call above
            // may already have used up to the same length.
            Task first = await Task.WhenAny(turn.Done.Task, kernel.Exited.Task, Task.Delay(TimeSpan.FromSeconds(Math.Max(1, LocalConfig.InterruptWaitS)))).ConfigureAwait(false);
            // Set whichever task won, so a later call returns at the Handled check.
            turn.Handled = true;
            if (first == turn.Done.Task)
            {
                // Any Done result other than "completed" is recorded as "interrupted".
                RecordTurnEnd(turn, turn.Done.Task.Result == "completed" ? "completed" : "interrupted", null);
                return;
            }
            Log.Warn("local-run: no turn/completed within {0} s after turn/interrupt; stopping the kernel", LocalConfig.InterruptWaitS);
            // Flags the coming exit as expected before the kill.
            kernel.Expected = true;
            KillKernel(kernel, "interrupt");
            RecordTurnEnd(turn, "killed", null);
            // Waits at most 3000 ms for the exit and ignores which task won.
            await Task.WhenAny(kernel.Exited.Task, Task.Delay(3000)).ConfigureAwait(false);
        }

        // Decides what happens after the forwarder reported its last outcome: budget pause, cloud abort, or stall.
        private async Task TurnFailedAsync()
        {
            // With no forwarder, an empty ForwarderStats stands in, so stats.Last comes from its
            // defaults.
            ForwarderStats stats = _fw == null ? new ForwarderStats() : _fw.Snapshot();
            string turnErrorKey = _map.LastTurnErrorKey;
            bool gatewayOk = GatewayEverOk();
            if (stats.Last == "budget")
            {
                if (!gatewayOk)
                {
                    await AbortToCloudAsync("budget", "balance").ConfigureAwait(false);
                    return;
                }
                // Pauses with "run_cap" when that was the budget reason and with "budget" for any
                // other reason.
                Pause(stats.LastBudgetReason == "run_cap" ? "run_cap" : "budget");
                return;
            }
            string reason = Judge(stats.Last, turnErrorKey);
            // Only non-budget failures record a fail reason here.
            _failReason = reason;
            if (!gatewayOk)
            {
                await AbortToCloudAsync(reason, NoteFor(reason)).ConfigureAwait(false);
                return;
            }
            SetPhase("stalled", null, StalledFor(reason));
        }

        // A boot failure: before the claim falls back to cloud, after it either aborts to cloud or stalls locally.
        private async Task BootFailedAsync(BootFailure bf)
        {
            if (Terminal)
            {
                return;
            }
            _failReason = bf.Reason;
            // Without a run id the claim has not happened yet, so only the execution mode is
            // switched to cloud.
            if (_runId == null)
            {
                await PreClaimFallbackAsync(bf.Note).ConfigureAwait(false);
                return;
            }
            if (bf.ForceCloud || !GatewayEverOk())
            {
                await AbortToCloudAsync(bf.Reason, bf.Note).ConfigureAwait(false);
                return;
            }
            await StopKernelAsync(false).ConfigureAwait(false);
            // Reaping is done only if a kernel ever booted.
            if (_everBooted)
            {
                await _svc.ReapAsync("exit").ConfigureAwait(false);
            }
            SetPhase("stalled", null, bf.Stalled);
        }

        private async Task PreClaimFallbackAsync(string note)
        {
            if (Terminal)
            {
                return;
            }
            try
            {
                await _svc.Api.SetExecAsync(_jobId, "cloud", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Logs the API status for LocalApiError and the exception type otherwise. Either
                // way, finishing still follows.
                Log.Warn("local-run: L2 cloud failed ({0})", e is LocalApiError apiError ? apiError.Status.ToString(CultureInfo.InvariantCulture) : e.GetType().Name);
            }
            await FinishAsync("failed", note).ConfigureAwait(false);
        }

        private async Task AbortToCloudAsync(string reason, string note)
        {
            if (Terminal)
            {
                return;
            }
            await StopKernelAsync(false).ConfigureAwait(false);
            // The abort is sent only once a run id exists. Its failure is logged and FinishAsync
            // still runs.
            if (_runId != null)
            {
                try
                {
                    await _svc.Api.AbortAsync(_jobId, _runId, reason, "cloud", CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Warn("local-run: L12 cloud failed ({0})", e is LocalApiError apiError ? apiError.Status.ToString(CultureInfo.InvariantCulture) : e.GetType().Name);
                }
            }
            await FinishAsync("failed", note).ConfigureAwait(false);
        }
    }
}
