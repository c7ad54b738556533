using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    // The client's own run engine for the local execution location: it takes the job handed to this
    // computer, fetches the task and game bundle and prepares everything the run needs.
    internal sealed partial class LocalRunner
    {
        // Prepares the job for this computer: checks that the job is waiting for it, that the machine is
        // ready, and brings up the game pack, the pinned runtime versions and the game data. Null when
        // prepared; otherwise the outcome that stops the run.
        async Task<string> PreflightAsync(CancellationToken ct)
        {
            Dictionary<string, object> job;
            try
            {
                job = await _svc.Api.JobAsync(_jobId, ct).ConfigureAwait(false);                         // task + game bundle + the --quality flag
            }
            catch (LocalApiError e) { Log.Warn("local-run: job lookup failed ({0})", e.Status); return "abandon"; }
            _game = KJson.Str(KJson.At(job, "game"));
            _mode = KJson.Str(KJson.At(job, "mode"));
            var state = KJson.Str(KJson.At(job, "state"));
            var exec = KJson.Str(KJson.At(job, "exec"));
            var claimed = KJson.Str(KJson.At(job, "local_device"));
            // The job runs here only if it names a known game, is still queued, is for local
            // execution, and is unclaimed or claimed by "this"; any other claim belongs to another
            // computer.
            if (Array.IndexOf(RpcArgs.Games, _game) < 0 || state != "queued" || exec != "local" || (claimed != null && claimed != "this"))
            {
                Log.Write("local-run: the job is not waiting for this computer (state {0}, exec {1})", state ?? "?", exec ?? "?");
                return "abandon";
            }
            // Remember which game this computer is running now (the name the app shows).
            _rec.Kernel.Game = _game;
            // A failed save of the shown game name does not stop the run.
            try { _rec.Save(); } catch (Exception) { }
            var eligibility = _svc.Eligibility();
            if (eligibility == null || !eligibility.Ok) return "not_ready";
            var machine = Machine.LoadOrNew(_svc.Paths);
            // The reset cooldown is checked before the machine state, so a machine inside its
            // cooldown reports "reset" even when its state is "ready".
            if (Machine.InResetCooldown(machine, NowMs())) return "reset";
            if (machine.State != "ready")
                return machine.State == "reset" || machine.State == "upgrade"
                    ? "reset" : "not_ready";
            // The catalogue is what names the current runtime/pack versions; fall back to the cache rather
            // than fail on the network.
            try { await _svc.Index.RefreshIfOlderAsync(TimeSpan.FromHours(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Log.Warn("local-run: index refresh failed ({0}); using the cached one", e.GetType().Name); }
            _kernelVersion = _svc.KernelVersion();                                                       // the measurement core, once its stage is ready
            if (_kernelVersion == null) return "runtime";
            // The game's task bundle — built once, reused for every run of this game.
            _pack = _svc.Store.InstalledPack(_game);
            if (_pack == null)
            {
                _map.SetPreparingGame("download");
                _pack = await WaitPackAsync(ct).ConfigureAwait(false);
                _map.SetPreparingGame(null);
                if (_pack == null) return "pack";
            }
            // The stages this run must bring up: the pack's requirements plus the kernel version. A pinned
            // kernel that differs from the current one is not something to run through.
            _requires = new List<string>();
            foreach (var r in _pack.Manifest.Requires) _requires.Add(r);
            string want = null;
            foreach (var r in _requires)
            {
                if (r.StartsWith("kernel@", StringComparison.Ordinal)) want = r.Substring(7);
                // "pyrt@" is 5 characters, so the text after it is the pinned runtime version.
                if (r.StartsWith("pyrt@", StringComparison.Ordinal)) _pyrtVersion = r.Substring(5);
            }
            // With no pin, the current kernel is added so that preflight brings it up as well.
            if (want == null) _requires.Add("kernel@" + _kernelVersion);
            else if (want != _kernelVersion) return "runtime";
            if (!_svc.Store.Preflight(_requires, out var refusal, out var preflightHold)) { Log.Warn("local-run: preflight refused ({0})", refusal ?? "?"); return "runtime"; }
            // The hold only covered the preflight check, so it is released straight away.
            preflightHold?.Dispose();                               // the run's staging copies only, done — release the stages
            var freeBytes = FreeBytes(_svc.Paths.Root);                                                  // free space on the location the work writes to
            // A negative result counts as unknown and does not block the run; 1073741824 is 1024³
            // bytes.
            if (freeBytes >= 0 && freeBytes < 1073741824L) return "not_ready";                           // less than 1 GiB free
            var prep = FenviZa.Client.Packs.GamePrep.For(_game, _svc.Ctx);
            if (prep != null)
            {
                _map.SetPreparingGame("verify");
                var st = await prep.CheckAsync(_pack, ct).ConfigureAwait(false);
                if (st == null || st.State != "ready")
                {
                    _map.SetPreparingGame("extract");
                    st = await EnsureGameDataAsync(prep, ct).ConfigureAwait(false);
                }
                _map.SetPreparingGame(null);
                // A null state means the sandbox stayed held by another operation or the wait ran
                // out, not that the data is bad.
                if (st == null) return "busy";
                if (st.State != "ready") return "pack";
            }
            return null;                                                                                 // prepared
        }

        // Ensures a game's data is prepared, retrying while another game's preparation holds the sandbox's
        // home.
        async Task<GamePrepState> EnsureGameDataAsync(IGamePrep prep, CancellationToken ct)
        {
            Stopwatch waitSince = null;
            string holder = null;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                try { return await prep.EnsureAsync(_pack, null, ct).ConfigureAwait(false); }
                catch (BridgeError e)
                {
                    if (e.Code != "local_busy") throw;
                    holder = KernelHomeLock.Holder;
                }
                // A missing holder or another game's "prepare-" holder is worth waiting for; any
                // other holder ends the attempt at once.
                var worthWaiting = holder == null || holder.StartsWith("prepare-", StringComparison.Ordinal);
                if (!worthWaiting)
                {
                    Log.Warn("local-run: the sandbox is busy ({0}); game data not prepared", holder);
                    return null;
                }
                if (waitSince == null)
                {
                    waitSince = Stopwatch.StartNew();
                    Log.Write("local-run: another game's data is being prepared; this job waits for it");
                }
                else if (waitSince.ElapsedMilliseconds >= PrepWaitMs)
                {
                    Log.Warn("local-run: waited {0} s for another game's data preparation; giving up", waitSince.ElapsedMilliseconds / 1000);
                    return null;
                }
                // A known preparation holder is polled every second, and an unknown one every 200
                // ms.
                await Task.Delay(holder != null ? 1000 : 200, ct).ConfigureAwait(false);
            }
        }

        // Waits for the game pack on its own bounded schedule. A stuck fetch is abandoned, never cancelled;
        // cancellation of the run (stop / shutdown) is the one thing that propagates.
        async Task<InstalledPack> WaitPackAsync(CancellationToken ct)
        {
            InstalledPack pack = null;
            using (var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                Task<InstalledPack> fetch;
                // A synchronous throw from starting the fetch counts as "pack not available"
                // rather than as a failure of the run.
                try { fetch = _svc.Store.EnsurePackAsync(_game, null, waitCts.Token); }
                catch (Exception e) { Log.Warn("local-run: pack not available ({0})", e.GetType().Name); return null; }
                // The delay uses ct rather than waitCts, and it lasts at least 1 s even when
                // PackWaitS is 0 or negative.
                var winner = await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(Math.Max(1, LocalConfig.PackWaitS)), ct)).ConfigureAwait(false);
                // If the run was stopped while waiting, cancellation propagates here whichever
                // task finished first.
                ct.ThrowIfCancellationRequested();
                if (!ReferenceEquals(winner, fetch))
                {
                    Log.Warn("local-run: waited {0} s for the game pack, giving up", LocalConfig.PackWaitS);
                    // waitCts is not cancelled here, so the fetch is left running instead of being
                    // aborted.
                    Forget(fetch, "pack wait");
                    return null;
                }
                try { await fetch.ConfigureAwait(false); }
                catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); return null; }
                catch (Exception e) { Log.Warn("local-run: pack install failed ({0})", e is BridgeError be ? be.Code : e.GetType().Name); return null; }
                // The pack is read again from the store instead of being taken from the fetch
                // result.
                pack = _svc.Store.InstalledPack(_game);
            }
            return pack;
        }

        // The computer's eligibility for local work, taken fresh from the sandbox. Null when eligible;
        // otherwise the blocker's outcome.
        async Task<string> ProbeAsync(CancellationToken ct)
        {
            var machine = Machine.LoadOrNew(_svc.Paths);
            // Sandbox accounts that no longer match a machine that was once ready mean the machine must be reset.
            if (!Machine.SandboxAccountsOk(machine, SandboxAccounts.Current.Query(), out var accountsReason) && machine.EverReady)
            {
                var marked = Machine.MarkReset(_svc.Paths, false, NowMs());
                _svc.PublishMachine(Machine.Info(marked));
                return "reset";
            }
            MachineInfo info = null;
            string code = null;
            Stopwatch waitSince = null;
            string holder = null;
            while (true)
            {
                // These are cleared on each pass so that a retry never inherits the previous
                // attempt's error.
                code = null;
                info = null;
                try { info = await _svc.Setup.CheckAsync(true, true, ct).ConfigureAwait(false); break; }
                catch (OperationCanceledException) { throw; }
                catch (BridgeError e) { code = e.Code ?? "?"; }
                if (code != null)
                {
                    // Another operation holds the sandbox's home — when it is game-data preparation, the
                    // check waits for it, within a bounded time.
                    holder = KernelHomeLock.Holder;
                    var busyByPrep = code == "local_busy" && holder != null
                        && holder.StartsWith("prepare-", StringComparison.Ordinal);
                    // Retrying stops when the holder is not a game-data preparation or when the
                    // wait has reached PrepWaitMs.
                    if (!busyByPrep || (waitSince != null && waitSince.ElapsedMilliseconds >= PrepWaitMs)) break;
                    if (waitSince == null)
                    {
                        waitSince = Stopwatch.StartNew();
                        Log.Write("local-run: game data is being prepared; the check waits for it");
                    }
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                    continue;
                }
                break;
            }
            if (code != null)
            {
                Log.Warn("local-run: probe failed ({0})", code);
                // Only "local_runtime" maps to "runtime"; every other error code, including a
                // sandbox still busy, maps to "not_ready".
                return code == "local_runtime" ? "runtime" : "not_ready";
            }
            if (info == null || info.State != "ready")
                return (info != null && (info.State == "reset" || info.State == "upgrade"))
                    ? "reset" : "not_ready";
            return null;                                       // eligible
        }

    }
}
