namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// Parameters for Fragmented MP4 audio track.
/// </summary>
/// <param name="SampleRate">Timescale</param>
/// <param name="Channels">Number of channels.</param>
public readonly record struct Fmp4AudioTrackParameters(int SampleRate, int Channels);
