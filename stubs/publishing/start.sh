#!/bin/bash
# Starts the publishing service stand-in (publishing_server.py, for installer-config.json's
# studioApiUrl https://localhost:8444) in the background, with the localhost certificate of
# stubs/feed/make-cert.sh (made and trusted when missing). Tokens are checked with the account
# stand-in at --account URL (default $MODMACHINE_ACCOUNT_URL, else http://127.0.0.1:8455).
# Idempotent: a running server that uses the same account service is left as it is; one that uses
# another is restarted. Output goes to stubs/.build (publishing.log, publishing.pid), uploads to
# stubs/.build/publishing. Stop it with: kill "$(cat stubs/.build/publishing.pid)"
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
stubs="$(dirname "$here")"
build="$stubs/.build"
port="${PUBLISHING_PORT:-8444}"
account="${MODMACHINE_ACCOUNT_URL:-http://127.0.0.1:8455}"
if [ "${1:-}" = "--account" ]; then account="$2"; fi
mkdir -p "$build"
exec 9>"$build/publishing.lock"
flock 9

bash "$stubs/feed/make-cert.sh"

# Exit 0 when the stand-in answers on the port with this account service, 2 when it answers with
# another one, 1 when nothing answers.
probe() {
  python3 - "$port" "$build/cert/ca.crt" "$account" <<'EOF'
import json, ssl, sys, urllib.request
context = ssl.create_default_context(cafile=sys.argv[2])
try:
    with urllib.request.urlopen("https://localhost:%s/__test/health" % sys.argv[1], context=context, timeout=2) as r:
        sys.exit(0 if json.load(r).get("account") == sys.argv[3] else 2)
except Exception:
    sys.exit(1)
EOF
}

state=0; probe || state=$?
if [ "$state" = 0 ]; then
  echo "publishing stand-in already running: https://localhost:$port/ (account $account, pid $(cat "$build/publishing.pid" 2>/dev/null))"
  exit 0
fi
if [ -s "$build/publishing.pid" ] && kill -0 "$(cat "$build/publishing.pid")" 2>/dev/null; then
  kill "$(cat "$build/publishing.pid")" 2>/dev/null || true
  for _ in $(seq 1 25); do kill -0 "$(cat "$build/publishing.pid")" 2>/dev/null || break; sleep 0.2; done
fi
setsid nohup python3 "$here/publishing_server.py" --port "$port" --account "$account" --data "$build/publishing" \
  --cert "$build/cert/localhost.crt" --key "$build/cert/localhost.key" >>"$build/publishing.log" 2>&1 </dev/null 9>&- &
echo $! > "$build/publishing.pid"
for _ in $(seq 1 50); do
  if probe; then
    echo "publishing stand-in started: https://localhost:$port/ (account $account, pid $(cat "$build/publishing.pid"), log $build/publishing.log)"
    exit 0
  fi
  sleep 0.2
done
echo "publishing stand-in did not start; see $build/publishing.log" >&2
tail -5 "$build/publishing.log" >&2 || true
exit 1
