#!/usr/bin/env bash
# Builds and installs FFmpeg 7.1 (the version FFmpeg.AutoGen 7.1.1 binds) into /usr/local from Debian trixie's source package.
# Run as root. Does nothing when /usr/local/lib/libavcodec.so.61 is already there.
set -euo pipefail
[ -e /usr/local/lib/libavcodec.so.61 ] && exit 0

export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends build-essential dpkg-dev xz-utils pkg-config nasm \
  libx264-dev libx265-dev libfreetype-dev libharfbuzz-dev libfontconfig-dev fonts-dejavu-core

# A deb-src entry for trixie, from the URIs and Signed-By of the machine's first Debian entry.
sources=/etc/apt/sources.list.d/debian.sources
uris=$(awk '/^URIs:/ {print $2; exit}' "$sources")
keyring=$(awk '/^Signed-By:/ {print $2; exit}' "$sources")
cat > /etc/apt/sources.list.d/trixie-src.sources <<SRC
Types: deb-src
URIs: $uris
Suites: trixie
Components: main
Signed-By: $keyring
SRC
apt-get update

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
apt-get source --download-only ffmpeg/trixie
tar xf ffmpeg_7.1.*.orig.tar.xz
cd ffmpeg-7.1*/

./configure --prefix=/usr/local --enable-shared --disable-static --disable-doc --disable-ffplay --disable-ffprobe \
 --enable-gpl --enable-libx264 --enable-libx265 --enable-libfreetype --enable-libharfbuzz --enable-libfontconfig \
 --disable-everything \
 --enable-decoder=h264,hevc,mjpeg,mpeg4,vp8,vp9,aac,mp3,pcm_mulaw,pcm_alaw,pcm_s16le,adpcm_g726,adpcm_g722,gsm,g729,rawvideo,subrip,movtext,wrapped_avframe \
 --enable-encoder=libx264,libx265,mjpeg,aac,pcm_mulaw,pcm_alaw,pcm_s16le,adpcm_g726,rawvideo,movtext \
 --enable-parser=h264,hevc,mjpeg,aac,mpegaudio \
 --enable-demuxer=mov,h264,hevc,mjpeg,matroska,wav,aac,mp3,srt \
 --enable-muxer=mp4,mov,h264,hevc,matroska,wav,null,mjpeg,rawvideo \
 --enable-filter=buffer,buffersink,abuffer,abuffersink,overlay,format,scale,drawtext,color,testsrc,sine,aresample,aformat,anull,null,pad \
 --enable-protocol=file,pipe --enable-indev=lavfi --enable-bsf=h264_mp4toannexb,hevc_mp4toannexb
make -j"$(nproc)"
make install
ldconfig
