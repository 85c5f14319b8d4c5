/*
 * Decoder settings: frame shape, codec id and hardware preference.
 */
using FFmpeg.AutoGen;

namespace TelreRex.Exporter.Codec.Models;

public record DecoderParameter(FrameParameter FrameParameter, AVCodecID CodecId, bool UseHardware = true);
