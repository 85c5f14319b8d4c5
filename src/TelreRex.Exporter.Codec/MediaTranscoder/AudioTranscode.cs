/*
 * Decodes incoming audio packets, converts the decoded samples to planar float at a fixed rate and
 * channel count, and re-encodes them, pushing the encoded packets downstream as a pipeline stage.
 * ProcessAsync pulls each input packet and routes it: silence markers become zeroed frames that go
 * straight to the encoder, while ordinary packets go through the decoder, then the resampler
 * unless a frame already matches the target, then the encoder. A flush packet drains the resampler
 * and encoder, emits a flush packet tagged as audio, and ends the loop. A failure budget shared
 * across iterations stops the stage after repeated failures.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Codec.MediaDecoder;
using TelreRex.Exporter.Core;

namespace TelreRex.Exporter.Codec.MediaTranscoder;

public partial class AudioTranscode : TransformBlockBase<MediaPacket, MediaPacket>
{
    private readonly ILogger _logger;

    private readonly AudioDecoder _decoder;

    private readonly AudioResampler _resampler;

    private readonly AudioEncoder _encoder;

    /// <summary>
    /// Target rate and channel count for resampled output, silence frames and the encoder alike.
    /// </summary>
    private readonly int _sampleRate;

    private readonly int _channels;

    /// <summary>
    /// This and the next two counters only feed the final log line.
    /// </summary>
    private long _decodedFrames;

    private long _encodedPackets;

    private long _silencePackets;

    private readonly Lock _disposeLock = new();

    private bool _disposed;

    /// <summary>
    /// Codec and rate the decoder was last initialized for, compared on every audio packet.
    /// </summary>
    private CodecType _currentCodecType;

    private int _currentSampleRate;

    /// <summary>
    /// Each failed packet decrements this and any success resets it to 10, so ten consecutive
    /// failures make the next iteration throw before it reads more input.
    /// </summary>
    private int _errors = 10;

    public AudioTranscode(ILogger logger, int sampleRate, int channels = 1)
        : base(logger, 30)
    {
        _logger = logger;
        _sampleRate = sampleRate;
        _channels = channels;
        _decoder = new AudioDecoder();
        _resampler = new AudioResampler();
        _encoder = new AudioEncoder(logger);
        // Fixing the resampler output to the same format, rate and channels as the encoder and as
        // the silence frames means the encoder only ever receives one layout.
        _resampler.SetOutputFormat(AVSampleFormat.AV_SAMPLE_FMT_FLTP, sampleRate, channels);
        _encoder.Initialize(sampleRate, channels);
    }

    public int SampleRate => _sampleRate;

    public int Channels => _channels;

    protected override async Task ProcessAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Audio transcoding started: target AAC {SampleRate} Hz, {Channels} ch",
            _sampleRate, _channels);

        while (!cancellationToken.IsCancellationRequested)
        {
            if (_errors <= 0) throw new FFmpegException("Too many errors on audio transcoding");

            var packet = await GetNextInputAsync(cancellationToken);
            // A null input ends the loop without draining the resampler or encoder; only a flush
            // packet does that.
            if (packet == null) break;

            try
            {
                if (packet.IsFlush)
                {
                    // Draining first means downstream receives all tail audio before the flush
                    // marker.
                    await FlushAndPushAsync(cancellationToken);

                    var flushPacket = MediaPacket.CreateFlushPacket(1);
                    flushPacket.MediaType = AVMediaType.AVMEDIA_TYPE_AUDIO;
                    await PushToOutputAsync(flushPacket, cancellationToken);

                    _logger.LogInformation(
                        "Audio transcoding finished: {Frames} frames decoded, {Packets} AAC packets, {Silence} silence gaps",
                        _decodedFrames, _encodedPackets, _silencePackets);
                    break;
                }

                var ok = packet.IsSilence
                    ? await ProcessSilenceAsync(packet, cancellationToken)
                    : await ProcessAudioPacketAsync(packet, cancellationToken);

                if (!ok)
                {
                    _errors--;
                    _logger.LogWarning("Audio transcoding error, {Errors} attempts remaining", _errors);
                    // Skipping the reset keeps the budget counting down; the finally block still
                    // disposes the packet.
                    continue;
                }

                _errors = 10;
            }
            finally
            {
                // Every input packet is disposed here on all paths, including flush and break,
                // because pushed output consists of new packets.
                packet.Dispose();
            }
        }
    }

    private async Task<bool> ProcessSilenceAsync(MediaPacket packet, CancellationToken cancellationToken)
    {
        // For example, 1.5 s at 48000 Hz gives 72000 samples; durations shorter than one sample
        // truncate to 0 and count as success.
        var totalSamples = (long)(packet.SilenceDuration.TotalSeconds * _sampleRate);
        if (totalSamples <= 0)
            return true;

        _silencePackets++;
        _logger.LogDebug("Inserting {Duration} of silence ({Samples} samples)",
            packet.SilenceDuration, totalSamples);

        var timestamp = packet.Timestamp;
        var remaining = totalSamples;

        while (remaining > 0 && !cancellationToken.IsCancellationRequested)
        {
            // Batches hold at most 48000 samples, so 72000 samples become 48000 then 24000, each
            // encoded with the same packet timestamp.
            var batch = (int)Math.Min(remaining, 48000);
            remaining -= batch;

            using var silenceFrame = CreateSilenceFrame(batch);
            // Batches already encoded stay pushed; the failure is charged to the error budget.
            if (silenceFrame == null) return false;

            var encodedPackets = _encoder.Encode(silenceFrame, timestamp, cancellationToken);
            await PushPacketsAsync(encodedPackets, cancellationToken);
        }

        return true;
    }

    /// <summary>
    /// A zeroed planar float frame of <paramref name="samples"/> samples at the target rate and channels.
    /// </summary>
    private unsafe MediaFrame? CreateSilenceFrame(int samples)
    {
        // Setting format, count, rate and layout on the empty frame lets av_frame_get_buffer
        // allocate one plane per channel sized for the samples.
        var frame = MediaFrame.CreateFlushFrame();
        frame.Pointer->format = (int)AVSampleFormat.AV_SAMPLE_FMT_FLTP;
        frame.Pointer->nb_samples = samples;
        frame.Pointer->sample_rate = _sampleRate;
        ffmpeg.av_channel_layout_default(&frame.Pointer->ch_layout, _channels);
        if (ffmpeg.av_frame_get_buffer(frame, 0) < 0)
        {
            frame.Dispose();
            return null;
        }

        ffmpeg.av_samples_set_silence(frame.Pointer->extended_data, 0, samples, _channels, AVSampleFormat.AV_SAMPLE_FMT_FLTP);
        return frame;
    }

    private async Task<bool> ProcessAudioPacketAsync(MediaPacket packet, CancellationToken cancellationToken)
    {
        // Rebuild the decoder when the codec or rate differs from what it was initialized for.
        if (!_decoder.IsInitialized ||
            _currentCodecType != packet.AudioCodecType ||
            _currentSampleRate != packet.SampleRate)
        {
            _logger.LogInformation("Audio decoder (re)initialized for {Codec} @ {SampleRate} Hz",
                packet.AudioCodecType, packet.SampleRate);
            _decoder.Initialize(packet.AudioCodecType, packet.SampleRate, _channels);
            _currentCodecType = packet.AudioCodecType;
            _currentSampleRate = packet.SampleRate;
        }

        // A rejected packet counts as a failure and no frames are read.
        if (!_decoder.SendPacket(packet)) return false;

        while (!cancellationToken.IsCancellationRequested)
        {
            // One packet can yield zero or more frames; each is encoded with the packet's
            // timestamp until the decoder returns null.
            var frame = _decoder.ReceiveFrame();
            if (frame == null) break;

            using (frame)
            {
                _decodedFrames++;
                await EncodeFrameAsync(frame, packet.Timestamp, cancellationToken);
            }
        }

        return true;
    }

    private async Task EncodeFrameAsync(MediaFrame decodedFrame, long timestamp, CancellationToken cancellationToken)
    {
        List<MediaPacket> encodedPackets;

        bool passthrough;
        unsafe
        {
            // When the frame's format, rate and channel count already match the resampler's
            // output, conversion is skipped.
            passthrough = _resampler.IsPassthrough(decodedFrame.SampleFormat,
                decodedFrame.Pointer->sample_rate, decodedFrame.Pointer->ch_layout.nb_channels);
        }

        if (passthrough)
        {
            encodedPackets = _encoder.Encode(decodedFrame, timestamp, cancellationToken);
        }
        else
        {
            // The converted frame is disposed after encoding; the decoded frame is disposed by the
            // caller.
            using var convertedFrame = _resampler.Convert(decodedFrame);
            encodedPackets = _encoder.Encode(convertedFrame, timestamp, cancellationToken);
        }

        await PushPacketsAsync(encodedPackets, cancellationToken);
    }

    private async Task FlushAndPushAsync(CancellationToken cancellationToken)
    {
        // Samples still buffered in the resampler are encoded, with timestamp 0, before the
        // encoder is flushed so they are not lost.
        using (var tail = _resampler.Flush())
        {
            if (tail != null)
            {
                var tailPackets = _encoder.Encode(tail, 0, cancellationToken);
                await PushPacketsAsync(tailPackets, cancellationToken);
            }
        }

        var flushed = _encoder.Flush(cancellationToken);
        await PushPacketsAsync(flushed, cancellationToken);
    }

    private async Task PushPacketsAsync(List<MediaPacket> packets, CancellationToken cancellationToken)
    {
        // Index counts handed-off packets; if a push throws, the finally block disposes that
        // packet and every later one.
        var index = 0;
        try
        {
            while (index < packets.Count)
            {
                // This counts every pushed packet, including those from silence and flush.
                _encodedPackets++;
                await PushToOutputAsync(packets[index], cancellationToken);
                index++;
            }
        }
        finally
        {
            // dispose any packets never handed off
            for (var i = index; i < packets.Count; i++)
                packets[i].Dispose();
        }
    }

    public override void Dispose()
    {
        using (_disposeLock.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            _decoder.Dispose();
            _resampler.Dispose();
            _encoder.Dispose();
        }
        // The base disposal runs outside the lock on every call, including repeated ones.
        base.Dispose();
    }
}
