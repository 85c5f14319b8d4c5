/*
 * Opens a video decoder context and tries each hardware device type in priority order: CUDA first,
 * then QSV, then software, skipping any that HardwareDeviceManager turns off. For a hardware type
 * it gets a device context, finds a decoder that lists that device in its hardware configs, takes
 * that config's pixel format and can preallocate a frames pool. CreateDecoder then configures and
 * opens the context. Any failure moves on to the next entry, and running out of entries throws
 * FFmpegException. The caller receives the opened context, the frames context (if one was made)
 * and the size and format the opened decoder reports.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.Models;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.MediaDecoder;

public static class DecoderFactory
{
    /// <summary>
    /// The order sets the preference, and NONE stands for the software decoder as the last resort.
    /// </summary>
    static readonly AVHWDeviceType[] HwDevicePriority =
    [
        AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA,
        AVHWDeviceType.AV_HWDEVICE_TYPE_QSV,
        AVHWDeviceType.AV_HWDEVICE_TYPE_NONE
    ];

    public static unsafe AvCodecContextWrapper CreateVideoDecoderContext(ILoggerFactory loggerFactory,
        DecoderParameter decoderParameters, out FrameParameter outFrameParameters,
        out BufferRefWrapper? hwFramesCtx, bool preallocateHwFrames = true)
    {
        var logger = loggerFactory.CreateLogger<VideoDecoder>();
        AVCodec* decoder = null;
        BufferRefWrapper? hwDeviceCtx = null;
        var hwPixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
        AVCodecContext* codecContext = null;
        var deviceType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
        hwFramesCtx = null;

        // A copy, so removing disabled types never changes the shared static array.
        var deviceTypes = HwDevicePriority.ToList();
        if (!HardwareDeviceManager.UseNvidia)
            deviceTypes.Remove(AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA);
        if (!HardwareDeviceManager.UseIntel)
            deviceTypes.Remove(AVHWDeviceType.AV_HWDEVICE_TYPE_QSV);

        for (var i = 0; i < deviceTypes.Count; i++)
        {
            deviceType = deviceTypes[i];

            // When hardware is disabled, every pass is forced to software, so the first pass
            // already opens a software decoder.
            if (decoderParameters.UseHardware == false)
                deviceType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;

            if (deviceType != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            {
                try
                {
                    hwDeviceCtx = HardwareDeviceManager.GetOrCreateDeviceContext(deviceType);
                }
                catch
                {
                    // A device that cannot be created is skipped, and the next type is tried.
                    continue;
                }

                var hwDecoder = FindDecoderWithHardwareSupport(decoderParameters.CodecId, deviceType);
                if (hwDecoder == null)
                    continue;

                decoder = hwDecoder;

                var pixelFormat = FindSupportedPixelFormat(hwDecoder, deviceType);
                if (pixelFormat == AVPixelFormat.AV_PIX_FMT_NONE)
                    continue;

                hwPixelFormat = pixelFormat;

                codecContext = avcodec_alloc_context3(decoder);
                // With preallocation, a pool that cannot be built frees the just-allocated context
                // before the next type is tried. Without it, hwFramesCtx stays null and
                // CreateDecoder leaves the pool to the decoder.
                if (preallocateHwFrames)
                {
                    hwFramesCtx = CreateHardwareFramesContext(hwDeviceCtx, decoderParameters.FrameParameter, pixelFormat);
                    if (hwFramesCtx is null)
                    {
                        avcodec_free_context(&codecContext);
                        continue;
                    }
                }
            }
            else
            {
                logger.LogWarning("Fallback on software decoder");
                // Unlike the hardware branch, a missing software decoder throws at once instead of
                // continuing the search.
                decoder = avcodec_find_decoder(decoderParameters.CodecId);
                if (decoder == null)
                    throw new InvalidOperationException($"Cannot find decoder for codec {decoderParameters.CodecId}");

                codecContext = avcodec_alloc_context3(decoder);
            }

            var videoDecoder = CreateDecoder(logger, decoderParameters, codecContext, decoder, hwDeviceCtx, hwFramesCtx, hwPixelFormat, deviceType);
            // CreateDecoder has already freed the context on failure. Clearing the hardware
            // references here makes the next pass start fresh.
            if (videoDecoder is null)
            {
                hwFramesCtx?.Dispose();
                hwFramesCtx = null;
                hwDeviceCtx = null;
                continue;
            }

            // Size and format are read back from the opened context rather than copied from the
            // request.
            outFrameParameters = new FrameParameter(videoDecoder.Width, videoDecoder.Height, videoDecoder.PixelFormat);
            return videoDecoder;
        }

        throw new FFmpegException("Failed to open decoder");
    }

    private static unsafe AvCodecContextWrapper? CreateDecoder(ILogger logger,
        DecoderParameter decoderParameters, AVCodecContext* codecContext, AVCodec* selectedDecoder, BufferRefWrapper? hwDeviceCtx, BufferRefWrapper? hwFramesCtx, AVPixelFormat hwPixelFormat, AVHWDeviceType selectedDeviceType)
    {
        // The name is used only in the log line.
        var name = selectedDeviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE
            ? "soft"
            : av_hwdevice_get_type_name(selectedDeviceType);

        logger.LogInformation("[" + FfmpegUtils.BytePtrToStringUTF8(codecContext->codec->name) + "] Using Decoder: " + name);

        // No stream parameters are copied in, so size and codec id come straight from the caller's
        // DecoderParameter.
        codecContext->width = decoderParameters.FrameParameter.Width;
        codecContext->height = decoderParameters.FrameParameter.Height;
        codecContext->codec_id = decoderParameters.CodecId;

        // There are three cases. With a preallocated pool, the context gets the hardware format
        // and its own reference to the pool. With hardware but no pool, the decoder builds its own
        // pool with 8 extra surfaces. With software, the requested format is used.
        if (hwFramesCtx != null)
        {
            codecContext->pix_fmt = hwPixelFormat;
            codecContext->hw_frames_ctx = av_buffer_ref(hwFramesCtx.Pointer);
        }
        else if (selectedDeviceType != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
        {
            codecContext->pix_fmt = hwPixelFormat;
            codecContext->extra_hw_frames = 8;
        }
        else
        {
            codecContext->pix_fmt = decoderParameters.FrameParameter.Format;
        }

        if (hwDeviceCtx != null)
            codecContext->hw_device_ctx = av_buffer_ref(hwDeviceCtx.Pointer);

        var result = avcodec_open2(codecContext, selectedDecoder, null);
        if (result < 0)
        {
            // On a failed open everything allocated for this attempt is released, and null tells
            // the caller to try the next device type.
            hwDeviceCtx?.Dispose();
            hwFramesCtx?.Dispose();
            avcodec_free_context(&codecContext);
            return null;
        }

        // After opening, hw_frames_ctx is set either by the preallocated pool or by the decoder
        // itself, and the log shows which.
        FfmpegUtils.LogHwFramesContext(logger, LogLevel.Debug, "Decoder", codecContext->hw_frames_ctx);

        return new AvCodecContextWrapper(codecContext);
    }

    private static unsafe AVCodec* FindDecoderWithHardwareSupport(AVCodecID codecId, AVHWDeviceType deviceType)
    {
        void* opaque = null;
        // av_codec_iterate walks every registered codec, so the first decoder for this codec id
        // with a matching hardware config wins, even if an earlier decoder lacks one.
        var codec = av_codec_iterate(&opaque);
        while (codec != null)
        {
            if (av_codec_is_decoder(codec) != 0 && codec->id == codecId)
            {
                var config = 0;
                while (true)
                {
                    var hwConfig = avcodec_get_hw_config(codec, config);
                    if (hwConfig == null)
                        break;

                    // Bit 0x1 is AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX, the method that matches
                    // setting hw_device_ctx in CreateDecoder.
                    if (hwConfig->device_type == deviceType && (hwConfig->methods & 0x1) != 0)
                        return codec;

                    config++;
                }
            }

            codec = av_codec_iterate(&opaque);
        }

        return null;
    }

    private static unsafe AVPixelFormat FindSupportedPixelFormat(AVCodec* decoder, AVHWDeviceType deviceType)
    {
        var index = 0;
        while (true)
        {
            var hwConfig = avcodec_get_hw_config(decoder, index);
            if (hwConfig == null)
                break;

            // Only the device type is compared here, and the first matching config's pixel format,
            // such as AV_PIX_FMT_CUDA, is returned.
            if (hwConfig->device_type == deviceType)
                return hwConfig->pix_fmt;

            index++;
        }

        return AVPixelFormat.AV_PIX_FMT_NONE;
    }

    private static unsafe BufferRefWrapper? CreateHardwareFramesContext(BufferRefWrapper deviceCtx, FrameParameter frameParameter, AVPixelFormat hwFormat)
    {
        AVBufferRef* hwFrameBufferRef = av_hwframe_ctx_alloc(deviceCtx.Pointer);
        if (hwFrameBufferRef == null)
            return null;

        var framesContext = (AVHWFramesContext*)hwFrameBufferRef->data;
        framesContext->format = hwFormat;
        framesContext->sw_format = frameParameter.Format;

        framesContext->width = frameParameter.Width;
        framesContext->height = frameParameter.Height;

        // QSV gets a larger initial pool, 16 surfaces against 4 for other devices.
        if (hwFormat == AVPixelFormat.AV_PIX_FMT_QSV)
            framesContext->initial_pool_size = 16;
        else
            framesContext->initial_pool_size = 4;

        // This overrides the caller's format set above, so the pool's software format is NV12
        // whatever FrameParameter holds.
        framesContext->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;

        var result = av_hwframe_ctx_init(hwFrameBufferRef);
        if (result < 0)
        {
            // On a failed init the only reference is dropped, and null makes the caller try the
            // next device type.
            av_buffer_unref(&hwFrameBufferRef);
            return null;
        }

        return new BufferRefWrapper(hwFrameBufferRef);
    }
}
