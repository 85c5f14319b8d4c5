/*
 * Pulls compressed video packets from the block input and sends each through the decoder, the
 * watermark filter and the encoder, then pushes the encoded packets downstream. ProcessAsync runs
 * the loop and counts failures. ProcessVideoPacketAsync feeds the decoder. DrainDecoderFramesAsync
 * and ProcessFrameAsync carry each decoded frame through the filter and encoder.
 * EnsurePipelineAsync compares every frame's FrameShape with the last one and rebuilds stages when
 * it differs. PushPacketsAsync is the single exit to the output, and it attaches a pending restart
 * marker to the first packet after an encoder reopen.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.MediaDecoder;
using TelreRex.Exporter.Codec.MediaEncoder;
using TelreRex.Exporter.Codec.MediaFilter;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;

namespace TelreRex.Exporter.Codec.MediaTranscoder;

/// <summary>
/// Decode-filter-encode stage for the video elementary stream.
///
/// The decoder is reopened when the source codec changes, the encoder when the
/// frame size changes, and the watermark filter whenever the frame shape changes.
/// An encoder restart is signalled downstream with
/// <see cref="MediaPacket.StreamRestart"/> on the next encoded packet.
/// </summary>
public sealed class VideoTranscode : TransformBlockBase<MediaPacket, MediaPacket>
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly VideoDecoder _decoder;
    private readonly VideoEncoder _encoder;
    private readonly string _watermarkText;
    private readonly float _watermarkOpacity;
    private readonly AVCodecID _outputCodecId;
    private readonly double _fps;
    private readonly Lock _disposeLock = new();
    /// <summary>
    /// Name of the stage that failed most recently. Each failure path overwrites it, and it appears
    /// in the warning log and in the exception thrown once the error budget is used up.
    /// </summary>
    private string _failedComponent = nameof(VideoTranscode);

    private VideoFilter? _filter;
    private readonly FrameParameter _declaredFrame;
    /// <summary>
    /// Null until the first frame has been decoded. After that it holds the shape the current
    /// filter was built for.
    /// </summary>
    private FrameShape? _shape;
    private CodecType _sourceCodec;
    /// <summary>
    /// Set when the encoder is reopened and cleared by PushPacketsAsync once it is attached to a
    /// packet.
    /// </summary>
    private VideoStreamParameters? _pendingRestart;
    /// <summary>
    /// Error budget. It goes down by one for each packet that fails and resets to 5 on any packet
    /// that succeeds, so only consecutive failures count toward the limit.
    /// </summary>
    private int _errors = 5;

    private long _decodedFrames;
    private long _encodedPackets;
    private bool _disposed;

    public VideoTranscode(
        ILoggerFactory loggerFactory,
        SourceParameter sourceConfig,
        AVCodecID outputCodecId,
        string watermarkText,
        float watermarkOpacity = 1.0f)
        : this(
            loggerFactory,
            loggerFactory.CreateLogger<VideoTranscode>(),
            sourceConfig,
            outputCodecId,
            watermarkText,
            watermarkOpacity)
    {
    }

    /// <summary>
    /// The decoder starts with the declared source geometry and codec. The encoder gets the
    /// decoder's hardware frames context.
    /// </summary>
    private VideoTranscode(
        ILoggerFactory loggerFactory,
        ILogger<VideoTranscode> logger,
        SourceParameter sourceConfig,
        AVCodecID outputCodecId,
        string watermarkText,
        float watermarkOpacity)
        : base(logger, maxBufferSize: 15)
    {
        _loggerFactory = loggerFactory;
        _logger = logger;
        _watermarkText = watermarkText;
        _watermarkOpacity = watermarkOpacity;
        _outputCodecId = outputCodecId;
        _fps = sourceConfig.Fps;
        _decoder = new VideoDecoder(loggerFactory);
        _encoder = new VideoEncoder(loggerFactory);
        _declaredFrame = sourceConfig.Frame;
        _sourceCodec = sourceConfig.VideoCodecId.ToCodecType();
        try
        {
            _decoder.Initialize(
                new DecoderParameter(sourceConfig.Frame, sourceConfig.VideoCodecId, UseHardware: true),
                true);
            _encoder.Initialize(
                new EncoderParameter(sourceConfig.Frame, outputCodecId, sourceConfig.Fps, true),
                _decoder.HwFramesCtx);
        }
        catch (Exception ex)
        {
            // Releases the filter, decoder and encoder before the failure is wrapped, because a
            // failed constructor returns no object that a caller could dispose.
            Dispose();
            throw new PipelineBlockException(nameof(VideoTranscode), ex);
        }
    }

    /// <summary>
    /// Reads the current encoder, so after a resize it reports the reopened encoder's parameters.
    /// </summary>
    public VideoStreamParameters OutputParameters => _encoder.GetStreamParameters();

    /// <summary>
    /// Geometry used when the decoder is reopened: the last seen frame shape, or the
    /// declared source geometry before any frame was decoded.
    /// </summary>
    private FrameParameter DecoderHint => _shape is { } shape
        ? new FrameParameter(shape.Width, shape.Height, shape.Format)
        : _declaredFrame;

    protected override async Task ProcessAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Video transcoding started: {Codec} {Width}x{Height} -> {Output}",
            _sourceCodec, _declaredFrame.Width, _declaredFrame.Height, _outputCodecId);

        while (!cancellationToken.IsCancellationRequested)
        {
            // The check runs before the next input is read. Example: five failing packets in a row
            // bring the budget from 5 to 0, and the next pass throws without taking another
            // packet.
            if (_errors <= 0)
            {
                _logger.LogError("Video transcoding failed at {Component}", _failedComponent);
                throw new PipelineBlockException(
                    _failedComponent,
                    new FFmpegException("Too many errors on video transcoding"));
            }

            MediaPacket? packet = await GetNextInputAsync(cancellationToken);
            if (packet is null)
                break;

            try
            {
                // A flush sends EOF to the decoder and drains it, flushes the encoder, and then
                // forwards a video flush packet so downstream stages see the end after every
                // remaining encoded packet.
                if (packet.IsFlush)
                {
                    await FlushAndPushAsync(cancellationToken);
                    MediaPacket flush = MediaPacket.CreateFlushPacket(0);
                    flush.MediaType = AVMediaType.AVMEDIA_TYPE_VIDEO;
                    await PushToOutputAsync(flush, cancellationToken);

                    _logger.LogInformation(
                        "Video transcoding finished: {Frames} frames decoded, {Packets} packets encoded",
                        _decodedFrames, _encodedPackets);
                    break;
                }

                // A true result restores the full budget. A false result only costs one attempt,
                // and the loop moves on to the next packet.
                bool ok = await ProcessVideoPacketAsync(packet, cancellationToken);
                if (ok)
                {
                    _errors = 5;
                    continue;
                }

                _errors--;
                _logger.LogWarning(
                    "Video transcoding error at {Component}, {Errors} attempts remaining",
                    _failedComponent, _errors);
            }
            finally
            {
                // Each input packet is disposed here whatever the outcome, including after a flush
                // or an exception.
                packet.Dispose();
            }
        }
    }

    /// <returns>False when the frame that came out of <paramref name="packet"/> could not be processed.</returns>
    private async Task<bool> ProcessVideoPacketAsync(
        MediaPacket packet,
        CancellationToken cancellationToken)
    {
        // Packets tagged Unknown never trigger a reopen. Only a known codec that differs from the
        // current one does.
        if (packet.VideoCodecType != CodecType.Unknown && packet.VideoCodecType != _sourceCodec)
        {
            var newCodecId = packet.VideoCodecType.ToAvCodecId();
            if (newCodecId == AVCodecID.AV_CODEC_ID_NONE)
                throw new PipelineBlockException(
                    nameof(VideoDecoder),
                    new NotSupportedException(
                        $"Source video codec changed {_sourceCodec} -> {packet.VideoCodecType}, which has no FFmpeg decoder"));

            _logger.LogInformation(
                "Source video codec changed {Old} -> {New}, reopening decoder",
                _sourceCodec, packet.VideoCodecType);
            // Frames the old decoder still holds are sent to EOF and pushed through before it is
            // reinitialized, so they are not lost.
            await DrainDecoderAsync(cancellationToken);
            _decoder.Initialize(new DecoderParameter(DecoderHint, newCodecId, UseHardware: true), false);
            _sourceCodec = packet.VideoCodecType;
        }

        // Fast path: the packet was accepted, and every frame it makes available is drained right
        // away.
        if (_decoder.SendPacket(packet))
            return await DrainDecoderFramesAsync(cancellationToken);

        // FFmpeg only accepts new input once the pending output has been drained.
        bool drainedBeforeRetry = await DrainDecoderFramesAsync(cancellationToken);

        // Only one retry. If the decoder refuses the packet again after draining, the packet is
        // dropped and counts as one error.
        if (!_decoder.SendPacket(packet))
        {
            _failedComponent = nameof(VideoDecoder);
            _logger.LogWarning("Video decoder did not accept the packet even after draining, dropping it");
            return false;
        }

        bool drainedAfterRetry = await DrainDecoderFramesAsync(cancellationToken);
        // The retry counts as a success only when both drains succeeded.
        return drainedBeforeRetry && drainedAfterRetry;
    }

    private async Task DrainDecoderAsync(CancellationToken cancellationToken)
    {
        // Sending EOF needs an open decoder. An uninitialized one holds no frames to recover.
        if (!_decoder.IsInitialized)
            return;

        _decoder.SendEof();
        await DrainDecoderFramesAsync(cancellationToken);
    }

    private async Task<bool> DrainDecoderFramesAsync(CancellationToken cancellationToken)
    {
        bool success = true;
        // Cancellation stops the drain early and returns the result gathered so far. Frames still
        // in the decoder stay there.
        while (!cancellationToken.IsCancellationRequested)
        {
            MediaFrame? frame = _decoder.ReceiveFrame(out bool fail);
            // A receive failure marks the result as failed but does not stop the loop. Draining
            // goes on while frames keep coming.
            if (fail)
            {
                _failedComponent = nameof(VideoDecoder);
                success = false;
            }

            if (frame is null)
                break;

            // The frame is processed before success is tested, so a failure earlier in the drain
            // does not skip later frames through short-circuiting.
            using (frame)
                success = await ProcessFrameAsync(frame, cancellationToken) && success;
        }

        return success;
    }

    private async Task<bool> ProcessFrameAsync(MediaFrame frame, CancellationToken cancellationToken)
    {
        // Flush frames carry no picture. They are skipped and are not counted as decoded.
        if (frame.IsFlush)
            return true;

        _decodedFrames++;
        // This runs before filtering, so _filter is non-null for the call below.
        await EnsurePipelineAsync(frame, cancellationToken);

        var watermarked = _filter!.Process(frame, cancellationToken, out bool filterFail);
        bool success = !filterFail;
        if (filterFail)
            _failedComponent = nameof(VideoFilter);

        // The index is kept outside the loop so the finally block knows which filtered frames were
        // never reached.
        int index = 0;
        try
        {
            for (; index < watermarked.Count; index++)
            {
                using var filtered = watermarked[index];
                List<MediaPacket> newPackets = _encoder.Encode(
                    filtered,
                    cancellationToken,
                    out bool encodeFail);
                // An encode failure marks the frame as failed, but any packets that came back are
                // still pushed, and later filtered frames are still encoded.
                if (encodeFail)
                {
                    _failedComponent = nameof(VideoEncoder);
                    success = false;
                }

                await PushPacketsAsync(newPackets, cancellationToken);
            }
        }
        finally
        {
            // The frame at index is disposed by its own using statement, so cleanup starts one
            // past it. After a normal finish index equals Count, and nothing is left to dispose.
            for (int n = index + 1; n < watermarked.Count; n++)
                watermarked[n].Dispose();
        }

        return success;
    }

    /// <summary>
    /// Builds the encoder on the first frame and keeps the rest of the pipeline in
    /// step with the geometry of the source.
    /// </summary>
    private async Task EnsurePipelineAsync(MediaFrame frame, CancellationToken cancellationToken)
    {
        FrameShape shape = FrameShape.Of(frame);
        // FrameShape is a record struct, so == compares all seven fields. Any change in size,
        // format, device or colour leads to a rebuild.
        if (_filter is not null && _shape == shape)
            return;

        // Only width or height reopens the encoder. A change in format, device or colour alone
        // skips this branch and rebuilds only the filter.
        if (!_encoder.IsInitialized || _encoder.Width != shape.Width || _encoder.Height != shape.Height)
        {
            // Frames still buffered in the old encoder must come out at the previous
            // geometry, before the encoder is reopened.
            await PushPacketsAsync(_encoder.Flush(cancellationToken), cancellationToken);

            _logger.LogInformation(
                "Source frame resized {OldWidth}x{OldHeight} -> {Width}x{Height}, reopening encoder",
                _encoder.Width, _encoder.Height, shape.Width, shape.Height);

            // The encoder gets the software pixel format and the frame's hardware pool. This
            // wrapper is released when the block ends.
            using (BufferRefWrapper? framesPool = RefFramesPool(frame))
            {
                _encoder.Initialize(
                    new EncoderParameter(
                        new FrameParameter(shape.Width, shape.Height, shape.SwFormat),
                        _outputCodecId,
                        _fps,
                        true),
                    framesPool);
            }

            // The parameters of the new encoder have to reach the output before
            // any packet of it.
            _pendingRestart = _encoder.GetStreamParameters();
        }
        else if (_shape != null)
        {
            _logger.LogInformation(
                "Frame shape changed {Old} -> {New}, rebuilding the watermark filter",
                _shape, shape);
        }

        // The filter is rebuilt for every shape change, including an encoder reopen. It is bound
        // to the new shape and to the encoder's frames context and frame rate.
        DisposeFilter();
        _shape = shape;
        using BufferRefWrapper? filterPool = RefFramesPool(frame);
        _filter = FilterFactory.CreateFilter(
            _loggerFactory,
            new FilterRequest(
                new FrameParameter(shape.Width, shape.Height, shape.Format),
                _watermarkText,
                _watermarkOpacity,
                filterPool,
                _encoder.HwFramesCtx,
                _encoder.FrameRate,
                shape.ColorSpace,
                shape.ColorRange));
    }

    /// <summary>
    /// Takes a new reference on the frame's hardware frames context so it can
    /// outlive the frame. Returns null for software frames.
    /// </summary>
    private static unsafe BufferRefWrapper? RefFramesPool(MediaFrame frame)
    {
        var source = frame.Pointer->hw_frames_ctx;
        // Software frames have no hw_frames_ctx and return null. Otherwise av_buffer_ref adds a
        // reference that the wrapper owns.
        return source == null ? null : new BufferRefWrapper(ffmpeg.av_buffer_ref(source));
    }

    private async Task FlushAndPushAsync(CancellationToken cancellationToken)
    {
        // The decoder is drained first, so frames that come out of its EOF drain reach the encoder
        // before the encoder is flushed.
        await DrainDecoderAsync(cancellationToken);
        await PushPacketsAsync(_encoder.Flush(cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Takes ownership of <paramref name="packets"/>: every packet is either pushed
    /// downstream or disposed here.
    /// </summary>
    private async Task PushPacketsAsync(List<MediaPacket> packets, CancellationToken cancellationToken)
    {
        // Packets flushed from an old encoder go through here before _pendingRestart is set, so
        // they do not carry the marker.
        int index = 0;
        try
        {
            for (; index < packets.Count; index++)
            {
                MediaPacket packet = packets[index];
                // Only the first packet after a reopen gets the marker. Clearing it keeps later
                // packets plain.
                if (_pendingRestart is { } restart)
                {
                    packet.StreamRestart = restart;
                    _pendingRestart = null;
                }

                // Counts packets handed to the output. The count goes up before the push, so it
                // includes a packet whose push throws.
                _encodedPackets++;
                await PushToOutputAsync(packet, cancellationToken);
            }
        }
        finally
        {
            // Starts at index, so the packet whose push threw is disposed along with every packet
            // after it.
            for (int n = index; n < packets.Count; n++)
                packets[n].Dispose();
        }
    }

    private void DisposeFilter()
    {
        _filter?.Dispose();
        _filter = null;
    }

    public override void Dispose()
    {
        // The lock and the flag make the native release happen at most once, even with concurrent
        // or repeated calls. The base Dispose still runs on every call.
        using (_disposeLock.EnterScope())
        {
            if (!_disposed)
            {
                _disposed = true;
                DisposeFilter();
                _decoder.Dispose();
                _encoder.Dispose();
            }
        }

        base.Dispose();
    }

    /// <summary>
    /// Geometry, pixel formats, device and colour properties of a decoded frame;
    /// the pipeline is rebuilt whenever they change.
    /// </summary>
    private readonly unsafe record struct FrameShape(
        int Width,
        int Height,
        AVPixelFormat Format,
        AVPixelFormat SwFormat,
        IntPtr Device,
        AVColorSpace ColorSpace,
        AVColorRange ColorRange)
    {
        /// <summary>
        /// For a hardware frame, SwFormat and Device come from its AVHWFramesContext. For a
        /// software frame such as yuv420p, Format and SwFormat are both yuv420p and Device is zero.
        /// </summary>
        public static FrameShape Of(MediaFrame frame)
        {
            var framesCtx = frame.Pointer->hw_frames_ctx;
            AVPixelFormat swFormat = frame.PixelFormat;
            IntPtr device = IntPtr.Zero;
            if (framesCtx != null)
            {
                var pool = (AVHWFramesContext*)framesCtx->data;
                swFormat = pool->sw_format;
                device = (IntPtr)pool->device_ctx;
            }

            return new FrameShape(
                frame.Width,
                frame.Height,
                frame.PixelFormat,
                swFormat,
                device,
                frame.Pointer->colorspace,
                frame.Pointer->color_range);
        }

        /// <summary>
        /// Used in the rebuild log. The device pointer is printed in hex.
        /// </summary>
        public override string ToString()
            => $"{Width}x{Height} {Format}/{SwFormat} {ColorSpace}/{ColorRange} dev=0x{Device:X}";
    }
}
