/*
 * Hands a local run's result to the server, or closes the run as failed. DeliverFlowAsync stops
 * the kernel unless it completed, plans the delivery, runs or reuses a self-check, and then
 * submits up to five times. It ends in one of four ways, chosen by the kind of error: finished as
 * submitted or cancelled, paused, stalled for the network, or aborted through AbortNoneAsync.
 * _uploadOnly and _lastCheck carry a stalled upload into the next call, so that call sends the
 * same check result again without running the self-check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenviZa.Client.Packs;
using FenviZa.Client.Ui;

namespace FenviZa.Client.Local
{
    internal sealed partial class LocalRunner
    {
        public async Task AbortNoneAsync(string reason)
        {
            // Once the run is terminal, a second abort does nothing, so the server is not told
            // twice.
            if (Terminal)
            {
                return;
            }

            // The kernel is stopped before the server is told, so no work goes on after the abort.
            await StopKernelAsync(false).ConfigureAwait(false);
            // Without a run id, no server call is made and the run only finishes locally as
            // failed.
            if (_runId != null)
            {
                try
                {
                    await _svc.Api.AbortAsync(_jobId, _runId, reason, "none", CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // A failed server call is only logged, so the run still reaches
                    // FinishAsync("failed").
                    Log.Warn("local-run: L12 failed ({0})", e.GetType().Name);
                }
            }

            await FinishAsync("failed", null).ConfigureAwait(false);
        }

        public async Task DeliverFlowAsync(bool user, CancellationToken ct)
        {
            // A kernel that reported "completed" is left alone; any other live kernel is stopped
            // first.
            if (_k != null && _rec.Kernel.LastStatus != "completed")
            {
                await StopKernelAsync(false).ConfigureAwait(false);
            }
            await _svc.ReapAsync("exit").ConfigureAwait(false);

            var delivery = NewDelivery();
            SetPhase("checking");
            var plan = delivery.Plan();
            // When there is nothing to deliver, the upload-only state and the deliver flag are
            // cleared, so the next call plans from scratch.
            if (!plan.CanDeliver)
            {
                Log.Write("local-run: nothing deliverable ({0})", plan.Why ?? "?");
                _uploadOnly = false;
                SetDeliverFlag(false);
                Pause("user");
                /* Only a user-driven delivery reports the missing result;
                   otherwise the turn is just paused. */
                if (user) throw NoResult(plan.Why);
                return;
            }
            SetDeliverFlag(true);

            /* A retry only uploads: the check result from the last attempt
               is reused instead of running the self-check again. */
            CheckResult check;
            // A stored check is used only when both the upload-only flag and a previous result
            // exist; otherwise the self-check runs again.
            if (_uploadOnly && _lastCheck != null) check = _lastCheck;
            else
            {
                try
                {
                    var spec = new SelfCheckSpec
                    {
                        Env = _env ?? CommandEnv.Expand(_pack.Runtime,
                                  _svc.Store.ExpandFor(_game, _pack.Dir,
                                      _pack.Manifest.Requires, _svc.Paths.Job(_jobId), false)),
                        Sanitize = () => Sanitize(),
                        Run = _svc.Setup.RunInSandboxAsync,
                        Requires = new List<string>(_requires)
                    };
                    if (_suspicious) spec.ExtraCodes.Add("cmd.suspicious");
                    check = await delivery.SelfCheckAsync(spec, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    // Cancellation still propagates. Any other failure becomes a "not ran" check,
                    // so the upload goes ahead without a self-check result.
                    Log.Warn("local-run: self-check did not run ({0})",
                             e is BridgeError be ? be.Code : e.GetType().Name);
                    check = CheckResult.NotRan();
                }
                // Stored even when the check did not run, so a later upload-only retry sends the
                // same result.
                _lastCheck = check;
            }
            RecordCheck(check);
            _map.SetCheck(check.Ran, check.Ok, check.Codes.Count);

            SetPhase("uploading");
            // Only a user-started delivery sends this note. It is not awaited, so its failure
            // cannot stop the upload.
            if (user) Forget(_svc.Api.NoteAsync(_jobId, _runId, "deliver", null,
                                                CancellationToken.None), "L7 deliver");

            // A missing issue time falls back to now, which gives a duration of 0, and Turns is at
            // least 1. Example: issued at 5000 ms and now at 65000 ms gives 60 seconds.
            var exit = new DeliveryExit
            {
                Status = _rec.Kernel.LastStatus == "completed" ? "completed" : "interrupted",
                Turns = Math.Max(1, _turnCount),
                DurationS = Math.Max(0, (NowMs() -
                    (_issuedMs > 0 ? _issuedMs : NowMs())) / 1000)
            };
            var report = new UploadReport(this);
            // SubmitAsync fills this record, and Covers(plan) reads it later to decide whether the
            // upload may already have gone through.
            var covered = new UploadedResult();
            Exception fatal = null;
            string kind = null;
            bool retriedIncomplete = false;

            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    await delivery.SubmitAsync(plan, check, _runId, exit, _threadId,
                                               _svc.Uploader, PostResultAsync, report, ct,
                                               covered).ConfigureAwait(false);
                    // Cleared on success so the code after the loop treats the run as submitted,
                    // even if an earlier attempt failed.
                    fatal = null;
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    fatal = e;
                    kind = DeliveryErrorKind(e);
                    if (kind == "no_result")
                    {
                        /* Nothing usable to upload: pause, and report it only
                           when the user asked for the delivery. */
                        _map.ClearUpload();
                        Pause("user");
                        if (user) throw;
                        return;
                    }
                }

                // Retry policy: the first "incomplete" retries with a fresh record, "transient"
                // always retries, and any other kind ends the loop.
                if (kind == "incomplete" && !retriedIncomplete)
                {
                    /* An "incomplete" gets one more attempt with a fresh
                       upload record. */
                    retriedIncomplete = true;
                    covered = new UploadedResult();
                }
                else if (kind != "transient") break;
                // If every planned part was covered and the server reports the run as delivered,
                // the failure is ignored and the delivery counts as done.
                if (covered.Covers(plan) && await DeliveredAlreadyAsync(ct).ConfigureAwait(false))
                {
                    fatal = null;
                    break;
                }
                // The backoff grows by one second per attempt: 1000, 2000, 3000 and then 4000 ms
                // between the five attempts.
                await Task.Delay(Math.Min(10000, 1000 * (attempt + 1)), ct)
                    .ConfigureAwait(false);
            }

            // Runs after every loop exit, so the upload display is cleared whether the loop
            // succeeded or failed.
            _map.ClearUpload();

            if (fatal == null)
            {
                _uploadOnly = false;
                await FinishAsync("submitted", null).ConfigureAwait(false);
                return;
            }
            string code = DeliveryErrorCode(fatal);

            if (kind == "transient")
            {
                /* The upload may have been accepted with only the reply lost;
                   one read tells that case apart from a real drop. */
                if (covered.Covers(plan) && await DeliveredAlreadyAsync(ct).ConfigureAwait(false))
                {
                    _uploadOnly = false;
                    await FinishAsync("submitted", null).ConfigureAwait(false);
                    return;
                }

                Log.Warn("local-run: upload failed after retries ({0})", code);
                // Upload-only is set so the next DeliverFlowAsync call reuses _lastCheck and only
                // retries the upload.
                _uploadOnly = true;
                SetPhase("stalled", null, "local_net");
                return;
            }

            if (kind == "content" || kind == "incomplete")
            {
                /* The server refused this result and another attempt would not
                   change that, so the turn is paused. */
                Log.Warn("local-run: the server refused this result ({0}); paused", code);
                _uploadOnly = false;
                _rejectedContent = true;
                SetDeliverFlag(false);
                Pause("user");
                if (user)
                {
                    throw NoResult(code == "too_large" || code == "http_413"
                        ? "too_large" : "no_artifact");
                }
                return;
            }

            if (kind == "gone")
            {
                // A "gone" error asks the server for the run's state, because the run may already
                // be delivered or cancelled there.
                var serverState = await ServerRunStateAsync(ct).ConfigureAwait(false);
                if (serverState == "delivered")
                {
                    _uploadOnly = false;
                    await FinishAsync("submitted", null).ConfigureAwait(false);
                    return;
                }
                if (serverState == "cancelled")
                {
                    await FinishAsync("cancelled", null).ConfigureAwait(false);
                    return;
                }
            }

            // Every remaining case ends here and aborts the run, including "gone" with any other
            // state and a second "incomplete".
            Log.Warn("local-run: delivery refused ({0})", code);
            await AbortNoneAsync("result").ConfigureAwait(false);
        }
    }
}
