#!/usr/bin/env bash
# Starts the program here as users start it (Program.Main), with the stand-ins from stubs/: the
# native ole32/user32 on the loader path, the output device of AURIDOSE_DEVICE (default: the sample
# device.ini), the vendor server on this machine, and the Run key that Windows always has.
# Arguments go to the program (--mise-a-jour, --test-plantage). To offer an update, set
# AURIDOSE_UPDATE_FILE and AURIDOSE_UPDATE_VERSION (and AURIDOSE_UPDATE_NOTES).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${AURIDOSE_PORT:-8731}
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
update=()
[ -n "${AURIDOSE_UPDATE_FILE:-}" ] && update=("$AURIDOSE_UPDATE_FILE" "$AURIDOSE_UPDATE_VERSION" "${AURIDOSE_UPDATE_NOTES:-}")
mono "$here/VendorServer/bin/Debug/net48/VendorServer.exe" "$port" "${TMPDIR:-/tmp}/auridose-vendor/rapports" "${update[@]}" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
export AURIDOSE_LICENCE_API=http://127.0.0.1:$port/
export AURIDOSE_DEVICE=${AURIDOSE_DEVICE:-$here/device.ini}
export LD_LIBRARY_PATH=$here${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
mono "$here/../bin/Debug/net48/LanleNia.exe" "$@"
