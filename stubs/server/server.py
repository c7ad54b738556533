#!/usr/bin/env python3
"""Stand-in for the FenviZa API server (the client's /api/client/v1 service).

Runs on 127.0.0.1 with the python3 standard library only. State (tokens, uploads) is kept in
the data folder given with --data, so a restart keeps it.

    python3 stubs/server/server.py --port 0 --data /tmp/fz-data
    (--port 0 picks a free port; the first line on stdout is always "PORT <n>")

Data folder:
    config.json                optional: {"chunk_size": n} for POST /uploads (else --chunk-size)
    users.json                 {"users":[{"id":32hex,"username","login","password","disabled"?:bool,...}]}
    jobs/<jobId>/job.json      the job object GET /jobs/{id} returns; "owner" (a user id) is kept
                               out of the reply. Its "artifact" may name a file; size and ready are
                               filled in from jobs/<jobId>/<artifact.name> when that file is there.
    jobs/<jobId>/<name>        the artifact bytes (ETag = sha256 of the bytes, strong)
    jobs/<jobId>/images/*.png  job images
    tokens.json, uploads/      written by the server

Route modules (how other areas add their endpoints)
---------------------------------------------------
Every file routes_<area>.py beside this one is imported at start, in name order. It defines
    def register(app):
        app.route("GET", r"/local/index", handler)               # bearer checked (401 otherwise)
        app.route("POST", r"/jobs/(?P<id>[0-9a-f]{32})/local/start", handler2)
        app.route("GET", r"/local/key", handler3, auth=False)    # no bearer needed
The path regex is matched in full against the path after /api/client/v1, without the query.
Routes are tried in the order registered; routes of this file come first.
A handler takes one argument, req, and returns app.json(obj, status=200, headers=None),
app.error(status, code, params=None), app.raw(data, status=200, ctype=..., headers=None),
or a (status, headers_dict, body_bytes) tuple. req has:
    req.method, req.path, req.match (the re match: req.match.group("id")), req.query (dict of
    first values), req.headers (case-insensitive), req.body (bytes), req.json() (dict or None),
    req.uid (signed-in user id on auth routes, else None), req.user (the users.json entry),
    req.token, req.app.
app has: app.data (the data folder), app.lock (an RLock around shared state), app.state (a dict
for route modules' own state), app.load_json(path, default), app.save_json(path, obj),
app.users(), app.job(job_id) (job dict or None), app.own_job(req) (the job req.match names when
the signed-in user owns it, else None), app.job_dir(job_id), app.new_id(), and
app.ranged(req, data, headers=None) (data whole, or the part a "bytes=a-b" Range asks for),
app.append_chunk(req, meta, data_path, chunk_size) (the ?index= chunk of an upload whose meta
counts size, received and next_index; an error reply, or None once appended).
Other paths answer 404 {"ok":false,"error":{"code":"not_found"}}.
"""
import argparse
import glob
import hashlib
import importlib.util
import json
import os
import re
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

PREFIX = "/api/client/v1"
HERE = os.path.dirname(os.path.abspath(__file__))


class Request:
    def __init__(self, app, method, path, query, headers, body):
        self.app, self.method, self.path, self.query = app, method, path, query
        self.headers, self.body = headers, body
        self.match = None
        self.uid = self.user = self.token = None

    def json(self):
        try:
            v = json.loads(self.body.decode("utf-8")) if self.body else None
        except (ValueError, UnicodeDecodeError):
            return None
        return v if isinstance(v, dict) else None


