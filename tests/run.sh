#!/usr/bin/env bash
# Builds the solution, starts the stand-ins (stubs/start.sh), runs the tests under Mono with the
# serial-line shim preloaded, and stops the stand-ins again. Extra arguments go to `dotnet test`.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Deodorization.sln -nologo -v q
eval "$(bash stubs/start.sh)"
trap 'bash stubs/start.sh stop' EXIT
out=$(mktemp)
status=0
LD_PRELOAD=$DEO_SHIM dotnet test tests/Deodorization.Tests --no-build -nologo "$@" | tee "$out" || status=$?
# The summary as one plain line: "N passed, N failed, N skipped".
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$out"
rm -f "$out"
exit $status
