using SharpISOBMFF;
using SharpMP4.Tracks;

namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// Timed-text (tx3g/movtext) track for MOV/MP4 subtitles.
/// Each subtitle event is framed as a movtext sample ([uint16 BE byte length][UTF-8 text]).
/// </summary>
internal sealed class Tx3gTrack : TrackBase
{
    private readonly SubtitlePayloadKind _payloadKind;

    /// <summary>A 2-byte zero sample:
    /// [uint16 BE byte length = 0] = an empty sample.</summary>
    public static readonly byte[] EmptySample = new byte[2];

    /// <summary>
    /// Zero in both means the track is composited onto the video rather than given its own area.
    /// </summary>
    public ushort Width { get; }
    public ushort Height { get; }
    public override string Language { get; set; } = "und";

    public Tx3gTrack(uint timescale, int sampleDuration, SubtitlePayloadKind payloadKind, ushort width = 0, ushort height = 0)
    {
        Timescale = timescale;
        DefaultSampleDuration = sampleDuration;
        _payloadKind = payloadKind;
        Width = width;
        Height = height;
    }

    public override string HandlerName => "SubtitleHandler";
    public override string HandlerType => "sbtl";

    public override Box CreateSampleEntryBox() => new Tx3gSampleEntry(Width, Height);

    public override void FillTkhdBox(TrackHeaderBox tkhd)
    {
        // When composited onto the video (width=height=0) keep everything at 0.
        tkhd.Width = (uint)Width << 16;
        tkhd.Height = (uint)Height << 16;
        tkhd.Layer = -1; // render above the video
    }

    public override void ProcessSample(byte[] sample, out byte[] output, out bool isRandomAccessPoint)
    {
        // Every sample is independent
        isRandomAccessPoint = true;

        if (_payloadKind == SubtitlePayloadKind.Tx3gRaw)
        {
            // sample is already framed: [len BE][UTF-8]
            output = sample.Length >= 2 ? sample : EmptySample;
            return;
        }

        // Plain text / ASS Dialogue: [uint16 BE byte length][UTF-8]
        output = Frame(sample);
    }

    /// <summary>
    /// Wraps UTF-8 text into a movtext sample: [uint16 BE byte length][text].
    /// </summary>
    public static byte[] Frame(byte[] utf8Text)
    {
        // The shared EmptySample instance is returned, so callers must not write into the result.
        if (utf8Text == null || utf8Text.Length == 0) return EmptySample;

        // The byte length cannot exceed 0xFFFF. To keep it intact, truncate by whole characters
        // (UTF-8 multi-byte sequences are not cut in half)
        var len = utf8Text.Length;
        // Example: a 3-byte character starting at index 0xFFFE would be cut at 0xFFFF, so the
        // limit backs off to 0xFFFE and the whole character is dropped.
        if (len > 0xFFFF)
        {
            len = 0xFFFF;
            // back off past UTF-8 continuation bytes (10xxxxxx) up to the sequence start
            while (len > 0 && (utf8Text[len] & 0xC0) == 0x80) len--;
        }

        var data = new byte[2 + len];
        // 300 bytes of text gives the header 01 2C.
        data[0] = (byte)(len >> 8);
        data[1] = (byte)(len & 0xFF);
        Array.Copy(utf8Text, 0, data, 2, len);
        return data;
    }
}
