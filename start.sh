#!/usr/bin/env bash
# Builds and starts the PelleTia desktop companion with the stand-ins from stubs/.
set -euo pipefail
cd "$(dirname "$0")"
as_root() { if [ "$(id -u)" -eq 0 ]; then "$@"; else sudo "$@"; fi; }
# .NET puts LocalApplicationData in ~/.local/share only when that folder exists; else data lands in ./PelleTia.
mkdir -p "$HOME/.local/share"
# Open Local Data and Diagnostics ask xdg-open to open a folder; a machine without one gets the stand-in.
command -v xdg-open >/dev/null || export PATH="$PWD/stubs/bin:$PATH"
# The website stand-in runs while the desktop runs.
. stubs/website/serve.sh
dotnet build src/PelleTia.Desktop/PelleTia.Desktop.csproj -v quiet -nologo
app=src/PelleTia.Desktop/bin/Debug/net10.0/PelleTia.Desktop
if [ -z "${DISPLAY:-}" ]; then
  command -v xvfb-run >/dev/null || { as_root apt-get update -q && as_root apt-get install -y -q xvfb xauth; }
  xvfb-run -a "$app"
else
  "$app"
fi
