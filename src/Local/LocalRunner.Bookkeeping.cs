using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using FenviZa.Client.Net;

namespace FenviZa.Client.Local
 {
  // The state machine for one running job.
  internal sealed partial class LocalRunner {

   static object[] Input(string text) {
    var block = new Dictionary<string, object>(StringComparer.Ordinal);
    block["type"] = "text";
    block["text"] = text ?? "";
    block["text_elements"] = new object[0];
    return new object[] { block };
   }

   static string Template(string tpl, string text) {
    // A null template yields the text alone, and every "{text}" is replaced.
    return (tpl ?? "{text}").Replace("{text}", text ?? "");
   }

   // Notes from a connection that is no longer the current one do not count as activity, and only its
   // own turn end is acted on.
   void OnKernelNote(Kern k, KernelNote n) {
    if (n == null) return;
    if (k == _k) _lastNoteMs = NowMs();
    var m = _map;
    if (m != null) m.Push(n);
    // Only the part that ends a turn is read here.
    if (n.Method == "turn/completed" && k == _k) {
     var t = _turn;
     string a = KJson.Str(KJson.At(n.Params, "turn", "id"));
     string b = KJson.Str(KJson.At(n.Params, "turn", "status"));
     if (b == null && n.Oversize) b = KJson.Str(KJson.At(n.Params, "status"));
     // An unknown id on either side is accepted as this turn's end.
     if (t != null && (t.Id == null || a == null || a == t.Id)) {
      // TrySetResult leaves a second end for the same turn without effect, and a missing status
      // counts as failed.
      t.Done.TrySetResult(b ?? "failed");
      Fire("turn end", () => HandleTurnEndAsync(t));
     }
    }
   }

   // Judges the route marker a run left. It is honoured only on the first turn, while the run has made
   // no more than `RouteMaxRequests` gateway requests; a marker stamped before the turn started is
   // ignored, and any other one is late.
   RouteVerdict JudgeRouteMarker(int turnN, long turnStartedMs, long responses) {
    string why; DateTime? at;
    var need = RouteMarker.Read(_svc.Paths.Job(_jobId), out why, out at);
    if (need == null) {
     if (why != null && why != "missing") Log.Warn("local-run: a route marker was ignored ({0})", why);
     return RouteVerdict.None;
    }
    // Anything stamped before the turn this loop is recording belongs to a run that came before it.
    if (at.HasValue && turnStartedMs > 0) {
     var a = new DateTimeOffset(at.Value);
     // A marker stamped up to 2 seconds before the turn started still counts as this turn's;
     // anything older is ignored. For example, with a turn start of 10000 ms, a stamp at 8500 ms
     // counts and one at 7999 ms does not.
     if (a.ToUnixTimeMilliseconds() < turnStartedMs - 2000) { Log.Write("local-run: a route marker from an earlier turn was ignored"); return RouteVerdict.None; }
    }
    // A count of -1 (no forwarder) fails this test, so without a forwarder a marker is always
    // judged late.
    if (turnN == 1 && responses >= 0 && responses <= RouteMaxRequests) {
     Log.Write("local-run: the AI asked for the cloud builder (route marker, need {0}, {1} request(s)); moving the job to the cloud",
      need, responses);
     return RouteVerdict.Honor;
    }
    Log.Warn("local-run: route marker ignored (late: turn {0}, {1} request(s)); paused so the user can choose",
     turnN, responses < 0 ? "?" : responses.ToString(CultureInfo.InvariantCulture));
    return RouteVerdict.Late;
   }

   // Requests the forwarder passed on the responses path in this run, or -1 without a forwarder.
   long ResponsesInRun() {
    LoopbackForwarder f = _fw;
    if (f == null) return -1;
    ForwarderPathStats s;
    // A forwarder that has no responses path yet gives 0, not -1.
    if (!f.Snapshot().Paths.TryGetValue("responses", out s) || s == null) return 0;
    return s.Requests;
   }

   // A route marker that came too late: the note goes on the run's record and the user decides.
   void PauseForLateRoute() {
    try { _map.AddNote(RouteLateNote); } catch (ArgumentException) { }
    Pause("user");
   }

   // Writes the end of a turn to kernel.json and the turn's own record: status, duration, usage and
   // counters.
   void RecordTurnEnd(TurnRef t, string status, CheckResult check) {
    try {
     var k = _rec.Kernel;
     var cur = k.Turn(_runId, t.N);
     // A status outside the known list is saved as failed.
     string st = Array.IndexOf(RunRecord.TurnStatuses, status) >= 0 ? status : "failed";
     if (cur != null) { cur.Status = st; cur.EndedAt = NowMs(); }
     k.LastStatus = st;
     k.RunningMs = _map.RunningMs;
     _rec.Save();
     var r = new TurnRecord();
     r.N = t.N; r.Run = _runId; r.Status = st;
     // A clock that steps back gives 0 rather than a negative duration.
     r.Ms = Math.Max(0, NowMs() - t.StartedMs);
     var u = _map.KernelUsage;
     // Negative usage values are saved as zero.
     long v; if (u.TryGetValue("input", out v)) r.UsageInput = Math.Max(0, v);
     if (u.TryGetValue("cached", out v)) r.UsageCached = Math.Max(0, v);
     if (u.TryGetValue("output", out v)) r.UsageOutput = Math.Max(0, v);
     if (u.TryGetValue("reasoning", out v)) r.UsageReasoning = Math.Max(0, v);
     r.Counts["suspicious"] = _map.SuspiciousCount;
     r.Counts["sandboxBroken"] = _map.SandboxBrokenInTurn;
     var c = _k;
     if (c != null && c.Conn != null) {
      r.Counts["serverRequests"] = Math.Max(0, c.Conn.Stats.ServerRequests);
      r.Counts["badLines"] = Math.Max(0, c.Conn.Stats.BadLines); r.Counts["oversize"] = Math.Max(0, c.Conn.Stats.Oversize);
     }
     IList<string> sb; if (!_svc.Root.VerifySkill(_jobId, out sb)) r.Counts["skillChanged"] = sb.Count;
     var f = _fw;
     if (f != null) r.SetForwarder(f.Snapshot().ToJson());
     r.Check = check; _rec.SaveTurn(r);
    } catch (Exception e) { Log.Warn("local-run: turn record not saved ({0})", e.GetType().Name); }
   }

   // A pause re-reads whether the run could deliver now; a budget pause also drops the balance so
   // the next beat, due at once, reads it again.
   void Pause(string pausedFor) {
    DeliveryPlan plan = null;
    try { plan = NewDelivery().Plan(); }
    catch (Exception e) { Log.Warn("local-run: delivery plan failed ({0})", e.GetType().Name); }
    // If the plan fails, delivery is taken as not possible.
    _canDeliver = plan != null && plan.CanDeliver && !_rejectedContent;
    if (pausedFor == "budget") {
     Interlocked.Exchange(ref _balance, -1L);
     _nextBeatMs = NowMs();
    }
    _nextPlanMs = NowMs() + PausedReplanMs;
    SetPhase("paused", pausedFor, null);
   }

   // One class for a failed turn, from the last error the kernel record kept and the kernel's own
   // error key.
   internal static string Judge(string last, string errKey) {
    // Order matters: a "last" value is matched before the error key that would say otherwise, so
    // "busy" with "contextWindowExceeded" gives busy. Anything unmatched is a crash.
    if (last == "bad_request") return "bad_request";
    if (last == "auth" || errKey == "unauthorized") return "auth";
    if (last == "busy") return "busy";
    if (last == "context" || errKey == "contextWindowExceeded") return "context";
    if (errKey == "sandboxError") return "sandbox";
    if (errKey == "rateLimitExceeded" || errKey == "internalServerError" || errKey == "responseTooManyFailedAttempts") return "busy";
    if (last == "net" || errKey == "httpConnectionFailed" || errKey == "responseStreamDisconnected" || errKey == "other") return "net";
    return "crash";
   }

   /// <summary>
   /// Unknown reasons get the server note.
   /// </summary>
   static string NoteFor(string reason) {
    switch (reason) {
     case "budget": return "balance";
     case "runtime": return "runtime";
     case "sandbox": return "reset";
     case "source": return "source";
     case "pack": return "pack";
    }
    return "server";
   }

   /// <summary>
   /// Unknown reasons are reported as a local crash.
   /// </summary>
   static string StalledFor(string reason) {
    switch (reason) {
     case "net": return "local_net";
     case "sandbox": return "local_sandbox";
     case "runtime": return "local_runtime";
     case "busy": return "local_busy";
    }
    return "local_crash";
   }

   // Whether the gateway has answered at least once in this run; a yes is written down for the run.
   bool GatewayEverOk() {
    if (_runId == null) return false;
    LoopbackForwarder f = _fw;
    // The kernel record check carries a yes already saved for this run across a new forwarder or a
    // zero spend.
    bool ok = (f != null && f.ResponsesOk) || Interlocked.Read(ref _spentSeen) > 0 || _rec.Kernel.GatewayOkRun == _runId;
    if (ok) NoteGatewayOk();
    return ok;
   }

   void NoteGatewayOk() {
    string rid = _runId;
    // A finished run is never written to.
    if (rid == null || Terminal) return;
    KernelRecord k = _rec.Kernel;
    if (k.GatewayOkRun == rid) return;
    k.GatewayOkRun = rid;
    try { _rec.Save(); }
    catch (Exception e) { Log.Warn("local-run: kernel.json not saved ({0})", e.GetType().Name); }
   }

   Delivery NewDelivery() {
    // The package's rules while one is loaded; otherwise the ones the kernel record kept.
    var lim = _pkg != null ? DeliveryLimits.FromPackage(_pkg.Raw) : _rec.Kernel.Limits;
    // Pause and Replan catch this and log it as a failed plan.
    if (lim == null) throw new ArgumentException("no delivery rules for this run yet");
    return new Delivery(_svc.Paths, _jobId, lim);
   }

   static BridgeError NoResult(string why) {
    var p = new Dictionary<string, object>(StringComparer.Ordinal);
    // Any reason outside these three is reported as no_artifact.
    p["why"] = why == "multi_artifact" || why == "too_large" || why == "no_readme" ? why : "no_artifact";
    return new BridgeError("local_result", p);
   }

  // One code whether it came from the local API or from the builder's answer, so the message and the
  // rule never need to know which one produced it.
  internal static string DeliveryErrorKind(Exception e) {
   var b = e as BridgeError; var a = e as LocalApiError;
   if (b != null && b.Code == "local_result") return "no_result";
   string code = DeliveryErrorCode(e);
   int status = a != null ? a.Status : 0;
   // A bridge code of the form "http_NNN" gives its status from the digits after "http_";
   // "http_503" reads as 503 and so counts as transient. NumberStyles.None rejects signs and
   // spaces.
   int g; if (b != null && ServerErrors.IsHttpCode(code) && int.TryParse(code.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out g)) status = g;
   // A 429 is transient unless it is a local limit, which is judged by its "what" below.
   if (code == "offline" || code == "rate_limited" || code == "busy" || code == "no_space" || code == "maintenance" || code == "internal" || code == "upload_gone"
    || status >= 500 || (status == 429 && code != "local_limit"))
    return "transient";
   if (code == "local_limit") {
    object what = null; var p = b != null ? b.Params : a != null ? a.Params : null;
    if (p != null) p.TryGetValue("what", out what);
    // Only the daily upload limit is worth retrying; any other local limit counts as other.
    return (what as string) == "upload_daily" ? "transient" : "other";
   }
   // Answer limits and the server's absolute result limit leave this artifact unsendable unchanged.
   if (code == "local_bad_result" || code == "too_large" || status == 413) return "content";
   if (code == "local_result_incomplete") return "incomplete";
   if (code == "local_run_mismatch" || code == "bad_state") return "gone";
   return "other";
  }

  // The code a failed delivery attempt carried, whoever converted it.
  internal static string DeliveryErrorCode(Exception e) {
   if (e is BridgeError) return ((BridgeError)e).Code;
   // A code-less error is named after its status; 404 gives "http_404".
   if (e is LocalApiError) { var a = (LocalApiError)e; return a.Code != null ? a.Code : "http_" + a.Status.ToString(CultureInfo.InvariantCulture); }
   return e != null ? e.GetType().Name : "?";
  }

   void SetDeliverFlag(bool on) {
    try { var k = _rec.Kernel; if (k.Deliver == on) return; k.Deliver = on; _rec.Save(); }
    catch (Exception e) { Log.Warn("local-run: kernel.json not saved ({0})", e.GetType().Name); }
   }

   void RecordCheck(CheckResult check) {
    var s = check != null && check.Ran ? (check.Ok ? "ok" : "failed") : "not_ran";
    try {
     var k = _rec.Kernel;
     var cur = k.LastTurnOf(_runId);
     if (cur != null) { cur.Check = s; _rec.Save(); }
     var t = _turn; if (t != null && check != null) { var rr = _rec.LoadTurn(_runId, t.N); if (rr != null) { rr.Check = check; _rec.SaveTurn(rr); } }
    } catch (Exception e) { Log.Warn("local-run: self-check result not recorded ({0})", e.GetType().Name); }
    // Null means the check did not run.
    _map.SetLastCheckOk(s == "ok" ? true : s == "failed" ? false : (bool?)null);
   }

   void StartTimer() {
    lock (_g) {
     if (_timer != null || _terminal) return;
     // The first beat is due one second after start; ticks come every 500 ms.
     _nextBeatMs = NowMs() + 1000;
     _timer = new Timer(delegate { Tick(); }, null, 500, 500);
    }
   }

   void StopTimer() {
    Timer t;
    lock (_g) {
     t = _timer; _timer = null;
    }
    // The timer is disposed outside the lock.
    if (t != null) t.Dispose();
   }

   void Tick() {
    try {
     if (Terminal) return;
     long now = NowMs();
     // The flag is set before the beat starts, so a tick does not start a second beat while this
     // one is marked as running.
     if (now >= _nextBeatMs && !_beating && _runId != null) {
      _beating = true;
      Forget(BeatAsync(), "heartbeat");
     }
     // Only once per run, and never from here directly.
     {
      string rid = _runId;
      if (rid != null && !_gwOkQueued && _rec.Kernel.GatewayOkRun != rid) {
      LoopbackForwarder f = _fw;
      if ((f != null && f.ResponsesOk) || Interlocked.Read(ref _spentSeen) > 0) {
       // The flag is cleared inside the queued work, so at most one write waits at a time, and a
       // new one may be queued only after it has run.
       _gwOkQueued = true; Fire("gateway ok", () => { _gwOkQueued = false; NoteGatewayOk(); return Task.FromResult(true); }); }
     }
    }
    // While paused, whether the run could deliver is re-read on a schedule.
    if (_phase == "paused" && now >= _nextPlanMs && !_planQueued) {
     // The next replan time is pushed forward before firing, so a slow replan is not queued again
     // on the next tick.
     _planQueued = true; _nextPlanMs = now + PausedReplanMs;
     Fire("replan", () => { _planQueued = false; Replan(); return Task.FromResult(true); });
    }
    // Only one watchdog action runs at a time; the flag clears when the posted task ends, whether
    // it succeeded or faulted.
    if (_watchdogBusy) return;
    string phase = _phase;
    if (phase == "running") {
     long idle = LimitS("idle_s", LocalConfig.IdleS) * 1000;
     long wall = LimitS("run_wall_s", LocalConfig.RunWallS) * 1000;
     // The run is stopped 120 seconds before run_max_s; a run_max_s of 3600 stops it 3480 seconds
     // after issue. An _issuedMs of zero skips this test.
     long runMax = (LimitS("run_max_s", LocalConfig.RunMaxS) - 120) * 1000;
     // The wall test returns before the idle test, so when both hold, the wall action wins.
     if (_map.RunningMs > wall || (_issuedMs > 0 && now - _issuedMs > runMax)) {
      Watch("wall", WallAsync); return;
     }
     if (now - _lastNoteMs > idle) { Watch("idle", IdleAsync); return; }
    } else if (phase == "paused" && _holdUntil > 0 && now >= _holdUntil) {
     Watch("hold", HoldExpiredAsync);
    }
    } catch (Exception e) {
     Log.Warn("local-run: watchdog tick failed ({0})", e.GetType().Name);
    }
   }

   void Watch(string what, Func<Task<bool>> f) {
    _watchdogBusy = true;
    Post(f).ContinueWith(delegate { _watchdogBusy = false; }, TaskScheduler.Default);
   }

   // The paused screen follows what the delivery would do now.
   void Replan() {
    if (_phase != "paused") return;
    bool canDeliver = false;
    // If the plan fails here, the previous value is kept, unlike in Pause.
    try { canDeliver = !_rejectedContent && NewDelivery().Plan().CanDeliver; }
    catch (Exception e) { Log.Warn("local-run: delivery plan failed ({0})", e.GetType().Name); return; }
    if (canDeliver == _canDeliver) return;
    _canDeliver = canDeliver; SetCanFor("paused");
   }

   // ----- shut-off and such -----

   void KillKernel(Kern k, string why) { try { if (k != null && k.Conn != null) k.Conn.Kill(why); } catch (Exception) { } }

   void ReleaseHolds() {
    var hl = _homeLock; var pu = _packUse;
    // The fields are cleared first, so a second call disposes nothing, and each dispose has its
    // own catch so one failure does not skip the other.
    _homeLock = null; _packUse = null;
    if (hl != null) { try { hl.Dispose(); } catch (Exception) { } }
    if (pu != null) { try { pu.Dispose(); } catch (Exception) { } }
   }

  }
}
