/*
 * Helpers between the exporter's own types and the FFmpeg native API. They turn FFmpeg's negative
 * return codes into exceptions or readable text, read native UTF-8 strings, rescale stream
 * timestamps into TimeSpan values, map codec enums both ways and log a hardware frame pool. The
 * methods share no state, so callers may use them in any order.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using TelreRex.Exporter.Codec.Exceptions;
using TelreRex.Exporter.Core;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelreRex.Exporter.Codec;

public static class FfmpegUtils
{
    /// <summary>
    /// Writes one log line about a hardware frames pool, tagged with the caller's role. A null
    /// reference is logged as the software path, and nothing is dereferenced.
    /// </summary>
    public static unsafe void LogHwFramesContext(ILogger logger, LogLevel logLevel, string role, AVBufferRef* framesRef)
    {
        if (framesRef == null)
        {
            logger.Log(logLevel, "{Role} hw_frames_ctx: <none> (software path)", role);
            return;
        }

        // The buffer's data holds an AVHWFramesContext, whose pixel format, software format, size
        // and initial pool size are logged together with the context address in hex.
        AVHWFramesContext* frames = (AVHWFramesContext*)framesRef->data;
        logger.Log(
            logLevel,
            "{Role} hw pool: ctx=0x{Ptr:X} fmt={Fmt} sw={Sw} {W}x{H} pool={Pool}",
            role,
            (nint)framesRef->data,
            frames->format,
            frames->sw_format,
            frames->width,
            frames->height,
            frames->initial_pool_size);
    }

    /// <summary>
    /// A null pointer makes Marshal return null, which becomes an empty string here.
    /// </summary>
    public static unsafe string BytePtrToStringUTF8(byte* bytePtr)
          => Marshal.PtrToStringUTF8((nint)bytePtr) ?? string.Empty;

    public unsafe static string AvErrorToString(int error)
    {
        // The text goes into a stack buffer, so nothing needs freeing. av_strerror cuts off text
        // that does not fit in 5120 bytes.
        byte* buffer = stackalloc byte[5120];
        ffmpeg.av_strerror(error, buffer, 5120);
        return Marshal.PtrToStringUTF8((nint)buffer) ?? string.Empty;
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ThrowIfError(this int errorCode, string exceptionMessage)
    {
        // FFmpeg reports failure as a negative code, so zero and positive results return without
        // throwing.
        if (errorCode < 0)
        {
            throw new FFmpegException(exceptionMessage, errorCode);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ThrowIfError(this int errorCode)
    {
        if (errorCode < 0)
        {
            throw new FFmpegException(errorCode);
        }
    }

    /// <summary>
    /// Does the same lookup as AvErrorToString, but with a 1024-byte buffer and read back through
    /// BytePtrToStringUTF8.
    /// </summary>
    public static unsafe string DecodeMessage(int errorCode)
    {
        var bufferSize = 1024;
        byte* buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(errorCode, buffer, (ulong)bufferSize);
        var message = BytePtrToStringUTF8(buffer);
        return message;
    }

    /// <summary>
    /// Multiplying before dividing keeps precision. For example, 90000 in a 1/90000 time base gives
    /// 90000 * 10000000 * 1 / 90000 = 10000000 ticks, which is one second. Any remainder is
    /// truncated toward zero.
    /// </summary>
    public static TimeSpan ToTimeSpan(this long timestamp, AVRational timeBase)
    {
        //  1 s 对应 10000000 tick
        //  timestamp 个时钟对应 timestamp * 10000000 tick

        long ticks = timestamp * TimeSpan.TicksPerSecond * timeBase.num / timeBase.den;
        return TimeSpan.FromTicks(ticks);
    }

    public static AVCodecID ToAvCodecId(this CodecType codecType)
    {
        // All four G726 rates map to the single ADPCM G726 id. Unlisted types such as PCM, MPA or
        // G722 give AV_CODEC_ID_NONE.
        return codecType switch
        {
            CodecType.H264 => AVCodecID.AV_CODEC_ID_H264,
            CodecType.H265 => AVCodecID.AV_CODEC_ID_HEVC,
            CodecType.MJPEG => AVCodecID.AV_CODEC_ID_MJPEG,
            CodecType.VP8 => AVCodecID.AV_CODEC_ID_VP8,
            CodecType.VP9 => AVCodecID.AV_CODEC_ID_VP9,
            CodecType.MPEG4 => AVCodecID.AV_CODEC_ID_MPEG4,
            CodecType.GSM => AVCodecID.AV_CODEC_ID_GSM,
            CodecType.MuLaw => AVCodecID.AV_CODEC_ID_PCM_MULAW,
            CodecType.ALaw => AVCodecID.AV_CODEC_ID_PCM_ALAW,
            CodecType.G726_16k or CodecType.G726_24k or CodecType.G726_32k or CodecType.G726_40k => AVCodecID.AV_CODEC_ID_ADPCM_G726,
            CodecType.G729 => AVCodecID.AV_CODEC_ID_G729,
            CodecType.AAC => AVCodecID.AV_CODEC_ID_AAC,
            _ => AVCodecID.AV_CODEC_ID_NONE,
        };
    }


    public static CodecType ToCodecType(this AVCodecID codecType)
    {
        // This is not an exact inverse of ToAvCodecId: G726 always comes back as G726_32k, and MP3
        // and PCM S16LE map to MPA and PCM. Any other id gives Unknown.
        return codecType switch
        {
            AVCodecID.AV_CODEC_ID_H264 => CodecType.H264,
            AVCodecID.AV_CODEC_ID_HEVC => CodecType.H265,
            AVCodecID.AV_CODEC_ID_MJPEG => CodecType.MJPEG,
            AVCodecID.AV_CODEC_ID_VP8 => CodecType.VP8,
            AVCodecID.AV_CODEC_ID_VP9 => CodecType.VP9,
            AVCodecID.AV_CODEC_ID_MPEG4 => CodecType.MPEG4,
            AVCodecID.AV_CODEC_ID_GSM => CodecType.GSM,
            AVCodecID.AV_CODEC_ID_PCM_MULAW => CodecType.MuLaw,
            AVCodecID.AV_CODEC_ID_PCM_ALAW => CodecType.ALaw,
            AVCodecID.AV_CODEC_ID_ADPCM_G726 => CodecType.G726_32k,
            AVCodecID.AV_CODEC_ID_G729 => CodecType.G729,
            AVCodecID.AV_CODEC_ID_AAC => CodecType.AAC,
            AVCodecID.AV_CODEC_ID_MP3 => CodecType.MPA,
            AVCodecID.AV_CODEC_ID_PCM_S16LE => CodecType.PCM,
            _ => CodecType.Unknown,
        };
    }

}
