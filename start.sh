#!/usr/bin/env bash
# Builds and starts the camera wall inside the private network namespace (stubs/netns.sh), on the
# display it is given, or on a virtual one (Xvfb) where there is none.
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build src
run=(env PATH="$PWD/stubs/bin:$PATH" mono src/bin/Debug/net48/CalsaLor.exe)
if [ -n "${DISPLAY:-}" ]; then exec stubs/netns.sh "${run[@]}"; fi
exec stubs/netns.sh xvfb-run -a -s "-screen 0 1920x1080x24" "${run[@]}"
