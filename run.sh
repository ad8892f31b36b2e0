#!/usr/bin/env bash
# Starts the add-in as Revit would: builds, starts the licensing portal stand-in on 127.0.0.1,
# opens MODEL and runs each COMMAND on it (answer the dialogs and picks on the console).
#   ./run.sh samples/host.json SingleReplacementCommand
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ $# -ge 2 ] || { echo "usage: ./run.sh MODEL.json COMMAND [COMMAND...]" >&2; exit 2; }
dotnet build "$here/example/RevitHost/RevitHost.csproj" -nologo -v q >/dev/null || dotnet build "$here/example/RevitHost/RevitHost.csproj" -nologo -v q
dotnet build "$here/stubs/LicensingPortal/LicensingPortal.csproj" -nologo -v q >/dev/null
port=${BWIC_PORTAL_PORT:-$((20000 + RANDOM % 20000))}
state="${XDG_DATA_HOME:-$HOME/.local/share}/BWICExchange-portal"
mkdir -p "$state"
mono "$here/stubs/LicensingPortal/bin/Debug/net48/LicensingPortal.exe" "http://127.0.0.1:$port/licensing/" "$state/portal.json" >"$state/portal.log" 2>&1 &
portal=$!
trap 'kill $portal 2>/dev/null' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
export BWIC_LICENSING_PORTAL="http://127.0.0.1:$port/licensing/"
host=("mono" "$here/example/RevitHost/bin/Debug/net48/RevitHost.exe" "$@")
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${host[@]}"; else "${host[@]}"; fi
