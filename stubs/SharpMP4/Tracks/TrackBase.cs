// Stand-in for SharpMP4's tracks (SharpMP4 is not served here): what a track tells the fragmented
// builder — its id, clock, handler, sample entry and tkhd fields — and how it turns input into samples.
using SharpISOBMFF;

namespace SharpMP4.Tracks;

public interface ITrack
{
    uint TrackID { get; set; }
    uint Timescale { get; }
    int DefaultSampleDuration { get; }

    // Output is null when the input makes no sample (e.g. a parameter set, or a slice of the picture being gathered).
    void ProcessSample(byte[] sample, out byte[] output, out bool isRandomAccessPoint);

    // The picture still gathered, as one sample; null when there is none.
    byte[] TakePicture(out bool isSync);
}

public abstract class TrackBase : ITrack
{
    private readonly List<byte> _picture = [];
    private bool _pictureIsSync;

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

    // Adds a slice NAL unit, with a 4-byte big-endian length before it, to the picture being gathered; a slice
    // that begins a new picture hands out the one gathered so far as a sample.
    protected void AddSlice(byte[] nal, bool beginsPicture, bool isSync, out byte[] output, out bool isRandomAccessPoint)
    {
        isRandomAccessPoint = false;
        output = beginsPicture ? TakePicture(out isRandomAccessPoint) : null;
        if (_picture.Count == 0)
            _pictureIsSync = isSync;
        _picture.AddRange([(byte)(nal.Length >> 24), (byte)(nal.Length >> 16), (byte)(nal.Length >> 8), (byte)nal.Length, .. nal]);
    }

    public byte[] TakePicture(out bool isSync)
    {
        isSync = _pictureIsSync;
        byte[] picture = _picture.Count > 0 ? [.. _picture] : null;
        _picture.Clear();
        return picture;
    }
}
