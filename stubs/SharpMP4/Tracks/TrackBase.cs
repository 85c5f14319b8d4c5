// Stand-in for SharpMP4's tracks (SharpMP4 is not served here): what a track tells the fragmented
// builder — its id, clock, handler, sample entry and tkhd fields — and how it turns input into samples.
using SharpISOBMFF;

namespace SharpMP4.Tracks;

public interface ITrack
{
    uint TrackID { get; set; }
    uint Timescale { get; }
    int DefaultSampleDuration { get; }

    // Output is null when the input makes no sample (e.g. a parameter set).
    void ProcessSample(byte[] sample, out byte[] output, out bool isRandomAccessPoint);
}

public abstract class TrackBase : ITrack
{
    public uint TrackID { get; set; }
    public uint Timescale { get; protected set; }
    public int DefaultSampleDuration { get; protected set; }
    public virtual string Language { get; set; } = "und";
    public abstract string HandlerName { get; }
    public abstract string HandlerType { get; }

    public abstract Box CreateSampleEntryBox();

    public virtual void FillTkhdBox(TrackHeaderBox tkhd)
    {
    }

    public abstract void ProcessSample(byte[] sample, out byte[] output, out bool isRandomAccessPoint);

    // A NAL unit as an MP4 sample: a 4-byte big-endian length, then the unit.
    protected static byte[] LengthPrefixed(byte[] nal)
    {
        var output = new byte[nal.Length + 4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(output, nal.Length);
        nal.CopyTo(output, 4);
        return output;
    }
}
