#!/bin/bash
# Starts the account service stand-in (account_server.py) on 127.0.0.1, port 8455 unless given.
# Point Mod Machine at it:  export MODMACHINE_ACCOUNT_URL=http://127.0.0.1:8455
# Extra arguments go to the server: --expiry SECONDS, --admin EMAIL, --publisher EMAIL, --state FILE.
# Email codes appear in this log ("EMAIL to ...").
exec python3 "$(dirname "$0")/account_server.py" "$@"
