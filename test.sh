#!/usr/bin/env bash
# Builds the solution and runs every test; the last line reads "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
command -v dotnet >/dev/null || { echo "The .NET 10 SDK (dotnet) is required." >&2; exit 1; }
# .NET puts LocalApplicationData in ~/.local/share only when that folder exists.
mkdir -p "$HOME/.local/share"
# Open Local Data and Diagnostics ask xdg-open to open a folder; a machine without one gets the stand-in.
command -v xdg-open >/dev/null || export PATH="$PWD/stubs/bin:$PATH"
dotnet build PelleTia.sln -v quiet -nologo
# The tests of the server jobs talk to the website stand-in.
. stubs/website/serve.sh
log=$(mktemp)
status=0
dotnet test PelleTia.sln --no-build 2>&1 | tee "$log" || status=$?
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{ n += $2 } END { print n + 0 }')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{ n += $2 } END { print n + 0 }')
rm -f "$log"
[ "$status" -eq 0 ] || [ "$failed" -gt 0 ] || failed=1
echo "$passed passed, $failed failed"
exit "$status"
