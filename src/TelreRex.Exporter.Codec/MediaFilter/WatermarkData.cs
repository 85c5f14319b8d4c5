/*
 * Builds a throwaway filter graph for each call: a transparent color source, a conversion to rgba,
 * one drawtext filter per tile, and a buffersink, linked in a straight line. The graph is
 * configured, one frame is pulled from the sink, and the graph is freed in finally whatever
 * happens. The static lock lets only one graph be drawn at a time.
 */
using System.Globalization;
using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Exceptions;

namespace EncoderMachine;

internal static class WatermarkData
{
    // FFmpeg's drawtext draws through FreeType, which is not safe from two threads at once: one graph at a time.
    private static readonly Lock DrawLock = new();

    /// <summary>
    /// A transparent RGBA frame of the full size with the text drawn columns × rows times, centred in
    /// each tile, at the given opacity. FFmpeg's drawtext filter draws it.
    /// </summary>
    public static unsafe MediaFrame GetTiledWatermarkFrame(int width, int height, string text, float opacity, int columns, int rows)
    {
        using var drawScope = DrawLock.EnterScope();
        var graph = ffmpeg.avfilter_graph_alloc();
        if (graph == null)
            throw new FFmpegException("Failed to allocate the watermark graph");

        try
        {
            // Black at alpha 0 makes a fully transparent canvas.
            var head = CreateFilter(graph, "color", "canvas", $"c=black@0:s={width}x{height}");
            head = Link(head, CreateFilter(graph, "format", "rgba", "pix_fmts=rgba"));

            // Integer division: 1920×1080 in 4 columns and 3 rows gives 480×360 tiles, and
            // leftover pixels on the right or bottom stay empty. Zero columns or rows throw
            // DivideByZeroException.
            int tileWidth = width / columns, tileHeight = height / rows;
            // Null or empty text skips the drawing, so the frame is just the transparent canvas.
            for (int row = 0; !string.IsNullOrEmpty(text) && row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    var drawText = ffmpeg.avfilter_graph_alloc_filter(graph, ffmpeg.avfilter_get_by_name("drawtext"), $"text_{row}_{column}");
                    if (drawText == null)
                        throw new FFmpegException("Failed to allocate the drawtext filter");

                    ffmpeg.av_opt_set(drawText, "text", text, ffmpeg.AV_OPT_SEARCH_CHILDREN);
                    // No expansion, so sequences such as % in the text are drawn literally.
                    ffmpeg.av_opt_set(drawText, "expansion", "none", ffmpeg.AV_OPT_SEARCH_CHILDREN);
                    ffmpeg.av_opt_set(drawText, "fontcolor", "white@" + opacity.ToString(CultureInfo.InvariantCulture), ffmpeg.AV_OPT_SEARCH_CHILDREN);
                    // The smaller of a quarter of the tile height and the tile width per
                    // character, at least 8: a 480×360 tile with 12 characters gives min(90, 40) =
                    // 40.
                    ffmpeg.av_opt_set(drawText, "fontsize", Math.Max(8, Math.Min(tileHeight / 4, tileWidth / text.Length)).ToString(CultureInfo.InvariantCulture), ffmpeg.AV_OPT_SEARCH_CHILDREN);
                    // The tile's offset plus half the spare space: column 1 of 480-pixel tiles
                    // gives 480+(480-text_w)/2.
                    ffmpeg.av_opt_set(drawText, "x", $"{column * tileWidth}+({tileWidth}-text_w)/2", ffmpeg.AV_OPT_SEARCH_CHILDREN);
                    ffmpeg.av_opt_set(drawText, "y", $"{row * tileHeight}+({tileHeight}-text_h)/2", ffmpeg.AV_OPT_SEARCH_CHILDREN);
                    FfmpegUtils.ThrowIfError(ffmpeg.avfilter_init_str(drawText, null), "Failed to initialize the drawtext filter");
                    head = Link(head, drawText);
                }
            }

            // Each filter's output pad 0 feeds the next one's input pad 0; the sink ends the
            // chain.
            var sink = Link(head, CreateFilter(graph, "buffersink", "out", null));
            FfmpegUtils.ThrowIfError(ffmpeg.avfilter_graph_config(graph, null), "Failed to configure the watermark graph");

            var frame = MediaFrame.CreateFlushFrame();
            var result = ffmpeg.av_buffersink_get_frame(sink, frame);
            // The frame is freed before the throw; on success it holds its own reference to the
            // data, so freeing the graph leaves it valid.
            if (result < 0)
            {
                frame.Dispose();
                FfmpegUtils.ThrowIfError(result, "Failed to draw the watermark");
            }

            return frame;
        }
        finally
        {
            // Also frees any filters created before an exception.
            ffmpeg.avfilter_graph_free(&graph);
        }
    }

    private static unsafe AVFilterContext* CreateFilter(AVFilterGraph* graph, string name, string label, string? args)
    {
        AVFilterContext* filter;
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_graph_create_filter(&filter, ffmpeg.avfilter_get_by_name(name), label, args, null, graph),
            $"Failed to create the {name} filter");
        return filter;
    }

    private static unsafe AVFilterContext* Link(AVFilterContext* head, AVFilterContext* next)
    {
        FfmpegUtils.ThrowIfError(ffmpeg.avfilter_link(head, 0, next, 0));
        return next;
    }
}
