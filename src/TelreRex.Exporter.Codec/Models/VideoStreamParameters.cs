using FFmpeg.AutoGen;

namespace TelreRex.Exporter.Codec.Models;

/// <summary>What an encoder hands the muxer: codec, picture size and extradata (the parameter sets).</summary>
public record VideoStreamParameters(AVCodecID CodecId, int Width, int Height, byte[] Extradata);
