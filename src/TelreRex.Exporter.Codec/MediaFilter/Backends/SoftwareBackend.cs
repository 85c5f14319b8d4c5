/*
 * Composes the watermark in system memory with the CPU overlay filter and acts as the fallback,
 * since it accepts every request. Prepare clones the watermark frame so GraphInputs owns its own
 * reference and holds no hardware pools. BuildChain links the main and watermark sources into the
 * overlay and converts the result back to the main format.
 */
using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.Common;

namespace TelreRex.Exporter.Codec.MediaFilter.Backends;

internal sealed class SoftwareBackend : IFilterBackend
{
    public AVHWDeviceType DeviceType => AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;

    public bool Supports(FilterRequest request) => true;

    public unsafe GraphInputs Prepare(FilterRequest request, MediaFrame watermark)
    {
        var cloned = ffmpeg.av_frame_clone(watermark.Pointer);
        if (cloned == null)
            throw new FFmpegException("Failed to clone the watermark frame");

        // There is no device and there are no pools, so the graph runs entirely on software
        // frames.
        return new GraphInputs(null, null, null, MainFormat(request), new MediaFrame(cloned));
    }

    public unsafe AVFilterContext* BuildChain(AVFilterGraph* graph, AVFilterContext* main, AVFilterContext* watermark, GraphInputs inputs, AVPixelFormat? outputFormat)
    {
        AVFilterContext* overlay;
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_graph_create_filter(&overlay, ffmpeg.avfilter_get_by_name("overlay"), "overlay", "x=0:y=0", null, graph), "Failed to create the overlay filter");
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(main, 0, overlay, 0));
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(watermark, 0, overlay, 1));

        // The overlay gives yuv420p; the encoder takes the main frame's format.
        AVFilterContext* format;
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_graph_create_filter(&format, ffmpeg.avfilter_get_by_name("format"), "format_out", "pix_fmts=" + ffmpeg.av_get_pix_fmt_name(inputs.MainFormat), null, graph), "Failed to create the format filter");
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(overlay, 0, format, 0));

        return format;
    }

    /// <summary>
    /// For a hardware decoder the frames are downloaded into memory before filtering, so the format
    /// to restore is the pool's software format, not the hardware one.
    /// </summary>
    private static unsafe AVPixelFormat MainFormat(FilterRequest request)
    {
        if (request.DecoderFramesCtx == null)
            return request.Frame.Format;

        var frames = (AVHWFramesContext*) request.DecoderFramesCtx.Pointer->data;
        return frames->sw_format;
    }
}
