using FFmpeg.AutoGen;
using TelreRex.Exporter.Core;
using TelreRex.Exporter.Codec.Models;

namespace TelreRex.Exporter.Codec.Utils;

public static class StreamHelper
{
    public static void GrabStreamProperties(AudioMessage audio, out AVCodecID codecId, out AudioParameter frameParameter)
    {
        codecId = audio.AudioCodecType switch
        {
            CodecType.Aac => AVCodecID.AV_CODEC_ID_AAC,
            CodecType.G711_U => AVCodecID.AV_CODEC_ID_PCM_MULAW,
            CodecType.G711_A => AVCodecID.AV_CODEC_ID_PCM_ALAW,
            CodecType.LinearIntel16 => AVCodecID.AV_CODEC_ID_PCM_S16LE,
            CodecType.G726 => AVCodecID.AV_CODEC_ID_ADPCM_G726,
            CodecType.ADPCM_Dvi => AVCodecID.AV_CODEC_ID_ADPCM_G726,
            CodecType.ADPCM_Dvi4 => AVCodecID.AV_CODEC_ID_ADPCM_G726,
            CodecType.ADPCM_Dvi8 => AVCodecID.AV_CODEC_ID_ADPCM_G726,
            CodecType.Gsm => AVCodecID.AV_CODEC_ID_GSM,
            CodecType.G729 => AVCodecID.AV_CODEC_ID_G729,
            CodecType.G722 => AVCodecID.AV_CODEC_ID_ADPCM_G722,
            CodecType.Mp3 => AVCodecID.AV_CODEC_ID_MP3,
            _ => AVCodecID.AV_CODEC_ID_PCM_S16LE,
        };
        frameParameter = new AudioParameter(
            audio.SampleRate,
            1,
            AVSampleFormat.AV_SAMPLE_FMT_FLTP);

    }


    public static AVPixelFormat FixFormat(AVPixelFormat format)
    {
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
