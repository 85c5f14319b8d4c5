using SharpMP4.Builders;

namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// Cuts a fragment once it holds <c>maxFragmentLengthInMs</c> of media, at a video sync sample where the
/// stream has them. <c>maxDurationMs</c>, the expected length of the segment, bounds what a fragment buffers.
/// </summary>
internal sealed class CustomFragmentedMp4Builder(FragmentedBlobOutput output, ulong maxFragmentLengthInMs, ulong maxDurationMs)
    : FragmentedMp4Builder(output)
{
    /// <summary>
    /// The fragment length never exceeds the expected duration, e.g. 2000 ms and 1000 ms give 1000
    /// ms; a zero duration leaves no bound.
    /// </summary>
    private readonly ulong _fragmentLengthInMs = maxDurationMs > 0 ? Math.Min(maxFragmentLengthInMs, maxDurationMs) : maxFragmentLengthInMs;
    private bool _videoHasSamples;

    public override void ProcessRawSample(uint trackId, byte[] sample, int duration, bool isSync, int compositionOffset = 0)
    {
        var isVideo = Tracks.First(t => t.TrackID == trackId).HandlerType == "vide";
        _videoHasSamples |= isVideo;

        // Cut before adding the sample, so a video sync sample opens the new fragment; tracks
        // without any video cut on length alone.
        if (BufferedMilliseconds() >= _fragmentLengthInMs && (!_videoHasSamples || isVideo && isSync))
            FlushFragment();

        base.ProcessRawSample(trackId, sample, duration, isSync, compositionOffset);
    }

    /// <summary>
    /// The longest pending track decides, e.g. 45000 units at timescale 90000 = 500 ms; Math.Max
    /// prevents dividing by zero.
    /// </summary>
    private ulong BufferedMilliseconds() =>
        Tracks.Max(t => (ulong)Pending[t.TrackID].Sum(s => (long)s.Duration) * 1000 / Math.Max(1, t.Timescale));
}
