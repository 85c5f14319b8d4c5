/*
 * Wraps native FFmpeg codec parameters, exposing their frame rate, and frees them through
 * avcodec_parameters_free on disposal.
 */
using EncoderMachine.Codec;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.Common;

public class AvCodecParametersWrapper : UnsafeWrapper<AVCodecParameters>
{
    public unsafe AvCodecParametersWrapper(AVCodecParameters* pointer) : base(pointer)
    {
    }

    /// <summary>
    /// After disposal the rate reads as a zero AVRational (0/0) instead of touching freed memory.
    /// </summary>
    public unsafe AVRational FrameRate => !IsDisposed ? Pointer->framerate : new AVRational();

    protected override unsafe void OnDisposing()
    {
        var pointer = RawPointer;
        avcodec_parameters_free(&pointer);
        UpdatePointer(pointer);
    }
}
