/*
 * Frame width, height and pixel format, shared by the decoder and encoder parameter records.
 */
using FFmpeg.AutoGen;

namespace TelreRex.Exporter.Codec.Models;

public record FrameParameter(int Width, int Height, AVPixelFormat Format)
{
    public AVPixelFormat Format { get; } = Format;
}
