using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Common;

namespace TelreRex.Exporter.Codec.MediaFilter.Backends;

// One way of drawing the watermark over the main frame: on a device, or in memory.
internal interface IFilterBackend
{
    /// <summary>
    /// AV_HWDEVICE_TYPE_NONE for the in-memory backend.
    /// </summary>
    AVHWDeviceType DeviceType { get; }

    /// <summary>
    /// Checked before Prepare; false means another backend must be used.
    /// </summary>
    bool Supports(FilterRequest request);

    // The buffers and the watermark frame the graph is built on.
    GraphInputs Prepare(FilterRequest request, MediaFrame watermark);

    // Links the main and the watermark sources into the chain and returns its last filter.
    unsafe AVFilterContext* BuildChain(AVFilterGraph* graph, AVFilterContext* main, AVFilterContext* watermark, GraphInputs inputs, AVPixelFormat? outputFormat);
}
