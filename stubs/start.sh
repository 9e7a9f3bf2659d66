#!/usr/bin/env bash
# Starts the assistant against the stand-ins of this folder: builds if needed, runs the portal
# stand-in on a free loopback port, keeping its state between starts in stubs/bin/portal-state.json
# (its output, the verification codes among it, goes to this terminal), points the assistant at it,
# puts the stand-ins and .tools/ first on PATH, and stops the stand-in when the window closes.
# Without a desktop: xvfb-run -a bash stubs/start.sh
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -nologo -v q "$top/src"
dotnet build -nologo -v q "$top/stubs"

port=18080
while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
mono "$top/stubs/bin/Debug/net48/PortalStandIn.exe" "$port" "$top/stubs/portal-data.json" "$top/stubs/bin/portal-state.json" &
standin=$!
trap 'kill "$standin" 2>/dev/null' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
  kill -0 "$standin" 2>/dev/null || exit 1
  sleep 0.2
done

export BELVILIX_PORTAL_URL="http://127.0.0.1:$port" BELVILIX_TOOLBOX_URL="http://127.0.0.1:$port"
export PATH="$top/stubs:$top/.tools:$PATH" BROWSER="$top/stubs/browser"
mono "$top/src/bin/Debug/net48/RenroRel.exe"
