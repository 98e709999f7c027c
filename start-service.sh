#!/usr/bin/env bash
# Starts the publishing service here, as the service control manager would, under mono-service
# and Xvfb, with the settings of a run on this machine in a registry folder of its own
# (MONO_REGISTRY_PATH, default ~/.tivopublisher/registry).
#   ./start-service.sh [port]            settings, registration, then the service
#   ./start-service.sh register [port]   settings and registration only (the console starts it)
# Stop it with:  kill $(cat ${TMPDIR:-/tmp}/tivopublisherforwhs.lock)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.tivopublisher/registry}"
only_register=false
if [ "${1:-}" = register ]; then only_register=true; shift; fi
port="${1:-6103}"
exe="$here/src/TivoPublisherForWHS/bin/Debug/net48/TivoPublisherForWHS.exe"
reg() { mono "$here/stubs/reg/bin/Debug/net48/reg.exe" add "$1" /v "$2" /d "$3" > /dev/null; }
product='HKLM\Software\evvabex.net\TivoPublisherForWHS'
reg "$product" local true
reg "$product" beaconAddress 127.0.0.1
reg "$product" port "$port"
reg "$product" ffmpeg.exe "$here/stubs/ffmpeg/bin/Debug/net48/ffmpeg.exe"
reg 'HKLM\SYSTEM\CurrentControlSet\Services\TivoPublisherForWHS' DisplayName "TiVo Publisher for WHS"
reg 'HKLM\SYSTEM\CurrentControlSet\Services\TivoPublisherForWHS' ImagePath "$exe"
mono "$here/stubs/filetypes/bin/Debug/net48/filetypes.exe" > /dev/null
mkdir -p "$HOME/Music" "$HOME/Pictures" "$HOME/Videos"
$only_register && exit 0
cd "$(dirname "$exe")"
exec xvfb-run -a mono-service --no-daemon -l:"${TMPDIR:-/tmp}/tivopublisherforwhs.lock" TivoPublisherForWHS.exe
