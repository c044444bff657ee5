#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono with a virtual display; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BlackBox.slnx -c Release
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
result=0
log=$(mktemp)
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/BlackBox.Tests/bin/Release/net48/BlackBox.Tests.dll -parallel none -noshadow | tee "$log" || result=$?
awk '/Total: / { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) } }
     END { printf "%d passed, %d failed\n", t - f - e, f + e }' "$log"
exit $result
