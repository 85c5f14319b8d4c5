using SharpMP4.Builders;

namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// The builder, output and tracks of one muxed segment.
/// </summary>
internal sealed record Fmp4Segment(
    CustomFragmentedMp4Builder Builder,
    FragmentedBlobOutput Output,
    List<TrackCtx> Tracks);
