/*
 * Starts a local kernel process for a job, then opens its thread and starts turns on it.
 * BootKernelAsync works through a fixed sequence: it waits for the home lock, checks the sandbox
 * accounts, reaps and cleans the job root, and writes the login, catalog and configuration files.
 * It then passes the preflight, launches and handshakes the kernel, and requires a "ready" answer
 * from the sandbox. OpenThreadAsync and StartTurnAsync use the Kern stored in _k and throw a crash
 * BootFailure when it is null, so the boot must come first. Thread and turn state is kept in the
 * run record (_rec) and saved after each change, and failures surface as BootFailure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenviZa.Client.Packs;
using Timer = System.Threading.Timer;

namespace FenviZa.Client.Local {
    internal sealed partial class LocalRunner {
        /// Start the kernel: take the home lock, check the sandbox accounts, reap, write the
        /// login, catalog and configuration, pass the preflight, launch, handshake and check
        /// that the sandbox is ready.
        private async Task BootKernelAsync(CancellationToken ct) {
            LocalPaths paths = _svc.Paths;
            string kernelHome = paths.KernelHome;
            // The lock is kept in _homeLock once taken, so a later boot by the same runner skips
            // the wait.
            if (_homeLock == null) {
                // Up to 60 attempts 500 ms apart, so about 30 seconds of delays before a "busy"
                // failure; ct cancels the wait by throwing from Task.Delay.
                for (int tries = 0; tries < 60 && _homeLock == null; tries++) {
                    _homeLock = KernelHomeLock.TryEnter("build");
                    if (_homeLock != null) break;
                    await Task.Delay(500, ct).ConfigureAwait(false);
                }
                if (_homeLock == null) throw new BootFailure("busy", "busy", "local_busy", false);
            }
            MachineRecord machine = Machine.LoadOrNew(paths);
            string why;
            // SandboxAccountsOk runs on every boot, but a mismatch only stops a machine whose
            // record says it was ready before; on an earlier machine the boot goes on.
            if (!Machine.SandboxAccountsOk(machine, SandboxAccounts.Current.Query(), out why) && machine.EverReady) {
                // The sandbox accounts of a build that was ready before have changed: do not start the kernel.
                Log.Warn("local-run: the sandbox accounts changed ({0}); not starting the kernel", why);
                // The machine is marked reset and the new info is published before the failure is
                // thrown.
                _svc.PublishMachine(Machine.Info(Machine.MarkReset(paths, false, NowMs())));
                throw new BootFailure("sandbox", "reset", "local_sandbox", true);
            }
            // Reap once, and again when the first pass asks for a retry.
            await _svc.ReapAsync("build").ConfigureAwait(false);
            if (_svc.ReapNeedsRetry) await _svc.ReapAsync("retry").ConfigureAwait(false);
            // The flag makes the agents file written once per runner, even when the kernel is
            // booted again.
            if (!_agentsWritten) {
                _svc.Root.WriteAgents(_jobId, _pkg.AgentsMd);
                _agentsWritten = true;
            }
            SanitizeResult san = _svc.Root.Sanitize(_jobId);
            if (san != null && san.Removed > 0) Log.Write("local-run: sanitize removed {0} entr(ies) before the kernel start", san.Removed);

            KernelConfig cfg = _svc.Config;
            string token = KernelConfig.NewLoopbackToken(DateTime.UtcNow);
            // The forwarder is armed with the token before the login file carrying it is written.
            _fw.Arm(token);
            cfg.WriteFakeLogin(kernelHome, DateTime.UtcNow, token);
            token = null; // only the file on disk keeps it
            cfg.HasForbidden = new Scrubber(null, _pkg.ScrubTerms).HasForbidden;
            // Only a LocalAbortException is mapped to a BootFailure, keeping its reason; other
            // exceptions pass through unchanged.
            try { cfg.WriteCatalog(kernelHome, _pkg.CatalogJson, _pkg.CatalogSha256); }
            catch (LocalAbortException e) { throw new BootFailure(e.Reason, "server", "local_runtime", true); }

            // The expanded staging is used twice: CommandEnv.Expand builds _env from it, and its
            // Staging path goes into the config input.
            ExpandContext staging = _svc.Store.ExpandFor(_game, _pack.Dir, _pack.Manifest.Requires,
                paths.Job(_jobId), false);
            // Any expansion error becomes a runtime failure; only the exception type name is
            // logged.
            try { _env = CommandEnv.Expand(_pack.Runtime, staging); }
            catch (Exception e) {
                Log.Warn("local-run: runtime.json expansion failed ({0})", e.GetType().Name);
                throw new BootFailure("runtime", "runtime", "local_runtime", true);
            }
            KernelConfigInput input = new KernelConfigInput();
            input.KernelHome = kernelHome;
            input.Model = _pkg.Model;
            input.Effort = _pkg.Effort;
            input.Summary = _pkg.Summary;
            input.Port = _fw.Port;
            input.Env = _env;
            input.Deny = paths.DenyEntries();
            input.ExtraDeny = paths.ExtraDenyEntries();
            input.Staging = staging.Staging;
            // The deny and extra deny entries stay separate in the config input but are merged
            // into one list for DenyApplied; a failure there is logged and the boot continues.
            List<string> merge = new List<string>(input.Deny);
            foreach (string e in input.ExtraDeny) merge.Add(e);
            try { DenyApplied.Merge(paths, merge); }
            catch (Exception e) { Log.Warn("local-run: targeted deny not applied ({0})", e.GetType().Name); }
            cfg.WriteConfig(kernelHome, cfg.Render(input));
            // ProtectAll reports success as the string "ok"; any other text is logged and the boot
            // carries on.
            string aclErr = AclGuard.ProtectAll(paths.Root);
            if (aclErr != "ok") Log.Warn("local-run: protecting the data folder: {0}", aclErr);
            try { _svc.Store.CleanSandboxBin(_kernelVersion); }
            catch (Exception e) { Log.Warn("local-run: sandbox bin clean-up failed ({0})", e.GetType().Name); }

            // The staged runtime must pass the preflight before a kernel over it can start.
            string preflightErr;
            PreflightHold hold;
            // The hold returned by the preflight is owned by the Kern from here on, and is
            // disposed below if the launch throws.
            if (!_svc.Store.Preflight(_requires, out preflightErr, out hold)) {
                Log.Warn("local-run: preflight refused ({0})", preflightErr ?? "?");
                throw new BootFailure("runtime", "runtime", "local_runtime", true);
            }

            Kern k = new Kern();
            // Each boot takes a new generation number.
            k.Gen = ++_gen;
            k.Hold = hold;
            try {
                KernelLaunch launch = KernelConfig.BuildLaunch(paths, _svc.KernelExe(_kernelVersion), _jobId, _env, _fw.Port);
                k.Proc = KernelProcess.Start(launch);
            } catch (Exception e) {
                if (hold != null) hold.Dispose();
                // A BridgeError is logged by its code, any other exception by its type name.
                Log.Warn("local-run: kernel did not start ({0})", e is BridgeError ? ((BridgeError)e).Code : e.GetType().Name);
                throw new BootFailure("runtime", "runtime", "local_runtime", false);
            }

            KernelConnectionOptions copts = new KernelConnectionOptions();
            copts.StderrLogPath = KernelStderr.LogPathFor(kernelHome, _jobId);
            // A separate scrubber redacts the kernel's stderr text before it reaches the filter
            // output.
            Scrubber scrN = new Scrubber(null, _pkg.ScrubTerms);
            copts.StderrFilter = delegate(string text) { return scrN.Redact(text); };
            copts.OnNote = delegate(KernelNote note) { OnKernelNote(k, note); };
            // Each delegate captures this Kern, so notes and exits from this process are handled
            // against it even after _k later points to another kernel.
            copts.OnClosed = delegate(int? code) { k.Exited.TrySetResult(code); Fire("kernel exit", delegate { return OnKernelExitedAsync(k, code); }); };
            k.Conn = new KernelConnection(k.Proc, copts);
            // _k and _everBooted are set before the handshake, so a failed handshake still leaves
            // this kernel in _k.
            _k = k;
            _everBooted = true;

            // Only a BridgeError is turned into a BootFailure here; cancellation and other
            // exceptions propagate.
            try { await k.Conn.InitializeAsync(_kernelVersion, kernelHome, _svc.Ctx.Version, ct).ConfigureAwait(false); }
            catch (BridgeError e) {
                k.Expected = true;
                Log.Warn("local-run: kernel handshake failed ({0})", e.Code);
                throw new BootFailure("runtime", "runtime", "local_runtime", false);
            }
            // Readiness: anything but "ready" resets the machine and fails the boot.
            string readiness = null;
            try {
                // The timeout is at least one second, even when LocalConfig.ReadinessS is zero or
                // negative.
                Dictionary<string, object> res = await k.Conn.CallAsync("windowsSandbox/readiness", null,
                    TimeSpan.FromSeconds(Math.Max(1, LocalConfig.ReadinessS)), ct).ConfigureAwait(false);
                readiness = KJson.Str(KJson.At(res, "status"));
            } catch (OperationCanceledException) { throw; }
            catch (Exception) { readiness = null; }
            // A status such as "notReady", a missing status and a failed call (null) all fail the
            // same way: the kernel is killed and the machine reset.
            if (readiness != "ready") {
                k.Expected = true;
                KillKernel(k, "readiness");
                Log.Warn("local-run: readiness of the build process is {0}", readiness ?? "(no answer)");
                _svc.PublishMachine(Machine.Info(Machine.MarkReset(paths, false, NowMs())));
                throw new BootFailure("sandbox", "reset", "local_sandbox", false);
            }
        }

        /// Open the job thread or resume it; false when a resume is refused and a new thread
        /// has to be started.
        private async Task<bool> OpenThreadAsync(bool resume, CancellationToken ct) {
            Kern k = _k;
            if (k == null) throw new BootFailure("crash", "server", "local_crash", false);
            // Keys are compared ordinally; a resume sends threadId and excludeTurns, a start sends
            // ephemeral and the developer instructions.
            Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.Ordinal);
            if (resume) p["threadId"] = _threadId;
            p["cwd"] = SafePath.Under(_svc.Paths.Job(_jobId), "workspace");
            p["approvalPolicy"] = "never";
            if (resume) p["excludeTurns"] = true; else {
                p["ephemeral"] = false;
                p["developerInstructions"] = _pkg.DeveloperInstructions;
            }
            Dictionary<string, object> r;
            try { r = await k.Conn.OpenThreadAsync(resume ? "thread/resume" : "thread/start", p, ct).ConfigureAwait(false); }
            catch (KernelRpcError e) {
                // Only a refused resume returns false so the caller can start a new thread; a
                // refused start kills the kernel and fails the boot.
                if (resume) {
                    Log.Write("local-run: thread/resume refused ({0}); starting a new thread", e.Code);
                    return false;
                }
                k.Expected = true; KillKernel(k, "thread");
                throw new BootFailure("runtime", "runtime", "local_runtime", false);
            } catch (BridgeError e) {
                k.Expected = true;
                // The code "local_unavailable" is the only BridgeError that resets the machine;
                // other codes give a runtime failure.
                if (e.Code == "local_unavailable") {
                    // The sandbox account refused the start: reset the machine and add the UAC hint.
                    _svc.PublishMachine(Machine.Info(Machine.MarkReset(_svc.Paths, false, NowMs())));
                    _map.AddNote("r2.local.reset.uac_hint");
                    throw new BootFailure("sandbox", "reset", "local_sandbox", true);
                }
                throw new BootFailure("runtime", "runtime", "local_runtime", false);
            } catch (KernelClosedException) {
                throw new BootFailure("crash", "server", "local_crash", false);
            }
            // The id is read from the "thread" object's "id" field of the reply.
            string tid = KJson.Str(KJson.At(r, "thread", "id"));
            // A resume without an id keeps the remembered thread; a missing or malformed id
            // fails the boot.
            if (tid == null && resume) tid = _threadId;
            // The id must have the 8-4-4-4-12 hex form, e.g.
            // "0a1b2c3d-0000-4000-8000-0123456789ab"; any other text kills the kernel and fails
            // the boot.
            if (tid == null || !RpcArgs.FullMatch(@"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$", tid)) {
                k.Expected = true; KillKernel(k, "thread");
                throw new BootFailure("runtime", "runtime", "local_runtime", false);
            }
            _threadId = tid;
            KernelRecord kr = _rec.Kernel;
            kr.ThreadId = tid;
            // A failed save is logged but does not stop the thread from being used.
            try { _rec.Save(); } catch (Exception e) { Log.Warn("local-run: kernel.json not saved ({0})", e.GetType().Name); }
            if (resume) {
                // Ask for the latest turns, then mark the turns still in progress as interrupted.
                try {
                    Dictionary<string, object> tl = new Dictionary<string, object>(StringComparer.Ordinal);
                    tl["threadId"] = tid; tl["limit"] = 3; tl["sortDirection"] = "desc";
                    // The reply is not read, and any error other than cancellation is ignored.
                    await k.Conn.CallAsync("thread/turns/list", tl,
                        TimeSpan.FromSeconds(Math.Max(1, LocalConfig.RpcS)), ct).ConfigureAwait(false);
                } catch (OperationCanceledException) { throw; }
                catch (Exception) { }
                // Every recorded turn still marked "inProgress" gets the status "interrupted" and
                // an end time of now.
                foreach (KernelTurn t in kr.Turns) if (t.Status == "inProgress") {
                    t.Status = "interrupted"; t.EndedAt = NowMs();
                }
                try { _rec.Save(); } catch (Exception) { }
            }
            return true;
        }

        // ---------- running a turn ----------

        private async Task StartTurnAsync(string kind, string text, CancellationToken ct) {
            Kern k = _k;
            if (k == null) throw new BootFailure("crash", "server", "local_crash", false);
            SetPhase("starting_turn");
            TurnRef t = new TurnRef();
            t.N = ++_turnCount; t.Kind = kind; t.StartedMs = NowMs();
            _turn = t;
            // A "watchdog_resume" turn keeps the current idle flag; every other kind clears it.
            _idleFired = kind == "watchdog_resume" ? _idleFired : false;
            // For job "j1", round 2 and turn 5 the client message id is "j1-r2-t5".
            string cmid = _jobId + "-r" + _round.ToString(CultureInfo.InvariantCulture) + "-t"
                + t.N.ToString(CultureInfo.InvariantCulture);

            KernelRecord kr = _rec.Kernel;
            // Once the record holds RunRecord.MaxTurns entries, the turn still runs but no entry
            // is added for it.
            if (kr.Turns.Count < RunRecord.MaxTurns)
                kr.Turns.Add(new KernelTurn { N = t.N, Run = _runId, Kind = kind, Cmid = cmid, Status = "inProgress", StartedAt = t.StartedMs });
            // The delivery, upload-only and rejected-content flags are cleared per turn before the
            // request is sent.
            kr.Deliver = false;
            _uploadOnly = false;
            _rejectedContent = false;
            LoopbackForwarder fw0 = _fw;
            // The field is copied to a local first, since _fw may be null.
            if (fw0 != null) fw0.ResetLast();
            try { _rec.Save(); } catch (Exception) { }

            Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.Ordinal);
            p["threadId"] = _threadId;
            p["clientUserMessageId"] = cmid;
            p["input"] = Input(text);
            p["effort"] = _pkg.Effort;
            p["summary"] = _pkg.Summary;
            Dictionary<string, object> r;
            // Cancellation is rethrown, a closed kernel becomes a crash failure, and any other
            // error kills the kernel.
            try { r = await k.Conn.CallAsync("turn/start", p,
                    TimeSpan.FromSeconds(Math.Max(1, LocalConfig.RpcS)), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (KernelClosedException) { throw new BootFailure("crash", "server", "local_crash", false); }
            catch (Exception e) {
                Log.Warn("local-run: turn/start failed ({0})", e.GetType().Name);
                k.Expected = true; KillKernel(k, "turn_start");
                throw new BootFailure("runtime", "runtime", "local_runtime", false);
            }
            t.Id = KJson.Str(KJson.At(r, "turn", "id"));
            KernelTurn rec = kr.Turn(_runId, t.N);
            // The turn id is stored only when a record entry exists and the id is 1 to 128
            // letters, digits, dots, underscores, colons or hyphens.
            if (rec != null && t.Id != null && RpcArgs.FullMatch(@"^[A-Za-z0-9._:-]{1,128}$", t.Id)) rec.TurnId = t.Id;
            try { _rec.Save(); } catch (Exception) { }
            _lastNoteMs = NowMs();
            SetPhase("running");
            // If t.Done already completed while turn/start was awaited, the end handler is fired
            // here.
            if (t.Done.Task.IsCompleted) Fire("turn end", delegate { return HandleTurnEndAsync(t); });
        }
    }
}
