#!/bin/sh
# Starts the stand-in server (stubs/server) on loopback, points the client's config.ini at it and runs the client.
# Usage: stubs/run-client.sh [port]   (under xvfb-run -a where there is no display)
port=${1:-8765}
here=$(cd "$(dirname "$0")" && pwd)
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$here/server" &
server=$!
trap 'kill $server' EXIT
cfg="${XDG_CONFIG_HOME:-$HOME/.config}/RennoFen/Daguanjia"
mkdir -p "$cfg"
printf 'http://127.0.0.1:%s' "$port" > "$cfg/config.ini"
mono "$here/../DGJShell/bin/Debug/net48/daguanjia.exe"
