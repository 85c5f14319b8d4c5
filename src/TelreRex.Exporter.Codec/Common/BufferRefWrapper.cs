/*
 * Holds one reference to an FFmpeg reference-counted buffer, such as a hardware device or frames
 * context.
 */
using EncoderMachine.Codec;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.Common;

public class BufferRefWrapper : UnsafeWrapper<AVBufferRef>
{
    private bool _needDispose = true;

    public unsafe BufferRefWrapper(AVBufferRef* pointer) : base(pointer)
    {
    }

    protected override unsafe void OnDisposing()
    {
        if (!_needDispose)
            return;

        var pointer = RawPointer;
        // av_buffer_unref drops only this reference and nulls the local pointer; the buffer itself
        // goes when its last reference does.
        av_buffer_unref(&pointer);
        UpdatePointer(pointer);
    }
}
