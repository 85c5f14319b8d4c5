/*
 * Converts audio frames to one target sample format, rate and channel count with FFmpeg's
 * swresample. SetOutputFormat fixes the target and must precede Convert. The swr context is built
 * lazily on the first Convert. It is rebuilt whenever the input's format, rate or channel count
 * changes, or when the target changes. Convert returns a new frame sized from the resampler's
 * buffered delay plus the input, and Flush drains what the context still holds at end of stream.
 */
using FFmpeg.AutoGen;

using TelreRex.Exporter.Codec.Common;

using System;

namespace TelreRex.Exporter.Codec.MediaTranscoder;

/// <summary>
/// swr wrapper: any source format → the configured output format, reconfiguring on input change.
/// </summary>
internal unsafe partial class AudioResampler : IDisposable
{
    private SwrContext* _swrContext;

    /// <summary>
    /// Input signature of the current context; reset to NONE and zeros whenever the context is
    /// freed.
    /// </summary>
    private AVSampleFormat _inputFormat = AVSampleFormat.AV_SAMPLE_FMT_NONE;
    private int _inputSampleRate;
    private int _inputChannels;

    /// <summary>
    /// Target set by SetOutputFormat; while it is NONE, Convert throws.
    /// </summary>
    private AVSampleFormat _outputFormat = AVSampleFormat.AV_SAMPLE_FMT_NONE;
    private int _outputSampleRate;
    private int _outputChannels;
    private bool _disposed;

    public void SetOutputFormat(AVSampleFormat format, int sampleRate, int channels)
    {
        // An unchanged target keeps the current context and the samples it buffers.
        if (_outputFormat == format && _outputSampleRate == sampleRate && _outputChannels == channels)
            return;

        // Freeing the context makes EnsureConfigured rebuild it for the new target on the next
        // Convert.
        DisposeContext();
        _outputFormat = format;
        _outputSampleRate = sampleRate;
        _outputChannels = channels;
    }

    /// <summary>
    /// Compares against the target only, so it needs no context.
    /// </summary>
    public bool IsPassthrough(AVSampleFormat format, int sampleRate, int channels) =>
        format == _outputFormat && sampleRate == _outputSampleRate && channels == _outputChannels;

    public MediaFrame Convert(MediaFrame inputFrame)
    {
        var inputFormat = (AVSampleFormat)inputFrame.Pointer->format;
        var inputSampleRate = inputFrame.Pointer->sample_rate;
        var inputChannels = inputFrame.Pointer->ch_layout.nb_channels;

        EnsureConfigured(inputFormat, inputSampleRate, inputChannels);

        // Capacity is the buffered delay plus the new samples, rescaled to the output rate and
        // rounded up. Example: 1024 samples from 44100 to 48000 Hz with no delay give
        // 1024*48000/44100 = 1114.6, so 1115.
        var estimated = (int)ffmpeg.av_rescale_rnd(
            ffmpeg.swr_get_delay(_swrContext, inputSampleRate) + inputFrame.Pointer->nb_samples,
            _outputSampleRate, inputSampleRate, AVRounding.AV_ROUND_UP);

        return ConvertInternal(inputFrame.Pointer, estimated);
    }

    public MediaFrame? Flush()
    {
        if (_swrContext == null)
            return null;

        // The delay is requested in output-rate units, so it is directly the number of samples
        // left to emit.
        var delay = ffmpeg.swr_get_delay(_swrContext, _outputSampleRate);
        if (delay <= 0)
            return null;

        var frame = ConvertInternal(null, (int)delay);
        // A drain that yields nothing disposes the frame and returns null, so callers only receive
        // non-empty frames.
        if (frame.Pointer->nb_samples > 0)
            return frame;

        frame.Dispose();
        return null;
    }

