/*
 * Reacts to events during a local run: a turn ending, the kernel process exiting, a suspicious
 * command, a rebuilt sandbox account and a system error. Each handler first checks the shared
 * _phase, _turn and _k fields and returns early when the event is stale or the phase no longer
 * fits. It then picks one outcome: deliver the flow, pause, move the job to the cloud, reboot to
 * resume, or mark the run stalled. The turn-end and kernel-exit handlers share the turn's Handled
 * flag, so only the first of them records that turn's end.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
    internal sealed partial class LocalRunner
    {
        // ------------------------------------------------------------------ event reactions

        /// <summary>A turn finished: record its end, then honor a route marker, deliver the flow, pause, or fail.</summary>
        private async Task<bool> HandleTurnEndAsync(TurnRef t)
        {
            // The turn must be the current one with its Done task finished, so reading Result
            // below does not block; Handled makes a repeated call for the same turn do nothing.
            if (t.Handled || !ReferenceEquals(t, _turn) || !t.Done.Task.IsCompleted) return true;
            t.Handled = true;
            string end = t.Done.Task.Result;
            RecordTurnEnd(t, end, null);
            string phase = _phase;
            // The end is recorded in any phase, but only a running or turn-starting run reacts to
            // it, so an end that arrives after a pause changes nothing else.
            if (phase != "running" && phase != "starting_turn") return true;

            if (end == "completed")
            {
                // A completed turn is checked against a route marker: Honor moves the job to the
                // cloud with reason needs_tools, Late pauses, and any other verdict delivers the
                // flow.
                RouteVerdict verdict = JudgeRouteMarker(t.N, t.StartedMs, ResponsesInRun());
                if (verdict == RouteVerdict.Honor)
                {
                    await AbortToCloudAsync("other", "needs_tools").ConfigureAwait(false);
                    return true;
                }
                if (verdict == RouteVerdict.Late)
                {
                    PauseForLateRoute();
                    return true;
                }
                await DeliverFlowAsync(false, NewOp()).ConfigureAwait(false);
                return true;
            }

            if (end == "interrupted")
            {
                Pause("user");
                return true;
            }

            // Any end other than completed or interrupted counts as a failed turn.
            await TurnFailedAsync().ConfigureAwait(false);
            return true;
        }

        /// <summary>The kernel process exited: release its handles, reap, and on an unexpected exit auto-resume or stall.</summary>
        private async Task<bool> OnKernelExitedAsync(Kern k, int? code)
        {
            try
            {
                // Handles are released even for a stale kernel, and dispose errors are swallowed
                // so cleanup goes on.
                if (k.Conn != null) k.Conn.Dispose();
            }
            catch (Exception) { }
            if (k.Hold != null)
            {
                try
                {
                    k.Hold.Dispose();
                }
                catch (Exception) { }
                k.Hold = null;
            }
            // Only the current kernel drives the rest; the exit of an older kernel stops after its
            // handles are released.
            if (!ReferenceEquals(k, _k)) return true;

            _k = null;
            try
            {
                _svc.Config.DeleteFakeLogin(_svc.Paths.KernelHome);
            }
            catch (Exception) { }
            LoopbackForwarder fw = _fw;
            if (fw != null) fw.Disarm();

            // An expected exit, or one after the run is terminal, is reaped with reason exit and
            // is not counted as a crash.
            if (k.Expected || Terminal)
            {
                await _svc.ReapAsync("exit").ConfigureAwait(false);
                return true;
            }

            string phase = _phase;
            Log.Warn("local-run: the kernel exited unexpectedly (code {0}) in {1}",
                code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : "?", phase);
            await _svc.ReapAsync("crash").ConfigureAwait(false);

            // Marking the turn as killed here makes a later HandleTurnEndAsync for it return early.
            TurnRef turn = _turn;
            if (turn != null && !turn.Handled)
            {
                turn.Handled = true;
                RecordTurnEnd(turn, "killed", null);
            }

            // Crashes count only in active phases. Resume needs a thread id and budget: if
            // AutoResumeMax were 3, the first three crashes resume and the fourth stalls.
            if (phase == "running" || phase == "starting_turn" || phase == "interrupting" || phase == "opening" || phase == "booting")
            {
                KernelRecord kr = _rec.Kernel;
                kr.Crashes++;
                bool resume = kr.AutoResumes < LocalConfig.AutoResumeMax && _threadId != null;
                if (resume) kr.AutoResumes++;
                // A failed save is ignored, so recovery still goes ahead with the counts held in
                // memory.
                try
                {
                    _rec.Save();
                }
                catch (Exception) { }

                if (resume)
                {
                    Log.Write("local-run: recovering automatically ({0} of {1})", kr.AutoResumes, LocalConfig.AutoResumeMax);
                    // The reboot uses the resume prompt and prefers TurnPromptNew over TurnPrompt
                    // when it is not null.
                    await BootAndTurnAsync(true, "resume", _pkg.ResumePrompt, _pkg.TurnPromptNew ?? _pkg.TurnPrompt, NewOp()).ConfigureAwait(false);
                    return true;
                }

                _failReason = "crash";
                SetPhase("stalled", null, "local_crash");
            }
            else if (phase == "paused")
            {
                // A crash while paused is not counted; only the actions allowed for the phase are
                // refreshed.
                SetCanFor(phase);
            }
            return true;
        }

        /// <summary>A command matched a suspicious rule (sticky): interrupt the turn, then move an upload job to the cloud or pause a direct one.</summary>
        private async Task<bool> OnSuspiciousAsync(string rule)
        {
            // The flag is set before the phase check, so it sticks even when the match arrives
            // outside a running phase.
            _suspicious = true;
            if (_phase != "running") return true;
            Log.Warn("local-run: a command matched suspicious rule {0}", rule ?? "?");
            await InterruptTurnAsync().ConfigureAwait(false);

            if (_mode == "upload")
            {
                await AbortToCloudAsync("suspicious", "not_ready").ConfigureAwait(false);
                return true;
            }

            // A direct job stops and reaps its kernel before pausing, so the pause leaves no
            // kernel behind.
            await StopKernelAsync(false).ConfigureAwait(false);
            await _svc.ReapAsync("suspicious").ConfigureAwait(false);
            Pause("suspicious");
            return true;
        }

        /// <summary>The shared sandbox account was rebuilt elsewhere: interrupt a running turn, publish the reset, and move the job to the cloud.</summary>
        private async Task<bool> OnSandboxBrokenAsync()
        {
            // An interrupting run is also moved, but only a running turn is interrupted here.
            if (_phase != "running" && _phase != "interrupting") return true;
            Log.Warn("local-run: the shared sandbox account was rebuilt by another program; moving this job to the cloud");
            if (_phase == "running")
                await InterruptTurnAsync().ConfigureAwait(false);

            // The machine is marked reset and published before the job is moved to the cloud.
            _svc.PublishMachine(Machine.Info(Machine.MarkReset(_svc.Paths, true, NowMs())));
            await AbortToCloudAsync("sandbox", "reset").ConfigureAwait(false);
            return true;
        }

        /// <summary>A system error: give the turn a grace period to end, otherwise stop the kernel and treat it as a crash.</summary>
        private async Task<bool> OnSystemErrorAsync()
        {
            if (_phase != "running") return true;
            TurnRef turn = _turn;
            Kern k = _k;
            if (turn != null && !turn.Handled && k != null)
            {
                // Waits for the first of turn end, kernel exit or grace delay; Math.Max keeps a
                // zero or negative grace at 1 ms, and a turn end wins outright.
                Task first = await Task.WhenAny(turn.Done.Task, k.Exited.Task, Task.Delay(Math.Max(1, SystemErrorGraceMs))).ConfigureAwait(false);
                if (first == turn.Done.Task) return true;
                // The await lets other events run, so phase and kernel are checked again before
                // the crash is declared.
                if (_phase != "running" || !ReferenceEquals(_k, k)) return true;
                Log.Warn("local-run: system error without a turn end within {0} ms; treating it as a crash", SystemErrorGraceMs);
            }

            // Also reached at once when there is no unhandled turn or no kernel to wait on.
            await StopKernelAsync(true).ConfigureAwait(false);
            await _svc.ReapAsync("exit").ConfigureAwait(false);
            _failReason = "crash";
            SetPhase("stalled", null, "local_crash");
            return true;
        }
    }
}
