/*
 * Wraps a native FFmpeg codec context: it reports width, height and pixel format, falls back to 0
 * or AV_PIX_FMT_NONE once disposed, and converts implicitly to the raw pointer for FFmpeg calls.
 */
using EncoderMachine.Codec;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.Common;

public class AvCodecContextWrapper : UnsafeWrapper<AVCodecContext>
{
    public unsafe AvCodecContextWrapper(AVCodecContext* pointer) : base(pointer)
    {
    }

    public unsafe int Width => !IsDisposed ? Pointer->width : 0;

    public unsafe int Height => !IsDisposed ? Pointer->height : 0;

    public unsafe AVPixelFormat PixelFormat => !IsDisposed ? Pointer->pix_fmt : AVPixelFormat.AV_PIX_FMT_NONE;

    public static unsafe implicit operator AVCodecContext*(AvCodecContextWrapper codecContext) => codecContext.Pointer;

    protected override unsafe void OnDisposing()
    {
        // avcodec_free_context needs the pointer's address and sets it to null, so the nulled
        // value is stored back afterwards.
        var pointer = RawPointer;
        avcodec_free_context(&pointer);
        UpdatePointer(pointer);
    }
}
