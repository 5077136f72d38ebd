#!/usr/bin/env python3
# Stand-in for the Supabase-style account service that MachineAccount (src/MerchInstaller.Account.cs)
# calls at MachineAccount.Project: GoTrue routes /auth/v1/* and PostgREST RPCs /rest/v1/rpc/<name>.
# GET /auth/v1/user (the token's user) also serves the publishing stand-in's token check.
# Plain HTTP on 127.0.0.1; point the program at it with MODMACHINE_ACCOUNT_URL=http://127.0.0.1:PORT.
# Real users (salted PBKDF2 password hashes), email codes written to this log instead of mailed,
# expiring access tokens, rotating refresh tokens, and every RPC the program calls, with the answer
# shapes its callers read. Game ownership is "no" unless a test grants it (POST /__test/grant); an
# administrator's grant (mm_admin_set_access) is recorded but leaves it as it is;
# activation codes (mm_redeem) are always refused; admin/publisher status comes from --admin,
# --publisher or POST /__test/role. Test routes (/__test/...):
#   GET  /__test/code?email=E            last code sent to E           -> {"code": "..."}
#   POST /__test/grant {email, game, remove?}                          ownership of a game
#   POST /__test/role  {email, admin?, publisher?}                     admin / publisher flags
#   POST /__test/expiry {seconds}                                      lifetime of new access tokens
#   POST /__test/ratelimit {route, count?, retry_after?}               next `count` requests whose route
#        matches ("rpc", "refresh", or a substring of path?query) answer 429 with Retry-After
#   POST /__test/answer {rpc, body}                                    the next call of that RPC answers
#        200 with body as it is (a malformed reply for the pages' checks)
# Standard library only. Usage: account_server.py [--port 8455] [--expiry SECONDS] [--admin EMAIL]...
#        [--publisher EMAIL]... [--state FILE]
import argparse, base64, binascii, hashlib, hmac, json, os, secrets, string, threading, time, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

CODE_LIFETIME = 3600
lock = threading.RLock()
S = {"users": {}, "codes": {}, "last_code": {}, "sessions": {}, "refresh": {}, "access": {}, "grants": {},
     "admin_grants": [], "activations": {}, "reports": [], "career": {}, "events": [], "expiry": 3600}
rate_rules = []
next_answers = {}
args = None


def log(text):
    print(time.strftime("%H:%M:%S ") + text, flush=True)


def now():
    return int(time.time())


