#!/usr/bin/env bash
# Builds the service and the tests, starts the service with its stand-ins (start.sh), runs the xunit tests
# under Mono against it, stops what it started. Extra arguments go to the xunit console runner.
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export MONO_IOMAP=all
rm -rf .run/sqldata
if ! ./start.sh; then tail -n 30 .run/*.log; ./start.sh stop; exit 1; fi
trap './start.sh stop' EXIT
dotnet build -nologo -v q tests/DorreNor.Tests/DorreNor.Tests.csproj || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/DorreNor.Tests/bin/DorreNor.Tests.dll \
  -noshadow -parallel none "$@" | tee .run/xunit.out
rc=${PIPESTATUS[0]}
read -r total errors failed skipped < <(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' .run/xunit.out \
  | tail -n 1 | tr -cs '0-9' ' ')
echo "$(( ${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0} )) passed, $(( ${errors:-0} + ${failed:-0} )) failed, ${skipped:-0} skipped"
exit $rc
