/*
 * Composes a watermark onto decoded frames that stay in GPU memory. Supports accepts a request
 * only when the decoder's hardware frames context belongs to the subclass's device type and the
 * overlay filter exists. Prepare then converts the watermark in memory, uploads it into its own
 * hardware frame pool and bundles it with a new reference to the decoder's pool. BuildChain must
 * come after Prepare, because every filter it creates takes a reference to the device held in the
 * returned GraphInputs. Subclasses supply formats, filter names and the pool size, and may add
 * nodes before or after the overlay.
 */
using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.Common;

namespace TelreRex.Exporter.Codec.MediaFilter.Backends;

// Base for the hardware filter backends. Every one of them pushes the main and the watermark frames
// in the GPU.
internal abstract class HardwareBackendBase : IFilterBackend
{
    public abstract AVHWDeviceType DeviceType { get; }
    // Pixel format of the hardware frames, e.g AV_PIX_FMT_CUDA
    protected abstract AVPixelFormat HwPixelFormat { get; }
    // Name of the filter used for the composition of the main and the watermark frames, e.g overlay_cuda
    protected abstract string OverlayFilterName { get; }
    // Name of the filter used for the main frame scaling, e.g scale_cuda
    protected abstract string ScaleFilterName { get; }
    // Software pixel format for the watermark frame pool, e.g AV_PIX_FMT_YUVA420P
    protected abstract AVPixelFormat WatermarkSwFormat { get; }
    // Number of frames preallocated for the watermark pool; 0 leaves it to be grown on demand.
    // Backends that pin the hardware frames meanwhile the consumer keeps them alive
    // must pre-allocate enough frames to avoid deadlocks
    protected virtual int WatermarkPoolSize => 0;

    public unsafe bool Supports(FilterRequest request)
    {
        // Software-decoded frames have no frames context, so they are left to another backend.
        if (request.DecoderFramesCtx == null)
            return false;

        var frames = (AVHWFramesContext*) request.DecoderFramesCtx.Pointer->data;
        if (frames->device_ctx == null || frames->device_ctx->type != DeviceType)
            return false;

        // A null lookup means the linked FFmpeg libraries were built without this overlay filter.
        return ffmpeg.avfilter_get_by_name(OverlayFilterName) != null;
    }

    public unsafe GraphInputs Prepare(FilterRequest request, MediaFrame watermark)
    {
        var device = HardwareDeviceManager.GetOrCreateDeviceContext(DeviceType);
        BufferRefWrapper? watermarkPool = null;
        MediaFrame? watermarkFrame = null;

        try
        {
            watermarkPool = CreateWatermarkPool(watermark, device)
                ?? throw new FFmpegException($"Failed to create the {DeviceType} frames pool for the watermark");

            watermarkFrame = UploadWatermark(watermark, watermarkPool);

            // This is a separate reference, so disposing GraphInputs releases only this reference
            // and leaves the decoder's own context alive.
            var mainPool = new BufferRefWrapper(ffmpeg.av_buffer_ref(request.DecoderFramesCtx!.Pointer));
            return new GraphInputs(device, mainPool, watermarkPool, request.Frame.Format, watermarkFrame);
        }
        catch
        {
            // These are released in reverse order of creation, since the watermark frame was
            // allocated from the pool.
            watermarkFrame?.Dispose();
            watermarkPool?.Dispose();
            throw;
        }
    }

    public unsafe AVFilterContext* BuildChain(AVFilterGraph* graph, AVFilterContext* main, AVFilterContext* watermark, GraphInputs inputs, AVPixelFormat? outputFormat)
    {
        // Main frames pass through the input nodes first; with the default empty chain, mainHead
        // is the main source itself.
        var mainHead = LinkChain(graph, inputs, main, DescribeInputChain(inputs));

        AVFilterContext* overlay;
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_graph_create_filter(&overlay, ffmpeg.avfilter_get_by_name(OverlayFilterName), "overlay", "x=0:y=0", null, graph),
            $"Failed to create the {OverlayFilterName} filter");

