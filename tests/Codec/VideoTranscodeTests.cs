/*
 * Runs VideoTranscode on H.264, MJPEG and 4:4:4 inputs and decodes its H.264 output with the
 * ffmpeg command. The tests check frame counts, the tiled watermark, an encoder restart on a size
 * change and the errors raised. TranscodeAsync takes the encoder's extradata from OutputParameters
 * before the block runs. Decode then puts that extradata ahead of the packet payloads, so the raw
 * stream decodes from its start.
 */
using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.MediaTranscoder;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;
using static TelreRex.Exporter.Tests.Codec.Media;

namespace TelreRex.Exporter.Tests.Codec;

public class VideoTranscodeTests
{
    private static async Task<(List<MediaPacket> Packets, byte[] Extradata)> TranscodeAsync(List<MediaPacket> input, AVCodecID codec, string text,
        AVPixelFormat format = AVPixelFormat.AV_PIX_FMT_YUV420P)
    {
        // Only the pixel format is changed on the source; the size stays 320x240, even for inputs
        // that change size.
        var source = Source(codec) with { Frame = new FrameParameter(320, 240, format) };
        using var transcode = new VideoTranscode(Logs, source, AVCodecID.AV_CODEC_ID_H264, text);
        var extradata = transcode.OutputParameters.Extradata;
        return (await TransformAsync(transcode, input, AVMediaType.AVMEDIA_TYPE_VIDEO), extradata);
    }

    private static List<byte[]> Decode(byte[] extradata, IEnumerable<MediaPacket> packets, int width, int height) =>
        DecodeLuma([.. extradata, .. packets.SelectMany(Bytes)], "h264", width, height);

