"""Stand-in for the API server's pack routes: the signed pack index (GET /local/index) and the
pack and runtime archives (GET /local/files/<path>, with Range). Loaded by server.py.

Data folder (beside the core's files):
    local/payload.json       the index payload to sign, in the client's grammar (purpose, format,
                             seq, issued_at, expires, min_client, runtime[], packs[]). Left-out
                             "issued_at"/"expires" become now / now + 7 days; a left-out "seq" is
                             a counter kept in local/state.json that goes up whenever
                             payload.json changes. Each runtime/pack "file" gets its sha256 and
                             size from local/files/<file.path> when that file is there.
    local/files/<path>       the archives.
    local/signing_key.json   {"key_id": "test", "d": "<hex>"}: the P-256 signing key, made at start
                             when missing. Its public half is written to local/public_key.txt as
                             "<key_id>:<base64 of X||Y>", the form WTM_CLIENT_TEST_PACK_KEY takes
                             in a development build.

The envelope is {"payload": base64(payload bytes), "sig": base64(r||s), "key_id", "alg":
"ES256-P1363"}: ECDSA over P-256 with SHA-256, written out below with the standard library only.
"""
import base64
import datetime
import hashlib
import json
import os
import secrets

# ---- P-256 (FIPS 186-4 D.1.2.3) -------------------------------------------------------------
P = 0xffffffff00000001000000000000000000000000ffffffffffffffffffffffff
A = P - 3
N = 0xffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551
G = (0x6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296,
     0x4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5)


def _add(p1, p2):
    # Affine points; None is the point at infinity.
    if p1 is None:
        return p2
    if p2 is None:
        return p1
    (x1, y1), (x2, y2) = p1, p2
    if x1 == x2:
        if (y1 + y2) % P == 0:
            return None
        lam = (3 * x1 * x1 + A) * pow(2 * y1, -1, P) % P
    else:
        lam = (y2 - y1) * pow(x2 - x1, -1, P) % P
    x3 = (lam * lam - x1 - x2) % P
    return (x3, (lam * (x1 - x3) - y1) % P)


def _mul(k, pt):
    out = None
    while k:
        if k & 1:
            out = _add(out, pt)
        pt = _add(pt, pt)
        k >>= 1
    return out


def public_xy(d):
    x, y = _mul(d, G)
    return x.to_bytes(32, "big") + y.to_bytes(32, "big")


def sign_p1363(d, data):
    z = int.from_bytes(hashlib.sha256(data).digest(), "big") % N
    while True:
        k = secrets.randbelow(N - 1) + 1
        r = _mul(k, G)[0] % N
        if r == 0:
            continue
        s = pow(k, -1, N) * (z + r * d) % N
        if s != 0:
            return r.to_bytes(32, "big") + s.to_bytes(32, "big")


# ---- routes -----------------------------------------------------------------------------------
FILES_RX = r"/local/files/(?P<path>(?:runtime|packs)/[A-Za-z0-9._/-]{1,220})"


def register(app):
    local = os.path.join(app.data, "local")

    def key():
        k = app.load_json(os.path.join("local", "signing_key.json"))
        if not isinstance(k, dict) or not isinstance(k.get("d"), str):
            k = {"key_id": "test", "d": "%064x" % (secrets.randbelow(N - 1) + 1)}
            app.save_json(os.path.join("local", "signing_key.json"), k)
        d = int(k["d"], 16)
        kid = k.get("key_id") or "test"
        with open(os.path.join(local, "public_key.txt"), "w", encoding="ascii") as f:
            f.write("%s:%s\n" % (kid, base64.b64encode(public_xy(d)).decode("ascii")))
        return kid, d

    with app.lock:
        os.makedirs(local, exist_ok=True)
        app.state["pack_key"] = key()

    def iso(t):
        return t.strftime("%Y-%m-%dT%H:%M:%S+00:00")

    def fill_file(entry):
        f = entry.get("file") if isinstance(entry, dict) else None
        if not isinstance(f, dict) or not isinstance(f.get("path"), str):
            return
        p = os.path.join(local, "files", *f["path"].split("/"))
        if os.path.isfile(p):
            with open(p, "rb") as fh:
                data = fh.read()
            f["sha256"] = hashlib.sha256(data).hexdigest()
            f["size"] = len(data)

    def index(req):
        with app.lock:
            try:
                with open(os.path.join(local, "payload.json"), "rb") as fh:
                    raw = fh.read()
            except OSError:
                return app.error(404, "not_found")
            payload = json.loads(raw.decode("utf-8"))
            now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
            payload.setdefault("issued_at", iso(now))
            payload.setdefault("expires", iso(now + datetime.timedelta(days=7)))
            if "seq" not in payload:
                st = app.load_json(os.path.join("local", "state.json"), {}) or {}
                digest = hashlib.sha256(raw).hexdigest()
                if st.get("payload_sha256") != digest:
                    st = {"seq": int(st.get("seq", 0)) + 1, "payload_sha256": digest}
                    app.save_json(os.path.join("local", "state.json"), st)
                payload["seq"] = st["seq"]
            for e in list(payload.get("runtime") or []) + list(payload.get("packs") or []):
                fill_file(e)
            kid, d = app.state["pack_key"]
        body = json.dumps(payload, separators=(",", ":")).encode("utf-8")
        env = {"payload": base64.b64encode(body).decode("ascii"),
               "sig": base64.b64encode(sign_p1363(d, body)).decode("ascii"),
               "key_id": kid, "alg": "ES256-P1363"}
        return app.json(env)

    def files(req):
        rel = req.match.group("path")
        if any(seg in ("", ".", "..") for seg in rel.split("/")):
            return app.error(404, "not_found")
        p = os.path.join(local, "files", *rel.split("/"))
        if not os.path.isfile(p):
            return app.error(404, "not_found")
        with open(p, "rb") as fh:
            return app.ranged(req, fh.read())

    app.route("GET", r"/local/index", index)
    app.route("GET", FILES_RX, files)
