#!/usr/bin/env bash
# Starts the stand-in of the home server's console with the add-in's tab, under Xvfb (or on
# $DISPLAY when XVFB=no), with the same registry folder as the service and the netsh stand-in
# on the PATH. Firewall rules asked for are recorded in ${TMPDIR:-/tmp}/netsh.log.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.tivopublisher/registry}"
export PATH="$here/stubs/netsh/bin/Debug/net48:$PATH"
console="$here/stubs/HomeServerConsole/bin/Debug/net48/HomeServerConsole.exe"
if [ "${XVFB:-yes}" = no ]; then exec mono "$console"; fi
exec xvfb-run -a mono "$console"
