#!/usr/bin/env bash
# Builds every part and runs all tests under Mono. Usage: bash test.sh [xunit.console options]
set -euo pipefail
cd "$(dirname "$0")"
# WinForms tests need a display: start a private virtual one when there is none, and stop it at the end.
if [ -z "${DISPLAY:-}" ]; then
  displayfile=$(mktemp)
  Xvfb -displayfd 1 -screen 0 1280x1024x24 -nolisten tcp >"$displayfile" 2>/dev/null &
  trap "kill $!" EXIT
  for _ in $(seq 100); do [ -s "$displayfile" ] && break; sleep 0.1; done
  export DISPLAY=:$(head -1 "$displayfile")
fi
dotnet build Maw.sln -nologo -v:q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
set +e
timeout 2400 mono "$runner" tests/Maw.Tests/bin/Debug/net48/Maw.Tests.dll -noappdomain -parallel none "$@" | tee "$log"
status=${PIPESTATUS[0]}
set -e
# The plain closing line: N passed, N failed.
grep -a -E "Total: " "$log" | tail -1 | \
  sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' | \
  awk 'NF==4 { printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
exit $status
