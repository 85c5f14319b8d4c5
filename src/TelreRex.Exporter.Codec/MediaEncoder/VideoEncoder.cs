/*
 * Initialize drops any open codec and opens a new one. It chooses the hardware encoder named after
 * the codec and the frames' device type when one is asked for and exists, and falls back to
 * software otherwise. Encode sends one frame and drains the ready packets, and Flush sends a null
 * frame to drain the rest; both tag the packets as video. Frames and packets both count in
 * TimeSpan ticks through TicksTimeBase. GetStreamParameters reads the extradata, so it needs a
 * successful Initialize.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.Models;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.MediaEncoder;

/// <summary>
/// Encodes the watermarked frames. Timestamps are kept in <see cref="TimeSpan"/> ticks, as the frames carry them.
/// </summary>
internal sealed class VideoEncoder : IDisposable
{
    private static readonly AVRational TicksTimeBase = new() { num = 1, den = (int)TimeSpan.TicksPerSecond };

    private readonly ILogger<VideoEncoder> _logger;
    private AvCodecContextWrapper? _codecContext;
    private BufferRefWrapper? _hwFramesCtx;
    private AVCodecID _codecId;
    private bool _disposed;

    public VideoEncoder(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<VideoEncoder>();
    }

    public bool IsInitialized => _codecContext is not null;

    public int Width => _codecContext?.Width ?? 0;

    public int Height => _codecContext?.Height ?? 0;

    public BufferRefWrapper? HwFramesCtx => _hwFramesCtx;

    /// <summary>The encoder's frame rate; the watermark filter takes it as its time base.</summary>
    public unsafe AVRational FrameRate => _codecContext is null ? new AVRational { num = 25, den = 1 } : _codecContext.Pointer->framerate;

    /// <summary>
    /// (Re)opens the encoder: a hardware encoder on the device of <paramref name="hwFramesCtx"/> when there is
    /// one and the parameter asks for hardware, else the software encoder for the codec.
    /// </summary>
    public unsafe void Initialize(EncoderParameter parameter, BufferRefWrapper? hwFramesCtx)
    {
        // Done first, so a reopen releases the old context and frames reference even when the new
        // open fails; IsInitialized is then false.
        DisposeCodec();

        AVCodec* codec = null;
        // A name the FFmpeg build lacks returns null, which falls through to the software encoder.
        if (hwFramesCtx is not null && parameter.UseHardware)
            codec = avcodec_find_encoder_by_name(HardwareEncoderName(parameter.CodecId, ((AVHWFramesContext*)hwFramesCtx.Pointer->data)->device_ctx->type));
        if (codec == null)
        {
            // Dropped so that the software encoder takes its pixel format from the parameter, not
            // from the hardware frames.
            hwFramesCtx = null;
            codec = avcodec_find_encoder(parameter.CodecId);
        }
        if (codec == null)
            throw new FFmpegException($"Cannot find an encoder for codec {parameter.CodecId}");

        var context = avcodec_alloc_context3(codec);
        context->width = parameter.FrameParameter.Width;
        context->height = parameter.FrameParameter.Height;
        // 25 fps becomes 25/1; a rate of 0 or below falls back to 25.
        context->framerate = av_d2q(parameter.Fps > 0 ? parameter.Fps : 25, 1000);
        context->time_base = TicksTimeBase;
        // About one keyframe a second: 25 fps gives 25, and 0.4 fps rounds to 0, which becomes 1.
        context->gop_size = (int)Math.Max(1, Math.Round(av_q2d(context->framerate)));
        // Puts the parameter sets into extradata, where GetStreamParameters reads them.
        context->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
        if (hwFramesCtx is not null)
        {
            context->pix_fmt = ((AVHWFramesContext*)hwFramesCtx.Pointer->data)->format;
            // Two references: the context owns one and frees it with itself, and _hwFramesCtx owns
            // the other, freed in DisposeCodec; the caller keeps its own.
            context->hw_frames_ctx = av_buffer_ref(hwFramesCtx.Pointer);
            _hwFramesCtx = new BufferRefWrapper(av_buffer_ref(hwFramesCtx.Pointer));
        }
        else
        {
            context->pix_fmt = parameter.FrameParameter.Format;
        }

        var result = avcodec_open2(context, codec, null);
        if (result < 0)
        {
            // On failure the context and the extra frames reference are freed before the throw, so
            // _codecContext stays null.
            avcodec_free_context(&context);
            _hwFramesCtx?.Dispose();
            _hwFramesCtx = null;
            FfmpegUtils.ThrowIfError(result, $"Failed to open the {FfmpegUtils.BytePtrToStringUTF8(codec->name)} encoder");
        }

        _logger.LogInformation("[{Codec}] Using encoder {Width}x{Height}", FfmpegUtils.BytePtrToStringUTF8(codec->name), context->width, context->height);
        _codecContext = new AvCodecContextWrapper(context);
        _codecId = parameter.CodecId;
    }

    /// <param name="failed">True when the encoder rejected the frame or failed to produce a packet.</param>
    public unsafe List<MediaPacket> Encode(MediaFrame frame, CancellationToken cancellationToken, out bool failed)
    {
        var packets = new List<MediaPacket>();
        // Failure when nothing is open or the frame is refused; packets already ready are still
        // drained.
        failed = _codecContext is null || avcodec_send_frame(_codecContext, frame) < 0;
        if (_codecContext is not null)
            failed |= !ReceivePackets(packets, cancellationToken);
        return packets;
    }

    /// <summary>Drains the packets still held by the encoder; empty when nothing is open.</summary>
    public unsafe List<MediaPacket> Flush(CancellationToken cancellationToken)
    {
        var packets = new List<MediaPacket>();
        if (_codecContext is null)
            return packets;

        // A null frame puts the encoder into draining; it then accepts no frames until Initialize
        // opens a new one.
        avcodec_send_frame(_codecContext, null);
        ReceivePackets(packets, cancellationToken);
        return packets;
    }

    /// <summary>The codec, the picture size and the extradata holding the parameter sets.</summary>
    public unsafe VideoStreamParameters GetStreamParameters()
    {
        var context = _codecContext!.Pointer;
        // Copied into a managed array so that it outlives the codec context.
        var extradata = new Span<byte>(context->extradata, context->extradata_size).ToArray();
        return new VideoStreamParameters(_codecId, context->width, context->height, extradata);
    }

    private unsafe bool ReceivePackets(List<MediaPacket> packets, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var packet = MediaPacket.AllocateEmpty();
            var result = avcodec_receive_packet(_codecContext, packet);
            if (result < 0)
            {
                packet.Dispose();
                // EAGAIN (needs input) and EOF (drained) are normal ends; any other error returns
                // false. Cancellation returns true and leaves the packets in the encoder.
                return result == AVERROR(EAGAIN) || result == AVERROR_EOF;
            }

            packet.MediaType = AVMediaType.AVMEDIA_TYPE_VIDEO;
            packet.VideoCodecType = _codecId.ToCodecType();
            packets.Add(packet);
        }

        return true;
    }

    /// <summary>
    /// HEVC on CUDA gives hevc_nvenc, and H.264 on any other device gives h264_qsv; every codec
    /// except HEVC and MJPEG is named h264.
    /// </summary>
    private static string HardwareEncoderName(AVCodecID codecId, AVHWDeviceType deviceType) =>
        (codecId == AVCodecID.AV_CODEC_ID_HEVC ? "hevc" : codecId == AVCodecID.AV_CODEC_ID_MJPEG ? "mjpeg" : "h264")
        + (deviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA ? "_nvenc" : "_qsv");

    private void DisposeCodec()
    {
        // The context goes before the frames reference it holds a copy of.
        _codecContext?.Dispose();
        _codecContext = null;
        _hwFramesCtx?.Dispose();
        _hwFramesCtx = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        DisposeCodec();
    }
}
