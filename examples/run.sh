#!/usr/bin/env bash
# Starts the server stand-in with its seed, runs the example against it, then stops the server.
# Build first: dotnet build OutlookSync.slnx
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
port=${PORT:-8025}
work=$(mktemp -d)
mono stubs/GallaliaServer/bin/Debug/net48/GallaliaServer.exe "http://127.0.0.1:$port/" stubs/GallaliaServer/seed.json &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 2
mono examples/Example/bin/Debug/net48/Example.exe amy@example.test amy-pass "http://127.0.0.1:$port" Outlook "$work"
