#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests inside the private network namespace
# (stubs/netns.sh: loopback and a veth pair, no route out) on a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/CalsaLor.Tests
exec stubs/netns.sh env PATH="$PWD/stubs/bin:$PATH" xvfb-run -a -s "-screen 0 1920x1080x24" \
  dotnet test tests/CalsaLor.Tests --no-build --blame-hang-timeout 5m --blame-hang-dump-type none "$@"
