/*
 * Prepares FFmpeg parameters for incoming media. One helper picks the codec id and decode format
 * for an audio message. The other rewrites deprecated full-range JPEG YUV pixel formats to their
 * plain YUV counterparts.
 */
using FFmpeg.AutoGen;
using TelreRex.Exporter.Core;
using TelreRex.Exporter.Codec.Models;

namespace TelreRex.Exporter.Codec.Utils;

public static class StreamHelper
{
    public static void GrabStreamProperties(AudioMessage audio, out AVCodecID codecId, out AudioParameter frameParameter)
    {
        // Unlike ToAvCodecId, G722 and MPA are covered here. Any unlisted type, including Unknown,
        // falls back to 16-bit little-endian PCM rather than AV_CODEC_ID_NONE.
        codecId = audio.AudioCodecType switch
        {
            CodecType.AAC => AVCodecID.AV_CODEC_ID_AAC,
            CodecType.MuLaw => AVCodecID.AV_CODEC_ID_PCM_MULAW,
            CodecType.ALaw => AVCodecID.AV_CODEC_ID_PCM_ALAW,
            CodecType.PCM => AVCodecID.AV_CODEC_ID_PCM_S16LE,
            CodecType.G726_16k or CodecType.G726_24k or CodecType.G726_32k or CodecType.G726_40k => AVCodecID.AV_CODEC_ID_ADPCM_G726,
            CodecType.GSM => AVCodecID.AV_CODEC_ID_GSM,
            CodecType.G729 => AVCodecID.AV_CODEC_ID_G729,
            CodecType.G722 => AVCodecID.AV_CODEC_ID_ADPCM_G722,
            CodecType.MPA => AVCodecID.AV_CODEC_ID_MP3,
            _ => AVCodecID.AV_CODEC_ID_PCM_S16LE,
        };
        // Only the sample rate comes from the message. The second argument is fixed at 1 and the
        // format at planar float.
        frameParameter = new AudioParameter(
            audio.SampleRate,
            1,
            AVSampleFormat.AV_SAMPLE_FMT_FLTP);

    }


    public static AVPixelFormat FixFormat(AVPixelFormat format)
    {
        // Formats other than the five YUVJ variants pass through unchanged.
        return format switch
        {
            // https://ffmpeg.org/doxygen/trunk/pixfmt_8h_source.html#l00097
            AVPixelFormat.AV_PIX_FMT_YUVJ420P => AVPixelFormat.AV_PIX_FMT_YUV420P,
            AVPixelFormat.AV_PIX_FMT_YUVJ422P => AVPixelFormat.AV_PIX_FMT_YUV422P,
            AVPixelFormat.AV_PIX_FMT_YUVJ440P => AVPixelFormat.AV_PIX_FMT_YUV440P,
            AVPixelFormat.AV_PIX_FMT_YUVJ444P => AVPixelFormat.AV_PIX_FMT_YUV444P,
            AVPixelFormat.AV_PIX_FMT_YUVJ411P => AVPixelFormat.AV_PIX_FMT_YUV411P,
            _ => format,
        };
    }
}
