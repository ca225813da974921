#!/bin/sh
# Serves https://<the launcher's names>:443 on this machine by passing TLS-terminated traffic to
# the server stand-in at http://127.0.0.1:<port>. Needs setup.sh first; runs until killed.
exec socat OPENSSL-LISTEN:443,bind=127.0.0.1,reuseaddr,fork,cert=/etc/apexflow-stand-in/server.pem,verify=0 TCP:127.0.0.1:"$1"
