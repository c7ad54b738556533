using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    // One local run: preflight, probe, claim, adopt, prepare, then the build turn.
    // Any failure along the way is reported back to the server.
    internal sealed partial class LocalRunner
    {
        public async Task<bool> StartFlowAsync()
        {
            CancellationToken ct = NewOp();
            bool failed = false;
            try
            {
                // A null result lets the run go on; "abandon" ends it quietly, and any other value
                // is passed on as the pre-claim reason.
                string outcome = await PreflightAsync(ct).ConfigureAwait(false);
                if (outcome == "abandon")
                {
                    // Already retired upstream: finish locally without another report.
                    await FinishAsync("failed", null).ConfigureAwait(false);
                    return true;
                }
                if (outcome != null)
                {
                    await PreClaimFallbackAsync(outcome).ConfigureAwait(false);
                    return true;
                }

                SetPhase("probing");
                string blocker = await ProbeAsync(ct).ConfigureAwait(false);
                if (blocker != null)
                {
                    await PreClaimFallbackAsync(blocker).ConfigureAwait(false);
                    return true;
                }

                SetPhase("claiming");
                LocalPackage pkg = await ClaimAsync(ct).ConfigureAwait(false);
                if (pkg == null)
                {
                    return true;  // already terminal elsewhere.
                }
                BootFailure adoptFailure =
                    await AdoptPackageAsync(pkg, ct).ConfigureAwait(false);
                if (adoptFailure != null)
                {
                    await BootFailedAsync(adoptFailure).ConfigureAwait(false);
                    return true;
                }

                SetPhase("preparing");
                BootFailure prepFailure =
                    await PrepareRootAsync(ct).ConfigureAwait(false);
                if (prepFailure != null)
                {
                    await BootFailedAsync(prepFailure).ConfigureAwait(false);
                    return true;
                }
                // A new thread is started whenever no thread id was supplied, even if the mode
                // asks to resume.
                bool effResume = _pkg.ThreadMode == "resume" && _pkg.ThreadId != null;
                if (effResume)
                {
                    _threadId = _pkg.ThreadId;
                }
                // The new-thread prompt falls back to the shared prompt when none is given.
                await BootAndTurnAsync(
                    effResume, "build",
                    _pkg.TurnPrompt, _pkg.TurnPromptNew ?? _pkg.TurnPrompt, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any unexpected failure must still reach the server, or the
                // run would stay queued there.
                Log.Error("local-run: start failed ({0}: {1})", ex.GetType().Name, ex.Message);
                failed = true;
            }
            // Only the general catch sets this flag, so a cancellation never sends a report; the
            // Terminal check keeps an already finished run from being reported twice.
            if (failed && !Terminal)
            {
                // Not yet claimed: report through the pre-claim path;
                // otherwise report a boot failure for the claimed run.
                if (_runId == null)
                {
                    await PreClaimFallbackAsync("server").ConfigureAwait(false);
                }
                else
                {
                    await BootFailedAsync(new BootFailure(
                        "other", "server", "local_crash", false))
                        .ConfigureAwait(false);
                }
            }
            // The result is true on every path, failures included; the outcome reaches the server
            // through the reports, not through this value.
            return true;
        }
    }
}
