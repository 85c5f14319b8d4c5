/*
 * Per-track muxing state: identifiers, media and codec type, timescale, nominal sample duration,
 * the output track, and a FIFO queue of pending decode/presentation timestamp pairs.
 */
using FFmpeg.AutoGen;
using TelreRex.Exporter.Core;
using SharpMP4.Tracks;

namespace TelreRex.Exporter.Codec.MediaMuxer;

internal sealed class TrackCtx
{
    public required uint TrackId { get; init; }
    public required AVMediaType MediaType { get; init; }
    public required CodecType CodecType { get; init; }
    public required uint Timescale { get; init; }
    public required int NominalSampleDuration { get; init; }
    public required ITrack Track { get; init; }

    public Queue<(TimeSpan Dts, TimeSpan Pts)> PendingTimings { get; } = new();
}
