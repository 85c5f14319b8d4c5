using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;
using SharpMP4;
using SharpMP4.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
///  fMP4 muxer.
/// 
///  This is a raw stream -> MP4 packer: demuxed packets in, (init + fragments) out,
///  with no intermediate container.
/// </summary>
internal sealed class Fmp4Muxer : PushBlockBase<MediaPacket>
{
    private readonly Progress<int> _progress;
    private int _currentProgress = 0;

    private readonly ILogger _logger;
    private readonly Fmp4SegmentFactory _segmentFactory;
    private readonly IUploadSessionProvider _sessionProvider;
    private readonly TimeSpan _duration;
    private readonly Guid _jobId;
    private readonly bool _splitOnStreamChange;

    public Fmp4Muxer(
        Fmp4SegmentFactory segmentFactory,
        IUploadSessionProvider sessionProvider,
        SourceParameter sourceConfig,
        TimeSpan duration,
        Guid jobId,
        bool splitOnStreamChange,
        ILogger logger) : base(logger, 20)
    {
        _segmentFactory = segmentFactory;
        _sessionProvider = sessionProvider;
        _sourceConfig = sourceConfig;
        _duration = duration;
        _jobId = jobId;
        _splitOnStreamChange = splitOnStreamChange;
        _logger = logger;
        _progress = new Progress<int>(UpdateProgress);

        // The first segment covers the whole expected duration.
        var segment = _segmentFactory.CreateSegment(sourceConfig, duration);
        _builder = segment.Builder;
        _output = segment.Output;
        _output.OnFragmentReady += CollectFragment;
        SetTracks(segment.Tracks);
    }

    /// <summary>
    /// Mux the packets of every registered source until each has sent its flush packet, uploading the
    /// fragments as they complete; the last session is completed at the end, the current one aborted on a
    /// failure or a cancellation.
    /// </summary>
    protected override async Task ProcessAsync(CancellationToken cancellationToken)
    {
        var lastProgress = 0;
        var flushes = 0;
        try
        {
            // A session is open before any fragment is written.
            await _sessionProvider.OpenNextAsync(cancellationToken);

            // Ends once every registered source has sent its flush packet.
            while (flushes < SourceCount)
            {
                var packet = await GetNextInputAsync(cancellationToken);
                if (packet == null)
                {
                    // A null without cancellation means input ended early; the segment is still
                    // completed.
                    cancellationToken.ThrowIfCancellationRequested();
                    break;
                }

                // The packet's native memory is released after each iteration, including on
                // continue.
                using (packet)
                {
                    if (packet.IsFlush)
                    {
                        flushes++;
                        continue;
                    }

                    // May replace the segment and its tracks, so the track lookup must come after
                    // it.
                    if (!await PrepareVideoSegmentAsync(packet, cancellationToken))
                        continue;

                    // Kinds without a track get -1, which ProcessPacket drops as an unknown track.
                    packet.StreamIndex = _tracksByMediaType.TryGetValue(packet.MediaType, out var track) ? (int)track.TrackId : -1;
                    ProcessPacket(packet);
                    // Fragments completed by this packet are uploaded straight away.
                    await PublishFragmentsAsync(cancellationToken);
                    lastProgress = UpdateLastProgress(packet, UpdateProgress, lastProgress);
                }
            }

            await CompleteSegmentAsync(cancellationToken);
            // One result per completed segment; the last one is reported.
            Result = _sessionResults[^1];
            UpdateProgress(100);
        }
        catch
        {
            // Aborts the current session, releases queued packets and rethrows.
            await _sessionProvider.AbortCurrentAsync();
            DrainRemainingPackets();
            throw;
        }
    }

    /// <summary>
    /// Function for update progress.
    /// </summary>
    /// <param name="value">Progress value</param>
    private void UpdateProgress(int value)
    {
        _currentProgress = value;
    }

    /// <summary>
    /// Release all resources.
    /// </summary>
    public override void Dispose()
    {
        _output.Dispose();
        base.Dispose();
    }

    public override int Progress => _currentProgress;
    public override IUploadSessionResult? Result { get; protected set; }
    
    /// <summary>
    /// The session receiving the segment currently being muxed.
    /// </summary>
    private IUploadSession Session => _sessionProvider.Current;

    private FragmentedBlobOutput _output;
    private CustomFragmentedMp4Builder _builder;
    private SourceParameter _sourceConfig;
    private VideoStreamSignature? _signature;
    private long _packetsWritten;
    private long _packetsDropped;
    private int _uploadedFragments;
    private readonly Dictionary<uint, TrackCtx> _tracks = new();
    private readonly Dictionary<AVMediaType, TrackCtx> _tracksByMediaType = new();
    private readonly List<byte[]> _readyFragments = [];
    private readonly List<IUploadSessionResult> _sessionResults = [];

