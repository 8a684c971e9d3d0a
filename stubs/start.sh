#!/bin/bash
# Starts SolteBex as a user would here, with the stand-ins in place of what it needs from Windows and the
# network: builds it, starts the stand-in servers (stubs/servers.sh), and runs it under Mono, in Xvfb when
# there is no display. The addresses given are passed on.
set -e
top="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$top/SolteBex/SolteBex.csproj" -nologo -v q
bash "$top/stubs/servers.sh"
exe="$top/SolteBex/bin/Debug/net48/SolteBex.exe"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a mono "$exe" "$@"; else exec mono "$exe" "$@"; fi
