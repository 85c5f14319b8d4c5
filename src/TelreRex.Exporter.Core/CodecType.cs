/*
 * Names codecs with explicit, sparse numeric values: video and picture codecs below 1000, audio
 * codecs from 1000 up, MOV_TEXT at 65535.
 */
namespace TelreRex.Exporter.Core;

public enum CodecType
{
    /// <summary>
    /// Zero, so default(CodecType) reads as Unknown.
    /// </summary>
    Unknown = 0,

    H264 = 10,
    H265 = 11,
    MJPEG = 20,
    MPEG2 = 30,
    MPEG4 = 34,

    TelreRexDepthPicture = 50,

    Huffyuv = 67,
    FfvHuff = 68,
    Ffv1 = 69,

    VP8 = 100,
    VP9 = 101,

    GSM = 1000,
    MuLaw = 1001,
    ALaw = 1002,
    G726_16k = 1003,
    G726_24k = 1004,
    G726_32k = 1005,
    G726_40k = 1006,
    G729 = 1007,
    AAC = 1008,

    PCM = 1100,
    MPA = 1102,
    G722 = 1201,

    MOV_TEXT = 65535
}
