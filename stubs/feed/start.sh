#!/bin/bash
# Starts the release feed stand-in (for the hosts of src/Resources/installer-config.json's
# feedBaseUrl, engineFeedBaseUrl and serverFeedBaseUrl): builds the stand-in content
# (stubs/content/build.py) and the signed feed (build_feed.py) when they are missing or out of date,
# makes and trusts the localhost certificate (make-cert.sh), and starts serve.py on
# https://localhost:8443 in the background. Idempotent: a running server is left as it is.
# Output goes to stubs/.build (serve.log, serve.pid). Stop it with: kill "$(cat stubs/.build/serve.pid)"
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
stubs="$(dirname "$here")"
build="$stubs/.build"
port="${FEED_PORT:-8443}"
mkdir -p "$build"
exec 9>"$build/start.lock"
flock 9

python3 "$stubs/content/build.py" --out "$build/content"

# The feed is rebuilt when the content, the release list or this builder changed, or when its heads
# expire within 30 days.
source_id="$( (cat "$build/content/.complete"; sha256sum "$here/build_feed.py" "$stubs/content/releases.json" "$here/feed-test-key.pem") | sha256sum | cut -d' ' -f1)"
if [ "$(cat "$build/feed/.source" 2>/dev/null)" != "$source_id" ] || ! python3 - "$build/feed/.expires" <<'EOF'
import datetime, sys
expires = datetime.datetime.strptime(open(sys.argv[1]).read().strip(), "%Y-%m-%dT%H:%M:%SZ").replace(tzinfo=datetime.timezone.utc)
sys.exit(0 if expires - datetime.datetime.now(datetime.timezone.utc) > datetime.timedelta(days=30) else 1)
EOF
then
  python3 "$here/build_feed.py" --content "$build/content" --out "$build/feed"
  echo "$source_id" > "$build/feed/.source"
fi

bash "$here/make-cert.sh"

probe() {
  python3 - "$port" "$build/cert/ca.crt" <<'EOF'
import ssl, sys, urllib.request
context = ssl.create_default_context(cafile=sys.argv[2])
try:
    with urllib.request.urlopen("https://localhost:%s/feed/channels/stable.json" % sys.argv[1], context=context, timeout=2) as r:
        sys.exit(0 if r.status == 200 else 1)
except Exception:
    sys.exit(1)
EOF
}

if [ -s "$build/serve.pid" ] && kill -0 "$(cat "$build/serve.pid")" 2>/dev/null && probe; then
  echo "feed stand-in already running: https://localhost:$port/ (pid $(cat "$build/serve.pid"))"
  exit 0
fi
if [ -s "$build/serve.pid" ] && kill -0 "$(cat "$build/serve.pid")" 2>/dev/null; then
  kill "$(cat "$build/serve.pid")" 2>/dev/null || true
  sleep 0.5
fi
# Detached from this shell and its pipes, so a caller waiting for this script's output (a test
# fixture, CI) is not held open by the server.
setsid nohup python3 "$here/serve.py" --root "$build/feed" --port "$port" \
  --cert "$build/cert/localhost.crt" --key "$build/cert/localhost.key" >>"$build/serve.log" 2>&1 </dev/null 9>&- &
echo $! > "$build/serve.pid"
for _ in $(seq 1 50); do
  if probe; then
    echo "feed stand-in started: https://localhost:$port/ (pid $(cat "$build/serve.pid"), log $build/serve.log)"
    exit 0
  fi
  sleep 0.2
done
echo "feed stand-in did not start; see $build/serve.log" >&2
tail -5 "$build/serve.log" >&2 || true
exit 1
