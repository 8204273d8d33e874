#!/usr/bin/env bash
# Builds RenvoRio if needed and starts it under Mono with the given arguments,
# e.g. ./run.sh -jprofile script.ijs; under xvfb-run -a where there is no DISPLAY.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/RenvoRio.csproj" -nologo -v q >/dev/null || dotnet build "$here/RenvoRio.csproj" -nologo -v q
exe="$here/bin/Debug/net48/RenvoRio.exe"
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; fi
exec xvfb-run -a mono "$exe" "$@"