    /// <summary>
    /// Process single packet.
    /// </summary>
    /// <param name="packet">Packet.</param>
    public unsafe void ProcessPacket(MediaPacket packet)
    {
        // The uint cast turns -1 into uint.MaxValue, which never matches a track id.
        if (!_tracks.TryGetValue((uint)packet.StreamIndex, out var ctx))
        {
            _packetsDropped++;
            _logger.LogWarning("Packet for unknown track {StreamIndex} ({MediaType}) dropped",
                packet.StreamIndex, packet.MediaType);
            /* Packet not for this segment. */
            return;
        }

        if (ctx.MediaType == AVMediaType.AVMEDIA_TYPE_VIDEO)
        {
            // Pair the frame's timestamps with every sample the packet yields, so
            // B-frame reordering can be resolved when the sample is flushed.
            var pts = packet.TimestampTs;
            // Without a DTS the PTS stands in for it, giving a composition offset of 0.
            var dts = packet.DecompressionTimestamp != ffmpeg.AV_NOPTS_VALUE
                ? packet.DecompressionTimestampTs
                : pts;
            // One timing entry per packet, taken once per sample the track emits.
            ctx.PendingTimings.Enqueue((dts, pts));

            switch (ctx.CodecType)
            {
                case CodecType.H264:
                case CodecType.H265:
                {
                    // The track assembles NAL units into pictures and yields a sample only when a
                    // picture completes.
                    var nalus = NalUnitReader.ExtractNalus(new(packet.Pointer->data, packet.Pointer->size));

                    foreach (var nal in nalus)
                    {
                        ctx.Track.ProcessSample(nal.ToArray(), out var sample, out var isSync);

                        if (sample != null)
                        {
                            var (duration, ctsOffset) = DequeueSampleTiming(ctx);
                            _builder.ProcessRawSample(ctx.TrackId, sample, duration, isSync, ctsOffset);
                            _packetsWritten++;
                        }
                    }
                    break;
                }
                default:
                {
                    ctx.Track.ProcessSample(new Span<byte>(packet.Pointer->data, packet.Pointer->size).ToArray(), out var sample, out var isSync);

                    if (sample != null)
                    {
                        var (duration, ctsOffset) = DequeueSampleTiming(ctx);
                        _builder.ProcessRawSample(ctx.TrackId, sample, duration, isSync, ctsOffset);
                        _packetsWritten++;
                    }
                    break;
                }
            }
            return;
        }

        /* Strip codec specific information. */
        ctx.Track.ProcessSample(new Span<byte>(packet.Pointer->data, packet.Pointer->size).ToArray(), out var audioSample, out var isSyncAudio);

        if (audioSample != null)
        {
            _builder.ProcessRawSample(ctx.TrackId, audioSample, SampleDurationFor(ctx, packet), isSyncAudio);
            _packetsWritten++;
        }
    }

    /// <summary>
    /// Duration of an audio sample, taken from the packet itself so it keeps the
    /// source clock. Falls back to the nominal duration when the packet has none.
    /// </summary>
    private static int SampleDurationFor(TrackCtx ctx, MediaPacket packet)
    {
        if (packet.Duration <= 0)
        {
            return ctx.NominalSampleDuration;
        }

        // E.g. 1024 samples at 48 kHz is 21.33 ms, which gives 1024 at timescale 48000; a result
        // rounded to 0 uses the nominal duration.
        var duration = ToTimescale(packet.DurationTs, ctx.Timescale);
        return duration > 0 ? duration : ctx.NominalSampleDuration;
    }

    /// <summary>
    /// Finalize the current media segment.
    /// </summary>
    public void Flush()
    {
        // A track holds its last picture until the next one begins: write it with its own timing.
        foreach (var ctx in _tracks.Values)
        {
            if (ctx.Track.TakePicture(out var isSync) is { } sample)
            {
                var (duration, ctsOffset) = DequeueSampleTiming(ctx);
                _builder.ProcessRawSample(ctx.TrackId, sample, duration, isSync, ctsOffset);
                _packetsWritten++;
            }
        }

        // Writes the pending fragment, which reaches CollectFragment.
        _builder.FinalizeMedia();
    }

