/*
 * Runs H.264, HEVC, JPEG, AAC and subtitle packets through the fragmented MP4 muxer into in-memory
 * upload sessions, then reads each finished file back. MemorySessions opens a new MemorySession
 * each time the muxer asks for the next part, so the session count shows how many files a stream
 * change produced. ReadBack first decodes the whole file with the ffmpeg command, failing on any
 * error. It then lists each stream's parameters and packets through libavformat. Video times come
 * back in a 90 kHz timescale, where one 25 fps frame lasts 3600.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.MediaMuxer;
using TelreRex.Exporter.Codec.MediaTranscoder;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;
using static TelreRex.Exporter.Tests.Codec.Media;

namespace TelreRex.Exporter.Tests.Codec;

public class Fmp4MuxerTests
{
    /// <summary>
    /// Keeps written bytes in memory; with refuseWrites every write throws. CompleteAsync returns
    /// the session itself as its result, so a test can compare it with the pipeline's
    /// SessionResult.
    /// </summary>
    private sealed class MemorySession(string location, bool refuseWrites) : IUploadSession, IUploadSessionResult
    {
        public MemoryStream Bytes { get; } = new();
        public bool Completed { get; private set; }
        public bool Aborted { get; private set; }
        public string? Location => location;
        public bool IsFinished => Completed || Aborted;

        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default) =>
            refuseWrites ? throw new InvalidOperationException("upload refused") : Bytes.WriteAsync(data, ct).AsTask();

        public Task<IUploadSessionResult> CompleteAsync(CancellationToken ct = default)
        {
            Completed = true;
            return Task.FromResult<IUploadSessionResult>(this);
        }

        public Task AbortAsync(CancellationToken ct = default)
        {
            Aborted = true;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Each OpenNextAsync appends a session named part-1, part-2 and so on. Current is the last one
    /// opened, or null before any.
    /// </summary>
    private sealed class MemorySessions(bool refuseWrites = false) : IUploadSessionProvider
    {
        public List<MemorySession> Sessions { get; } = [];
        public IUploadSession? Current => Sessions.LastOrDefault();
        public IReadOnlyList<string> Locations => Sessions.Select(s => s.Location!).ToList();

        public Task<IUploadSession> OpenNextAsync(CancellationToken ct = default)
        {
            Sessions.Add(new MemorySession($"part-{Sessions.Count + 1}", refuseWrites));
            return Task.FromResult<IUploadSession>(Sessions[^1]);
        }

        public Task AbortCurrentAsync() => Current?.AbortAsync() ?? Task.CompletedTask;
    }

    // What FFmpeg's mov demuxer (libavformat) reads of a stream: its parameters and its packets (dts, pts, duration, size).
    private sealed record StreamReadBack(AVMediaType Type, AVCodecID Codec, string Size, int SampleRate, List<long[]> Packets);

    private static unsafe List<StreamReadBack> ReadBack(MemorySession session)
    {
        // Only a session that was completed and not aborted holds a whole file to read.
        Assert.True(session.Completed && !session.Aborted);
        var file = TempFile("mp4");
        File.WriteAllBytes(file, session.Bytes.ToArray());
        // With -xerror, ffmpeg stops on the first decoding error, and Run asserts its exit code,
        // so a file that demuxes but does not decode fails here; -sn leaves out the subtitle
        // stream.
        Run("-xerror", "-i", file, "-sn", "-c:v", "rawvideo", "-c:a", "pcm_s16le", "-f", "null", "-");

        AVFormatContext* format = null;
        Assert.Equal(0, ffmpeg.avformat_open_input(&format, file, null, null));
        ffmpeg.avformat_find_stream_info(format, null);
        var streams = new List<StreamReadBack>();
        // Streams are added in index order, so packet->stream_index below selects the matching
        // entry.
        for (int i = 0; i < format->nb_streams; i++)
        {
            var parameters = format->streams[i]->codecpar;
            streams.Add(new(parameters->codec_type, parameters->codec_id, $"{parameters->width}x{parameters->height}", parameters->sample_rate, []));
        }

        var packet = ffmpeg.av_packet_alloc();
        while (ffmpeg.av_read_frame(format, packet) >= 0)
        {
            streams[packet->stream_index].Packets.Add([packet->dts, packet->pts, packet->duration, packet->size]);
            // Each packet is unreferenced before the next av_read_frame fills it again.
            ffmpeg.av_packet_unref(packet);
        }

        ffmpeg.av_packet_free(&packet);
        ffmpeg.avformat_close_input(&format);
        File.Delete(file);
        return streams;
    }

    private static StreamReadBack Video(MemorySession session) => ReadBack(session).First(s => s.Type == AVMediaType.AVMEDIA_TYPE_VIDEO);

    /// <summary>
    /// A null videoOutput is passed to the factory as it is; Source gives the 320x240, 25 fps
    /// camera parameters from Media.
    /// </summary>
    private static PushBlockBase<MediaPacket> Muxer(MemorySessions sessions, AVCodecID codec, VideoStreamParameters? videoOutput, Fmp4AudioTrackParameters? audio = null) =>
        Fmp4MuxerEngineFactory.Create(Logs, videoOutput!, 100, sessions, Source(codec), TimeSpan.FromSeconds(2), Guid.NewGuid(), audio);

    private static async Task<MemorySessions> MuxVideoAsync(List<MediaPacket> packets, AVCodecID codec, VideoStreamParameters? videoOutput = null)
    {
        var sessions = new MemorySessions();
        // Only a video flush follows the packets.
        using var pipeline = new Pipeline().Connect(new PacketSource(packets, [AVMediaType.AVMEDIA_TYPE_VIDEO]), Muxer(sessions, codec, videoOutput));
        await pipeline.RunAsync(CancellationToken.None);
        return sessions;
    }

    [Fact]
    public async Task MuxesVideoAudioAndSubtitlesIntoOneSession()
    {
        // Two seconds at 25 fps: 50 access units.
        var units = AccessUnits(H264("320x240", 2));
        var packets = VideoPackets(units, CodecType.H264, isKey: IsH264Idr);
        // Two seconds of mu-law in 20 ms packets, timed from zero but placed after all the video.
        packets.AddRange(AudioTranscodeTests.Tone("pcm_mulaw", CodecType.MuLaw, 8000, 1, 0, 2));
        // A mov_text sample holds a 2-byte big-endian length of 5 and then the 5 text bytes, 7 in
        // all. It starts at 0.5 s and lasts one second.
        packets.Insert(10, Packet([0, 5, .. "hello"u8.ToArray()], AVMediaType.AVMEDIA_TYPE_SUBTITLE, TimeSpan.TicksPerSecond / 2, TimeSpan.TicksPerSecond));
        // Index 30 already counts the subtitle inserted at 10.
        packets.Insert(30, Packet([0, 5, .. "hello"u8.ToArray()], AVMediaType.AVMEDIA_TYPE_SUBTITLE, TimeSpan.TicksPerSecond * 3 / 2, TimeSpan.TicksPerSecond));

        var sessions = new MemorySessions();
        var audio = new AudioTranscode(NullLogger.Instance, 16000);
        var muxer = Muxer(sessions, AVCodecID.AV_CODEC_ID_H264, new VideoStreamParameters(AVCodecID.AV_CODEC_ID_H264, 320, 240, H264Headers(units[0])),
            new Fmp4AudioTrackParameters(16000, 1));
        var source = new PacketSource(packets, [AVMediaType.AVMEDIA_TYPE_AUDIO, AVMediaType.AVMEDIA_TYPE_VIDEO]);
        // Only audio packets reach the transcoder; the muxer takes both the source's output and
        // the transcoder's AAC.
        using var pipeline = new Pipeline()
            .Connect(source, audio, p => p.MediaType == AVMediaType.AVMEDIA_TYPE_AUDIO)
            .Connect(source, muxer)
            .Connect(audio, muxer);
        await pipeline.RunAsync(CancellationToken.None);

        var session = Assert.Single(sessions.Sessions);
        Assert.Same(session, pipeline.SessionResult);
        Assert.Equal(100, pipeline.Progress);
        var streams = ReadBack(session);
        var video = streams[0];
        Assert.Equal((AVCodecID.AV_CODEC_ID_H264, "320x240"), (video.Codec, video.Size));
        // 3600 = 90,000 / 25, one frame at 90 kHz.
        Assert.Equal(50, video.Packets.Count);
        Assert.All(video.Packets, p => Assert.Equal(3600, p[2]));
        var aac = streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_AUDIO);
        Assert.Equal((AVCodecID.AV_CODEC_ID_AAC, 16000), (aac.Codec, aac.SampleRate));
        // Two seconds at the 16 kHz AAC timescale is 32,000; the upper bound allows about 0.125 s
        // more.
        Assert.InRange(aac.Packets.Sum(p => p[2]), 32000, 34000);
        var text = streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_SUBTITLE);
        Assert.Equal(AVCodecID.AV_CODEC_ID_MOV_TEXT, text.Codec);
        // FFmpeg reads no duration for mov_text: the second sample's dts shows the first one's.
        Assert.Equal([[0, 0, 0, 7], [90000, 90000, 0, 7]], text.Packets);
    }

    [Fact]
    public async Task KeepsThePresentationTimesOfTranscodedBFrames()
    {
        var sessions = new MemorySessions();
        // The transcoder re-encodes the H.264 with a watermark text. Its OutputParameters give the
        // muxer the encoder's stream parameters.
        var transcode = new VideoTranscode(Logs, Source(AVCodecID.AV_CODEC_ID_H264), AVCodecID.AV_CODEC_ID_H264, "TelreRex");
        var source = new PacketSource(VideoPackets(AccessUnits(H264("320x240", 2)), CodecType.H264, isKey: IsH264Idr), [AVMediaType.AVMEDIA_TYPE_VIDEO]);
        using var pipeline = new Pipeline().Connect(source, transcode).Connect(transcode, Muxer(sessions, AVCodecID.AV_CODEC_ID_H264, transcode.OutputParameters));
        await pipeline.RunAsync(CancellationToken.None);

        // Every picture once, one frame apart (90 kHz), the last one included.
        var pts = Video(Assert.Single(sessions.Sessions)).Packets.Select(p => p[1]).Order().ToList();
        // Sorted, because read-back packets come in decode order, where presentation times need
        // not rise; 50 times each 3600 apart show that no frame is lost or doubled.
        Assert.Equal(50, pts.Count);
        Assert.All(pts.Zip(pts.Skip(1)), p => Assert.Equal(3600, p.Second - p.First));
    }

    [Fact]
    public async Task StartsANewFileWhenThePassedThroughH264StreamChanges()
    {
        // 2 s at 320x240, then 1 s at 160x120, each picture in 4 slices; MuxVideoAsync passes no
        // video parameters here.
        var units = AccessUnits(H264("320x240", 2, "-slices", "4")).Concat(AccessUnits(H264("160x120", 1, "-slices", "4"))).ToList();

        var sessions = await MuxVideoAsync(VideoPackets(units, CodecType.H264, isKey: IsH264Idr), AVCodecID.AV_CODEC_ID_H264);

        // One sample a picture of 4 slices, over the input's duration (90 kHz).
        Assert.Equal(2, sessions.Sessions.Count);
        var (first, second) = (Video(sessions.Sessions[0]), Video(sessions.Sessions[1]));
        // 180,000 = 50 * 3600, the 2 s of input at 90 kHz; the second file's 90,000 is its 1 s.
        Assert.Equal(("320x240", 50, 180000), (first.Size, first.Packets.Count, first.Packets.Sum(p => p[2])));
        Assert.Equal(("160x120", 25, 90000), (second.Size, second.Packets.Count, second.Packets.Sum(p => p[2])));
    }

    [Fact]
    public async Task PassesHevcThrough()
    {
        // Delimiters let AccessUnits split the stream; x265 runs with no B-frames, a keyframe
        // every 25 frames and 4 slices a picture.
        var hevc = Make("hevc", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=1", "-c:v", "libx265",
            "-x265-params", "aud=1:bframes=0:keyint=25:slices=4:log-level=error", "-f", "hevc");
        // No isKey is given, so every packet is marked a key packet.
        var packets = VideoPackets(AccessUnits(hevc, hevc: true), CodecType.H265);

        var stream = Video(Assert.Single((await MuxVideoAsync(packets, AVCodecID.AV_CODEC_ID_HEVC)).Sessions));

        Assert.Equal((AVCodecID.AV_CODEC_ID_HEVC, "320x240", 25, 90000), (stream.Codec, stream.Size, stream.Packets.Count, stream.Packets.Sum(p => p[2])));
    }

    [Fact]
    public async Task StartsANewFileWhenTheJpegSizeChanges()
    {
        // Timestamps run on across both halves, 50 frames one apart.
        var packets = VideoPackets(Jpegs("320x240").Concat(Jpegs("160x120")), CodecType.MJPEG);

        var sessions = await MuxVideoAsync(packets, AVCodecID.AV_CODEC_ID_MJPEG);

        Assert.Equal(["320x240", "160x120"], sessions.Sessions.Select(s => Video(s).Size));
    }

    [Fact]
    public async Task RebuildsTheTracksOnAStreamRestart()
    {
        var first = AccessUnits(H264("320x240", 2));
        var second = AccessUnits(H264("160x120", 1));
        var packets = VideoPackets(first.Concat(second), CodecType.H264, isKey: IsH264Idr);
        // The first packet of the second stream carries the new parameters, built from its own
        // 160x120 headers.
        packets[first.Count].StreamRestart = new VideoStreamParameters(AVCodecID.AV_CODEC_ID_H264, 160, 120, H264Headers(second[0]));

        // The first stream's parameters are given to the muxer from the start.
        var sessions = await MuxVideoAsync(packets, AVCodecID.AV_CODEC_ID_H264, new VideoStreamParameters(AVCodecID.AV_CODEC_ID_H264, 320, 240, H264Headers(first[0])));

        Assert.Equal(["320x240", "160x120"], sessions.Sessions.Select(s => Video(s).Size));
    }

    [Fact]
    public async Task AFailingUploadEndsThePipelineAndAbortsTheSession()
    {
        var units = AccessUnits(H264("320x240", 2));
        var sessions = new MemorySessions(refuseWrites: true);
        using var pipeline = new Pipeline().Connect(new PacketSource(VideoPackets(units, CodecType.H264, isKey: IsH264Idr), [AVMediaType.AVMEDIA_TYPE_VIDEO]),
            Muxer(sessions, AVCodecID.AV_CODEC_ID_H264, new VideoStreamParameters(AVCodecID.AV_CODEC_ID_H264, 320, 240, H264Headers(units[0]))));

        var error = await Assert.ThrowsAsync<PipelineException>(() => pipeline.RunAsync(CancellationToken.None));

        var root = Assert.Single(error.Errors, e => e.IsRootCause);
        // The message of the write's exception reaches the root-cause error.
        Assert.Equal(("Fmp4Muxer", PipelineErrorCode.MuxingFailed, "upload refused"), (root.BlockName, root.Code, root.Message));
        var session = Assert.Single(sessions.Sessions);
        // The one session opened is aborted, not completed.
        Assert.True(session.Aborted);
        Assert.False(session.Completed);
    }
}
