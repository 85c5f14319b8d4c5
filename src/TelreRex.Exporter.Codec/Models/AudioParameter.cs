/*
 * Value-equality record of an audio stream's sample rate, channels and format.
 */
using FFmpeg.AutoGen;

namespace TelreRex.Exporter.Codec.Models;

public record AudioParameter(int SampleRate, int Channels, AVSampleFormat Format);
