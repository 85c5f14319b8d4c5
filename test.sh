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

# The example end to end: a file with video, audio and subtitles exported to fMP4, transcoded, then copied.
sample=$(mktemp -d)
printf '1\n00:00:00,500 --> 00:00:01,500\nTelreRex\n' > "$sample/in.srt"
ffmpeg -v error -f lavfi -i testsrc=size=320x240:rate=25:duration=2 -f lavfi -i sine=frequency=440:duration=2 -i "$sample/in.srt" \
  -c:v libx264 -c:a aac -c:s mov_text "$sample/in.mp4"
if dotnet run --project example --no-build -- "$sample/in.mp4" "$sample/out" --text TelreRex \
  && dotnet run --project example --no-build -- "$sample/in.mp4" "$sample/copy" --copy \
  && ffmpeg -v error -xerror -i "$sample/out/part-1.mp4" -i "$sample/copy/part-1.mp4" -map 0 -map 1 -sn -c:v rawvideo -c:a pcm_s16le -f null -; then
  echo "example: exported and read back"
  example_failed=0
else
  echo "example: FAILED"
  example_failed=1
  status=1
fi
rm -rf "$sample"
# The plain closing line: N passed, N failed.
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk -v e=$((1 - example_failed)) '{s += $2} END {print s + e}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk -v e=$example_failed '{s += $2} END {print s + e}')
rm -f "$log"
echo "$passed passed, $failed failed"
exit "$status"
