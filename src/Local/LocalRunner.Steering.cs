/*
 * Lets a user steer a running local job, interrupt it, and recover an in-progress run after a
 * restart. These methods share the runner's state: _phase, _pausedFor, _runId, the current kernel
 * _k and the active turn _turn. SteerWorkAsync sends a "turn/steer" call to the kernel using
 * snapshots of that state. If the kernel refuses, it briefly waits for the turn to end and then
 * falls back to continuing a paused run. RestoreFlowAsync asks the server to reissue the task
 * token for the run and hands it to the loopback forwarder, or finishes the run as failed. The
 * small wrappers scope service and API calls to this runner's _jobId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Packs;

namespace FenviZa.Client.Local
{
    // One local job run: steering, interrupting and picking a run back up after a restart.
    internal sealed partial class LocalRunner
    {
        /// <summary>
        /// Builds the "local_state" error that callers throw when the phase does not allow an
        /// action; a null phase is reported as "preflight".
        /// </summary>
        private static BridgeError State(string phase)
        {
            return new BridgeError("local_state",
                new Dictionary<string, object>(StringComparer.Ordinal)
                    {{"phase", phase ?? "preflight"}});
        }

        // Drops control characters (newlines stay) and the bidi override, isolate and mark characters,
        // then trims and truncates.
        public static string CleanUser(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // The newline check must come before the control-character check, because '\n' is
                // below ' '; tab and carriage return are dropped. For example, "a\tb\r\n" becomes
                // "ab\n", and Trim then leaves "ab".
                if (ch == '\n') { sb.Append(ch); continue; }
                if (ch < ' ' || ch == '\u007F') continue;
                if (ch >= '\u202A' && ch <= '\u202E') continue;
                if (ch >= '\u2066' && ch <= '\u2069') continue;
                if (ch == '\u200E' || ch == '\u200F' || ch == '\u061C') continue;
                sb.Append(ch);
            }
            // Trimming runs after filtering, so whitespace left exposed by removed characters is
            // trimmed too; the max limit applies to the cleaned text.
            string clean = sb.ToString().Trim();
            return Scrubber.Truncate(clean, max);
        }

        private Task<InputBody> FetchInputAsync(InputSpec s, long off, CancellationToken c)
        {
            return _svc.Api.FetchInputAsync(_jobId, s, off, c);
        }

        private SanitizeResult Sanitize()
        {
            return _svc.Root.Sanitize(_jobId);
        }

        private Task<object> PostResultAsync(Dictionary<string, object> body, CancellationToken c)
        {
            return _svc.Api.ResultAsync(_jobId, body, c);
        }

        private Task<bool> ResumeOnBalanceAsync()
        {
            // Only a pause caused by budget has its allowed actions refreshed here; the method
            // always completes synchronously with true.
            if (_phase == "paused" && _pausedFor == "budget")
            {
                SetCanFor("paused");
            }
            return Task.FromResult(true);
        }

        internal static int PausedReplanMs = 3000;

        internal static int SystemErrorGraceMs = 5000;

        /// <summary>
        /// 45 * 60 * 1000 = 2,700,000 ms, which is 45 minutes.
        /// </summary>
        internal static int PrepWaitMs = 45 * 60 * 1000;

        internal static int RouteMaxRequests = 8;

        // ------- one kernel incarnation -----------------------------------

        private sealed class Kern
        {
            public int Gen;
            public KernelConnection Conn;
            public KernelProcess Proc;
            public IDisposable Hold;
            public bool Expected;
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiters from running inline on whichever
            /// thread completes the exit signal.
            /// </summary>
            public readonly TaskCompletionSource<int?> Exited
                = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // ------- turn demultiplexing -------------------------------------

        private sealed class TurnRef
        {
            public int N;
            public string Id;
            public string Kind;
            public long StartedMs;
            public bool Handled;
            public readonly TaskCompletionSource<string> Done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // ------- progress bridge ------------------------------------------

        private sealed class UploadReport : IProgress<UploadProgress>
        {
            private readonly LocalRunner _r;
            public UploadReport(LocalRunner r) { _r = r; }
            /// <summary>
            /// Exceptions from the progress map are swallowed so that a reporting failure cannot
            /// break the upload that reports through it.
            /// </summary>
            public void Report(UploadProgress p) { try { _r._map.SetUpload(p.Sent, p.Total); } catch (Exception) { } }
        }

        // After a restart: hand the old task token back to the forwarder, or finish the run when the
        // server no longer knows it; then reap leftovers and restart the timer.
        internal async Task<bool> RestoreFlowAsync()
        {
            if (_runId != null)
            {
                bool gone = false;
                try
                {
                    // The call uses no cancellation token, so restoring cannot be cancelled once
                    // it starts.
                    LocalPackage pkg = await _svc.Api.ResumeAsync(_jobId, _runId, null, "token", CancellationToken.None).ConfigureAwait(false);
                    EnsureForwarder();
                    string why;
                    // If no gateway can be resolved, the token is not handed over and the reason
                    // in why is not used.
                    Uri gateway = LoopbackForwarder.ResolveGatewayBase(pkg.GatewayBaseUrl, _svc.ApiBase, out why);
                    string token = pkg.TakeToken();
                    if (gateway != null)
                    {
                        _fw.SetTaskToken(token, _runId, gateway);
                    }
                    token = null;
                }
                catch (LocalApiError e)
                {
                    Log.Warn("local-run: voiding the old token failed ({0} {1})", e.Status, e.Code ?? "");
                    // Only these three codes mean the server no longer accepts the run; any other
                    // failure is just logged, and startup continues.
                    gone = e.Code == "bad_state" || e.Code == "local_run_mismatch" || e.Code == "local_other_device";
                }
                catch (Exception e)
                {
                    Log.Warn("local-run: voiding the old token failed ({0})", e.GetType().Name);
                }
                if (gone)
                {
                    // A run the server considers gone ends as failed, and the reap and timer steps
                    // below are skipped.
                    await FinishAsync("failed", null).ConfigureAwait(false);
                    return true;
                }
            }
            await _svc.ReapAsync("startup").ConfigureAwait(false);
            // The timer restarts only for a run that still exists and has not reached a terminal
            // state.
            if (_runId != null && !Terminal)
            {
                StartTimer();
            }
            return true;
        }

        private async Task<string> SteerWorkAsync(string text)
        {
            string phase = _phase;
            // A paused run is resumed with the steering text rather than steered.
            if (phase == "paused")
            {
                return await ContinueWorkAsync(text, true).ConfigureAwait(false);
            }
            if (phase != "running") throw State(phase);
            string clean = CleanUser(text, NoteMaxChars);
            // The kernel is snapshotted so that a kernel replaced mid-call does not change which
            // connection this call uses.
            var k = _k;
            var turn = _turn;             // snapshot
            var steerArgs = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"threadId", _threadId},
                {"expectedTurnId", turn == null ? null : turn.Id},
                {"input", Input(Template(_pkg.TplSteer, clean))}
            };
            Exception steerFail = null;
            // Cancellation propagates to the caller; every other failure, including the
            // missing-kernel case, is recorded and handled below.
            try
            {
                if (k == null) throw new KernelClosedException("no kernel");
                // The RPC timeout is at least one second even if LocalConfig.RpcS is zero or
                // negative.
                await k.Conn.CallAsync("turn/steer", steerArgs,
                    TimeSpan.FromSeconds(Math.Max(1, LocalConfig.RpcS)), CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { steerFail = e; }
            if (steerFail != null)
            {
                Log.Write("local-run: turn/steer refused ({0})",
                    steerFail is KernelRpcError e ? e.Code.ToString(CultureInfo.InvariantCulture)
                                                  : steerFail.GetType().Name);
                // A refusal may mean the turn has just ended, so this waits up to 3 seconds for
                // it; if the turn ends, its end handling runs here so that _phase reflects it.
                if (turn != null && !turn.Handled &&
                    await Task.WhenAny(turn.Done.Task, Task.Delay(3000)).ConfigureAwait(false)
                        == turn.Done.Task)
                {
                    await HandleTurnEndAsync(turn).ConfigureAwait(false);
                }
                // Only a pause requested by the user or caused by budget can absorb the steer as a
                // continue; any other phase raises a state error.
                if (_phase == "paused" && (_pausedFor == "user" || _pausedFor == "budget"))
                {
                    return await ContinueWorkAsync(text, true).ConfigureAwait(false);
                }
                throw State(_phase);
            }
            // The note is recorded locally and posted fire-and-forget only after the kernel has
            // accepted the steer.
            _map.AddUser(clean);
            Forget(_svc.Api.NoteAsync(_jobId, _runId, "steer", clean, CancellationToken.None), "L7 steer");
            return "steer";
        }

        private async Task<string> Interrupt()
        {
            if (_phase != "running") throw State(_phase);
            await InterruptTurnAsync().ConfigureAwait(false);
            Pause("user");
            Forget(_svc.Api.NoteAsync(_jobId, _runId, "interrupt", null, CancellationToken.None), "L7 interrupt");
            // Returns the phase after Pause, which is the paused state.
            return _phase;
        }
    }
}
