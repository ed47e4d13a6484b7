#!/bin/sh
# Starts the stand-in mirror on http://127.0.0.1:18080/Defence-Order-v1.1.0.zip, serving a file of
# exactly Release.Size bytes (zeros, so it fails the hash check). "start.sh stop" stops it.
# The data sits in DEFENSE_MIRROR_DIR (default /tmp/defense-mirror), where nginx's workers
# (nobody) can read it.
set -e
conf="$(cd "$(dirname "$0")" && pwd)/nginx.conf"
dir="${DEFENSE_MIRROR_DIR:-/tmp/defense-mirror}"
if [ "$1" = stop ]; then exec nginx -p "$dir/" -c "$conf" -s stop; fi
mkdir -p "$dir/www" "$dir/tmp"
truncate -s 903850725 "$dir/www/Defence-Order-v1.1.0.zip"
chmod 755 "$dir" "$dir/www"; chmod 644 "$dir/www/Defence-Order-v1.1.0.zip"
nginx -p "$dir/" -c "$conf"
