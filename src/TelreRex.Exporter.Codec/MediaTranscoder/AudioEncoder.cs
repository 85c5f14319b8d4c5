/*
 * Encodes planar float audio into AAC packets with FFmpeg. Initialize opens the encoder and a
 * sample FIFO, and must come first, because Encode throws without it. Each Encode call appends one
 * frame's samples to the FIFO and encodes as many whole encoder-sized frames as the FIFO then
 * holds. At end of stream, Flush encodes the leftover tail and drains the encoder. Frames sent to
 * the encoder carry a running sample count as their pts. Each received packet is shifted by the
 * encoder's initial padding and converted to ticks offset from the first input's timestamp.
 * Dispose releases the codec, the FIFO and the reused receive packet.
 */
using FFmpeg.AutoGen;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Core;

using System;
using System.Collections.Generic;
using System.Threading;

namespace TelreRex.Exporter.Codec.MediaTranscoder;

internal unsafe partial class AudioEncoder : IDisposable
{
    private readonly ILogger _logger;

    private AVCodecContext* _codecContext;
    private AVAudioFifo* _fifo;
    private int _sampleRate;
    private int _channels;
    /// <summary>
    /// Samples per encoder frame, read from the opened context; DrainFifo cuts the FIFO into chunks
    /// of this size.
    /// </summary>
    private int _frameSize;
    /// <summary>
    /// Running count of samples sent to the encoder, used as each frame's pts; Initialize resets it
    /// to zero.
    /// </summary>
    private long _nextPtsInSamples;
    /// <summary>
    /// Tick offset added to every packet timestamp: the first Encode call's inputPts, or 0 if that
    /// value is not positive.
    /// </summary>
    private long _startPtsInTicks;
    private bool _startPtsInitialized;
    /// <summary>
    /// Target of avcodec_receive_packet; each packet's contents are moved out, leaving it empty for
    /// the next receive.
    /// </summary>
    private readonly MediaPacket _encoderPacket = MediaPacket.AllocateEmpty();
    private bool _disposed;

    public AudioEncoder(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// (Re)opens FFmpeg's AAC encoder for planar float input at the given rate and channel count, with a FIFO
    /// that cuts the input into frames of its frame size.
    /// </summary>
    public void Initialize(int sampleRate, int channels)
    {
        // Frees any previous context and FIFO so Initialize can be called again with new settings.
        DisposeCodec();

        var codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_AAC);
        if (codec == null)
            throw new InvalidOperationException("AAC encoder not found");

        var context = ffmpeg.avcodec_alloc_context3(codec);
        context->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLTP;
        context->sample_rate = sampleRate;
        ffmpeg.av_channel_layout_default(&context->ch_layout, channels);
        // A time base of one sample makes frame and packet timestamps plain sample counts.
        context->time_base = new AVRational { num = 1, den = sampleRate };

        var result = ffmpeg.avcodec_open2(context, codec, null);
        if (result < 0)
        {
            // The context never reached _codecContext, so it is freed here before the negative
            // result goes to ThrowIfError.
            ffmpeg.avcodec_free_context(&context);
            FfmpegUtils.ThrowIfError(result, "Failed to open the AAC encoder");
        }

        _codecContext = context;
        _sampleRate = sampleRate;
        _channels = channels;
        _frameSize = context->frame_size;
        // The FIFO holds one FLTP plane per channel and starts with room for one encoder frame.
        _fifo = ffmpeg.av_audio_fifo_alloc(AVSampleFormat.AV_SAMPLE_FMT_FLTP, channels, _frameSize);
        // Timestamps restart from zero, and the next Encode call captures a new tick offset.
        _nextPtsInSamples = 0;
        _startPtsInitialized = false;
    }

    /// <summary>
    /// Write one resampled FLTP frame into the FIFO and encode every full frame it then holds.
    /// </summary>
    public List<MediaPacket> Encode(MediaFrame frame, long inputPts, CancellationToken cancellationToken)
    {
        var packets = new List<MediaPacket>();

        if (_codecContext == null || _fifo == null)
            throw new InvalidOperationException("Encoder not initialized");

        // Only the first call after Initialize sets the offset; later inputPts values are ignored,
        // since timing comes from the sample count.
        if (!_startPtsInitialized)
        {
            _startPtsInTicks = inputPts > 0 ? inputPts : 0;
            _startPtsInitialized = true;
        }

        var frameSamples = frame.Pointer->nb_samples;
        var channels = frame.Pointer->ch_layout.nb_channels;
        var format = (AVSampleFormat)frame.Pointer->format;

        // Empty frames yield no packets, but the tick offset above has already been captured.
        if (frameSamples <= 0)
            return packets;

        // Defensive check after resampling: anything other than the encoder's channel count / FLTP is a resampler bug.
        if (channels != _channels || format != AVSampleFormat.AV_SAMPLE_FMT_FLTP)
        {
            _logger.LogWarning("Audio frame dropped: expected {ExpectedChannels} ch / FLTP, got {ActualChannels} ch / {Format}",
                _channels, channels, format);
            return packets;
        }

        // av_audio_fifo_write takes an array of plane pointers, so the frame's first _channels
        // data planes are gathered on the stack.
        var fifoData = stackalloc void*[_channels];
        for (uint ch = 0; ch < (uint)_channels; ch++)
            fifoData[ch] = frame.Pointer->data[ch];

        var written = ffmpeg.av_audio_fifo_write(_fifo, fifoData, frameSamples);
        // A partial write is logged and the written samples are still drained; only a write of
        // nothing returns early.
        if (written < frameSamples)
        {
            _logger.LogWarning("Audio FIFO overflow: written {Written} of {Samples} samples", written, frameSamples);
            if (written <= 0)
                return packets;
        }

        // Only whole frames are encoded here; a shorter remainder waits in the FIFO for more input
        // or for Flush.
        DrainFifo(packets, flushTail: false, cancellationToken);

        return packets;
    }

