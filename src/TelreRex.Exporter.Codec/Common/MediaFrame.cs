/*
 * Wraps an FFmpeg AVFrame that holds either a picture or audio samples. It reports size and format
 * with fallbacks after disposal and converts implicitly to the native pointer. CreateFlushFrame
 * gives an empty frame for a decoder to fill, and CreateFrame gives one with its own picture
 * buffers. Wipe releases the buffers but keeps the frame, while disposal frees the frame itself.
 */
using EncoderMachine.Codec;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.Common;

public class MediaFrame : UnsafeWrapper<AVFrame>
{
    public unsafe MediaFrame(AVFrame* pointer) : base(pointer)
    {
    }

    public unsafe int Width => !IsDisposed ? Pointer->width : 0;

    public unsafe int Height => !IsDisposed ? Pointer->height : 0;

    public unsafe AVPixelFormat PixelFormat
    {
        get => !IsDisposed ? (AVPixelFormat)Pointer->format : AVPixelFormat.AV_PIX_FMT_NONE;
        set
        {
            if (!IsDisposed)
                Pointer->format = (int)value;
        }
    }

    /// <summary>A frame that holds no picture.</summary>
    public unsafe bool IsFlush => IsDisposed || Pointer->buf[0] == null;

    /// <summary>
    /// The native format field serves both media types, so only one of PixelFormat and SampleFormat
    /// is meaningful for a given frame.
    /// </summary>
    public unsafe AVSampleFormat SampleFormat => !IsDisposed
        ? (AVSampleFormat)Pointer->format
        : AVSampleFormat.AV_SAMPLE_FMT_NONE;

    public static unsafe implicit operator AVFrame*(MediaFrame frame) => frame.Pointer;

    public static unsafe MediaFrame CreateFlushFrame()
    {
        // av_frame_alloc sets no data buffers, so the new frame reports IsFlush until something
        // fills it.
        var frame = av_frame_alloc();
        return new MediaFrame(frame);
    }

    protected override unsafe void OnDisposing()
    {
        var pointer = RawPointer;
        av_frame_free(&pointer);
        UpdatePointer(pointer);
    }

    public unsafe void Wipe()
    {
        // av_frame_unref releases the data and resets the fields, but the AVFrame stays allocated
        // for reuse.
        av_frame_unref(Pointer);
    }

    public static unsafe MediaFrame CreateFrame(int width, int height, AVPixelFormat format)
    {
        var frame = av_frame_alloc();
        frame->width = width;
        frame->height = height;
        frame->format = (int)format;

        var ret = av_frame_get_buffer(frame, 2);
        // On a nonzero result the half-built frame is freed before the error is reported, so
        // nothing is left allocated.
        if (ret != 0)
        {
            av_frame_free(&frame);
            FfmpegUtils.ThrowIfError(ret, "Failed allocate new frame");
        }

        return new MediaFrame(frame);
    }
}