def iso(t):
    return datetime.fromtimestamp(t, timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def save_state():
    if args.state:
        with open(args.state + ".tmp", "w") as f: json.dump(S, f)
        os.replace(args.state + ".tmp", args.state)


def hash_password(password, salt=None):
    salt = salt or secrets.token_hex(16)
    return salt + "$" + hashlib.pbkdf2_hmac("sha256", password.encode(), salt.encode(), 60000).hex()


def check_password(user, password):
    stored = user.get("hash")
    return bool(stored) and hmac.compare_digest(stored, hash_password(password, stored.split("$")[0]))


def new_user(email, first="", last=""):
    user = {"id": str(uuid.uuid4()), "email": email, "first_name": first, "last_name": last, "hash": None,
            "confirmed": False, "admin": email in args.admin, "publisher": email in args.publisher, "created": now(),
            "profile": {"companyName": "", "publisherName": "", "pictureName": ""}, "picture": ""}
    S["users"][email] = user
    return user


def send_code(email, kind):
    code = "".join(secrets.choice(string.ascii_uppercase + string.digits) for _ in range(10))
    S["codes"][email] = {"code": code, "kind": kind, "expires": now() + CODE_LIFETIME}
    S["last_code"][email] = code
    log("EMAIL to %s (%s): your Mod Machine code is %s" % (email, kind, code))


def user_json(u):
    return {"id": u["id"], "aud": "authenticated", "role": "authenticated", "email": u["email"],
            "email_confirmed_at": iso(u["created"]) if u["confirmed"] else None,
            "user_metadata": {"first_name": u["first_name"], "last_name": u["last_name"]}}


def issue_tokens(sid):
    email = S["sessions"][sid]
    access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(24)
    expires = now() + int(S["expiry"])
    S["access"][access] = {"email": email, "sid": sid, "exp": expires}
    S["refresh"][refresh] = {"sid": sid, "used": False}
    return {"access_token": access, "token_type": "bearer", "expires_in": int(S["expiry"]), "expires_at": expires,
            "refresh_token": refresh, "user": user_json(S["users"][email])}


def new_session(email):
    sid = str(uuid.uuid4())
    S["sessions"][sid] = email
    return issue_tokens(sid)


def end_session(sid):
    S["sessions"].pop(sid, None)
    for table in ("access", "refresh"):
        for token in [t for t, v in S[table].items() if v["sid"] == sid]: del S[table][token]


class Fail(Exception):
    def __init__(self, status, body):
        self.status, self.body = status, body


def auth_error(status, code, msg):
    return Fail(status, {"code": status, "error_code": code, "msg": msg})


def pg_error(status, code, message):
    return Fail(status, {"code": code, "details": None, "hint": None, "message": message})


def email_of(body):
    email = str(body.get("email") or "").strip().lower()
    if "@" not in email or len(email) > 254: raise auth_error(400, "validation_failed", "Unable to validate email address: invalid format")
    return email


def bearer_user(headers):
    token = (headers.get("Authorization") or "")[7:] if (headers.get("Authorization") or "").startswith("Bearer ") else ""
    entry = S["access"].get(token)
    if not entry or entry["exp"] <= now() or entry["sid"] not in S["sessions"]:
        raise pg_error(401, "PGRST301", "JWT expired" if entry else "JWT invalid")
    return S["users"][entry["email"]], entry


# ---- /auth/v1 -------------------------------------------------------------------------------
def signup(body, headers):
    email, password = email_of(body), str(body.get("password") or "")
    data = body.get("data") or {}
    if len(password) < 6: raise auth_error(422, "weak_password", "Password should be at least 6 characters.")
    user = S["users"].get(email)
    if user and user["confirmed"]:
        log("signup for %s: already registered, no code sent" % email)
        return 200, user_json(user)
    user = user or new_user(email)
    user["first_name"], user["last_name"] = str(data.get("first_name", "")), str(data.get("last_name", ""))
    user["hash"] = hash_password(password)
    send_code(email, "signup")
    return 200, user_json(user)


def otp(body, headers):
    email = email_of(body)
    if email not in S["users"]:
        if not body.get("create_user"): raise auth_error(422, "otp_disabled", "Signups not allowed for otp")
        new_user(email)
    send_code(email, "magiclink" if S["users"][email]["confirmed"] else "signup")
    return 200, {}


def verify(body, headers):
    email, token = email_of(body), str(body.get("token") or "").strip().upper()
    if body.get("type") not in ("email", "signup", "magiclink", "recovery"): raise auth_error(400, "validation_failed", "Verify requires a verification type")
    pending = S["codes"].get(email)
    if not pending or pending["expires"] < now() or not hmac.compare_digest(pending["code"], token):
        raise auth_error(403, "otp_expired", "Token has expired or is invalid")
    del S["codes"][email]
    S["users"][email]["confirmed"] = True
    return 200, new_session(email)


def password_grant(body, headers):
    email = str(body.get("email") or "").strip().lower()
    user = S["users"].get(email)
    if not user or not check_password(user, str(body.get("password") or "")): raise auth_error(400, "invalid_credentials", "Invalid login credentials")
    if not user["confirmed"]: raise auth_error(400, "email_not_confirmed", "Email not confirmed")
    return 200, new_session(email)


def refresh_grant(body, headers):
    entry = S["refresh"].get(str(body.get("refresh_token") or ""))
    if not entry: raise auth_error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found")
    if entry["sid"] not in S["sessions"]: raise auth_error(400, "session_not_found", "Session from session_id claim in JWT does not exist")
    if entry["used"]:
        end_session(entry["sid"])  # reuse of a rotated token revokes the whole session
        raise auth_error(400, "refresh_token_already_used", "Invalid Refresh Token: Already Used")
    entry["used"] = True
    return 200, issue_tokens(entry["sid"])


def update_user(body, headers):
    try: user, _ = bearer_user(headers)
    except Fail: raise auth_error(401, "bad_jwt", "invalid JWT: unable to parse or verify signature")
    if "password" in body:
        if len(str(body["password"])) < 6: raise auth_error(422, "weak_password", "Password should be at least 6 characters.")
        user["hash"] = hash_password(str(body["password"]))
        log("password set for %s" % user["email"])
    return 200, user_json(user)


def get_user(body, headers):
    try: user, _ = bearer_user(headers)
    except Fail: raise auth_error(401, "bad_jwt", "invalid JWT: unable to parse or verify signature")
    return 200, user_json(user)


def logout(body, headers):
    try: _, entry = bearer_user(headers)
    except Fail: raise auth_error(401, "bad_jwt", "invalid JWT: unable to parse or verify signature")
    end_session(entry["sid"])
    return 204, None


# ---- /rest/v1/rpc ---------------------------------------------------------------------------
def owns(user, game):
    return str(game or "") in S["grants"].get(user["email"], [])


def need_admin(user):
    if not user["admin"]: raise pg_error(403, "42501", "permission denied: administrators only")


def my_report(user, rid):
    for r in S["reports"]:
        if r["id"] == str(rid) and r["owner"] == user["id"]: return r
    raise pg_error(400, "P0002", "report not found")


def report_row(r):
    return {"id": r["id"], "status": r["status"], "fixed_version": r["fixed_version"], "kind": r["kind"], "mod_id": r["mod"],
            "build": r["build"], "map": r["map"], "has_screenshot": bool(r["screenshot"]), "body": r["body"],
            "admin_message": r["admin_message"], "created_at": iso(r["created"]), "archived": r["archived"]}


def submit_report(user, a):
    body, kind, shot = str(a.get("p_body") or "").strip(), str(a.get("p_kind") or "bug"), a.get("p_screenshot") or ""
    if not body or len(body) > 4096: raise pg_error(400, "22023", "report text must be 1 to 4096 characters")
    if len(shot) > 600000: raise pg_error(400, "22023", "screenshot too large")
    if shot:
        try: base64.b64decode(shot, validate=True)
        except (binascii.Error, ValueError): raise pg_error(400, "22023", "screenshot is not base64")
    for r in S["reports"]:
        if r["owner"] == user["id"] and (r["client_id"] == a.get("p_client_id") or (r["kind"], r["mod"], r["body"], r["screenshot"]) == (kind, str(a.get("p_mod") or ""), body, shot)):
            return 200, {"id": r["id"], "duplicate": True}
    r = {"id": str(uuid.uuid4()), "owner": user["id"], "client_id": a.get("p_client_id"), "game": a.get("p_game"), "mod": str(a.get("p_mod") or ""),
         "kind": kind, "body": body, "build": a.get("p_build"), "map": a.get("p_map"), "context": a.get("p_context"), "screenshot": shot,
         "status": "pending", "fixed_version": None, "admin_message": None, "archived": False, "created": now()}
    S["reports"].append(r)
    return 200, r["id"]  # a JSON string: the id, as the in-game report queue reads it


def my_reports(user, a):
    mine = [r for r in reversed(S["reports"]) if r["owner"] == user["id"] and r["archived"] == bool(a.get("archived"))]
    offset, limit = int(a.get("offset") or 0), min(int(a.get("limit") or 50), 100)
    return 200, {"rows": [report_row(r) for r in mine[offset:offset + limit]]}


def archived_reports(user, a):
    mine = [r for r in reversed(S["reports"]) if r["owner"] == user["id"] and r["archived"]][int(a.get("offset") or 0):][:50]
    return 200, {"reports": {r["id"]: {"id": r["id"], "status": r["status"], "kind": r["kind"], "title": r["body"][:80], "details": r["body"],
                                       "created_at": iso(r["created"]), "screenshot_path": ""} for r in mine}}


def set_field(user, rid, **values):
    my_report(user, rid).update(values)
    return 204, None


def edit_report(user, a):
    if a.get("delete"):
        S["reports"].remove(my_report(user, a.get("id")))
        return 204, None
    return set_field(user, a.get("id"), body=str(a.get("body") or ""))


def user_update(user, a):
    r = my_report(user, a.get("id_request"))
    r["body"], r["status"] = str(a.get("body") or ""), "pending" if r["status"] == "needs_info" else r["status"]
    return 204, None


def career(user, a, sync):
    key = "|".join([user["id"], str(a.get("p_game")), str(a.get("p_mod")), str(a.get("p_mode"))])
    c = S["career"].setdefault(key, {"sources": {}, "skills": None, "actions": None})
    if sync:
        c["sources"][str(a.get("p_source"))] = a.get("p_xp") or 0
        c["skills"], c["actions"] = a.get("p_skills"), a.get("p_actions")
    return 200, {"schema": 1, "mode": a.get("p_mode"), "xp": sum(int(v) for v in c["sources"].values()), "skills": c["skills"], "actions": c["actions"]}


def create_activation(user, a):
    need_admin(user)
    aid, code = str(uuid.uuid4()), "-".join(secrets.token_hex(2).upper() for _ in range(4))
    S["activations"][aid] = {"code": code, "game": a.get("p_game"), "max_uses": a.get("p_max_uses"), "expires": now() + 86400 * int(a.get("p_days") or 30), "disabled": False}
    log("activation code %s created by %s (id %s, expires in %s days)" % (code, user["email"], aid, a.get("p_days")))
    return 200, {"activation_code": code, "id": aid}


def set_access(user, a):
    need_admin(user)
    if not any(u["id"] == a.get("p_user_id") for u in S["users"].values()): raise pg_error(400, "P0002", "no such user")
    # Recorded only: ownership answers come from the tests' own grants (/__test/grant).
    S["admin_grants"].append({"by": user["email"], "user": a.get("p_user_id"), "game": a.get("p_game"), "remove": bool(a.get("p_remove")), "at": now()})
    return 204, None


def disable_activation(user, a):
    need_admin(user)
    entry = S["activations"].get(str(a.get("p_id")))
    if not entry: raise pg_error(400, "P0002", "no such activation code")
    entry["disabled"] = True
    return 204, None


def save_profile(user, a):
    company, publisher = str(a.get("p_company_name") or "").strip(), str(a.get("p_publisher_name") or "").strip()
    if len(company) > 120 or len(publisher) > 64: raise pg_error(400, "22023", "name too long")
    user["profile"].update(companyName=company, publisherName=publisher)
    return 200, ("text", company)  # the saved company name, read as plain text by the publish dialog


def save_picture(user, a):
    try: base64.b64decode(str(a.get("p_picture") or ""), validate=True)
    except (binascii.Error, ValueError): raise pg_error(400, "22023", "picture is not base64")
    user["picture"], user["profile"]["pictureName"] = a.get("p_picture"), str(a.get("p_name") or "")
    return 204, None


def event(user, name, a):
    S["events"].append({"user": user["email"], "rpc": name, "args": a, "at": now()})
    return 204, None


def inventory(user, a):
    return 200, [{"type": "product", "product_key": g, "name": g, "basic": False, "expires_at": None} for g in S["grants"].get(user["email"], [])]


RPCS = {
    "mm_has_game": lambda u, a: (200, owns(u, a.get("p_game"))),
    "mm_owns": lambda u, a: (200, owns(u, a.get("product_id")) or owns(u, str(a.get("product_id") or "").replace("product_", "", 1))),
    "mm_my_inventory": inventory,
    "mm_is_admin": lambda u, a: (200, u["admin"]),
    "mm_is_publisher": lambda u, a: (200, u["publisher"]),
    # PostgreSQL's json_build_object text, spacing included ("publisher" : true), as the caller matches it.
    "mm_publisher_status": lambda u, a: (200, ("text", '{"publisher" : %s, "email" : %s}' % ("true" if u["publisher"] else "false", json.dumps(u["email"])))),
    "mm_get_publishing_profile": lambda u, a: (200, u["profile"]),
    "mm_save_publishing_profile": save_profile,
    "mm_save_publisher_picture": save_picture,
    "mm_redeem": lambda u, a: (200, {"message": "This activation code is not valid. No game access was changed."}),
    "mm_admin_create_activation": create_activation,
    "mm_admin_set_access": set_access,
    "mm_admin_disable_activation": disable_activation,
    "mm_submit_player_report": submit_report,
    "mm_my_reports": my_reports,
    "mm_my_archived_reports": archived_reports,
    "mm_my_report_image": lambda u, a: (200, my_report(u, a.get("p_id"))["screenshot"]),
    "mm_report_user_update": user_update,
    "mm_my_report_status": lambda u, a: set_field(u, a.get("id"), archived=bool(a.get("archived"))),
    "mm_archive_my_report": lambda u, a: set_field(u, a.get("id"), archived=bool(a.get("archive"))),
    "mm_edit_my_report": edit_report,
    "mm_delete_my_report": lambda u, a: edit_report(u, {"id": a.get("id"), "delete": True}),
    "mm_sync_career": lambda u, a: career(u, a, True),
    "mm_my_career": lambda u, a: career(u, a, False),
}
for name in ("mm_report_hardware", "mm_report_launcher_install", "mm_report_game_install", "mm_report_game_run", "mm_report_update"):
    RPCS[name] = (lambda n: lambda u, a: event(u, n, a))(name)


# ---- test routes ----------------------------------------------------------------------------
def test_route(path, query, body):
    if path == "/__test/code":
        email = (query.get("email") or [""])[0].strip().lower()
        if email not in S["last_code"]: raise Fail(404, {"error": "no code sent to " + email})
        return 200, {"code": S["last_code"][email]}
    email = str(body.get("email") or "").strip().lower()
    if path == "/__test/grant":
        games = S["grants"].setdefault(email, [])
        if body.get("remove"): games[:] = [g for g in games if g != body.get("game")]
        elif body.get("game") not in games: games.append(str(body.get("game")))
        return 200, {"email": email, "games": games}
    if path == "/__test/role":
        user = S["users"].get(email) or new_user(email)
        for flag in ("admin", "publisher"):
            if flag in body: user[flag] = bool(body[flag])
        return 200, {"email": email, "admin": user["admin"], "publisher": user["publisher"]}
    if path == "/__test/expiry":
        S["expiry"] = max(1, int(body.get("seconds") or 3600))
        return 200, {"seconds": S["expiry"]}
    if path == "/__test/answer":
        next_answers[str(body.get("rpc"))] = body.get("body")
        return 200, {"rpc": body.get("rpc")}
    if path == "/__test/ratelimit":
        rate_rules.append({"route": str(body.get("route") or "rpc"), "count": int(body.get("count") or 1), "retry_after": str(body.get("retry_after", "2"))})
        return 200, {"rules": rate_rules}
    raise Fail(404, {"error": "unknown test route"})


def rate_limited(target):
    for rule in rate_rules:
        r = rule["route"]
        if (r == "rpc" and target.startswith("/rest/v1/rpc/")) or (r == "refresh" and "grant_type=refresh_token" in target) or (r not in ("rpc", "refresh") and r in target):
            rule["count"] -= 1
            if rule["count"] <= 0: rate_rules.remove(rule)
            return rule["retry_after"]
    return None


AUTH = {("POST", "/auth/v1/signup"): signup, ("POST", "/auth/v1/otp"): otp, ("POST", "/auth/v1/verify"): verify,
        ("GET", "/auth/v1/user"): get_user, ("PUT", "/auth/v1/user"): update_user, ("POST", "/auth/v1/logout"): logout}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers Expect: 100-continue, which HttpWebRequest sends

    def log_message(self, fmt, *a):
        log("%s %s" % (self.address_string(), fmt % a))

    def answer(self, status, payload, headers=()):
        if isinstance(payload, tuple): data, kind = payload[1].encode(), "text/plain; charset=utf-8"
        else: data, kind = (b"" if status == 204 else json.dumps(payload).encode()), "application/json; charset=utf-8"
        self.send_response(status)
        for k, v in headers: self.send_header(k, v)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self, method):
        parts = urlsplit(self.path)
        path, query = parts.path, parse_qs(parts.query)
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            try: body = json.loads(raw or b"{}")
            except ValueError: raise pg_error(400, "PGRST102", "Empty or invalid json")
            if not isinstance(body, dict): body = {}
            with lock:
                if path.startswith("/__test/"): status, payload = test_route(path, query, body)
                else:
                    retry = rate_limited(self.path)
                    if retry is not None:
                        return self.answer(429, {"code": 429, "error_code": "over_request_rate_limit", "msg": "Too many requests"}, [("Retry-After", retry)])
                    if not self.headers.get("apikey"): raise Fail(401, {"message": "No API key found in request"})
                    grant = query.get("grant_type", [""])[0]
                    if method == "POST" and path == "/auth/v1/token" and grant in ("password", "refresh_token"):
                        status, payload = (password_grant if grant == "password" else refresh_grant)(body, self.headers)
                    elif (method, path) in AUTH: status, payload = AUTH[(method, path)](body, self.headers)
                    elif method == "POST" and path.startswith("/rest/v1/rpc/"):
                        name = path[len("/rest/v1/rpc/"):]
                        if name not in RPCS: raise pg_error(404, "PGRST202", "Could not find the function public.%s in the schema cache" % name)
                        user, _ = bearer_user(self.headers)
                        status, payload = (200, next_answers.pop(name)) if name in next_answers else RPCS[name](user, body)
                    else: raise Fail(404, {"code": 404, "error_code": "not_found", "msg": "no route " + method + " " + path})
                if method != "GET": save_state()
            self.answer(status, payload)
        except Fail as f:
            self.answer(f.status, f.body)
        except (ValueError, TypeError, KeyError, AttributeError) as e:
            self.answer(400, {"code": "22023", "details": None, "hint": None, "message": "invalid arguments: %s" % e})

    def do_GET(self): self.handle_any("GET")
    def do_POST(self): self.handle_any("POST")
    def do_PUT(self): self.handle_any("PUT")