    /// <summary>
    /// Take the duration and composition offset of the next video sample. The
    /// duration is the decode-time distance to the next queued entry.
    /// </summary>
    /// <returns>(duration, composition time offset) in the track's timescale.</returns>
    private static (int Duration, int CompositionOffset) DequeueSampleTiming(TrackCtx ctx)
    {
        // No queued timing: nominal duration and no composition offset.
        if (ctx.PendingTimings.Count == 0)
        {
            return (ctx.NominalSampleDuration, 0);
        }

        var current = ctx.PendingTimings.Dequeue();

        // Without a following entry (e.g. a single frame export), fall back to a nominal duration.
        var duration = ctx.NominalSampleDuration;

        if (ctx.PendingTimings.Count > 0)
        {
            var next = ctx.PendingTimings.Peek();
            // E.g. DTS 0 ms and 40 ms at timescale 90000 gives 3600.
            var delta = ToTimescale(next.Dts - current.Dts, ctx.Timescale);
            if (delta > 0)
            {
                duration = delta;
            }
        }

        // The offset is PTS minus DTS, clamped at 0, e.g. PTS 80 ms with DTS 40 ms at 90000 gives
        // 3600.
        var cts = Math.Max(0, ToTimescale(current.Pts - current.Dts, ctx.Timescale));
        return (duration, cts);
    }

    /// <summary>
    /// Rounded to the nearest unit, e.g. 1/30 s at 90000 gives 3000.
    /// </summary>
    private static int ToTimescale(TimeSpan value, uint timescale) =>
        (int)Math.Round(value.TotalSeconds * timescale);

    /// <summary>
    /// Decide how to mux the next video packet: keep the current segment or start a
    /// new one. The new segment is built before anything is flushed, so a packet the
    /// new stream cannot carry is dropped without touching the export in progress.
    /// </summary>
    /// <returns>Whether the packet should be muxed at all.</returns>
    private async Task<bool> PrepareVideoSegmentAsync(MediaPacket packet, CancellationToken cancellationToken)
    {
        // The encoder was rebuilt mid-stream to adapt to a source size change.
        // Its packets decode against the new extradata, so the type reported back
        // must wait for them – the old SPS here would only mislabel the file.
        if (packet.StreamRestart is { } restart)
        {
            // An encoder restart starts a new segment whether or not splitting is enabled.
            await RestartSegmentAsync(restart, packet, cancellationToken);
            return true;
        }

        // Without splitting, or for audio, there is nothing to decide.
        if (!_splitOnStreamChange || packet.MediaType != AVMediaType.AVMEDIA_TYPE_VIDEO)
        {
            return true;
        }

        if (!packet.IsKeyPacket)
        {
            if (_signature != null && _signature.Codec != packet.VideoCodecType)
            {
                // A new stream holds back until its own keyframe - everything before
                // that belongs to the old stream and must not wear its codec.
                _packetsDropped++;
                return false;
            }

            // Nothing to decide: either there is no reference yet, or the packet
            // belongs to the current stream.
            return true;
        }

        var signature = CreateSignature(packet);
        // The first keyframe sets the reference; a matching keyframe keeps the current segment.
        if (_signature == null || _signature.Matches(signature))
        {
            // Upgrade an empty signature as soon as a keyframe reveals the real format.
            if (_signature == null || (_signature.Parameters.IsEmpty && !signature.Parameters.IsEmpty))
            {
                _signature = signature;
            }

            return true;
        }

        var nextConfig = NextSourceConfig(signature);

        if (!Fmp4SegmentFactory.IsVideoCodecSupported(nextConfig.VideoCodecId))
        {
            _logger.LogError("[{id}] Source switched to {Codec} at {Time:hh\\:mm\\:ss}, which the fMP4 muxer does not support",
                ToShortGuid(_jobId), signature.Codec, TimeSpan.FromTicks(packet.Timestamp));
            throw new NotSupportedException(
                $"Video codec {signature.Codec} is not supported by the fMP4 muxer");
        }

        // Switched before _signature is replaced, since SwitchSegmentAsync logs the old codec from
        // it.
        await SwitchSegmentAsync(nextConfig, signature, packet, cancellationToken);

        _signature = signature;
        return true;
    }

    /// <summary>
    /// Build the signature of a video keyframe.
    /// </summary>
    private static unsafe VideoStreamSignature CreateSignature(MediaPacket packet)
    {
        return VideoStreamSignature.Create(packet.VideoCodecType, new Span<byte>(packet.Pointer->data, packet.Pointer->size));
    }