    [Fact]
    public async Task TranscodesH264WithTheTiledWatermark()
    {
        var units = AccessUnits(H264("320x240", 2));
        var (marked, extradata) = await TranscodeAsync(VideoPackets(units, CodecType.H264, isKey: IsH264Idr), AVCodecID.AV_CODEC_ID_H264, "TelreRex");
        // The same input with empty text gives frames to compare against, so any difference shows
        // where text was drawn.
        var (plain, plainExtradata) = await TranscodeAsync(VideoPackets(units, CodecType.H264, isKey: IsH264Idr), AVCodecID.AV_CODEC_ID_H264, "");

        Assert.All(marked, p => Assert.Equal(CodecType.H264, p.VideoCodecType));
        Assert.True(marked[0].IsKeyPacket);
        // Sorted because the encoder outputs in decode order; the 50 presentation times must match
        // the input's exactly.
        Assert.Equal(Enumerable.Range(0, 50).Select(i => i * FrameTicks), marked.Select(p => p.Timestamp).Order());

        var frames = Decode(extradata, marked, 320, 240);
        var plainFrames = Decode(plainExtradata, plain, 320, 240);
        Assert.Equal(50, frames.Count);
        Assert.All(frames, f => Assert.Equal(320 * 240, f.Length));

        // The text stands at the centre of each of the 5 x 3 tiles; the tiles' corners, and their edges beside the text, are left alone.
        double Difference(int x, int y, int halfWidth = 12) => Enumerable.Range(-4, 9).SelectMany(dy => Enumerable.Range(-halfWidth, 2 * halfWidth + 1).Select(dx => (dx, dy)))
            .Average(d => Math.Abs(frames[10][(y + d.dy) * 320 + x + d.dx] - plainFrames[10][(y + d.dy) * 320 + x + d.dx]));
        // Difference averages the absolute luma differences in frame 10 over 9 rows and 2 *
        // halfWidth + 1 columns centred on (x, y). Tiles are 64 x 80 on a 320 x 240 frame. Tile
        // (2, 1) is probed at its centre (160, 120), near its corner at (142, 86), and at its
        // edges x = 131 and 188 with a 7-pixel window.
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 5; column++)
            {
                Assert.True(Difference(column * 64 + 32, row * 80 + 40) > 10, $"no watermark in tile {column},{row}");
                Assert.True(Difference(column * 64 + 14, row * 80 + 6) < 3, $"watermark at the corner of tile {column},{row}");
                Assert.True(Difference(column * 64 + 3, row * 80 + 40, 3) < 3 && Difference(column * 64 + 60, row * 80 + 40, 3) < 3,
                    $"watermark at the edges of tile {column},{row}");
            }
        }
    }

    [Fact]
    public async Task ReopensTheEncoderWhenTheSourceSizeChanges()
    {
        // One second at 320x240, then one second at 160x120.
        var units = AccessUnits(H264("320x240", 1)).Concat(AccessUnits(H264("160x120", 1))).ToList();

        var (packets, _) = await TranscodeAsync(VideoPackets(units, CodecType.H264, isKey: IsH264Idr), AVCodecID.AV_CODEC_ID_H264, "TelreRex");

        var restart = Assert.Single(packets, p => p.StreamRestart != null);
        Assert.Equal((160, 120), (restart.StreamRestart!.Width, restart.StreamRestart.Height));
        var after = packets.SkipWhile(p => p != restart).ToList();
        // From the restart on, the output decodes alone with the restart's extradata.
        var frames = Decode(restart.StreamRestart.Extradata, after, 160, 120);
        Assert.Equal(25, frames.Count);
        // The 25 packets before the restart are the first second's.
        Assert.Equal(25, packets.Count - after.Count);
    }

    [Fact]
    public async Task TranscodesMjpegToH264()
    {
        var (packets, extradata) = await TranscodeAsync(VideoPackets(Jpegs("320x240"), CodecType.MJPEG), AVCodecID.AV_CODEC_ID_MJPEG, "TelreRex");

        Assert.Equal(25, Decode(extradata, packets, 320, 240).Count);
    }

    [Fact]
    public async Task EncodesA444SourceInItsOwnFormat()
    {
        // 0.4 s at 25 fps is 10 frames, coded as 4:4:4.
        var units = AccessUnits(Make("h264", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=0.4", "-c:v", "libx264", "-bf", "0",
            "-x264-params", "aud=1", "-pix_fmt", "yuv444p", "-f", "h264"));

        var (packets, extradata) = await TranscodeAsync(VideoPackets(units, CodecType.H264, isKey: IsH264Idr), AVCodecID.AV_CODEC_ID_H264, "TelreRex",
            AVPixelFormat.AV_PIX_FMT_YUV444P);

        Assert.Equal(10, Decode(extradata, packets, 320, 240).Count);
    }

    [Fact]
    public async Task APacketOfACodecWithNoDecoderEndsTheBlock()
    {
        // H.264 data labelled as Huffyuv.
        var packets = VideoPackets(AccessUnits(H264("320x240", 0.2)), CodecType.Huffyuv);
        using var transcode = new VideoTranscode(Logs, Source(AVCodecID.AV_CODEC_ID_H264), AVCodecID.AV_CODEC_ID_H264, "TelreRex");

        var error = await Assert.ThrowsAsync<PipelineException>(() => TransformAsync(transcode, packets, AVMediaType.AVMEDIA_TYPE_VIDEO));

        var root = Assert.Single(error.Errors, e => e.IsRootCause);
        Assert.Equal("VideoDecoder", root.BlockName);
        Assert.Equal(PipelineErrorCode.DecodingFailed, root.Code);
        Assert.Contains("no FFmpeg decoder", root.Message);
    }

    [Fact]
    public void AnFFmpegErrorWithoutAMessageStillSaysWhatFailed()
    {
        // AVERROR(EINVAL) is a negative code, so ThrowIfError throws, and the message must carry
        // FFmpeg's text for that code.
        var error = Assert.Throws<FFmpegException>(() => ffmpeg.AVERROR(ffmpeg.EINVAL).ThrowIfError());

        Assert.Contains("Invalid argument", error.Message);
    }
}
