/*
 * Encoder settings: frame shape, codec id, frame rate and hardware preference.
 */
using FFmpeg.AutoGen;

namespace TelreRex.Exporter.Codec.Models;

public record EncoderParameter(FrameParameter FrameParameter, AVCodecID CodecId, double Fps, bool UseHardware = true);
