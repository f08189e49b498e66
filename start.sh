#!/usr/bin/env bash
# Builds and starts the stand-ins from stubs/ (the shop's server, serving the installer stand-in as
# its update; the local VPN service; the shop's PC), then the program under Mono, whose build holds
# the Moonlight stand-in; the stand-ins stop when the program closes.
set -euo pipefail
cd "$(dirname "$0")"
for project in stubs/Installer stubs/ShopServer stubs/VpnService stubs/ShopPc 002_DraveVelApp; do
  dotnet build "$project" -v q -nologo -clp:ErrorsOnly
done

dotnet run --project stubs/ShopServer --no-build -- --urls http://localhost:8000 "$@" &
dotnet run --project stubs/VpnService --no-build &
dotnet run --project stubs/ShopPc --no-build -- --server http://localhost:8000 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
for _ in $(seq 50); do curl -s -o /dev/null localhost:8000/api/app/version && break; sleep 0.2; done

mono 002_DraveVelApp/bin/Debug/net48/DraveVel.App.exe