    /// <summary>
    /// swr_convert into a new frame of the output format, rate and channels; no input drains what the
    /// resampler holds.
    /// </summary>
    private MediaFrame ConvertInternal(AVFrame* input, int samples)
    {
        var frame = MediaFrame.CreateFlushFrame();
        frame.Pointer->format = (int)_outputFormat;
        frame.Pointer->sample_rate = _outputSampleRate;
        // At least one sample is requested so the buffer allocation gets a nonzero size;
        // nb_samples is lowered to the converted count afterwards.
        frame.Pointer->nb_samples = Math.Max(1, samples);
        ffmpeg.av_channel_layout_default(&frame.Pointer->ch_layout, _outputChannels);

        try
        {
            FfmpegUtils.ThrowIfError(ffmpeg.av_frame_get_buffer(frame, 0), "Failed to allocate the resampled frame");
            var converted = ffmpeg.swr_convert(_swrContext, frame.Pointer->extended_data, samples,
                input == null ? null : input->extended_data, input == null ? 0 : input->nb_samples);
            FfmpegUtils.ThrowIfError(converted, "Failed to resample");
            frame.Pointer->nb_samples = converted;
            // The input's pts is copied unchanged, in the input's own time base; drained frames
            // carry no timestamp.
            frame.Pointer->pts = input == null ? ffmpeg.AV_NOPTS_VALUE : input->pts;
            return frame;
        }
        catch
        {
            // The caller owns the frame only on success; on any failure it is disposed before
            // rethrowing.
            frame.Dispose();
            throw;
        }
    }

    // Treat sample rate and channel count as part of the format signature: a same-format frame
    // that comes back at a different rate/layout would otherwise keep the stale context, and
    // swr_convert would silently resample at the wrong ratio. Rebuild on any change.
    private void EnsureConfigured(AVSampleFormat inputFormat, int inputSampleRate, int inputChannels)
    {
        // SetOutputFormat must have run first.
        if (_outputFormat == AVSampleFormat.AV_SAMPLE_FMT_NONE)
            throw new InvalidOperationException("Resampler output format is not set");

        if (_swrContext != null && inputFormat == _inputFormat &&
            inputSampleRate == _inputSampleRate && inputChannels == _inputChannels)
            return;

        DisposeContext();

        // The signature is stored before init; if init fails, DisposeContext clears it again so
        // the next call retries.
        _inputFormat = inputFormat;
        _inputSampleRate = inputSampleRate;
        _inputChannels = inputChannels;

        _swrContext = ffmpeg.swr_alloc();
        if (_swrContext == null)
            throw new InvalidOperationException("Failed to allocate resampler");

        // Channel counts are configured via default layouts set as in_chlayout/out_chlayout.
        var inputLayout = new AVChannelLayout();
        ffmpeg.av_channel_layout_default(&inputLayout, inputChannels);

        var outputLayout = new AVChannelLayout();
        ffmpeg.av_channel_layout_default(&outputLayout, _outputChannels);

        ffmpeg.av_opt_set_chlayout(_swrContext, "in_chlayout", &inputLayout, 0);
        ffmpeg.av_opt_set_chlayout(_swrContext, "out_chlayout", &outputLayout, 0);
        ffmpeg.av_opt_set_int(_swrContext, "in_sample_rate", inputSampleRate, 0);
        ffmpeg.av_opt_set_int(_swrContext, "out_sample_rate", _outputSampleRate, 0);
        ffmpeg.av_opt_set_sample_fmt(_swrContext, "in_sample_fmt", inputFormat, 0);
        ffmpeg.av_opt_set_sample_fmt(_swrContext, "out_sample_fmt", _outputFormat, 0);

        var result = ffmpeg.swr_init(_swrContext);
        if (result < 0)
        {
            DisposeContext();
            FfmpegUtils.ThrowIfError(result, "Failed to initialize resampler");
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        DisposeContext();
    }

    private void DisposeContext()
    {
        if (_swrContext != null)
        {
            // Copied to a local because swr_free takes the address of the pointer.
            var ctx = _swrContext;
            ffmpeg.swr_free(&ctx);
            _swrContext = null;
        }

        // Clearing the signature makes the next EnsureConfigured rebuild instead of matching a
        // freed context.
        _inputFormat = AVSampleFormat.AV_SAMPLE_FMT_NONE;
        _inputSampleRate = 0;
        _inputChannels = 0;
    }
}