class App:
    def __init__(self, data):
        self.data = os.path.abspath(data)
        self.lock = threading.RLock()
        self.state = {}
        self.routes = []
        os.makedirs(self.data, exist_ok=True)

    # ---- registration hook ----
    def route(self, method, pattern, handler, auth=True):
        self.routes.append((method.upper(), re.compile(pattern), handler, auth))

    # ---- replies ----
    @staticmethod
    def raw(data, status=200, ctype="application/octet-stream", headers=None):
        h = {"Content-Type": ctype}
        h.update(headers or {})
        return (status, h, data)

    def json(self, obj, status=200, headers=None):
        return self.raw(json.dumps(obj).encode("utf-8"), status, "application/json; charset=utf-8", headers)

    def error(self, status, code, params=None, headers=None):
        err = {"code": code}
        if params is not None:
            err["params"] = params
        return self.json({"ok": False, "error": err}, status, headers)

    # ---- state helpers ----
    def load_json(self, path, default=None):
        try:
            with open(os.path.join(self.data, path), "r", encoding="utf-8") as f:
                return json.load(f)
        except (OSError, ValueError):
            return default

    def save_json(self, path, obj):
        full = os.path.join(self.data, path)
        os.makedirs(os.path.dirname(full), exist_ok=True)
        tmp = full + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(obj, f)
        os.replace(tmp, full)

    def users(self):
        return (self.load_json("users.json", {}) or {}).get("users", [])

    def job_dir(self, job_id):
        return os.path.join(self.data, "jobs", job_id)

    def job(self, job_id):
        if not re.fullmatch(r"[0-9a-f]{32}", job_id or ""):
            return None
        return self.load_json(os.path.join("jobs", job_id, "job.json"))

    def own_job(self, req):
        job = self.job(req.match.group("id"))
        if job is None or job.get("owner") not in (None, req.uid):
            return None
        return job

    def ranged(self, req, data, headers=None):
        h = {"Accept-Ranges": "bytes"}
        h.update(headers or {})
        rng = req.headers.get("Range")
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", rng.strip()) if rng else None
        if m is None:
            return self.raw(data, 200, headers=h)
        start = int(m.group(1))
        end = int(m.group(2)) if m.group(2) else len(data) - 1
        if start >= len(data) or end < start:
            h["Content-Range"] = "bytes */%d" % len(data)
            return self.raw(b"", 416, headers=h)
        end = min(end, len(data) - 1)
        h["Content-Range"] = "bytes %d-%d/%d" % (start, end, len(data))
        return self.raw(data[start:end + 1], 206, headers=h)

    def append_chunk(self, req, meta, data_path, chunk_size):
        try:
            index = int(req.query.get("index", ""))
        except ValueError:
            return self.error(400, "invalid")
        if index != meta["next_index"]:
            return self.error(409, "upload_order", {"next_index": meta["next_index"]})
        want = min(chunk_size, meta["size"] - meta["received"])
        if want <= 0 or len(req.body) != want:
            return self.error(400, "invalid")
        with open(data_path, "ab") as f:
            f.write(req.body)
        meta["received"] += len(req.body)
        meta["next_index"] += 1
        return None

    @staticmethod
    def new_id():
        return secrets.token_hex(16)

    def load_routes(self):
        for path in sorted(glob.glob(os.path.join(HERE, "routes_*.py"))):
            name = os.path.splitext(os.path.basename(path))[0]
            spec = importlib.util.spec_from_file_location(name, path)
            mod = importlib.util.module_from_spec(spec)
            spec.loader.exec_module(mod)
            mod.register(self)

    # ---- dispatch ----
    def dispatch(self, req):
        if not req.path.startswith(PREFIX + "/"):
            return self.error(404, "not_found")
        req.path = req.path[len(PREFIX):]
        for method, rx, handler, auth in self.routes:
            m = rx.fullmatch(req.path)
            if m is None or method != req.method:
                continue
            req.match = m
            if auth:
                bad = self.check_bearer(req)
                if bad is not None:
                    return bad
            return handler(req)
        return self.error(404, "not_found")

    def check_bearer(self, req):
        h = req.headers.get("Authorization") or ""
        if not h.startswith("Bearer "):
            return self.error(401, "unauthorized")
        token = h[7:]
        with self.lock:
            rec = (self.load_json("tokens.json", {}) or {}).get(token)
        if rec is None:
            return self.error(401, "unauthorized")
        if rec.get("revoked"):
            return self.error(401, "token_revoked")
        user = next((u for u in self.users() if u.get("id") == rec.get("uid")), None)
        if user is None or user.get("disabled"):
            return self.error(401, "unauthorized")
        req.uid, req.user, req.token = rec["uid"], user, token
        return None


def make_handler(app):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, fmt, *args):
            sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

        def handle_any(self):
            u = urlsplit(self.path)
            n = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(n) if n > 0 else b""
            query = {k: v[0] for k, v in parse_qs(u.query, keep_blank_values=True).items()}
            req = Request(app, self.command, u.path, query, self.headers, body)
            try:
                status, headers, data = app.dispatch(req)
            except Exception as e:  # a stand-in fault shows as internal, as the real server's would
                sys.stderr.write("error: %r\n" % (e,))
                status, headers, data = app.error(500, "internal")
            self.send_response(status)
            for k, v in headers.items():
                self.send_header(k, v)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            if self.command != "HEAD":
                self.wfile.write(data)

        do_GET = do_POST = do_DELETE = do_PUT = do_HEAD = handle_any

    return Handler


# ---------------------------------------------------------------------------------------------
# The client's own calls (auth, me, jobs, artifacts, images, uploads).

