#!/usr/bin/env bash
# Starts the publishing service here, as the service control manager would, under mono-service
# and Xvfb, with the settings of a run on this machine in a registry folder of its own
# (MONO_REGISTRY_PATH, default ~/.tivopublisher/registry). Stop it with:
#   kill $(cat /tmp/tivopublisher.lock)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.tivopublisher/registry}"
port="${1:-6103}"
reg() { mono "$here/stubs/reg/bin/Debug/net48/reg.exe" add 'HKLM\Software\evvabex.net\TivoPublisherForWHS' /v "$1" /d "$2" > /dev/null; }
reg local true
reg beaconAddress 127.0.0.1
reg port "$port"
reg ffmpeg.exe "$here/stubs/ffmpeg/bin/Debug/net48/ffmpeg.exe"
mono "$here/stubs/filetypes/bin/Debug/net48/filetypes.exe" > /dev/null
mkdir -p "$HOME/Music" "$HOME/Pictures" "$HOME/Videos"
cd "$here/002_TivoPublisherForWHS/bin/Debug/net48"
exec xvfb-run -a mono-service --no-daemon -l:/tmp/tivopublisher.lock TivoPublisherForWHS.exe
