#!/usr/bin/env bash
# Builds everything (the service, its tests, the stand-ins and VelroNex) and runs the service's
# tests under mono against Azurite and the API stand-in, both started here on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite ] || npm ci --no-audit --no-fund
dotnet build Dortara.sln -nologo -v:q

work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null || true; wait; rm -rf "$work"' EXIT
node_modules/.bin/azurite --disableTelemetry --silent --loose --skipApiVersionCheck --location "$work/azurite" \
  --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 &
node stubs/api/server.js 5099 "$work/settings.json" "$work/posts.jsonl" > "$work/api.log" &
for port in 10000 10001 5099; do
  for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

export LF_API_SETTINGS="$work/settings.json" MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
mono "$runner" Dortara.LegislativeManagement.LaserficheIntegration/tests/bin/Debug/net48/LaserficheIntegration.Tests.dll -noshadow
