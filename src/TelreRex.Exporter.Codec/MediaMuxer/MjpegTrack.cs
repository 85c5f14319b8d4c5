/*
 * Describes a Motion JPEG video track to the MP4 writer: a 'jpeg' visual sample entry with the
 * picture size, track header dimensions, and a fixed timescale and sample duration. ProcessSample
 * passes each JPEG through unchanged and marks every one as a random access point.
 */
using SharpISOBMFF;
using SharpMP4.Tracks;

namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// Motion JPEG track: each JPEG is one sync sample, described by a 'jpeg' visual sample entry.
/// </summary>
internal sealed class MjpegTrack : TrackBase
{
    public ushort Width { get; }
    public ushort Height { get; }

    public MjpegTrack(ushort width, ushort height, uint timescale, int sampleDuration)
    {
        Width = width;
        Height = height;
        Timescale = timescale;
        DefaultSampleDuration = sampleDuration;
    }

    public override string HandlerName => "VideoHandler";
    public override string HandlerType => "vide";

    public override Box CreateSampleEntryBox() =>
        new VisualSampleEntry(IsoStream.FromFourCC("jpeg")) { Width = Width, Height = Height };

    public override void FillTkhdBox(TrackHeaderBox tkhd)
    {
        // Track header dimensions are 16.16 fixed point: 640 becomes 0x02800000.
        tkhd.Width = (uint)Width << 16;
        tkhd.Height = (uint)Height << 16;
    }

    public override void ProcessSample(byte[] sample, out byte[] output, out bool isRandomAccessPoint)
    {
        output = sample;
        isRandomAccessPoint = true;
    }
}