    /// <summary>
    /// Cut the export and continue as the new stream.
    /// </summary>
    private async Task SwitchSegmentAsync(SourceParameter nextConfig, VideoStreamSignature signature, MediaPacket packet,
        CancellationToken cancellationToken)
    {
        // Packet timestamps are in TimeSpan ticks.
        var position = TimeSpan.FromTicks(packet.Timestamp);

        _logger.LogInformation("[{id}] Video stream changed at {Time:hh\\:mm\\:ss} ({Old} -> {New}), starting a new file",
            ToShortGuid(_jobId), position, _signature!.Codec, signature.Codec);

        await StartNextSegmentAsync(nextConfig, position, cancellationToken);
    }

    /// <summary>
    /// The encoder was rebuilt mid-stream (source dimensions changed) under an
    /// unchanged codec and container: the stream continues, only the parameter
    /// sets differ. Keeping the tracks would label the new packets' w/h/avcC from
    /// the previous encoder - players reject video parts their codec string
    /// no longer fits. Restart the segment on the new parameters instead.
    /// </summary>
    private async Task RestartSegmentAsync(VideoStreamParameters restart, MediaPacket packet, CancellationToken cancellationToken)
    {
        var position = TimeSpan.FromTicks(packet.Timestamp);

        _logger.LogInformation(
            "[{id}] Encoder restarted at {Time:hh\\:mm\\:ss} ({Codec} {Width}x{Height}), rebuilding tracks",
            ToShortGuid(_jobId), position, restart.CodecId, restart.Width, restart.Height);

        // Set before StartNextSegmentAsync creates the segment, so the new tracks are built from
        // the new parameter sets.
        _segmentFactory.VideoExtradata = restart.Extradata;

        // Only the codec and picture size change; audio and the rest carry over.
        var nextConfig = _sourceConfig with
        {
            VideoCodecId = restart.CodecId,
            Frame = _sourceConfig.Frame with { Width = restart.Width, Height = restart.Height }
        };

        await StartNextSegmentAsync(nextConfig, position, cancellationToken);
    }

    /// <summary>
    /// Complete the current segment and begin muxing the next one.
    /// </summary>
    private async Task StartNextSegmentAsync(SourceParameter config, TimeSpan position, CancellationToken cancellationToken)
    {
        var plan = PlanNextSegment(_duration, position, _uploadedFragments);
        if (plan.CompleteCurrent)
        {
            // The old segment's tail is written through the old builder and output before they are
            // disposed.
            await CompleteSegmentAsync(cancellationToken);
        }

        // Unsubscribed first, so the disposed output cannot add fragments to the new segment.
        _output.OnFragmentReady -= CollectFragment;
        _output.Dispose();

        if (plan.CompleteCurrent)
        {
#pragma warning disable CA2007
            // A new session only when the old one was completed; otherwise the next segment reuses
            // the current session.
            await _sessionProvider.OpenNextAsync(cancellationToken);
#pragma warning restore CA2007
            // Counts the new session, e.g. 9 completed results plus this one reach the warning at
            // 10.
            if (_sessionResults.Count + 1 >= 10)
            {
                _logger.LogWarning("[{id}] Export is already split into {Parts} files - the source keeps changing its video stream",
                    ToShortGuid(_jobId), _sessionResults.Count + 1);
            }
        }
        else
        {
            // Nothing of the old segment was uploaded; its pending fragments are dropped and the
            // new segment takes its place.
            _readyFragments.Clear();
        }

        _sourceConfig = config;

        var segment = _segmentFactory.CreateSegment(_sourceConfig, plan.Duration);
        _builder = segment.Builder;
        _output = segment.Output;
        _output.OnFragmentReady += CollectFragment;

        SetTracks(segment.Tracks);
        // The per-segment count PlanNextSegment checks restarts.
        _uploadedFragments = 0;
    }

    /// <summary>
    /// What to do with the export once the current segment ends.
    ///
    /// The segment in progress is completed only once some of it was uploaded;
    /// otherwise its pending fragments are dropped and the next segment takes its
    /// place in the same session. The next segment covers the duration that is left.
    /// </summary>
    internal readonly record struct SegmentPlan(bool CompleteCurrent, TimeSpan Duration);

