#!/usr/bin/env python3
# Stand-in for the Mod Machine publishing service at src/Resources/installer-config.json's studioApiUrl
# (https://localhost:8444): the service publishers upload their user-created mods to, whose reviewers
# accept them for Discover. HTTPS with the localhost certificate of stubs/feed/make-cert.sh. Every route
# but /__test/* needs "Authorization: Bearer <access token>" of the account service: the token is checked
# with the account stand-in (GET /auth/v1/user, then the mm_is_publisher RPC), and only publishers pass.
# Uploaded packages and their manifests are kept under --data; each upload has a status: pending,
# accepted, rejected or withdrawn. Routes, with the bodies and answers the program reads:
#   POST /publisher/submit  multipart: modId, version, displayName, publisher, companyName, description,
#        runtimeVersion, package (zip), manifest (mod-package.json)   -> {id, modId, version, status, ...}
#   POST /publisher/cancel  {modId}: withdraws its listing and pending uploads -> {modId, status}
#   GET  /api/mods?limit=24[&cursor=C]  the caller's uploads, newest first
#        -> {mods: [{id, modId, displayName, version, status, manifest, notes, submittedAt}], nextCursor}
#   GET  /api/mods/<id>/download  the package (zip);  POST /api/mods/<id>/delist  removes it from Discover
#   GET  /publisher/mods[?cursor=C] (as /api/mods);  GET /mods/<modId>/status?version=V
#        -> {release: {version}|null, submission: {status, version, notes}|null}
#   POST /mods/<modId>/withdraw (as /publisher/cancel);  POST /submissions  zip body, X-Studio-Manifest
#        header (base64 mod-package.json) -> {submission: {id, status, version}}
# Errors answer {"error": "..."}. Test routes (no token):
#   POST /__test/review {id | modId [, version], status: accepted|rejected, notes?}   decides a pending upload
#   GET  /__test/health   -> {account, uploads}
# Standard library only. Usage: publishing_server.py [--port 8444] [--account URL] [--data DIR]
#        [--cert FILE --key FILE]
import argparse, base64, email.parser, email.policy, hashlib, io, json, os, re, ssl, threading, time, uuid, zipfile
import urllib.error, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
BUILD = os.path.join(os.path.dirname(HERE), ".build")
MAX_PACKAGE = 32 * 1024 * 1024
PAGE = 24
lock = threading.RLock()
S = {"uploads": [], "mods": {}}
args = None


class Fail(Exception):
    def __init__(self, status, message):
        self.status, self.message = status, message


def log(text):
    print(time.strftime("%H:%M:%S ") + text, flush=True)


def save():
    path = os.path.join(args.data, "state.json")
    with open(path + ".tmp", "w") as f: json.dump(S, f)
    os.replace(path + ".tmp", path)


def account_call(method, route, auth, body=None):
    request = urllib.request.Request(args.account.rstrip("/") + route, method=method, data=None if body is None else json.dumps(body).encode(),
                                     headers={"apikey": "publishing-stand-in", "Authorization": auth, "Content-Type": "application/json"})
    try:
        with urllib.request.urlopen(request, timeout=10) as r: return json.loads(r.read() or b"null")
    except urllib.error.HTTPError as e:
        if e.code in (401, 403): raise Fail(401, "Your sign-in has expired. Sign in again.")
        raise Fail(502, "The account service answered %d." % e.code)
    except (urllib.error.URLError, OSError): raise Fail(502, "The account service is unavailable.")


def publisher(headers):
    auth = headers.get("Authorization") or ""
    if not auth.startswith("Bearer ") or len(auth) < 8: raise Fail(401, "Sign in to use the publishing service.")
    user = account_call("GET", "/auth/v1/user", auth)
    if account_call("POST", "/rest/v1/rpc/mm_is_publisher", auth, {}) is not True:
        raise Fail(403, "This account is not a publisher. Ask an administrator for publisher access.")
    return user


def upload(uid, user=None):
    for u in S["uploads"]:
        if u["id"] == uid:
            if user is not None and u["owner"] != user["id"]: break
            return u
    raise Fail(404, "No such upload.")


def item(u):
    with open(os.path.join(args.data, "manifests", u["id"] + ".json"), encoding="utf-8") as f: manifest = f.read()
    return {"id": u["id"], "modId": u["modId"], "displayName": u["displayName"], "version": u["version"], "status": u["status"],
            "notes": u["notes"], "manifest": manifest, "submittedAt": u["submittedAt"], "listed": u["listed"]}


