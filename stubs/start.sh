#!/usr/bin/env bash
# Starts Kiosk Bridge on http://127.0.0.1:9100 on Linux with its stand-ins: the CUPS printer queues
# (printers.sh), the back office on 127.0.0.1:9201, the Sepehr bridge service on 127.0.0.1:9202, and
# schtasks.exe on PATH. Stand-ins record what they did under $STUB_RECORD_DIR. Ctrl+C stops everything.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/printers.sh
dotnet build KioskBridge.slnx -nologo -v q

export STUB_RECORD_DIR="${STUB_RECORD_DIR:-/tmp/kiosk-stubs}"
export KIOSK_API_BASE="${KIOSK_API_BASE:-http://127.0.0.1:9201}"
export SEPEHR_BRIDGE_URL="${SEPEHR_BRIDGE_URL:-http://127.0.0.1:9202}"
export PATH="$PWD/stubs/bin:$PATH"

trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/BackOffice/bin/Debug/net10.0/BackOffice.dll --urls "$KIOSK_API_BASE" &
dotnet stubs/SepehrBridge/bin/Debug/net10.0/SepehrBridge.dll --urls "$SEPEHR_BRIDGE_URL" &
dotnet src/bin/Debug/net10.0/Kiosk.Bridge.dll
