using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;
using System;

namespace TelreRex.Exporter.Codec.MediaMuxer;

public static class Fmp4MuxerEngineFactory
{
    /// <summary>
    /// Create muxer for Fragmented MP4.
    /// </summary>
    /// <param name="loggerFactory">Logger factory.</param>
    /// <param name="videoOutput">Video output parameters.</param>
    /// <param name="maxFragmentLengthInMs">Fragment duration in milliseconds.</param>
    /// <param name="sessionProvider">The sessions the muxed fragments are uploaded to.</param>
    /// <param name="sourceConfig">Source parameter.</param>
    /// <param name="duration">Expected duration of the source in segment.</param>
    /// <param name="jobId">Job id</param>
    public static PushBlockBase<MediaPacket> Create(
        ILoggerFactory loggerFactory,
        VideoStreamParameters videoOutput,
        ulong maxFragmentLengthInMs,
        IUploadSessionProvider sessionProvider,
        SourceParameter sourceConfig,
        TimeSpan duration,
        Guid jobId,
        Fmp4AudioTrackParameters? audioOutput = null)
    {
        // Extradata is null when no video output is pinned, the same case that turns on
        // adaptToStreamChanges below.
        var segmentFactory = new Fmp4SegmentFactory(videoOutput?.Extradata, maxFragmentLengthInMs, audioOutput);

        // Without a fixed video output the encoder may be rebuilt mid-stream
        // (source dimensions changed). The muxer can react by restarting the
        // segment on the real packet parameters instead of mislabelling them.
        var adaptToStreamChanges = videoOutput == null;

        // Tracks must be built from the overlaid parameters, not the raw sourceConfig.
        return new Fmp4Muxer(segmentFactory, sessionProvider, ApplyVideoOutput(sourceConfig, videoOutput),
            duration, jobId, adaptToStreamChanges,
            loggerFactory.CreateLogger<Fmp4Muxer>());
    }

    /// <summary>
    /// Overlay the codec pinned at the start of the pipeline onto the source
    /// parameters: the muxer builds its tracks from these, so a mismatch would
    /// label the first segment's packets with the wrong codec.
    /// </summary>
    internal static SourceParameter ApplyVideoOutput(SourceParameter sourceConfig, VideoStreamParameters? videoOutput)
    {
        // No pinned output means the muxer keeps the source's own codec and dimensions.
        if (videoOutput == null)
        {
            return sourceConfig;
        }

        // Non-destructive copy: the caller's sourceConfig is left as is, and every Frame field
        // other than Width and Height is carried over.
        return sourceConfig with
        {
            VideoCodecId = videoOutput.CodecId,
            Frame = sourceConfig.Frame with { Width = videoOutput.Width, Height = videoOutput.Height }
        };
    }
}
