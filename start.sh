#!/usr/bin/env bash
# Builds, serves the stand-in game from the stand-in update server on port 8765 (the port in
# src/launcher-config.json), then runs the launcher with the given arguments.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build --nologo -v q
dotnet stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll stubs/AurenOnline/bin/Debug/net48 8765 1.0.0 1 &
server=$!
trap 'kill $server' EXIT
for try in $(seq 50); do
  curl -sf -o /dev/null http://127.0.0.1:8765/latest.json && break
  sleep 0.2
done
mono src/bin/Debug/net48/AurenLauncher.exe "$@"
