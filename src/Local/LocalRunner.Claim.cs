/*
 * Claims a local run of the job from the server and decides, from the answer, whether to retry,
 * fall back to a paid run, resume a run already held, or give up. ClaimAsync loops. Each pass
 * sends a start request, which either returns the package or fails with an error that is then
 * sorted. An offline bridge error or a server-side error leads to a local-state probe. That probe
 * may resume the run on this device, allow one more start attempt, or finish the run as failed.
 * Every null return comes after PreClaimFallbackAsync or FinishAsync was awaited. EnsureTokenAsync
 * separately renews the token of the run named by _runId.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenviZa.Client.Local {
    internal sealed partial class LocalRunner {
        public async Task<LocalPackage> ClaimAsync(CancellationToken ct) {
            // The pack refresh is tried only once per claim, so a second local_pack_outdated
            // answer takes the paid fallback with reason "pack".
            bool reprobed = false;
            bool probeDone = false;     // at most one re-probe of a queued local state
            while (true) {
                LocalApiError l4 = null;
                bool probeNeeded = false;
                bool verified = true;   // false after a 500/internal answer: no queued re-probe then
                try {
                    // Only LocalApiError and offline BridgeError are caught here; any other
                    // exception, cancellation included, leaves ClaimAsync.
                    return await _svc.Api.StartAsync(_jobId, StartBody(), ct).ConfigureAwait(false);
                }
                catch (LocalApiError e) { l4 = e; }
                catch (BridgeError e) { if (e.Code != "offline") throw; probeNeeded = true; }

                if (l4 != null) {
                    Log.Write("local-run: L4 answered {0} {1}", l4.Status, l4.Code ?? "");
                    string paidReason = null;
                    if (l4.Status == 409 && l4.Code == "local_pack_outdated" && !reprobed) {
                        reprobed = true;
                        // Refresh failures other than cancellation are ignored, because
                        // WaitPackAsync decides next whether a newer pack is available.
                        try { await _svc.Index.RefreshAsync(ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception) { }
                        var newPack = await WaitPackAsync(ct).ConfigureAwait(false);
                        // With _pack replaced, the loop sends the start request again.
                        if (newPack != null) { _pack = newPack; continue; }
                        await PreClaimFallbackAsync("pack").ConfigureAwait(false);
                        return null;
                    }
                    if (l4.Status == 409 && l4.Code == "local_pack_outdated") paidReason = "pack";
                    // the run is in a state this device may not run locally
                    else if (l4.Status == 409 && (l4.Code == "bad_state" || l4.Code == "local_other_device")) {
                        await FinishAsync("failed", null).ConfigureAwait(false);
                        return null;
                    }
                    else if (l4.Status == 503 && l4.Code == "busy") paidReason = "server";
                    else if (l4.Code == "local_unavailable") {
                        string rsn = l4.Param("reason");
                        // For example, reason "balance" gives "balance" and "pack" gives "pack",
                        // while a missing or any other reason gives "server".
                        paidReason = (rsn == "balance") ? "balance" : (rsn == "pack") ? "pack" : "server";
                    } else if (l4.Code == "local_runtime_mismatch") paidReason = "runtime";
                    else if (l4.Code == "local_game_version") paidReason = "pack";
                    else if (l4.Status == 429 && l4.Code == "local_busy") paidReason = "busy";
                    // a 500/internal is checked against the server's local state like any server error,
                    // but never gets the queued re-probe
                    else if (l4.Status == 500 && l4.Code == "internal") { probeNeeded = true; verified = false; }
                    else if (l4.Status >= 500 || l4.Status == 524) probeNeeded = true;
                    else paidReason = "server"; // any other answer: paid fallback
                    if (paidReason != null) {
                        await PreClaimFallbackAsync(paidReason).ConfigureAwait(false);
                        return null;
                    }
                }

                // Only an offline bridge error or a 5xx/524 answer reaches the state probe below.
                if (!probeNeeded) continue;
                Dictionary<string, object> og = null;
                try { og = await _svc.Api.LocalStateAsync(_jobId, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Warn("local-run: L3 after a lost claim failed ({0})", e.GetType().Name); }
                // A probe that failed or returned null ends the run as failed.
                if (og == null) { await FinishAsync("failed", null).ConfigureAwait(false); return null; }
                string st = KJson.Str(KJson.At(og, "run", "state"));
                string dev = KJson.Str(KJson.At(og, "device"));
                string runId = KJson.Str(KJson.At(og, "run", "run_id"));
                string jobState = KJson.Str(KJson.At(og, "state"));
                string exec = KJson.Str(KJson.At(og, "exec"));
                // The server's run is resumed only when it is running on this device and its id is
                // exactly 32 lowercase hex characters; otherwise the queued check follows.
                if (st == "running" && dev == "this" && runId != null && RpcArgs.FullMatch("^[0-9a-f]{32}$", runId)) {
                    // the server already runs this job on this device - resume it
                    LocalPackage taken = null;
                    try { taken = await _svc.Api.ResumeAsync(_jobId, runId, null, "crash", ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) { Log.Warn("local-run: L5 after a lost claim failed ({0})", e.GetType().Name); }
                    if (taken != null) return taken;
                    await FinishAsync("failed", null).ConfigureAwait(false);
                    return null;
                }
                if (jobState == "queued" && exec == "local") {
                    // still queued for local execution - one re-probe, then a paid fallback
                    if (verified && !probeDone) { probeDone = true; continue; }
                    await PreClaimFallbackAsync("server").ConfigureAwait(false);
                    return null;
                }
                // any other state: the run is given up
                await FinishAsync("failed", null).ConfigureAwait(false);
                return null;
            }
        }

        // renews the run's token and merges the renewed limits into the held package
        private async Task<string> EnsureTokenAsync() {
            string runId = _runId;
            // Without a run id there is nothing to renew, so null is returned.
            if (runId == null) return null;
            try {
                // CancellationToken.None keeps the renewal from being cut short by any caller's
                // token.
                LocalPackage p = await _svc.Api.ResumeAsync(_jobId, runId, null, "token", CancellationToken.None).ConfigureAwait(false);
                LocalPackage held = _pkg;
                // _pkg is read once into a local, so the null check and the merge use the same
                // reference.
                if (held != null) held.MergeLimits(p);
                return p.TakeToken();
            } catch (Exception e) {
                // Every failure is logged and mapped to null; API errors log their code, or "http"
                // when there is none.
                Log.Warn("local-run: token renewal failed ({0})", (e is LocalApiError le) ? (le.Code ?? "http") : e.GetType().Name);
                return null;
            }
        }
    }
}
