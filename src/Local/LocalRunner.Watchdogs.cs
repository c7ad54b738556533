using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    // ================================================================
    // the workflow supervisor - its watchdogs
    // ================================================================

    /// <summary>One local workflow run.</summary>
    internal sealed partial class LocalRunner
    {
        /// <summary>Runs one watchdog check at a time; a check that is still running makes the next tick a no-op,
        /// and a failed check is one log warning.</summary>
        void RunWatchdog(string what, Func<Task<bool>> f)
        {
            // The flag is set before Task.Run, so a tick that arrives before the queued check
            // starts already finds it busy and returns.
            if (_watchdogBusy)
            {
                return;
            }
            _watchdogBusy = true;
            Task.Run(async () =>
            {
                try
                {
                    return await f().ConfigureAwait(false);
                }
                finally
                {
                    // Cleared in finally, so a check that throws does not block every later tick.
                    _watchdogBusy = false;
                }
            }).ContinueWith(t =>
            {
                // The check's bool result is not used here; a fault only becomes a warning and
                // does not stop later ticks.
                if (t.IsFaulted)
                {
                    Log.Warn("local-run: watchdog {0} failed ({1})", what, Inner(t.Exception));
                }
            });
        }

        /// <summary>The server's state of this run: "cancelled" when the job was cancelled, the run's state
        /// when the server's current run is this one, null otherwise or when the server could not be reached.</summary>
        async Task<string> ServerRunStateAsync(CancellationToken ct)
        {
            try
            {
                Dictionary<string, object> state = await _svc.Api.LocalStateAsync(_jobId, ct).ConfigureAwait(false);
                string id = KJson.Str(KJson.At(state, "run", "run_id"));
                string st = KJson.Str(KJson.At(state, "run", "state"));
                // A cancelled job wins over the run match, even when the run id is missing or
                // belongs to another run.
                if (KJson.Str(KJson.At(state, "state")) == "cancelled")
                {
                    return "cancelled";
                }
                if (id != null && id == _runId)
                {
                    return st;
                }
                return null; // an earlier run finishing must not end a later one
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller instead of being turned into null like
                // other failures.
                throw;
            }
            catch (Exception e)
            {
                Log.Warn("local-run: L3 during delivery failed ({0})", e.GetType().Name);
                return null;
            }
        }

        /// <summary>true when the server reports this run as delivered.</summary>
        async Task<bool> DeliveredAlreadyAsync(CancellationToken ct)
        {
            string st = await ServerRunStateAsync(ct).ConfigureAwait(false);
            // Null, from an unreachable server or another run, counts as not delivered.
            return st == "delivered";
        }

        /// <summary>The run reached its time limit: interrupt the turn, then deliver what can be delivered,
        /// or end the run without delivery.</summary>
        async Task<bool> WallAsync()
        {
            if (_phase != "running")
            {
                return true;
            }
            Log.Warn("local-run: the run reached its time limit", new object[0]);
            await InterruptTurnAsync().ConfigureAwait(false);
            var plan = NewDelivery().Plan();
            if (plan.CanDeliver && !_rejectedContent)
            {
                await DeliverFlowAsync(false, NewOp()).ConfigureAwait(false);
                return true;
            }
            await AbortNoneAsync("timeout").ConfigureAwait(false);
            return true;
        }

        /// <summary>The idle watchdog: after the idle limit with no kernel notification, interrupt the current
        /// turn once and continue with the resume prompt; the next time, kill the kernel and stall the run.</summary>
        async Task<bool> IdleAsync()
        {
            if (_phase != "running")
            {
                return true;
            }
            long ms = LimitS("idle_s", LocalConfig.IdleS) * 1000L;
            // With idle_s 300 the limit is 300000 ms; a gap of exactly that long still counts as
            // active.
            if (NowMs() - _lastNoteMs <= ms)
            {
                return true;
            }

            // _idleFired is only set here, so the second idle period after the resume turn goes to
            // the kill below.
            if (!_idleFired)
            {
                _idleFired = true; // first warning, interrupt the turn and ask once more
                Log.Warn("local-run: no kernel notification for {0} s; interrupting and continuing once", ms / 1000);
                await InterruptTurnAsync().ConfigureAwait(false);
                await RunTurnOrBootAsync("watchdog_resume", _pkg.ResumePrompt, NewOp()).ConfigureAwait(false);
                return true;
            }

            // the one and final kill: the interrupt and the new turn did not bring the kernel back
            Log.Warn("local-run: no kernel notification again; stopping", new object[0]);
            var k = _k;
            if (k != null)
            {
                // Expected is set before KillKernel, so the exit it causes already sees it set.
                k.Expected = true;
                KillKernel(k, "idle");
                // The wait lasts at most 3 s; the run stalls even if the kernel has not exited by
                // then.
                await Task.WhenAny(k.Exited.Task, Task.Delay(3000)).ConfigureAwait(false);
            }
            // the per-turn record - the turn was killed
            var idleTurn = _turn;
            // Handled keeps the turn end from being recorded twice.
            if (idleTurn != null && !idleTurn.Handled)
            {
                idleTurn.Handled = true;
                RecordTurnEnd(idleTurn, "killed", null);
            }
            var st = _fw == null ? new ForwarderStats() : _fw.Snapshot();
            // Any other last forwarder state, including a missing forwarder, is reported as crash.
            string reason = st.Last == "net" ? "net" : st.Last == "busy" ? "busy" : "crash";
            _failReason = reason;
            SetPhase("stalled", null, StalledFor(reason));
            return true;
        }

        /// <summary>A pause whose hold time has run out: deliver what can be delivered, or end the run
        /// with the reason of the pause.</summary>
        async Task<bool> HoldExpiredAsync()
        {
            // A hold time of zero or less never expires here.
            if (_phase != "paused" || _holdUntil <= 0 || NowMs() < _holdUntil)
            {
                return true;
            }
            var plan = NewDelivery().Plan();
            if (plan.CanDeliver && !_rejectedContent)
            {
                await DeliverFlowAsync(false, NewOp()).ConfigureAwait(false);
                return true;
            }
            // Any pause reason other than budget or run_cap ends as stopped.
            await AbortNoneAsync(_pausedFor == "budget" ? "budget" : _pausedFor == "run_cap" ? "run_cap" : "stopped").ConfigureAwait(false);
            return true;
        }

        /// <summary>The server ended the job or the run: stop the kernel and finish as cancelled or failed.</summary>
        async Task<bool> OnServerCancelledAsync(string js, string rs)
        {
            // A run that has already finished is left alone, so repeated server-end reports finish
            // it only once.
            if (Terminal)
            {
                return true;
            }
            CancelOp();
            await StopKernelAsync(false).ConfigureAwait(false);
            await FinishAsync(js == "cancelled" || rs == "cancelled" ? "cancelled" : "failed", null).ConfigureAwait(false);
            return true;
        }
    }
}
