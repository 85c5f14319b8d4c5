/*
 * Builds fragmented MP4 segments that are each fully self-contained, with their own output buffer
 * and builder. CreateSegment creates a new output and builder, then registers a video track, a
 * tx3g subtitle track and, when audio parameters were given, an audio track. It wraps each track
 * in a TrackCtx that records the track ID, media type, codec type, timescale and nominal sample
 * duration. The video codec config bytes live in a settable property and are read on every
 * CreateSegment call, so later segments pick up replaced config without a new factory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TelreRex.Exporter.Codec.Models;
using FFmpeg.AutoGen;
using TelreRex.Exporter.Core;
using SharpMP4.Builders;
using SharpMP4.Tracks;

namespace TelreRex.Exporter.Codec.MediaMuxer;

internal sealed class Fmp4SegmentFactory
{
    /// <summary>
    /// Cap on buffered fragment duration, passed unchanged to every builder this factory creates.
    /// </summary>
    private readonly ulong _maxFragmentLengthInMs;
    private readonly Fmp4AudioTrackParameters? _audioOutput;

    /// <summary>
    /// 初始化 fMP4 分片工厂。
    /// </summary>
    /// <param name="videoExtradata">视频轨 codec config 字节（H.264 为 avcC，H.265 为 hvcC，MJPEG 为空）。</param>
    /// <param name="maxFragmentLengthInMs">fMP4 单分片最大缓存时长（毫秒），用于保护长流缓存。</param>
    /// <param name="audioOutput">目标音频 PCM 参数；为空表示不输出音频轨。</param>
    public Fmp4SegmentFactory(byte[] videoExtradata, ulong maxFragmentLengthInMs, Fmp4AudioTrackParameters? audioOutput)
    {
        // Not null-checked here; AddVideoTrack skips the priming step when this is null or empty.
        VideoExtradata = videoExtradata;
        // Values below 10 ms fall back to 2000 ms, e.g. 0 or 5 becomes 2000, while 10 is kept as
        // 10.
        _maxFragmentLengthInMs = maxFragmentLengthInMs < 10 ? 2000 : maxFragmentLengthInMs;
        _audioOutput = audioOutput;
    }

    /// <summary>
    /// 初始化或更新视频轨codec config 字节。用于后续的非IDR关键帧统一结束分片，而不是先删除再创建整个构建器
    /// </summary>
    public byte[] VideoExtradata { get; set; }


   

    /// <summary>
    /// 基于源流配置创建全新的 FMP4 媒体片段（Segment）。<br/>
    /// 在当前MediaMuxer中，每个Fmp4Segment对象都是一个完全自包含且独立初始化的媒体片段。
    /// </summary>
    /// <param name="sourceConfig">源视频配置</param>
    /// <param name="duration">初始预估的单个流持续时间（仅用于缓冲区容量的经验性预分配，不影响数据单次切片的准确性）</param>
    /// <returns>
    /// 返回新创建的、处于就绪状态的 <see cref="Fmp4Segment"/> 实例
    /// </returns>
    public Fmp4Segment CreateSegment(SourceParameter sourceConfig, TimeSpan duration)
    {
        var output = new FragmentedBlobOutput();
        // Zero or negative durations become 0; fractional milliseconds are truncated by the cast,
        // e.g. 1500.7 ms gives 1500.
        var maxDurationMs = duration > TimeSpan.Zero ? (ulong)duration.TotalMilliseconds : 0;
        var builder = new CustomFragmentedMp4Builder(output, _maxFragmentLengthInMs, maxDurationMs);

        // Tracks are added to the builder in this order (video, subtitle, then audio), which is
        // also the order of the list handed to the segment.
        var videoTrack = AddVideoTrack(builder, VideoExtradata, sourceConfig);
        var subtitleTrack = AddSubtitleTrack(builder, sourceConfig);
        var audioTrack = AddAudioTrack(builder, _audioOutput);

        // Two is only the initial capacity; the list grows to three entries when an audio track
        // exists.
        var tracks = new List<TrackCtx>(2) { videoTrack, subtitleTrack };
        if (audioTrack != null)
        {
            tracks.Add(audioTrack);
        }

        return new Fmp4Segment(builder, output, tracks);
    }


    /// <summary>
    /// 检查指定的视频编解码器 ID 是否受支持由底层 MP4 muxer 处理。
    /// </summary>
    /// <param name="codecId">视频编解码器 ID</param>
    /// <returns>
    /// 如果编解码器受支持则返回 <c>true</c>，
    ///  否则返回 <c>false</c>。
    /// </returns>
    public static bool IsVideoCodecSupported(AVCodecID codecId)
    {
        // Keep this list in step with the switch in AddVideoTrack, which throws
        // NotSupportedException for any codec it does not map.
        return codecId switch
        {
            AVCodecID.AV_CODEC_ID_MJPEG => true,
            AVCodecID.AV_CODEC_ID_H264 => true,
            AVCodecID.AV_CODEC_ID_HEVC => true,
            _ => false,
        };
    }

    /// <summary>
    /// 创建并注册一个视频轨到 fMP4 构建器。<br/>
    /// 根据源配置创建相应的视频轨（MJPEG/H264/H265 等），并将其添加到底层构建器中管理。
    /// </summary>
    /// <param name="builder">IMp4Builder 实例，用于底层轨道管理和数据处理</param>
    /// <param name="videoExtradata">视频流的extradata（avcc/hvcc 或类似的序列参数集），用于H264/H265等格式；MJPEG 与 demuxer 输出的原始bitstream无需配置。</param>
    /// <param name="sourceConfig">源视频配置，包含分辨率、帧率等信息</param>
    /// <returns>
    /// 包含完整轨道上下文信息的 <see cref="TrackCtx"/> 对象，包含轨道ID、媒体类型、编解码器类型等字段。
    /// </returns>
    private static TrackCtx AddVideoTrack(IMp4Builder builder, byte[] videoExtradata, SourceParameter sourceConfig)
    {
        const uint videoTrackTimescale = 90000;
        // A zero or negative source frame rate falls back to 25 fps.
        var videoFrameRate = sourceConfig.Fps > 0 ? sourceConfig.Fps : 25;
        // Frame duration in 90 kHz ticks, e.g. 25 fps gives 90000 / 25 = 3600 and 30 fps gives
        // 3000.
        var videoFrameDuration = (int)Math.Round(videoTrackTimescale / videoFrameRate);

        ITrack? videoTrackInterface = sourceConfig.VideoCodecId switch
        {
            AVCodecID.AV_CODEC_ID_H264 => new H264Track(videoTrackTimescale, videoFrameDuration),
            AVCodecID.AV_CODEC_ID_HEVC => new H265Track(videoTrackTimescale, videoFrameDuration),
            AVCodecID.AV_CODEC_ID_MJPEG => new MjpegTrack(
                sourceConfig.Frame.Width > 0 ? (ushort)sourceConfig.Frame.Width : (ushort)0,
                sourceConfig.Frame.Height > 0 ? (ushort)sourceConfig.Frame.Height : (ushort)0,
                videoTrackTimescale,
                videoFrameDuration),
            _ => null,
        };

        if (videoTrackInterface == null)
        {
            throw new NotSupportedException($"Video codec {sourceConfig.VideoCodecId} is not supported by the fMP4 muxer");
        }

        // Each NAL unit found in the extradata is fed through ProcessSample before the track is
        // registered and before the segment is returned, so the track sees the codec configuration
        // first; the outputs of those calls are discarded.
        if (videoExtradata != null && videoExtradata.Length > 0)
        {
            foreach (var nal in NalUnitReader.ExtractNalus(videoExtradata))
            {
                videoTrackInterface.ProcessSample(nal.ToArray(), out _, out _);
            }
        }

        builder.AddTrack(videoTrackInterface);

        return new TrackCtx
        {
            TrackId = videoTrackInterface.TrackID,
            MediaType = AVMediaType.AVMEDIA_TYPE_VIDEO,
            CodecType = FfmpegUtils.ToCodecType(sourceConfig.VideoCodecId),
            Timescale = Math.Max(1u, videoTrackInterface.Timescale),
            NominalSampleDuration = Math.Max(1, videoTrackInterface.DefaultSampleDuration),
            Track = videoTrackInterface,
        };
    }


    /// <summary>
    /// 创建并注册一个用于输出 PCM 16-bit 小端音频数据的音频轨到 fMP4 构建器。
    /// </summary>
    /// <param name="builder">IMp4Builder 实例，用于底层轨道管理和数据处理。</param>
    /// <param name="audioOutput">音频输出参数，包含采样率、通道数、位深（16bit）和码率。</param>
    /// <returns>
    /// 包含完整轨道上下文信息的 <see cref="TrackCtx"/> 对象，包含轨道ID、媒体类型、编解码器类型等字段。
    /// 如果 <paramref name="audioOutput"/> 为 null 表示没有音频流，则返回 null。
    /// </returns>
    private static TrackCtx? AddAudioTrack(IMp4Builder builder, Fmp4AudioTrackParameters? audioOutput)
    {
        if (audioOutput == null)
        {
            return null;
        }
        // Timescale equals the sample rate, so one tick is one audio sample, e.g. 48000 Hz gives
        // 48000; a zero or negative rate becomes 1.
        var audioTimescale = (uint)Math.Max(1, audioOutput.Value.SampleRate);
        // The channel count is clamped to at least 1, e.g. 0 channels becomes 1.
        var audioTrack = new AACTrack((byte)Math.Max(1, audioOutput.Value.Channels), audioTimescale, 16)
        {
            Language = "und",
        };

        builder.AddTrack(audioTrack);

        return new TrackCtx
        {
            TrackId = audioTrack.TrackID,
            MediaType = AVMediaType.AVMEDIA_TYPE_AUDIO,
            CodecType = CodecType.PCM,
            Timescale = Math.Max(1u, audioTrack.Timescale),
            NominalSampleDuration = Math.Max(1, audioTrack.DefaultSampleDuration),
            Track = audioTrack,
        };
    }

    /// <summary>
    /// 添加字幕轨道 （tx3g）
    /// </summary>
    private static TrackCtx AddSubtitleTrack(IMp4Builder builder, SourceParameter sourceConfig)
    {
        const uint subtitleTrackTimescale = 90000;
        // Nominal cue length of one second, which at the 90 kHz timescale is 90000 ticks.
        var subtitleFrameDuration = TimeSpan.FromSeconds(1);
        var subtitleTrack = new Tx3gTrack(
            subtitleTrackTimescale,
            (int)Math.Max(1, subtitleTrackTimescale * subtitleFrameDuration.TotalSeconds),
            SubtitlePayloadKind.Tx3gRaw,
            sourceConfig.Frame.Width > 0 ? (ushort)sourceConfig.Frame.Width : (ushort)0,
            sourceConfig.Frame.Height > 0 ? (ushort)sourceConfig.Frame.Height : (ushort)0)
        {
            Language = "und",
        };

        // Registered after the video track, so both tracks share the same builder and output.
        builder.AddTrack(subtitleTrack);

        return new TrackCtx
        {
            TrackId = subtitleTrack.TrackID,
            MediaType = AVMediaType.AVMEDIA_TYPE_SUBTITLE,
            CodecType = CodecType.MOV_TEXT,
            Timescale = Math.Max(1u, subtitleTrack.Timescale),
            NominalSampleDuration = Math.Max(1, subtitleTrack.DefaultSampleDuration),
            Track = subtitleTrack,
        };
    }

}