def page(user, query):
    mine = [u for u in reversed(S["uploads"]) if u["owner"] == user["id"]]
    limit = max(1, min(int((query.get("limit") or [PAGE])[0]), 100))
    cursor = (query.get("cursor") or [""])[0]
    try: start = int(base64.b64decode(cursor).decode().split("=", 1)[1]) if cursor else 0
    except (ValueError, IndexError): raise Fail(400, "Invalid cursor.")
    more = start + limit < len(mine)
    return {"mods": [item(u) for u in mine[start:start + limit]],
            "nextCursor": base64.b64encode(("offset=%d" % (start + limit)).encode()).decode() if more else None}


def version_key(text):
    if not re.fullmatch(r"\d+\.\d+\.\d+(\.\d+)?", text or ""): raise Fail(400, "Enter a release version such as 1.0.0.")
    return tuple(int(p) for p in text.split("."))


def store(user, fields, package, manifest):
    mod_id, version = str(fields.get("modId") or ""), str(fields.get("version") or "")
    if not re.fullmatch(r"[a-z][a-z0-9-]{0,63}", mod_id): raise Fail(400, "Invalid mod id.")
    version_key(version)
    if len(package) > MAX_PACKAGE: raise Fail(413, "Submissions support up to 32 MiB compressed.")
    try:
        data = json.loads(manifest.decode("utf-8"))
        with zipfile.ZipFile(io.BytesIO(package)) as z: packed = json.loads(z.read("mod-package.json").decode("utf-8"))
    except (ValueError, KeyError, zipfile.BadZipFile): raise Fail(400, "The package must be a zip holding mod-package.json, sent with its manifest.")
    if data.get("id") != mod_id or packed.get("id") != mod_id: raise Fail(400, "The package and its manifest are not mod " + mod_id + ".")
    owner = S["mods"].setdefault(mod_id, {"owner": user["id"], "email": user["email"]})
    if owner["owner"] != user["id"]: raise Fail(403, "Mod " + mod_id + " belongs to another publisher.")
    for u in S["uploads"]:
        if u["modId"] == mod_id and u["version"] == version and u["status"] in ("pending", "accepted"):
            raise Fail(409, "Version %s of %s was already submitted. Use a higher version." % (version, mod_id))
    u = {"id": uuid.uuid4().hex[:16], "modId": mod_id, "version": version, "status": "pending", "notes": "", "listed": False,
         "owner": user["id"], "email": user["email"], "sha256": hashlib.sha256(package).hexdigest(), "size": len(package),
         "submittedAt": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()),
         "displayName": str(fields.get("displayName") or data.get("name") or mod_id)}
    for key in ("publisher", "companyName", "description", "runtimeVersion"): u[key] = str(fields.get(key) or data.get(key) or "")
    with open(os.path.join(args.data, "packages", u["id"] + ".zip"), "wb") as f: f.write(package)
    with open(os.path.join(args.data, "manifests", u["id"] + ".json"), "wb") as f: f.write(manifest)
    S["uploads"].append(u)
    log("upload %s: %s v%s by %s (%d bytes)" % (u["id"], mod_id, version, user["email"], len(package)))
    return u


def withdraw(user, mod_id):
    mine = [u for u in S["uploads"] if u["modId"] == mod_id and u["owner"] == user["id"] and u["status"] in ("pending", "accepted")]
    if S["mods"].get(mod_id, {}).get("owner", user["id"]) != user["id"]: raise Fail(403, "Mod " + mod_id + " belongs to another publisher.")
    if not mine: raise Fail(404, "Nothing of " + mod_id + " is published or pending.")
    for u in mine: u["status"], u["listed"] = "withdrawn", False
    return {"modId": mod_id, "status": "withdrawn"}


def status(user, mod_id, query):
    mine = [u for u in S["uploads"] if u["modId"] == mod_id and u["owner"] == user["id"]]
    listed = [u for u in mine if u["listed"]]
    wanted = (query.get("version") or [""])[0]
    asked = [u for u in mine if u["version"] == wanted]
    return {"release": {"version": listed[-1]["version"]} if listed else None,
            "submission": {"status": asked[-1]["status"], "version": asked[-1]["version"], "notes": asked[-1]["notes"]} if asked else None}


def review(body):
    decision = str(body.get("status") or "")
    if decision not in ("accepted", "rejected"): raise Fail(400, "status must be accepted or rejected")
    pending = [u for u in S["uploads"] if u["status"] == "pending" and (u["id"] == body.get("id") or (u["modId"] == body.get("modId") and body.get("version") in (None, u["version"])))]
    if not pending: raise Fail(404, "No pending upload matches.")
    u = pending[-1]
    u["status"], u["notes"] = decision, str(body.get("notes") or "")
    if decision == "accepted":
        for other in S["uploads"]:
            if other["modId"] == u["modId"]: other["listed"] = False
        u["listed"] = True
    log("review %s: %s v%s %s" % (u["id"], u["modId"], u["version"], decision))
    return item(u)


