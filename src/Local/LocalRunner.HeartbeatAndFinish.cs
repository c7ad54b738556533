/*
 * Sends one heartbeat for the current run and folds the reply into local state: spent tokens,
 * budget balance, and server-side cancellation. Each heartbeat also schedules the next one, with
 * jitter on success and backoff on failure. `StopKernelAsync` shuts down the current kernel
 * process. If asked, it first interrupts an active turn and records how that turn ended, then
 * closes stdin, kills the process after a grace period, and releases its connection, hold and
 * login file. `FinishAsync` calls `StopKernelAsync(false)`, tears down the remaining resources,
 * and then marks the runner terminal and reports the end to the service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Local
{
	internal sealed partial class LocalRunner
	{
		private async Task BeatAsync()
		{
			// Interval in seconds, forced to at least 1 even if the configured limit is zero or
			// negative.
			long beatS = Math.Max(1L, LimitS("heartbeat_s", LocalConfig.HeartbeatS));
			try
			{
				try
				{
					// Returning here leaves `_nextBeatMs` unchanged, but the outer finally still
					// clears `_beating`.
					if (Terminal || _runId == null)
					{
						return;
					}
					Dictionary<string, object> reply = await _svc.Api.HeartbeatAsync(_jobId, _runId, _phase, _map.Turn, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
					// A success resets the counter, so the next failure retries at the normal
					// interval again.
					_beatFailures = 0;
					long spent = KJson.Long(KJson.At(reply, "spent", "tokens"), -1L);
					if (spent >= 0L)
					{
						_map.SetSpentTokens(spent);
					}
					// Zero is passed to the map but not to `_spentSeen`, which only ever receives
					// positive values.
					if (spent > 0)
					{
						Interlocked.Exchange(ref _spentSeen, spent);
					}
					long balance = KJson.Long(KJson.At(reply, "budget", "balance"), -1L);
					if (balance >= 0)
					{
						long previous = Interlocked.Exchange(ref _balance, balance);
						// `Exchange` returns the old value, so a resume fires only when the
						// balance actually changed while paused for budget, not on every identical
						// reply.
						if (previous != balance && _phase == "paused" && _pausedFor == "budget")
						{
							Fire("balance", ResumeOnBalanceAsync);
						}
					}
					// Only a JSON boolean true counts; a string or number under `cancelled` is
					// ignored.
					bool cancelled = KJson.At(reply, "cancelled") is bool && (bool)KJson.At(reply, "cancelled");
					if (cancelled && !Terminal)
					{
						string js = KJson.Str(KJson.At(reply, "state"));
						string rs = KJson.Str(KJson.At(reply, "run_state"));
						Fire("heartbeat cancelled", () => OnServerCancelledAsync(js, rs));
					}
					// Jitter is 10% of the interval, capped at 3 s. For `beatS`=30 it is 3000 ms,
					// so the next beat lands 27 to 33 s from now.
					long jitter = Math.Min(3000L, beatS * 100);
					_nextBeatMs = NowMs() + beatS * 1000 + (long)((new Random().NextDouble() * 2.0 - 1.0) * jitter);
				}
				catch (Exception ex)
				{
					_beatFailures++;
					LocalApiError apiError = ex as LocalApiError;
					if (apiError != null && apiError.Code == "local_run_mismatch")
					{
						Log.Warn("local-run: heartbeat refused (run mismatch)");
					}
					// The first failure retries after the normal interval; later ones wait at
					// least 60 s. For example, `beatS`=15 with a second failure gives 60000 ms.
					_nextBeatMs = NowMs() + ((_beatFailures <= 1) ? beatS : Math.Max(beatS, 60L)) * 1000;
				}
			}
			finally
			{
				_beating = false;
			}
		}

		private async Task StopKernelAsync(bool interrupt)
		{
			Kern kern = _k;
			if (kern == null)
			{
				return;
			}
			// Flagged before any interrupt, stdin close or kill below.
			kern.Expected = true;
			TurnRef turn = _turn;
			if (interrupt && turn != null && !turn.Handled && (_phase == "running" || _phase == "interrupting" || _phase == "starting_turn"))
			{
				Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.Ordinal);
				args["threadId"] = _threadId;
				args["turnId"] = turn.Id;
				try
				{
					// Errors are ignored because the bounded wait below still applies.
					await kern.Conn.CallAsync("turn/interrupt", args, TimeSpan.FromSeconds(Math.Max(1, LocalConfig.InterruptWaitS)), CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
				}
				catch (Exception)
				{
				}
				// Waits for whichever comes first: the turn finishing, the process exiting, or the
				// timeout.
				await Task.WhenAny(turn.Done.Task, kern.Exited.Task, Task.Delay(TimeSpan.FromSeconds(Math.Max(1, LocalConfig.InterruptWaitS)))).ConfigureAwait(continueOnCapturedContext: false);
			}
			if (turn != null && !turn.Handled)
			{
				turn.Handled = true;
				// `Handled` is set first so the end is recorded once. The turn counts as
				// "interrupted" if its Done task completed, otherwise "killed".
				RecordTurnEnd(turn, turn.Done.Task.IsCompleted ? "interrupted" : "killed", null);
			}
			try
			{
				kern.Conn.CloseStdin();
			}
			catch (Exception)
			{
			}
			// Gives the process at least 1 s (`StdinCloseWaitS`) to exit on its own after stdin
			// closes; otherwise it is killed.
			Task first = await Task.WhenAny(kern.Exited.Task, Task.Delay(TimeSpan.FromSeconds(Math.Max(1, LocalConfig.StdinCloseWaitS)))).ConfigureAwait(continueOnCapturedContext: false);
			if (first != kern.Exited.Task)
			{
				KillKernel(kern, "stop");
			}
			// After a kill, waits at most 5 more seconds and then carries on whether or not the
			// process exited.
			await Task.WhenAny(kern.Exited.Task, Task.Delay(5000)).ConfigureAwait(continueOnCapturedContext: false);
			// Cleared only if the field still refers to this kernel, so one set during the awaits
			// above is kept.
			if (_k == kern)
			{
				_k = null;
			}
			try
			{
				kern.Conn.Dispose();
			}
			catch (Exception)
			{
			}
			if (kern.Hold != null)
			{
				try
				{
					kern.Hold.Dispose();
				}
				catch (Exception)
				{
				}
				kern.Hold = null;
			}
			try
			{
				_svc.Config.DeleteFakeLogin(_svc.Paths.KernelHome);
			}
			catch (Exception)
			{
			}
			LoopbackForwarder forwarder = _fw;
			if (forwarder != null)
			{
				// Only disarmed here; `FinishAsync` clears the field and disposes the forwarder.
				forwarder.Disarm();
			}
		}

		private async Task FinishAsync(string phase, string fallbackNote)
		{
			// Makes a second finish a no-op.
			if (Terminal)
			{
				return;
			}
			await StopKernelAsync(false).ConfigureAwait(continueOnCapturedContext: false);
			LoopbackForwarder forwarder = _fw;
			_fw = null;
			if (forwarder != null)
			{
				forwarder.Dispose();
			}
			try
			{
				_svc.Config.DeleteFakeLogin(_svc.Paths.KernelHome);
			}
			catch (Exception)
			{
			}
			StopTimer();
			if (_everBooted)
			{
				await _svc.ReapAsync("exit").ConfigureAwait(continueOnCapturedContext: false);
			}
			ReleaseHolds();
			if (fallbackNote != null)
			{
				try
				{
					// If the note is rejected with `ArgumentException`, the generic server
					// fallback note is used instead.
					_map.AddNote("r2.local.fallback." + fallbackNote);
				}
				catch (ArgumentException)
				{
					_map.AddNote("r2.local.fallback.server");
				}
			}
			// The terminal flag is set before the phase change, the flush and the service
			// notification.
			_terminal = true;
			SetPhase(phase);
			_map.Flush();
			_map.KeepAlive = false;
			_svc.OnRunnerEnded(this);
		}

		internal enum RouteVerdict
		{
			None,
			Honor,
			Late
		}
	}
}