def main():
    global args
    p = argparse.ArgumentParser(description="Stand-in for the Mod Machine account service")
    p.add_argument("port", nargs="?", type=int)
    p.add_argument("--port", dest="port_option", type=int)
    p.add_argument("--expiry", type=int, default=None, help="access token lifetime in seconds (default 3600)")
    p.add_argument("--admin", action="append", default=[], help="email of an administrator (repeatable)")
    p.add_argument("--publisher", action="append", default=[], help="email of a publisher (repeatable)")
    p.add_argument("--state", help="JSON file that keeps the service's data between runs")
    args = p.parse_args()
    args.admin = [e.strip().lower() for e in args.admin]
    args.publisher = [e.strip().lower() for e in args.publisher]
    if args.state and os.path.exists(args.state):
        with open(args.state) as f: S.update(json.load(f))
    if args.expiry: S["expiry"] = args.expiry
    for user in S["users"].values():
        user["admin"] = user["admin"] or user["email"] in args.admin
        user["publisher"] = user["publisher"] or user["email"] in args.publisher
    port = args.port_option or args.port or 8455
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    log("account service stand-in on http://127.0.0.1:%d (set MODMACHINE_ACCOUNT_URL to this)" % port)
    try: server.serve_forever()
    except KeyboardInterrupt: pass


if __name__ == "__main__":
    main()
