#!/usr/bin/env bash
# Builds the solution, starts the stand-ins (stubs/start.sh), runs the tests under Mono with the
# serial-line shim preloaded, and stops the stand-ins again. Extra arguments go to `dotnet test`.
set -eu
cd "$(dirname "$0")/.."
dotnet build Deodorization.sln -nologo -v q
eval "$(bash stubs/start.sh)"
trap 'bash stubs/start.sh stop' EXIT
LD_PRELOAD=$DEO_SHIM dotnet test tests/Deodorization.Tests --no-build -nologo "$@"
