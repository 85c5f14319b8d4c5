/*
 * Wraps an AVPacket and exposes its stream index, key flag, pts, dts and duration. It also carries
 * the values a native packet lacks: media type, codec types, sample rate, silence and restart
 * parameters. Instances come from AllocateEmpty, CreateFlushPacket or the constructor, and Dispose
 * frees the native packet through OnDisposing.
 */
using EncoderMachine.Codec;
using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.Common;

/// <summary>
/// The packet every block passes. Its pts, dts and duration are counted in <see cref="TimeSpan"/> ticks.
/// </summary>
public class MediaPacket : UnsafeWrapper<AVPacket>
{
    public unsafe MediaPacket(AVPacket* pointer) : base(pointer)
    {
    }

    public AVMediaType MediaType { get; set; } = AVMediaType.AVMEDIA_TYPE_UNKNOWN;
    public CodecType VideoCodecType { get; set; }
    public CodecType AudioCodecType { get; set; }
    public int SampleRate { get; set; }
    public bool IsSilence { get; set; }
    public TimeSpan SilenceDuration { get; set; }

    /// <summary>Set on the first packet of a rebuilt encoder: the parameters its packets decode against.</summary>
    public VideoStreamParameters? StreamRestart { get; set; }

    /// <summary>The end of a source's stream.</summary>
    public bool IsFlush { get; private init; }

    public unsafe int StreamIndex
    {
        get => Pointer->stream_index;
        set => Pointer->stream_index = value;
    }

    public unsafe bool IsKeyPacket
    {
        get => (Pointer->flags & AV_PKT_FLAG_KEY) != 0;
        // Sets or clears only the key bit and leaves the other flags as they are.
        set => Pointer->flags = value ? Pointer->flags | AV_PKT_FLAG_KEY : Pointer->flags & ~AV_PKT_FLAG_KEY;
    }

    public unsafe long Timestamp
    {
        get => Pointer->pts;
        set => Pointer->pts = value;
    }

    public unsafe long DecompressionTimestamp
    {
        get => Pointer->dts;
        set => Pointer->dts = value;
    }

    public unsafe long Duration
    {
        get => Pointer->duration;
        set => Pointer->duration = value;
    }

    public TimeSpan TimestampTs => TimeSpan.FromTicks(Timestamp);
    public TimeSpan DecompressionTimestampTs => TimeSpan.FromTicks(DecompressionTimestamp);
    public TimeSpan DurationTs => TimeSpan.FromTicks(Duration);

    /// <summary>
    /// Goes through Pointer, so converting a disposed packet throws ObjectDisposedException.
    /// </summary>
    public static unsafe implicit operator AVPacket*(MediaPacket packet) => packet.Pointer;

    public static unsafe MediaPacket AllocateEmpty() => new(av_packet_alloc());

    /// <summary>
    /// IsFlush is init-only, so this factory is the only way to mark a packet as flush; the packet
    /// carries no data.
    /// </summary>
    public static unsafe MediaPacket CreateFlushPacket(int streamIndex) =>
        new(av_packet_alloc()) { IsFlush = true, StreamIndex = streamIndex };

    protected override unsafe void OnDisposing()
    {
        // RawPointer skips the disposed check; av_packet_free nulls the local, and UpdatePointer
        // stores that null.
        var pointer = RawPointer;
        av_packet_free(&pointer);
        UpdatePointer(pointer);
    }
}
