/*
 * Feeds video packets to a decoder context from DecoderFactory and returns decoded frames.
 * Initialize must come first; it replaces any earlier context and restarts key-frame gating, so
 * packets before the first key packet are dropped. SendPacket returns false only when there is no
 * context or the decoder wants its output drained (EAGAIN), in which case the caller drains
 * ReceiveFrame and resends. ReceiveFrame hands over its internal frame and allocates a fresh one,
 * so the caller owns every frame it gets. SendEof followed by draining ReceiveFrame releases the
 * delayed frames.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Models;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.MediaDecoder
{
    internal sealed class VideoDecoder : IDisposable
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<VideoDecoder> _logger;
        /// <summary>
        /// This is the receive target, and it is swapped for a new empty frame after each
        /// successful receive.
        /// </summary>
        private MediaFrame _frame = MediaFrame.CreateFlushFrame();
        private AvCodecContextWrapper? _codecContext;
        private BufferRefWrapper? _hwFramesCtx;
        private bool _disposed;
        private bool _keyFrameRequired = true;

        public VideoDecoder(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<VideoDecoder>();
        }

        public bool IsInitialized => _codecContext is not null;

        public BufferRefWrapper? HwFramesCtx => _hwFramesCtx;

        private FrameParameter DecodedFrame { set; get; }

        private bool ReceivedEof { set; get; }

        public void Initialize(DecoderParameter parameter, bool preallocateHwFrames = true)
        {
            DisposeCodec();
            _codecContext = DecoderFactory.CreateVideoDecoderContext(_loggerFactory, parameter, out var frame, out var hwFramesCtx, preallocateHwFrames);
            _hwFramesCtx = hwFramesCtx;
            DecodedFrame = frame;

            _keyFrameRequired = true;
            ReceivedEof = false;
        }

        public unsafe bool SendPacket(MediaPacket packet)
        {
            if (_codecContext is null)
                return false;

            if (_keyFrameRequired)
            {
                if (!packet.IsKeyPacket)
                    return true; // Drop silently until a key packet arrives

                _keyFrameRequired = false;
            }

            var result = avcodec_send_packet(_codecContext, packet);
            if (result >= 0)
                return true;

            // EAGAIN means decoded frames must be drained first, so false asks the caller to
            // resend this same packet afterwards.
            if (result == AVERROR(EAGAIN))
                return false;

            // Other errors drop the packet; returning true stops the caller from resending it.
            _logger.LogDebug("Video decoder rejected packet: {Error}", FfmpegUtils.DecodeMessage(result));
            return true;
        }

        /// <summary>
        /// Signals end-of-stream so the decoder can flush B-frames and delayed frames.
        /// </summary>
        public unsafe void SendEof()
        {
            // A null packet puts the decoder into draining mode, and it accepts no new packets
            // until Initialize opens a new context.
            if (_codecContext is not null)
                avcodec_send_packet(_codecContext, null);
        }

        /// <param name="failed">True when a real decoder error occurred (corrupt stream), not just "needs more data".</param>
        public unsafe MediaFrame? ReceiveFrame(out bool failed)
        {
            failed = false;

            if (_codecContext is null)
                return null;

            var ret = avcodec_receive_frame(_codecContext, _frame);

            if (ret == AVERROR_EOF)
            {
                ReceivedEof = true;
                return null;
            }

            if (ret != 0)
            {
                // Clearing anything left in the receive target keeps stale data out of the next
                // receive.
                _frame.Wipe();

                if (ret != AVERROR(EAGAIN))
                {
                    failed = true;
                    _logger.LogDebug("Video decoder failed to produce a frame: {Error}", FfmpegUtils.DecodeMessage(ret));
                }

                return null;
            }

            // YUVJ420P has the same plane layout as YUV420P, so only the format tag changes.
            _frame.PixelFormat = _frame.PixelFormat == AVPixelFormat.AV_PIX_FMT_YUVJ420P
                ? AVPixelFormat.AV_PIX_FMT_YUV420P
                : _frame.PixelFormat;

            // Ownership moves to the caller without copying, and the decoder keeps a new empty
            // frame for the next call.
            var frame = _frame;
            _frame = MediaFrame.CreateFlushFrame();
            return frame;
        }

        private void DisposeCodec()
        {
            if (_codecContext is null)
                return;

            _codecContext.Dispose();
            _codecContext = null;
            // The frames context belongs to this decoder instance, so it is released together with
            // the codec context.
            _hwFramesCtx?.Dispose();
            _hwFramesCtx = null;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            DisposeCodec();
            _frame.Dispose();
        }
    }
}
