/*
 * Runs frames one at a time through a built filter graph that overlays a fixed watermark frame,
 * and collects every frame the sink then yields. Each Process call pushes the watermark copy and
 * the main frame into their buffer sources, then drains the sink until it needs more input. The
 * graph and the watermark frame are owned here and freed by Dispose, after which Process returns
 * nothing.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using System.Collections;

namespace TelreRex.Exporter.Codec.MediaFilter;

internal sealed class VideoFilter : IDisposable
{
    // buffersrc.h's flags, which FFmpeg.AutoGen does not generate.
    private const int AV_BUFFERSRC_FLAG_PUSH = 4, AV_BUFFERSRC_FLAG_KEEP_REF = 8;
    private readonly ILogger _logger;
    private readonly unsafe AVFilterContext* _bufferSrcCtx;
    private readonly unsafe AVFilterContext* _bufferSinkCtx;
    private readonly unsafe AVFilterContext* _bufferSrcWatermarkCtx;
    private readonly MediaFrame _watermarkFrame;

    private unsafe AVFilterGraph* _filterGraph;
    private bool _disposed = false;
    /// <summary>
    /// Holds input timestamps in arrival order; each frame drawn from the sink takes the oldest
    /// one.
    /// </summary>
    private Queue<long> _pendingPts = new Queue<long>(10);

    public unsafe VideoFilter(AVFilterGraph* filterGraph, AVFilterContext* bufferSrcCtx, AVFilterContext* bufferSrcWatermarkCtx, AVFilterContext* bufferSinkCtx, MediaFrame watermark, ILogger logger)
    {
        _logger = logger;
        _filterGraph = filterGraph;
        _bufferSrcCtx = bufferSrcCtx;
        _bufferSinkCtx = bufferSinkCtx;
        _bufferSrcWatermarkCtx = bufferSrcWatermarkCtx;
        _watermarkFrame = watermark;
    }

    public unsafe List<MediaFrame> Process(MediaFrame frame, CancellationToken cancellationToken, out bool failed)
    {
        var result = new List<MediaFrame>();
        failed = false;

        // After Dispose the graph is freed, so the call yields an empty list with failed left
        // false.
        if (_disposed)
            return result;

        // The timestamp is read before submitting, because the buffer source takes the frame's
        // references and leaves it blank.
        var pts = frame.Pointer->pts;

        if (!SubmitFrame(frame, out var code))
        {
            failed = true;
            _logger.LogWarning("Watermark filter rejected the frame: {Error}", FfmpegUtils.DecodeMessage(code));
            return result;
        }

        _pendingPts.Enqueue(pts);

        while (!cancellationToken.IsCancellationRequested)
        {
            var outFrame = MediaFrame.CreateFlushFrame();
            var ret = ffmpeg.av_buffersink_get_frame(_bufferSinkCtx, outFrame.Pointer);

            if (ret >= 0)
            {
                // If the sink yields more frames than were queued, the extra frames keep the
                // timestamp the graph gave them.
                if (_pendingPts.TryDequeue(out var pendingPts))
                    outFrame.Pointer->pts = pendingPts;

                result.Add(outFrame);
                continue;
            }

            outFrame.Dispose();

            // EAGAIN means the graph needs the next input and EOF means it is finished; neither is
            // a failure.
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                break;

            failed = true;
            _logger.LogWarning("Failed to get frame from the sink filter: {Error}", FfmpegUtils.DecodeMessage(ret));
            break;
        }

        return result;
    }

    // Push the frame into the watermark buffer before the main buffer.
    private unsafe bool SubmitFrame(MediaFrame frame, out int error)
    {
        // Giving the watermark the main frame's timestamp lets the overlay pair the two inputs for
        // the same moment.
        _watermarkFrame.Pointer->pts = frame.Pointer->pts;
        _watermarkFrame.Pointer->pkt_dts = frame.Pointer->pkt_dts;
        _watermarkFrame.Pointer->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;

        // KEEP_REF makes the source add its own reference, so the same watermark frame stays valid
        // for the next call.
        error = ffmpeg.av_buffersrc_add_frame_flags(_bufferSrcWatermarkCtx, _watermarkFrame, AV_BUFFERSRC_FLAG_KEEP_REF);
        if (error < 0)
            return false;

        // Software watermark buffer but hardware main frame. The software watermark frame cannot
        // enter a hardware overlay graph, so download the main frame first and filter in memory.
        if (!IsHardwareFrame(_watermarkFrame.PixelFormat) && IsHardwareFrame(frame.PixelFormat))
        {
            using var transferred = MediaFrame.CreateFlushFrame();
            error = ffmpeg.av_hwframe_transfer_data(transferred, frame, 0);
            if (error < 0)
                return false;

            // The transfer copies only the pixel data, so timestamps and other properties are
            // copied separately.
            ffmpeg.av_frame_copy_props(transferred, frame.Pointer);
            error = ffmpeg.av_buffersrc_add_frame_flags(_bufferSrcCtx, transferred.Pointer, AV_BUFFERSRC_FLAG_PUSH);
            return error >= 0;
        }

        error = ffmpeg.av_buffersrc_add_frame_flags(_bufferSrcCtx, frame.Pointer, AV_BUFFERSRC_FLAG_PUSH);
        return error >= 0;
    }

    public unsafe void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // avfilter_graph_free frees the graph with its filter contexts and sets the field to null
        // through its address.
        fixed (AVFilterGraph** ptr = &_filterGraph)
            ffmpeg.avfilter_graph_free(ptr);

        _watermarkFrame.Dispose();
    }

    // VAAPI, DXVA2, QSV, CUDA, D3D11
    private static bool IsHardwareFrame(AVPixelFormat format) => format switch
    {
        AVPixelFormat.AV_PIX_FMT_VAAPI => true,
        AVPixelFormat.AV_PIX_FMT_DXVA2_VLD => true,
        AVPixelFormat.AV_PIX_FMT_QSV => true,
        AVPixelFormat.AV_PIX_FMT_CUDA => true,
        AVPixelFormat.AV_PIX_FMT_D3D11 => true,
        _ => false,
    };
}
