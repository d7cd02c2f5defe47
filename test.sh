#!/usr/bin/env bash
# Builds every part and runs all tests under Mono. Usage: bash test.sh [xunit.console options]
set -euo pipefail
cd "$(dirname "$0")"
# WinForms tests need a display: start a virtual one when there is none, and stop it at the end.
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  if [ ! -e /tmp/.X99-lock ]; then
    Xvfb :99 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
    trap "kill $!" EXIT
  fi
fi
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
