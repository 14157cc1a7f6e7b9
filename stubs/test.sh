#!/usr/bin/env bash
# Builds everything (stand-ins, solution) and runs the tests under Mono: once as a 64-bit process,
# once as a 32-bit one for the tests marked Arch=x86 (values the code caches at type load).
set -uo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$root"
bash stubs/build.sh || exit 1
dotnet build Solution.sln -nologo -v q || exit 1
log="$(mktemp)"
run() {
    ( export PROCESSOR_ARCHITECTURE="$1"; source stubs/env.sh
      xvfb-run -a dotnet test tests/Tests.csproj --no-build --filter "$2" ) 2>&1 | tee -a "$log"
    return "${PIPESTATUS[0]}"
}
rc=0
run AMD64 'Arch!=x86' || rc=1
run x86 'Arch=x86' || rc=1
passed=$(grep -o 'Passed: *[0-9]*' "$log" | awk '{s+=$2} END {print s+0}')
failed=$(grep -o 'Failed: *[0-9]*' "$log" | awk '{s+=$2} END {print s+0}')
rm -f "$log"
echo "$passed passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
