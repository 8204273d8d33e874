#!/usr/bin/env bash
# Builds RenvoRio and its tests, runs every test under Mono inside xvfb-run, and ends with
# the line "N passed, N failed"; exits non-zero on any failure.
set -u
here=$(cd "$(dirname "$0")" && pwd)
build=$(dotnet build "$here/tests/RenvoRio.Tests.csproj" -nologo -v q 2>&1) || { echo "$build"; echo "0 passed, 1 failed"; exit 1; }
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
xvfb-run -a mono "$runner" "$here/tests/bin/Debug/net48/RenvoRio.Tests.dll" -parallel none -noshadow 2>&1 | tee "$log"
summary=$(grep -E "Total: [0-9]+" "$log" | tail -1)
rm -f "$log"
num() { echo "$summary" | sed -nE "s/.*$1: ([0-9]+).*/\1/p"; }
total=$(num Total); failed=$(num Failed); errors=$(num Errors); skipped=$(num Skipped)
if [ -z "$total" ]; then echo "0 passed, 1 failed"; exit 1; fi
bad=$((failed + errors))
echo "$((total - failed - skipped)) passed, $bad failed"
[ "$bad" -eq 0 ] && [ "$total" -gt 0 ]