def form(headers, raw):
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(b"Content-Type: " + (headers.get("Content-Type") or "").encode() + b"\r\n\r\n" + raw)
    if not message.is_multipart(): raise Fail(400, "Expected a multipart form.")
    fields, files = {}, {}
    for part in message.iter_parts():
        name = part.get_param("name", header="content-disposition")
        if part.get_filename() is None: fields[name] = part.get_payload(decode=True).decode("utf-8")
        else: files[name] = part.get_payload(decode=True)
    return fields, files


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        log("%s %s" % (self.address_string(), fmt % a))

    def send(self, status, data, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, method):
        parts = urlsplit(self.path)
        path, query = parts.path, parse_qs(parts.query)
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        json_body = lambda: json.loads(raw or b"{}")
        if path == "/__test/health": return {"account": args.account, "uploads": len(S["uploads"])}
        if method == "POST" and path == "/__test/review":
            with lock: result = review(json_body()); save(); return result
        user = publisher(self.headers)
        with lock:
            m = re.fullmatch(r"/api/mods/([0-9a-f]+)/(download|delist)", path)
            if method == "GET" and path in ("/api/mods", "/publisher/mods"): return page(user, query)
            if m and m.group(2) == "download" and method == "GET":
                with open(os.path.join(args.data, "packages", upload(m.group(1), user)["id"] + ".zip"), "rb") as f: return ("zip", f.read())
            if m and m.group(2) == "delist" and method == "POST":
                u = upload(m.group(1), user)
                if u["status"] not in ("accepted", "withdrawn"): raise Fail(409, "Only a published upload can be removed from Discover.")
                u["status"], u["listed"] = "withdrawn", False
                save(); return item(u)
            if method == "POST" and path == "/publisher/submit":
                fields, files = form(self.headers, raw)
                if "package" not in files or "manifest" not in files: raise Fail(400, "The submission needs its package and manifest.")
                u = store(user, fields, files["package"], files["manifest"]); save()
                return {"id": u["id"], "modId": u["modId"], "version": u["version"], "status": u["status"], "sha256": u["sha256"], "submittedAt": u["submittedAt"]}
            if method == "POST" and path == "/submissions":
                manifest = base64.b64decode(self.headers.get("X-Studio-Manifest") or "")
                data = json.loads(manifest or b"{}")
                u = store(user, {"modId": data.get("id"), "version": data.get("version")}, raw, manifest); save()
                return {"submission": {"id": u["id"], "status": u["status"], "version": u["version"]}}
            m = re.fullmatch(r"/mods/([a-z][a-z0-9-]{0,63})/(status|withdraw)", path)
            if method == "POST" and (path == "/publisher/cancel" or (m and m.group(2) == "withdraw")):
                result = withdraw(user, str(json_body().get("modId") or "") if m is None else m.group(1)); save(); return result
            if method == "GET" and m and m.group(2) == "status": return status(user, m.group(1), query)
        raise Fail(404, "No route " + method + " " + path)

    def handle_any(self, method):
        try:
            result = self.route(method)
            if isinstance(result, tuple): self.send(200, result[1], "application/zip")
            else: self.send(200, json.dumps(result).encode(), "application/json; charset=utf-8")
        except Fail as f:
            self.send(f.status, json.dumps({"error": f.message}).encode(), "application/json; charset=utf-8")
        except (ValueError, TypeError, AttributeError) as e:
            self.send(400, json.dumps({"error": "Invalid request: %s" % e}).encode(), "application/json; charset=utf-8")

    def do_GET(self): self.handle_any("GET")
    def do_POST(self): self.handle_any("POST")


def main():
    global args
    p = argparse.ArgumentParser(description="Stand-in for the Mod Machine publishing service")
    p.add_argument("--port", type=int, default=8444)
    p.add_argument("--account", default=os.environ.get("MODMACHINE_ACCOUNT_URL") or "http://127.0.0.1:8455")
    p.add_argument("--data", default=os.path.join(BUILD, "publishing"))
    p.add_argument("--cert", default=os.path.join(BUILD, "cert", "localhost.crt"))
    p.add_argument("--key", default=os.path.join(BUILD, "cert", "localhost.key"))
    args = p.parse_args()
    for folder in ("packages", "manifests"): os.makedirs(os.path.join(args.data, folder), exist_ok=True)
    state = os.path.join(args.data, "state.json")
    if os.path.exists(state):
        with open(state) as f: S.update(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    log("publishing service stand-in on https://localhost:%d (account service %s, data %s)" % (args.port, args.account, args.data))
    try: server.serve_forever()
    except KeyboardInterrupt: pass


if __name__ == "__main__":
    main()
