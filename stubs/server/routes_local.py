"""Stand-in for the API server's local-run endpoints (the calls LocalApi and the result upload make).

Registered by server.py like every routes_<area>.py. State is kept per job in the data folder:
    jobs/<jobId>/job.json      the job row (GET /jobs/{id} is server.py's); this module writes
                               its "state" and "exec"
    jobs/<jobId>/local.json    the job's local run: run_id, round, state, device (token id),
                               phase, turn, beats, notes, spent, uploaded files, result, abort
    jobs/<jobId>/inputs/<name> the task's input files (served by GET /local/input/<name>)
    jobs/<jobId>/files/<id>    result uploads (meta.json + data.bin)
    config.json                the GET /config answer ({"features":{"local_build":bool}}); absent means off
A job.json may carry "package" (a dict merged over the built task package), "balance" (the
budget balance heartbeats answer, default 10000000) and "artifact_ext" (default ".zip").
"""
import hashlib
import json
import os
import re
import secrets
import time

J = r"(?P<id>[0-9a-f]{32})"
HEX32 = re.compile(r"[0-9a-f]{32}")
NOTE_KINDS = ("steer", "continue", "interrupt", "deliver")
SLOTS = ("artifact", "readme", "preview")
CHUNK = 256 * 1024


def register(app):
    def now_iso():
        return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())

    def save_job(jid, job):
        app.save_json(os.path.join("jobs", jid, "job.json"), job)

    def run_of(jid):
        return app.load_json(os.path.join("jobs", jid, "local.json"))

    def save_run(jid, run):
        app.save_json(os.path.join("jobs", jid, "local.json"), run)

    def device_of(req):
        rec = (app.load_json("tokens.json", {}) or {}).get(req.token) or {}
        return rec.get("token_id") or req.token

    def gateway(req, run):
        token = "wtmg1_" + secrets.token_urlsafe(33)[:43]
        run["gw_token"] = token
        host = req.headers.get("Host") or "127.0.0.1"
        return {"token": token, "base_url": "http://%s/gw/v1" % host,
                "hard_expires_at": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(time.time() + 3600))}

    def limits(job):
        lim = {"heartbeat_s": 15, "idle_s": 600, "run_wall_s": 3600, "run_max_s": 7200,
               "interrupt_hold_s": 600, "note_max_chars": 2000, "resume_min_balance": 500000,
               "max_artifact_bytes": 64 << 20, "max_readme_bytes": 1 << 20, "max_previews": 8,
               "max_preview_bytes": 4 << 20}
        lim.update((job.get("package") or {}).get("limits") or {})
        return lim

    def inputs(jid, run_id):
        out = []
        d = os.path.join(app.job_dir(jid), "inputs")
        for name in sorted(os.listdir(d)) if os.path.isdir(d) else []:
            p = os.path.join(d, name)
            with open(p, "rb") as f:
                data = f.read()
            out.append({"name": name, "dest": name, "size": len(data),
                        "sha256": hashlib.sha256(data).hexdigest(),
                        "url": "/api/client/v1/jobs/%s/local/input/%s?run_id=%s" % (jid, name, run_id)})
        return out

    def package(req, jid, job, run, body):
        rt = body.get("runtime") if isinstance(body.get("runtime"), dict) else {}
        catalog = json.dumps({"models": [{"id": "wtm-std"}]})
        thread = run.get("thread_id")
        pkg = {
            "run_id": run["run_id"], "job_id": jid, "round": run["round"], "issued_at": now_iso(),
            "pack_ref": run.get("pack_ref"), "gateway": gateway(req, run), "limits": limits(job),
            "kernel": {"version": run.get("kernel"), "model": "wtm-std", "effort": "medium",
                       "summary": "auto", "catalog_json": catalog,
                       "catalog_sha256": hashlib.sha256(catalog.encode("utf-8")).hexdigest()},
            "flavor": "build",
            "thread": {"mode": "resume", "id": thread} if thread else {"mode": "new"},
            "developer_instructions": "Build the requested result in the workspace.",
            "turn_prompt": job.get("prompt") or "Build it.", "resume_prompt": "Continue where you stopped.",
            "agents_md": "", "t1_files": [], "root_files": [], "inputs": inputs(jid, run["run_id"]),
            "target": {"game": job.get("game"), "mode": job.get("mode") or "scratch",
                       "artifact_ext": job.get("artifact_ext") or ".zip"},
            "templates": {"steer": "{text}", "continue": "{text}", "continue_empty": "Continue."},
            "scrub_terms": [], "result": {"artifact_magic_hex": [], "preview_name_re": r"^[a-z0-9_-]{1,40}\.png$"},
        }
        if rt.get("kernel") is not None:
            pkg["kernel"]["version"] = rt["kernel"]
        pkg.update({k: v for k, v in (job.get("package") or {}).items() if k != "limits"})
        return pkg

    # The run a request names: the job's own, with the same run id, claimed by this device
    # (and, when asked, still running).
    def live_run(req, jid, body, running=False):
        run = run_of(jid)
        if run is None or body.get("run_id") != run.get("run_id"):
            return None, app.error(409, "local_run_mismatch")
        if run.get("device") != device_of(req):
            return None, app.error(409, "local_other_device")
        if running and run.get("state") != "running":
            return None, app.error(409, "bad_state")
        return run, None

    def config(req):
        return app.json(app.load_json("config.json", None) or {"features": {"local_build": False}})

    def exec_set(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json() or {}
        if job is None:
            return app.error(404, "not_found")
        if o.get("exec") not in ("cloud", "local"):
            return app.error(400, "invalid")
        with app.lock:
            if job.get("state") != "queued":
                return app.error(409, "bad_state")
            job["exec"] = o["exec"]
            save_job(jid, job)
        return app.json({"exec": job["exec"]})

    def local_state(req):
        jid, job = req.match.group("id"), app.own_job(req)
        if job is None:
            return app.error(404, "not_found")
        run = run_of(jid)
        dev = None
        if run is not None:
            dev = "this" if run.get("device") == device_of(req) else "other"
        return app.json({"state": job.get("state"), "exec": job.get("exec"), "device": dev,
                         "run": None if run is None else {"state": run.get("state"), "run_id": run.get("run_id")}})

    def start(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json()
        if job is None:
            return app.error(404, "not_found")
        if o is None or not isinstance(o.get("pack_ref"), str) or not isinstance(o.get("runtime"), dict) \
                or "client" not in o:
            return app.error(400, "invalid")
        with app.lock:
            run = run_of(jid)
            if run is not None and run.get("state") == "running" and run.get("device") != device_of(req):
                return app.error(409, "local_other_device")
            if job.get("state") != "queued" or job.get("exec") != "local":
                return app.error(409, "bad_state")
            thread = o.get("thread") if isinstance(o.get("thread"), dict) else None
            run = {"run_id": app.new_id(), "round": (run or {}).get("round", 0) + 1, "state": "running",
                   "device": device_of(req), "pack_ref": o["pack_ref"], "kernel": o["runtime"].get("kernel"),
                   "thread_id": thread.get("id") if thread else None, "client": o.get("client"),
                   "phase": None, "turn": 0, "beats": 0, "notes": [], "spent": 0, "files": {}}
            pkg = package(req, jid, job, run, o)
            save_run(jid, run)
            job["state"] = "running"
            save_job(jid, job)
        return app.json(pkg)

    def resume(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json() or {}
        if job is None:
            return app.error(404, "not_found")
        if o.get("reason") not in ("token", "crash"):
            return app.error(400, "invalid")
        with app.lock:
            run, bad = live_run(req, jid, o, running=True)
            if bad is not None:
                return bad
            if o["reason"] == "token":
                out = {"run_id": run["run_id"], "gateway": gateway(req, run), "limits": limits(job)}
            else:
                run["round"] += 1
                if isinstance(o.get("thread"), dict):
                    run["thread_id"] = o["thread"].get("id")
                out = package(req, jid, job, run, {})
            save_run(jid, run)
        return app.json(out)

    def heartbeat(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json() or {}
        if job is None:
            return app.error(404, "not_found")
        turn = o.get("turn")
        if not isinstance(o.get("phase"), str) or not isinstance(turn, int) or not 0 <= turn <= 1000:
            return app.error(400, "invalid")
        with app.lock:
            run, bad = live_run(req, jid, o)
            if bad is not None:
                return bad
            run["phase"], run["turn"], run["beats"] = o["phase"], turn, run.get("beats", 0) + 1
            save_run(jid, run)
        return app.json({"spent": {"tokens": run.get("spent", 0)},
                         "budget": {"balance": int(job.get("balance", 10000000))},
                         "cancelled": job.get("state") == "cancelled",
                         "state": job.get("state"), "run_state": run.get("state")})

    def note(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json() or {}
        if job is None:
            return app.error(404, "not_found")
        if o.get("kind") not in NOTE_KINDS or ("text" in o and not isinstance(o["text"], str)):
            return app.error(400, "invalid")
        with app.lock:
            run, bad = live_run(req, jid, o)
            if bad is not None:
                return bad
            run.setdefault("notes", []).append({"kind": o["kind"], "text": o.get("text")})
            save_run(jid, run)
        return app.json({"ok": True})

    def input_file(req):
        jid, job, name = req.match.group("id"), app.own_job(req), req.match.group("name")
        run = run_of(jid)
        path = os.path.join(app.job_dir(jid), "inputs", name)
        if job is None or run is None or not os.path.isfile(path):
            return app.error(404, "not_found")
        if req.query.get("run_id") != run.get("run_id") or run.get("device") != device_of(req):
            return app.error(409, "local_run_mismatch")
        with open(path, "rb") as f:
            return app.ranged(req, f.read())

    def file_new(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json() or {}
        if job is None:
            return app.error(404, "not_found")
        size, sha = o.get("size"), o.get("sha256")
        if o.get("slot") not in SLOTS or not isinstance(o.get("name"), str) or not isinstance(size, int) \
                or size < 0 or not isinstance(sha, str) or not re.fullmatch(r"[0-9a-f]{64}", sha):
            return app.error(400, "invalid")
        with app.lock:
            run, bad = live_run(req, jid, o, running=True)
            if bad is not None:
                return bad
            fid = app.new_id()
            meta = {"run_id": run["run_id"], "slot": o["slot"], "name": o["name"], "size": size, "sha256": sha,
                    "received": 0, "next_index": 0, "done": size == 0}
            app.save_json(os.path.join("jobs", jid, "files", fid, "meta.json"), meta)
            open(os.path.join(app.job_dir(jid), "files", fid, "data.bin"), "wb").close()
        return app.json({"file_id": fid, "chunk_size": CHUNK})

    def file_chunk(req):
        jid, fid = req.match.group("id"), req.match.group("fid")
        if app.own_job(req) is None:
            return app.error(404, "not_found")
        rel = os.path.join("jobs", jid, "files", fid, "meta.json")
        with app.lock:
            meta = app.load_json(rel)
            if meta is None:
                return app.error(404, "not_found")
            data_path = os.path.join(app.job_dir(jid), "files", fid, "data.bin")
            bad = app.append_chunk(req, meta, data_path, CHUNK)
            if bad is not None:
                return bad
            if meta["received"] == meta["size"]:
                with open(data_path, "rb") as f:
                    if hashlib.sha256(f.read()).hexdigest() != meta["sha256"]:
                        return app.error(409, "local_bad_result", {"what": "sha256"})
                meta["done"] = True
            app.save_json(rel, meta)
        return app.json({"received": meta["received"], "next_index": meta["next_index"]})

    def result(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json() or {}
        if job is None:
            return app.error(404, "not_found")
        exit_ = o.get("exit") if isinstance(o.get("exit"), dict) else {}
        previews = o.get("previews") if isinstance(o.get("previews"), list) else None
        if previews is None or len(previews) > 40 or exit_.get("status") not in ("completed", "interrupted") \
                or not isinstance(exit_.get("turns"), int) or not 1 <= exit_["turns"] <= 50:
            return app.error(400, "invalid")
        with app.lock:
            run, bad = live_run(req, jid, o, running=True)
            if bad is not None:
                return bad
            wanted = [("artifact", o.get("artifact")), ("readme", o.get("readme"))]
            wanted += [("preview", p.get("file") if isinstance(p, dict) else None) for p in previews]
            for slot, fid in wanted:
                meta = app.load_json(os.path.join("jobs", jid, "files", fid, "meta.json")) \
                    if isinstance(fid, str) and HEX32.fullmatch(fid) else None
                if meta is None or not meta.get("done") or meta["slot"] != slot or meta["run_id"] != run["run_id"]:
                    return app.error(409, "local_result_incomplete")
            art = app.load_json(os.path.join("jobs", jid, "files", o["artifact"], "meta.json"))
            with open(os.path.join(app.job_dir(jid), "files", o["artifact"], "data.bin"), "rb") as f:
                data = f.read()
            with open(os.path.join(app.job_dir(jid), art["name"]), "wb") as f:
                f.write(data)
            run["state"], run["result"] = "delivered", {"exit": exit_, "self_check": o.get("self_check"),
                                                        "previews": len(previews)}
            save_run(jid, run)
            job["state"], job["artifact"] = "done", {"name": art["name"]}
            save_job(jid, job)
        return app.json({"ok": True, "state": run["state"]})

    def abort(req):
        jid, job, o = req.match.group("id"), app.own_job(req), req.json() or {}
        if job is None:
            return app.error(404, "not_found")
        if not isinstance(o.get("reason"), str) or o.get("fallback") not in ("cloud", "none"):
            return app.error(400, "invalid")
        with app.lock:
            run, bad = live_run(req, jid, o, running=True)
            if bad is not None:
                return bad
            run["state"], run["abort"] = "aborted", {"reason": o["reason"], "fallback": o["fallback"]}
            save_run(jid, run)
            if o["fallback"] == "cloud":
                job["state"], job["exec"] = "queued", "cloud"
            else:
                job["state"] = "failed"
            save_job(jid, job)
        return app.json({"ok": True})

    def cancel(req):
        jid, job = req.match.group("id"), app.own_job(req)
        if job is None:
            return app.error(404, "not_found")
        with app.lock:
            if job.get("state") not in ("queued", "running"):
                return app.error(409, "bad_state")
            run = run_of(jid)
            if run is not None and run.get("state") == "running":
                run["state"] = "cancelled"
                save_run(jid, run)
            job["state"] = "cancelled"
            save_job(jid, job)
        return app.json({"ok": True, "state": "cancelled"})

    app.route("GET", r"/config", config)
    app.route("POST", r"/jobs/" + J + r"/exec", exec_set)
    app.route("GET", r"/jobs/" + J + r"/local", local_state)
    app.route("POST", r"/jobs/" + J + r"/local/start", start)
    app.route("POST", r"/jobs/" + J + r"/local/resume", resume)
    app.route("POST", r"/jobs/" + J + r"/local/heartbeat", heartbeat)
    app.route("POST", r"/jobs/" + J + r"/local/note", note)
    app.route("GET", r"/jobs/" + J + r"/local/input/(?P<name>[A-Za-z0-9][A-Za-z0-9._-]{0,80})", input_file)
    app.route("POST", r"/jobs/" + J + r"/local/files", file_new)
    app.route("POST", r"/jobs/" + J + r"/local/files/(?P<fid>[0-9a-f]{32})/chunks", file_chunk)
    app.route("POST", r"/jobs/" + J + r"/local/result", result)
    app.route("POST", r"/jobs/" + J + r"/local/abort", abort)
    app.route("POST", r"/jobs/" + J + r"/cancel", cancel)
