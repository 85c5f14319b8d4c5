/*
 * Decodes compressed audio packets into frames with FFmpeg. Initialize maps a CodecType to a
 * decoder, sets its sample rate and default channel layout, adds the G.726 sample width or an AAC
 * config as needed, and opens it. SendPacket and ReceiveFrame throw until Initialize has
 * succeeded. ReceiveFrame decodes into one internal frame and returns a new frame that references
 * the same data, so the caller owns and must dispose each returned frame. Dispose frees the
 * context and the internal frame, and later calls do nothing.
 */
using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Core;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.MediaDecoder;

internal class AudioDecoder : IDisposable
{
    private readonly MediaFrame _frame;
    private unsafe AVCodecContext* _codecContext;
    private bool _disposed;

    public AudioDecoder()
    {
        _frame = MediaFrame.CreateFlushFrame();
    }

    public unsafe bool IsInitialized => _codecContext != null;

    /// <summary>
    /// (Re)opens the decoder for the codec, rate and channel count of the packets that follow.
    /// </summary>
    public unsafe void Initialize(CodecType codecType, int sampleRate, int channels)
    {
        // Freeing any earlier context first lets Initialize be called again for new stream
        // parameters without leaking the old one.
        DisposeCodec();

        var codecId = ToAVCodecID(codecType);
        var codec = avcodec_find_decoder(codecId);
        if (codec == null)
            throw new NotSupportedException($"Codec {codecType} has no decoder");

        _codecContext = avcodec_alloc_context3(codec);
        _codecContext->sample_rate = sampleRate;
        av_channel_layout_default(&_codecContext->ch_layout, channels);
        // The sample width selects the G.726 variant, for example 2 bits × 8000 samples/s = 16
        // kbit/s for G726_16k.
        if (codecId == AVCodecID.AV_CODEC_ID_ADPCM_G726)
            _codecContext->bits_per_coded_sample = GetBitsPerSample(codecType);

        if (codecId == AVCodecID.AV_CODEC_ID_AAC)
        {
            // Raw AAC frames carry no stream header, so the decoder takes the AudioSpecificConfig
            // from extradata. The buffer is zeroed and padded as FFmpeg requires, extradata_size
            // excludes the padding, and avcodec_free_context later frees it.
            var config = BuildAudioSpecificConfig(sampleRate, channels);
            _codecContext->extradata = (byte*)av_mallocz((ulong)(config.Length + AV_INPUT_BUFFER_PADDING_SIZE));
            _codecContext->extradata_size = config.Length;
            config.CopyTo(new Span<byte>(_codecContext->extradata, config.Length));
        }

        var result = avcodec_open2(_codecContext, codec, null);
        if (result < 0)
        {
            // Freeing the context on a failed open leaves IsInitialized false, so later sends
            // throw instead of using a half-open decoder.
            DisposeCodec();
            FfmpegUtils.ThrowIfError(result, $"Failed to open the {codecType} decoder");
        }
    }

    /// <summary>
    /// Builds an AAC-LC AudioSpecificConfig usable as FFmpeg extradata
    /// </summary>
    private static byte[] BuildAudioSpecificConfig(int sampleRate, int channels)
    {
        // Audio object type 2 is AAC LC.
        var profile = 2;

        var sampleRateIndex = sampleRate switch
        {
            96000 => 0,
            88200 => 1,
            64000 => 2,
            48000 => 3,
            44100 => 4,
            32000 => 5,
            24000 => 6,
            22050 => 7,
            16000 => 8,
            12000 => 9,
            11025 => 10,
            8000 => 11,
            7350 => 12,
            _ => 8 // 16000 default
        };

        // The layout is 5 bits of object type, 4 bits of rate index, 4 bits of channels and 3 zero
        // bits. For 44100 Hz stereo: 2<<11 = 0x1000, 4<<7 = 0x200, 2<<3 = 0x10, which gives 0x1210
        // and the bytes 0x12, 0x10.
        var config = (profile << 11) | (sampleRateIndex << 7) | (channels << 3);

        return [(byte)(config >> 8), (byte)(config & 0xFF)];
    }

    public unsafe bool SendPacket(MediaPacket packet)
    {
        if (_codecContext == null)
            throw new InvalidOperationException("Decoder not initialized");

        var result = avcodec_send_packet(_codecContext, packet);
        // Any negative result, including EAGAIN while decoded output is still waiting, comes back
        // as false.
        return result >= 0;
    }

    public unsafe MediaFrame? ReceiveFrame()
    {
        if (_codecContext == null)
            throw new InvalidOperationException("Decoder not initialized");

        var result = avcodec_receive_frame(_codecContext, _frame);
        // EAGAIN, end of stream and real errors all give null here and cannot be told apart.
        if (result < 0)
            return null;

        var frame = MediaFrame.CreateFlushFrame();

        // The new frame takes its own references to _frame's data. The unref that follows empties
        // _frame for the next call, while the returned frame stays valid.
        var copyResult = av_frame_ref(frame, _frame);
        if (copyResult < 0)
        {
            frame.Dispose();
            av_frame_unref(_frame);
            return null;
        }

        av_frame_unref(_frame);
        return frame;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        DisposeCodec();
        _frame.Dispose();
    }

    private unsafe void DisposeCodec()
    {
        if (_codecContext != null)
        {
            // The field lives in a heap object, so it is pinned to pass its address. The call
            // nulls it, and the next line does the same.
            fixed (AVCodecContext** ctx = &_codecContext)
                avcodec_free_context(ctx);
            _codecContext = null;
        }
    }

    private static AVCodecID ToAVCodecID(CodecType codecType)
    {
        return codecType switch
        {
            CodecType.GSM => AVCodecID.AV_CODEC_ID_GSM,
            CodecType.MuLaw => AVCodecID.AV_CODEC_ID_PCM_MULAW,
            CodecType.ALaw => AVCodecID.AV_CODEC_ID_PCM_ALAW,
            CodecType.G726_16k or CodecType.G726_24k or CodecType.G726_32k or CodecType.G726_40k => AVCodecID.AV_CODEC_ID_ADPCM_G726,
            CodecType.G729 => AVCodecID.AV_CODEC_ID_G729,
            CodecType.AAC => AVCodecID.AV_CODEC_ID_AAC,
            CodecType.MPA => AVCodecID.AV_CODEC_ID_MP3,
            CodecType.PCM => AVCodecID.AV_CODEC_ID_PCM_S16LE,

            _ => throw new NotSupportedException($"Codec {codecType} not supported")
        };
    }

    private static int GetBitsPerSample(CodecType codecType)
    {
        // Only the four G.726 types reach this from Initialize, so the default case is not used
        // there.
        return codecType switch
        {
            CodecType.G726_16k => 2,
            CodecType.G726_24k => 3,
            CodecType.G726_32k => 4,
            CodecType.G726_40k => 5,
            _ => 4
        };
    }
}