    internal static SegmentPlan PlanNextSegment(TimeSpan total, TimeSpan position, int uploadedFragments)
    {
        // E.g. a 60 s total at position 45 s leaves 15 s; a position past the total leaves zero.
        var remaining = total - position;

        return new SegmentPlan(
            CompleteCurrent: uploadedFragments > 0,
            Duration: remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
    }

    /// <summary>
    /// Finish the segment being muxed and upload what is left of it.
    /// </summary>
    private async Task CompleteSegmentAsync(CancellationToken cancellationToken)
    {
        // Order matters: flush the tail, upload it, and only then complete the session.
        Flush();

        await PublishFragmentsAsync(cancellationToken);

        _sessionResults.Add(await Session.CompleteAsync(cancellationToken));
    }

    /// <summary>
    /// Container config for a segment that continues with a new video stream.
    /// 
    /// The source's audio keeps flowing into it, so its parameters carry over
    /// untouched – only the carried signature may change between segments.
    /// </summary>
    private SourceParameter NextSourceConfig(VideoStreamSignature signature)
    {
        // Keeps the previous frame size when the signature cannot give one.
        var next = _sourceConfig with { VideoCodecId = FfmpegUtils.ToAvCodecId(signature.Codec) };

        return signature.TryGetFrameSize(out var width, out var height)
            ? next with { Frame = next.Frame with { Width = width, Height = height } }
            : next;
    }

    /// <summary>
    /// Collect completed fragments, so a segment's tail can be flushed and uploaded
    /// before the whole export has ended.
    /// </summary>
    private void CollectFragment(object? sender, FragmentBlobEventArgs e)
    {
        // Empty fragments are never uploaded.
        if (e.Data is { Length: > 0 })
        {
            _readyFragments.Add(e.Data);
        }
    }

    /// <summary>
    /// Upload the fragments completed since the last upload.
    /// </summary>
    private async Task PublishFragmentsAsync(CancellationToken cancellationToken)
    {
        if (_readyFragments.Count == 0)
        {
            return;
        }

        foreach (var fragment in _readyFragments)
        {
            // Written one at a time to keep fragment order; on a failure the list is not cleared
            // and the exception propagates.
            await Session.WriteAsync(fragment, cancellationToken);
            _uploadedFragments++;
        }

        _readyFragments.Clear();
    }

    /// <summary>
    /// Register the per-kind tracks of a segment. Their ids restart with the
    /// segment, so the stale ones are dropped rather than merged.
    /// </summary>
    private void SetTracks(List<TrackCtx> tracks)
    {
        // Track ids restart with each segment.
        _tracks.Clear();
        _tracksByMediaType.Clear();

        foreach (var track in tracks)
        {
            _tracks[track.TrackId] = track;
            // For a media kind, the last track listed wins.
            _tracksByMediaType[track.MediaType] = track;
        }
    }

    /// <summary>
    /// Release packets still queued once processing has stopped.
    /// Nothing is muxed from them anymore - what remains is native memory.
    /// </summary>
    private void DrainRemainingPackets()
    {
        while (TryGetPendingInput(out var remaining))
        {
            remaining?.Dispose();
        }
    }

    /// <summary>
    /// Function for updating progress.
    /// </summary>
    /// <param name="packet">Media packet</param>
    /// <param name="progressAction">Action to update progress.</param>
    /// <param name="lastProgress">Last progress.</param>
    /// <returns>Current progress.</returns>
    private int UpdateLastProgress(MediaPacket packet, Action<int> progressAction, int lastProgress)
    {
        var pts = TimeSpan.FromTicks(packet.Timestamp);

        // Update progress.
        progressAction(GetProgressPercent(pts, _duration));

        // Logged only when progress has risen by 5 points or more since the last log.
        if (Progress - lastProgress >= 5)
        {
            lastProgress = Progress;

            _logger.LogInformation("[{id}] Progress pts: {Time:hh\\:mm\\:ss} {p}%", ToShortGuid(_jobId), pts, Progress);
        }

        return lastProgress;
    }

    /// <summary>
    /// Calculate percent complete.
    /// </summary>
    /// <param name="position">Current position.</param>
    /// <param name="duration">Total duration.</param>
    /// <returns>Percent complete (0-100).</returns>
    public static int GetProgressPercent(TimeSpan position, TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return 0;
        }

        if (position <= TimeSpan.Zero)
        {
            return 0;
        }

        if (position < duration)
        {
            // E.g. 30 s of 120 s gives 25.
            return (int) Math.Round(position.Ticks / (double)duration.Ticks * 100);
        }

        return 100;
    }

    public static string ToShortGuid(Guid? guid)
    {
        if (!guid.HasValue)
        {
            return BitConverter.ToInt32(new byte[] { 0x00, 0x00, 0x00, 0x00 }).ToString("x");
        }

        // The first four bytes of the Guid as an int in hex: a short log tag, not unique.
        return BitConverter.ToInt32(guid.Value.ToByteArray()[..4]).ToString("x");
    }
}
