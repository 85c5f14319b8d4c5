using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.MediaFilter.Backends;
using TelreRex.Exporter.Codec.Models;

namespace TelreRex.Exporter.Codec.MediaFilter;

/// <summary>
/// Builds the watermark filter graph: the backends are tried in the order of the
/// <see cref="Backends"/> table below, and the first <see cref="IFilterBackend"/>
/// that supports the request and builds without error is used.
/// </summary>
internal static class FilterFactory
{
    /// <summary>
    /// Ordered by priority. The last entry draws the same watermark with nothing
    /// but the CPU and is the fallback when no device backend could be built.
    /// </summary>
    private static readonly IFilterBackend[] Backends =
    [
        new CudaBackend(),
        new QsvBackend(),
        new SoftwareBackend()
    ];

    /// <summary>
    /// Throws FFmpegException both when no backend supports the request and when every supporting
    /// backend threw while being assembled.
    /// </summary>
    public static VideoFilter CreateFilter(ILoggerFactory loggerFactory, FilterRequest request)
    {
        var logger = loggerFactory.CreateLogger<VideoFilter>();
        // Set only after a backend threw, so the fallback warning is not logged when software is
        // simply the first backend that supports the request.
        var failed = false;

        foreach (var backend in Backends)
        {
            if (!backend.Supports(request))
                continue;

            // Only reached when an earlier backend was tried and threw.
            if (failed && backend.DeviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                logger.LogWarning("Fallback on software filter");

            try
            {
                return Assemble(backend, request, logger);
            }
            catch (Exception ex)
            {
                // Assemble has already freed its graph and watermark before rethrowing, so the
                // loop moves to the next backend without any cleanup here.
                failed = true;
                logger.LogWarning(ex, "Filter backend {Backend} failed, trying the next one",
                    NameOf(backend));
            }
        }

        throw new FFmpegException("Failed to build the watermark filter");
    }

    /// <summary>
    /// The backend's device type name, or "soft" for the software one, which has no
    /// device type to name.
    /// </summary>
    private static string NameOf(IFilterBackend backend) =>
        backend.DeviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE
            ? "soft"
            : ffmpeg.av_hwdevice_get_type_name(backend.DeviceType);

    /// <summary>
    /// Creates the graph - main + watermark in, one frame out - lets the
    /// backend build the chain, configures it, and hands the result back together
    /// with the watermark frame the backend prepared.
    /// </summary>
    private static unsafe VideoFilter Assemble(
        IFilterBackend backend, FilterRequest request, ILogger logger)
    {
        // The tiled source frame lives only for this call; what the filter keeps is the watermark
        // taken from the prepared inputs.
        using var watermarkFrame = EncoderMachine.WatermarkData.GetTiledWatermarkFrame(
            request.Frame.Width, request.Frame.Height,
            request.WatermarkText, request.WatermarkOpacity, 5, 3);

        var graph = ffmpeg.avfilter_graph_alloc();
        if (graph == null)
            throw new FFmpegException("Failed to allocate the filter graph");

        // Declared outside the try so the catch can dispose it; on success ownership passes to the
        // returned VideoFilter.
        MediaFrame? watermark = null;
        try
        {
            using var inputs = backend.Prepare(request, watermarkFrame);
            watermark = inputs.Watermark;

            var main = CreateSourceFilter(graph, request, inputs);
            var mark = CreateWatermarkSourceFilter(graph, request, inputs);
            var sink = CreateSinkFilter(graph);

            // The chain's last filter feeds pad 0 of the sink, which is the buffersink's only
            // input.
            FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(
                backend.BuildChain(graph, main, mark, inputs, OutputFormat(request)), 0, sink, 0));

            // Configuration must follow every link because it negotiates formats across the whole
            // graph; a failure here lands in the catch like any other.
            FfmpegUtils.ThrowIfError(ffmpeg.avfilter_graph_config(graph, null));
            logger.LogInformation("Using filter: {Backend}", NameOf(backend));

            return new VideoFilter(graph, main, mark, sink, watermark, logger);
        }
        catch
        {
            // Freeing the graph also frees every filter context allocated in it, so the sources
            // and the sink need no separate release.
            ffmpeg.avfilter_graph_free(&graph);
            watermark?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The software format of the encoder's frames context, or null when none is needed.
    /// <para>
    /// It is handed over only when both the decoder and the encoder frames contexts
    /// exist, belong to the same device and are not the same context.
    /// </para>
    /// </summary>
    private static unsafe AVPixelFormat? OutputFormat(FilterRequest request)
    {
        // Without both frames contexts the chain is left to pick its own output format.
        if (request.EncoderFramesCtx == null || request.DecoderFramesCtx == null)
            return null;

        var source = (AVHWFramesContext*)request.DecoderFramesCtx.Pointer->data;
        var sink = (AVHWFramesContext*)request.EncoderFramesCtx.Pointer->data;
        if (source->device_ctx != sink->device_ctx)
            return null;

        if (request.EncoderFramesCtx.Pointer->data == request.DecoderFramesCtx.Pointer->data)
            return null; // the sink would be allocated by the source pool itself

        return sink->sw_format;
    }

    private static unsafe AVFilterContext* CreateSourceFilter(
        AVFilterGraph* graph, FilterRequest request, GraphInputs inputs)
    {
        return CreateBufferSource(graph, "in_main", request.Frame.Width, request.Frame.Height,
            inputs.MainFormat, inputs.MainPool, request);
    }

    private static unsafe AVFilterContext* CreateWatermarkSourceFilter(
        AVFilterGraph* graph, FilterRequest request, GraphInputs inputs)
    {
        return CreateBufferSource(graph, "in_watermark", inputs.Watermark.Width,
            inputs.Watermark.Height, inputs.Watermark.PixelFormat,
            inputs.WatermarkPool, request);
    }

    private static unsafe AVFilterContext* CreateBufferSource(
        AVFilterGraph* graph, string name, int width, int height,
        AVPixelFormat format, BufferRefWrapper? pool, FilterRequest request)
    {
        var source = ffmpeg.avfilter_graph_alloc_filter(
            graph, ffmpeg.avfilter_get_by_name("buffer"), name);
        if (source == null)
            throw new FFmpegException($"Failed to allocate the {name} buffer filter");

        var parameters = ffmpeg.av_buffersrc_parameters_alloc();
        parameters->width = width;
        parameters->height = height;
        // Both sources use the encoder time base, so frames pushed into either input must carry
        // timestamps in that base.
        parameters->time_base = request.EncoderTimeBase;
        parameters->format = (int)format;
        // A null pool leaves this source expecting frames in system memory.
        if (pool != null)
        {
            parameters->hw_frames_ctx = pool.Pointer;
        }
        parameters->color_range = request.ColorRange;
        parameters->color_space = request.ColorSpace;

        // The parameters struct can be freed right after this call, because setting it takes its
        // own reference to the frames context.
        ffmpeg.av_buffersrc_parameters_set(source, parameters);
        ffmpeg.av_free(parameters);

        // Must come after the parameters are set, since the buffer source reads them when it
        // initialises.
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_init_str(source, null),
            "Failed to create the buffer filter");
        return source;
    }

    private static unsafe AVFilterContext* CreateSinkFilter(AVFilterGraph* graph)
    {
        AVFilterContext* sink;
        FfmpegUtils.ThrowIfError(
            ffmpeg.avfilter_graph_create_filter(&sink, ffmpeg.avfilter_get_by_name("buffersink"),
                "out", null, null, graph),
            "Failed to create the buffersink filter");
        return sink;
    }
}
