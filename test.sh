#!/usr/bin/env bash
# Installs what is missing (FFmpeg 7.1, as root), then builds the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
bash scripts/install-ffmpeg.sh
dotnet build TelreRex.Exporter.slnx
log=$(mktemp)
set +e
dotnet test TelreRex.Exporter.slnx --no-build 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
set -e
# The plain closing line: N passed, N failed.
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{s += $2} END {print s + 0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{s += $2} END {print s + 0}')
rm -f "$log"
echo "$passed passed, $failed failed"
exit "$status"
