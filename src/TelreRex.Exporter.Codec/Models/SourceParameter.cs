/*
 * Value-equality record of a source's frame parameters, codec IDs, optional audio and Fps.
 */
using FFmpeg.AutoGen;


namespace TelreRex.Exporter.Codec.Models;

public record SourceParameter(
    string ChannelName, 
    FrameParameter Frame, 
    AVCodecID VideoCodecId,
    AudioParameter? Audio, 
    AVCodecID AudioCodecId,
    double Fps
);
