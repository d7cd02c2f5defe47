#!/usr/bin/env bash
# Builds every part and runs all tests under Mono. Usage: bash test.sh [xunit.console options]
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Maw.sln -nologo -v:q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" tests/Maw.Tests/bin/Debug/net48/Maw.Tests.dll -noappdomain -parallel none "$@" | tee /tmp/maw-tests.log
status=${PIPESTATUS[0]}
set -e
# The plain closing line: N passed, N failed.
grep -E "^\s*=== TEST EXECUTION SUMMARY|Total: " /tmp/maw-tests.log | tail -1 | \
  sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' | \
  awk 'NF==4 { printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
exit $status
