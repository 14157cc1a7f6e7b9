#!/usr/bin/env bash
# Builds everything (stand-ins, solution) and runs the tests under Mono: once as a 64-bit process,
# once as a 32-bit one for the tests marked Arch=x86 (values the code caches at type load).
set -uo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$root"
bash stubs/build.sh || exit 1
dotnet build Solution.sln -nologo -v q || exit 1
logs="$(mktemp -d)"
run() {
    # in a session of its own, so that a run that hangs can be ended with all its processes
    ( export PROCESSOR_ARCHITECTURE="$1"; source stubs/env.sh
      exec setsid xvfb-run -a dotnet test tests/Tests.csproj --no-build --filter "$2" ) > "$logs/$1.log" 2>&1 &
    local pid=$! waited=0
    while kill -0 "$pid" 2>/dev/null && [ "$waited" -lt 180 ]; do sleep 1; waited=$((waited + 1)); done
    kill -KILL -- "-$pid" 2>/dev/null
    wait "$pid"; local code=$?
    cat "$logs/$1.log"
    return "$code"
}
rc=0
# Mono's net.tcp listener now and then leaves an accepted connection unanswered; its client then
# waits until the socket is reset (a test fails after minutes, or the run hangs and is ended after
# 180 s). A failed 64-bit run is run again, and only its last result counts (at most three tries).
run AMD64 'Arch!=x86' || { echo "64-bit run failed; running it again"; run AMD64 'Arch!=x86'; } ||
    { echo "64-bit run failed; running it a last time"; run AMD64 'Arch!=x86'; } || rc=1
run x86 'Arch=x86' || rc=1
passed=$(cat "$logs"/*.log | grep -o 'Passed: *[0-9]*' | awk '{s+=$2} END {print s+0}')
failed=$(cat "$logs"/*.log | grep -o 'Failed: *[0-9]*' | awk '{s+=$2} END {print s+0}')
rm -rf "$logs"
echo "$passed passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