        // Create a new reference for each filter; sharing the pointer leads to a double free filter_graph_free
        overlay->hw_device_ctx = ffmpeg.av_buffer_ref(inputs.Device.Pointer);

        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(mainHead, 0, overlay, 0));
        // Pad 1 of the overlay takes the watermark, which x=0:y=0 places at the top-left corner.
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(watermark, 0, overlay, 1));

        return LinkChain(graph, inputs, overlay, DescribeOutputChain(inputs, outputFormat));
    }

    protected virtual IEnumerable<FilterNode> DescribeInputChain(GraphInputs inputs) => [];

    /// <summary>
    /// Without an output format, the overlay output is returned as is. With NV12, for example, one
    /// scale node with format=nv12 converts the pixels on the GPU.
    /// </summary>
    protected virtual IEnumerable<FilterNode> DescribeOutputChain(GraphInputs inputs, AVPixelFormat? outputFormat)
    {
        if (outputFormat is not { } format)
            return [];

        return [new FilterNode(
            ScaleFilterName,
            "format=" + ffmpeg.av_get_pix_fmt_name(format),
            "scale_out")];
    }

    /// <summary>
    /// Creates and links each node in order, head to the new filter on pad 0, and returns the last
    /// one, or head itself when nodes is empty.
    /// </summary>
    private static unsafe AVFilterContext* LinkChain(AVFilterGraph* graph, GraphInputs inputs, AVFilterContext* head, IEnumerable<FilterNode> nodes)
    {
        foreach (var node in nodes)
        {
            AVFilterContext* filter;
            FfmpegUtils.ThrowIfError(ffmpeg.avfilter_graph_create_filter(&filter, ffmpeg.avfilter_get_by_name(node.Name), node.Label, node.Args, null, graph),
                $"Failed to create the {node.Name} filter");

            filter->hw_device_ctx = ffmpeg.av_buffer_ref(inputs.Device.Pointer);

            FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(head, 0, filter, 0));
            head = filter;
        }

        return head;
    }

    private unsafe BufferRefWrapper? CreateWatermarkPool(MediaFrame watermark, BufferRefWrapper device)
    {
        var poolRef = ffmpeg.av_hwframe_ctx_alloc(device.Pointer);
        if (poolRef == null)
            return null;

        // The pool matches the watermark's size exactly, so the upload below needs no scaling.
        var frames = (AVHWFramesContext*) poolRef->data;

        frames->format = HwPixelFormat;
        frames->sw_format = WatermarkSwFormat;
        frames->width = watermark.Width;
        frames->height = watermark.Height;
        frames->initial_pool_size = WatermarkPoolSize;

        if (ffmpeg.av_hwframe_ctx_init(poolRef) >= 0)
            return new BufferRefWrapper(poolRef);

        // The reference is released here because on failure no wrapper owns it.
        ffmpeg.av_buffer_unref(&poolRef);
        return null;
    }

    private static unsafe MediaFrame UploadWatermark(MediaFrame watermark, BufferRefWrapper poolRef)
    {
        var frames = (AVHWFramesContext*) poolRef.Pointer->data;

        using var converted = MediaFrame.CreateFrame(watermark.Width, watermark.Height, frames->sw_format);

        // Source and destination sizes are equal, so swscale only converts the pixel format, to
        // the pool's software format.
        var ctx = ffmpeg.sws_getContext(watermark.Width, watermark.Height, watermark.PixelFormat, converted.Width, converted.Height, converted.PixelFormat, ffmpeg.SWS_BILINEAR, null, null, null);
        if (ctx == null)
            throw new FFmpegException("Failed to create the watermark conversion context");

        ffmpeg.sws_scale(ctx, watermark.Pointer->data, watermark.Pointer->linesize, 0, watermark.Height, converted.Pointer->data, converted.Pointer->linesize);
        ffmpeg.sws_freeContext(ctx);

        var destination = new MediaFrame(ffmpeg.av_frame_alloc());
        try
        {
            // av_hwframe_get_buffer needs the hardware format and size set on the empty frame
            // before it takes a surface from the pool.
            destination.Pointer->format = (int) frames->format;
            destination.Pointer->width = watermark.Width;
            destination.Pointer->height = watermark.Height;

            FfmpegUtils.ThrowIfError(ffmpeg.av_hwframe_get_buffer(poolRef.Pointer, destination, 0), "Failed allocate HwFrame for watermark");
            FfmpegUtils.ThrowIfError(ffmpeg.av_hwframe_transfer_data(destination, converted, 0), "Failed to transfer watermark to GPU");

            return destination;
        }
        catch
        {
            destination.Dispose();
            throw;
        }
    }
}