def register_core(app):
    def hello(req):
        return app.json({"ok": True, "service": "fenviza-standin", "open_hosts": ["www.fenviza.example"]})

    def login(req):
        o = req.json()
        if o is None or not isinstance(o.get("login"), str) or not isinstance(o.get("password"), str):
            return app.error(400, "invalid")
        user = next((u for u in app.users()
                     if o["login"] in (u.get("login"), u.get("username"))), None)
        if user is None or user.get("password") != o["password"]:
            return app.error(401, "bad_credentials")
        if user.get("disabled"):
            return app.error(403, "account_disabled")
        token = "wtmc1_" + secrets.token_urlsafe(32)[:43]
        token_id = secrets.token_hex(8)
        device = o.get("device") if isinstance(o.get("device"), dict) else {}
        with app.lock:
            tokens = app.load_json("tokens.json", {}) or {}
            tokens[token] = {"uid": user["id"], "token_id": token_id, "device": device, "revoked": False}
            app.save_json("tokens.json", tokens)
        return app.json({"token": token, "token_id": token_id, "me": me_of(user)})

    def logout(req):
        with app.lock:
            tokens = app.load_json("tokens.json", {}) or {}
            tokens[req.token]["revoked"] = True
            app.save_json("tokens.json", tokens)
        return app.json({"ok": True})

    def me_of(user):
        return {"user": {"id": user["id"], "username": user.get("username") or user.get("login"),
                         "email": user.get("email")}}

    def me(req):
        return app.json(me_of(req.user))

    def job_view(job_id, job):
        v = {k: val for k, val in job.items() if k != "owner"}
        v["id"] = job_id
        art = v.get("artifact")
        if isinstance(art, dict) and art.get("name"):
            p = os.path.join(app.job_dir(job_id), art["name"])
            art = dict(art)
            art.setdefault("expired", False)
            if os.path.isfile(p):
                art["size"] = os.path.getsize(p)
                art.setdefault("ready", True)
                art.setdefault("rev", file_sha256(p)[:16])
            else:
                art.setdefault("ready", False)
            v["artifact"] = art
        return v

    def jobs(req):
        out = []
        for d in sorted(glob.glob(os.path.join(app.data, "jobs", "*", "job.json"))):
            jid = os.path.basename(os.path.dirname(d))
            job = app.job(jid)
            if job is not None and job.get("owner") in (None, req.uid):
                out.append(job_view(jid, job))
        return app.json({"items": out})

    def job_get(req):
        job = app.own_job(req)
        if job is None:
            return app.error(404, "not_found")
        return app.json(job_view(req.match.group("id"), job))

    def artifact(req):
        job = app.own_job(req)
        art = job.get("artifact") if job else None
        path = os.path.join(app.job_dir(req.match.group("id")), art["name"]) \
            if isinstance(art, dict) and art.get("name") else None
        if path is None or not os.path.isfile(path):
            return app.error(404, "not_found")
        with open(path, "rb") as f:
            data = f.read()
        etag = '"%s"' % hashlib.sha256(data).hexdigest()
        if_range = req.headers.get("If-Range")
        if if_range is not None and if_range != etag:
            return app.raw(data, 200, headers={"ETag": etag, "Accept-Ranges": "bytes"})
        return app.ranged(req, data, {"ETag": etag})

    def image(req):
        job = app.own_job(req)
        name = req.match.group("name")
        path = os.path.join(app.job_dir(req.match.group("id")), "images", name)
        if job is None or not os.path.isfile(path):
            return app.error(404, "not_found")
        with open(path, "rb") as f:
            return app.raw(f.read(), 200, "image/png")

    def upload_new(req):
        o = req.json()
        if o is None or not isinstance(o.get("filename"), str) or not isinstance(o.get("size"), int) \
                or o["size"] < 0 or not isinstance(o.get("game"), str):
            return app.error(400, "invalid")
        uid = app.new_id()
        chunk = int((app.load_json("config.json", {}) or {}).get("chunk_size", app.state.get("chunk_size", 1024 * 1024)))
        meta = {"owner": req.uid, "filename": o["filename"], "size": o["size"], "game": o["game"],
                "chunk_size": chunk, "received": 0, "next_index": 0}
        with app.lock:
            app.save_json(os.path.join("uploads", uid, "meta.json"), meta)
            open(os.path.join(app.data, "uploads", uid, "data.bin"), "wb").close()
        return app.json({"upload_id": uid, "chunk_size": chunk})

    def upload_chunk(req):
        uid = req.match.group("id")
        with app.lock:
            meta = app.load_json(os.path.join("uploads", uid, "meta.json"))
            if meta is None or meta["owner"] != req.uid:
                return app.error(404, "not_found")
            bad = app.append_chunk(req, meta, os.path.join(app.data, "uploads", uid, "data.bin"), meta["chunk_size"])
            if bad is not None:
                return bad
            app.save_json(os.path.join("uploads", uid, "meta.json"), meta)
        return app.json({"received": meta["received"], "next_index": meta["next_index"]})

    J = r"(?P<id>[0-9a-f]{32})"
    app.route("GET", r"/hello", hello, auth=False)
    app.route("POST", r"/auth/login", login, auth=False)
    app.route("POST", r"/auth/logout", logout)
    app.route("GET", r"/me", me)
    app.route("GET", r"/jobs", jobs)
    app.route("GET", r"/jobs/" + J, job_get)
    app.route("GET", r"/jobs/" + J + r"/artifact", artifact)
    app.route("GET", r"/jobs/" + J + r"/images/(?P<name>[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.png)", image)
    app.route("POST", r"/uploads", upload_new)
    app.route("POST", r"/uploads/" + J + r"/chunks", upload_chunk)


def file_sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--data", default=os.path.join(HERE, "data"))
    ap.add_argument("--chunk-size", type=int, default=1024 * 1024, help="chunk_size POST /uploads hands out")
    args = ap.parse_args()
    app = App(args.data)
    app.state["chunk_size"] = args.chunk_size
    register_core(app)
    app.load_routes()
    httpd = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(app))
    httpd.daemon_threads = True
    print("PORT %d" % httpd.server_address[1], flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
