using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Models;

namespace TelreRex.Exporter.Codec.MediaFilter;

/// <summary>
/// Everything the filter factory needs to draw the watermark, bundled into one
/// value.
/// </summary>
internal sealed record FilterRequest(
    FrameParameter Frame,
    string WatermarkText,
    float WatermarkOpacity,
    BufferRefWrapper? DecoderFramesCtx,
    BufferRefWrapper? EncoderFramesCtx,
    AVRational EncoderTimeBase,
    AVColorSpace ColorSpace,
    AVColorRange ColorRange);
