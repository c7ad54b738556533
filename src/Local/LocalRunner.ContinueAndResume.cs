/*
 * Moves a paused or stalled local run forward in three ways: continuing after a pause with an
 * optional user note, delivering the current result without another turn, and resuming a stalled
 * run after a restart. Each entry point first checks _phase and throws State when the run is in
 * the wrong phase. When a stalled run has no package in memory, FetchPackageAfterRestartAsync
 * fetches and adopts one first, and both EnterUploading and ResumeFlowAsync depend on it. The
 * public methods return _phase after their work, so callers see the state the run ended in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    internal sealed partial class LocalRunner
    {
        // ---------------------------------------------------------------------
        // Sterowanie
        // ---------------------------------------------------------------------

        // Kontynuacja po pauzie
        private async Task<string> ContinueWorkAsync(string text, bool fromSteer)
        {
            // Only pauses caused by the user or by the budget can be continued; every other pause
            // reason or phase is rejected.
            if (_phase != "paused" || (_pausedFor != "user" && _pausedFor != "budget"))
            {
                throw State(_phase);
            }

            // Null or empty text gives an empty note, which skips AddUser and selects
            // TplContinueEmpty below.
            var note = string.IsNullOrEmpty(text) ? "" : CleanUser(text, NoteMaxChars);
            var ct = NewOp();

            // A budget pause needs a fresh task token from the server before another turn can run.
            if (_pausedFor == "budget")
            {
                LocalPackage pkg;
                try
                {
                    pkg = await _svc.Api.ResumeAsync(_jobId, _runId, null, "token", ct)
                        .ConfigureAwait(false);
                }
                catch (LocalApiError e)
                {
                    // API failures are mapped through ResumeErrors, so callers get a bridge error
                    // instead of the raw API error.
                    throw e.ToBridge(LocalService.ResumeErrors);
                }
                // The new token is bound to this run, and the package limits are merged so the new
                // budget applies to the next turn.
                _fw.SetTaskToken(pkg.TakeToken(), _runId);
                _pkg.MergeLimits(pkg);
            }

            if (note.Length > 0) _map.AddUser(note);
            // Fire-and-forget: notka nie jest powodem, zeby odmowic
            // uruchomienia turnu
            Forget(
                _svc.Api.NoteAsync(_jobId, _runId, "continue",
                    note.Length > 0 ? note : null, CancellationToken.None),
                "L7 continue");

            var prompt = note.Length > 0
                ? Template(_pkg.TplContinue, note)
                : _pkg.TplContinueEmpty;
            await RunTurnOrBootAsync("continue", prompt, ct).ConfigureAwait(false);
            // Steering callers get "next" instead of the phase.
            return fromSteer ? "next" : _phase;
        }

        // Dostarczenie wyniku w obecnym stanie, bez kolejnego turnu
        public async Task<string> EnterUploading(object reason)
        {
            // The phase is read once here; the checks and SetCanFor use this copy even though the
            // awaits below may change _phase.
            var phase = _phase;
            if (phase != "paused" && phase != "stalled")
            {
                throw State(phase);
            }

            if (!_canDeliver)
            {
                DeliveryPlan plan;
                try
                {
                    // Planning that throws ArgumentException is reported as having no artifact.
                    plan = NewDelivery().Plan();
                }
                catch (ArgumentException)
                {
                    throw NoResult("no_artifact");
                }
                if (!plan.CanDeliver || _rejectedContent)
                {
                    // If the plan could deliver but the content was rejected, the reason is
                    // "no_artifact"; otherwise the plan's own reason is used.
                    throw NoResult(plan.CanDeliver ? "no_artifact" : plan.Why);
                }
                _canDeliver = true;
                SetCanFor(phase);
            }

            var ct = NewOp();
            // A stalled run after a restart has no package, so it is fetched first; if boot fails,
            // nothing is delivered.
            if (phase == "stalled" && _pkg == null)
            {
                if (!await FetchPackageAfterRestartAsync(ct).ConfigureAwait(false))
                {
                    return _phase;
                }
                Log.Write("local-run: delivering the result as it is (stalled after a restart)");
            }

            await DeliverFlowAsync(true, ct).ConfigureAwait(false);
            return _phase;
        }

        // Pobranie pakietu po restarcie; false, gdy boot sie nie udal
        private async Task<bool> FetchPackageAfterRestartAsync(CancellationToken ct)
        {
            LocalPackage pkg = null;
            LocalApiError error = null;
            try
            {
                pkg = await _svc.Api.ResumeAsync(_jobId, _runId, _threadId, "crash", ct)
                    .ConfigureAwait(false);
            }
            catch (LocalApiError e)
            {
                error = e;
            }

            if (error != null)
            {
                // Only a "bad_state" error finishes the run as failed before it is rethrown; other
                // errors leave the run stalled.
                if (error.Code == "bad_state")
                {
                    await FinishAsync("failed", null).ConfigureAwait(false);
                }
                throw error.ToBridge(LocalService.ResumeErrors);
            }

            // A non-null result is a boot failure, which is recorded before returning false.
            var failure = await AdoptPackageAsync(pkg, ct).ConfigureAwait(false);
            if (failure != null)
            {
                await BootFailedAsync(failure).ConfigureAwait(false);
                return false;
            }
            return true;
        }

        // Wznowienie po zatrzymaniu (np. po restarcie aplikacji)
        public async Task<string> ResumeFlowAsync(CancellationToken ct)
        {
            if (_phase != "stalled")
            {
                throw State(_phase);
            }

            // Upload-only runs that already have a package skip any turn and go straight to
            // delivery.
            if (_uploadOnly && _pkg != null)
            {
                await DeliverFlowAsync(false, ct).ConfigureAwait(false);
                return _phase;
            }

            if (_pkg == null)
            {
                if (!await FetchPackageAfterRestartAsync(ct).ConfigureAwait(false))
                {
                    return _phase;
                }

                var kernel = _rec.Kernel;
                // A completed last turn that did not deliver is checked against its route marker
                // before anything else.
                if (!kernel.Deliver && kernel.LastStatus == "completed")
                {
                    var last = kernel.LastTurnOf(_runId);
                    if (last != null && last.Status == "completed")
                    {
                        var turn = _rec.LoadTurn(_runId, last.N);
                        // responses falls back to -1 when the turn, its Forwarder, or the
                        // requests.responses value is missing.
                        long responses = turn != null && turn.Forwarder != null
                            ? KJson.Long(KJson.At(turn.Forwarder, new[] { "requests", "responses" }), -1L)
                            : -1L;
                        var verdict = JudgeRouteMarker(last.N, last.StartedAt ?? 0L, responses);
                        if (verdict == RouteVerdict.Honor)
                        {
                            await AbortToCloudAsync("other", "needs_tools").ConfigureAwait(false);
                            return _phase;
                        }
                        if (verdict == RouteVerdict.Late)
                        {
                            PauseForLateRoute();
                            return _phase;
                        }
                    }
                }

                // A kernel that was delivering or had completed is delivered as is, but only when
                // the plan can deliver.
                if (kernel.Deliver || kernel.LastStatus == "completed")
                {
                    var plan = NewDelivery().Plan();
                    if (plan.CanDeliver)
                    {
                        Log.Write("local-run: the result was ready before the restart; delivering it without another turn");
                        await DeliverFlowAsync(false, ct).ConfigureAwait(false);
                        return _phase;
                    }
                }
            }

            // With a thread id the run continues that thread using the resume prompt; without one
            // it starts fresh with the turn prompt.
            var prompt = _threadId != null ? _pkg.ResumePrompt : _pkg.TurnPrompt;
            // A running kernel is stopped first so that BootAndTurnAsync starts from a new one.
            if (_k != null)
            {
                await StopKernelAsync(false).ConfigureAwait(false);
            }
            await BootAndTurnAsync(_threadId != null, "resume", prompt,
                _pkg.TurnPromptNew ?? _pkg.TurnPrompt, ct).ConfigureAwait(false);
            return _phase;
        }
    }
}
