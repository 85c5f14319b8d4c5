using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Common;

namespace TelreRex.Exporter.Codec.MediaFilter.Backends;

// Inputs required to build the filter graph. All the buffer references must outlive the graph.
internal sealed record GraphInputs(BufferRefWrapper? Device, BufferRefWrapper? MainPool, BufferRefWrapper? WatermarkPool, AVPixelFormat MainFormat, MediaFrame Watermark) : IDisposable
{
    /// <summary>
    /// Releases only the two frame pools; Device and Watermark are not disposed here.
    /// </summary>
    public void Dispose()
    {
        MainPool?.Dispose();
        WatermarkPool?.Dispose();
    }
}