    /// <summary>
    /// EOF flush: send the remaining tail plus a NULL frame to drain the encoder.
    /// </summary>
    public List<MediaPacket> Flush(CancellationToken cancellationToken)
    {
        var packets = new List<MediaPacket>();

        if (_codecContext == null || _fifo == null)
            return packets;

        // flushTail lets the final partial frame go out with fewer than _frameSize samples.
        DrainFifo(packets, flushTail: true, cancellationToken);

        // A null frame tells the encoder the stream has ended, so the receive below collects its
        // delayed packets.
        ffmpeg.avcodec_send_frame(_codecContext, null);
        ReceivePackets(packets, cancellationToken);

        return packets;
    }

    private void DrainFifo(List<MediaPacket> packets, bool flushTail, CancellationToken cancellationToken)
    {
        // Stops on cancellation, an empty FIFO, a partial frame when not flushing, or a failed
        // encode. Example with _frameSize 1024 and 2500 samples held: two 1024-sample frames are
        // encoded and 452 remain; with flushTail a third 452-sample frame follows.
        while (!cancellationToken.IsCancellationRequested)
        {
            var available = ffmpeg.av_audio_fifo_size(_fifo);
            if (available <= 0)
                break;
            if (available < _frameSize && !flushTail)
                break;

            var samplesToRead = Math.Min(available, _frameSize);
            if (!EncodeOneFrame(samplesToRead, packets, cancellationToken))
                break;
        }
    }

    /// <summary>
    /// Encode the next <paramref name="samples"/> samples of the FIFO as one frame.
    /// </summary>
    private bool EncodeOneFrame(int samples, List<MediaPacket> packets, CancellationToken cancellationToken)
    {
        // A fresh frame per chunk; the finally block frees it whether encoding succeeds or not.
        var frame = ffmpeg.av_frame_alloc();
        try
        {
            frame->nb_samples = samples;
            frame->format = (int)AVSampleFormat.AV_SAMPLE_FMT_FLTP;
            frame->sample_rate = _sampleRate;
            ffmpeg.av_channel_layout_default(&frame->ch_layout, _channels);
            // Allocates one buffer per channel plane, sized for nb_samples, which the FIFO read
            // then fills through extended_data.
            if (ffmpeg.av_frame_get_buffer(frame, 0) < 0)
                return false;

            var read = ffmpeg.av_audio_fifo_read(_fifo, (void**)frame->extended_data, samples);
            if (read <= 0)
                return false;

            // The pts advances by the samples actually read, so consecutive frames stay contiguous
            // whatever the input timestamps were.
            frame->nb_samples = read;
            frame->pts = _nextPtsInSamples;
            _nextPtsInSamples += read;

            if (ffmpeg.avcodec_send_frame(_codecContext, frame) < 0)
                return false;

            ReceivePackets(packets, cancellationToken);
            return true;
        }
        finally
        {
            ffmpeg.av_frame_free(&frame);
        }
    }

    /// <summary>
    /// Take every packet the encoder has ready, timed in ticks from the first input's timestamp. The
    /// encoder's priming (its initial padding) is counted from that timestamp.
    /// </summary>
    private void ReceivePackets(List<MediaPacket> packets, CancellationToken cancellationToken)
    {
        // Receives until the encoder has no packet ready or cancellation is requested.
        while (!cancellationToken.IsCancellationRequested && ffmpeg.avcodec_receive_packet(_codecContext, _encoderPacket) >= 0)
        {
            var packet = MediaPacket.AllocateEmpty();
            ffmpeg.av_packet_move_ref(packet, _encoderPacket);
            // Example at 48000 Hz with initial_padding 1024: a packet pts of 1024 becomes 2048
            // samples, which is 426666 ticks after the offset.
            packet.Timestamp = SamplesToTicks(packet.Timestamp + _codecContext->initial_padding);
            packet.DecompressionTimestamp = SamplesToTicks(packet.DecompressionTimestamp + _codecContext->initial_padding);
            // Durations get no offset or padding; at 48000 Hz, 1024 samples give 213333 ticks
            // after integer truncation.
            packet.Duration = SamplesToDurationTicks(packet.Duration);
            packet.MediaType = AVMediaType.AVMEDIA_TYPE_AUDIO;
            packet.AudioCodecType = CodecType.AAC;
            packet.SampleRate = _sampleRate;
            packets.Add(packet);
        }
    }

    /// <summary>
    /// Timestamps that would fall before zero are clamped to 0.
    /// </summary>
    private long SamplesToTicks(long samples) =>
        Math.Max(0, _startPtsInTicks + SamplesToDurationTicks(samples));

    private long SamplesToDurationTicks(long samples)
    {
        // A rate that was never set yields 0 instead of dividing by zero.
        if (_sampleRate <= 0)
            return 0;
        return samples * TimeSpan.TicksPerSecond / _sampleRate;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;

        _disposed = true;
        DisposeCodec();
        _encoderPacket.Dispose();
    }

    private void DisposeCodec()
    {
        if (_codecContext != null)
        {
            // Copied to a local because avcodec_free_context takes the address of the pointer.
            var ctx = _codecContext;
            ffmpeg.avcodec_free_context(&ctx);
            _codecContext = null;
        }

        if (_fifo != null)
        {
            ffmpeg.av_audio_fifo_free(_fifo);
            _fifo = null;
        }
    }
}
