// Stand-in for SharpISOBMFF's boxes (SharpISOBMFF is not served here): the ones the project writes its
// sample entries with. A box writes its own header, with the size it calculates.
namespace SharpISOBMFF;

public class Box(uint fourCC) : IMp4Serializable
{
    public List<Box> Children { get; set; } = [];
    public object Parent { get; private set; }

    public void SetParent(Box parent) => Parent = parent;

    public virtual ulong Write(IsoStream stream) =>
        stream.WriteUInt32((uint)(CalculateSize() / 8), "size") + stream.WriteUInt32(fourCC, "type");

    public virtual ulong CalculateSize() => 64;
}

// A box whose body is the given bytes, such as avcC, hvcC or esds.
public class DataBox(uint fourCC) : Box(fourCC)
{
    public byte[] Data { get; set; } = [];

    public override ulong Write(IsoStream stream) => base.Write(stream) + stream.WriteUInt8Array((uint)Data.Length, Data, "data");

    public override ulong CalculateSize() => base.CalculateSize() + (ulong)Data.Length * 8;
}

public class FontTableBox() : DataBox(IsoStream.FromFourCC("ftab"));

public class SampleEntry(uint fourCC) : Box(fourCC)
{
    public byte[] ReservedSampleEntry { get; set; } = new byte[6];
    public ushort DataReferenceIndex { get; set; } = 1;

    public override ulong Write(IsoStream stream) =>
        base.Write(stream)
        + stream.WriteUInt8Array(6, ReservedSampleEntry, "reserved")
        + stream.WriteUInt16(DataReferenceIndex, "dataReferenceIndex");

    public override ulong CalculateSize() => base.CalculateSize() + 64;
}

// VisualSampleEntry (ISO/IEC 14496-12 12.1.3) followed by its child boxes.
public class VisualSampleEntry(uint fourCC) : SampleEntry(fourCC)
{
    public ushort Width { get; set; }
    public ushort Height { get; set; }

    public override ulong Write(IsoStream stream) =>
        base.Write(stream)
        + stream.WriteUInt8Array(16, new byte[16], "pre_defined and reserved")
        + stream.WriteUInt16(Width, "width")
        + stream.WriteUInt16(Height, "height")
        + stream.WriteUInt32(0x00480000, "horizresolution")
        + stream.WriteUInt32(0x00480000, "vertresolution")
        + stream.WriteUInt32(0, "reserved")
        + stream.WriteUInt16(1, "frame_count")
        + stream.WriteUInt8Array(32, new byte[32], "compressorname")
        + stream.WriteUInt16(0x0018, "depth")
        + stream.WriteUInt16(0xFFFF, "pre_defined")
        + stream.WriteBoxArrayTillEnd(this);

    public override ulong CalculateSize() => base.CalculateSize() + 70 * 8 + IsoStream.CalculateBoxArray(this);
}

// AudioSampleEntry (ISO/IEC 14496-12 12.2.3) followed by its child boxes.
public class AudioSampleEntry(uint fourCC) : SampleEntry(fourCC)
{
    public ushort ChannelCount { get; set; }
    public ushort SampleSize { get; set; } = 16;
    public uint SampleRate { get; set; }

    public override ulong Write(IsoStream stream) =>
        base.Write(stream)
        + stream.WriteUInt8Array(8, new byte[8], "reserved")
        + stream.WriteUInt16(ChannelCount, "channelcount")
        + stream.WriteUInt16(SampleSize, "samplesize")
        + stream.WriteUInt32(0, "pre_defined and reserved")
        + stream.WriteUInt32(SampleRate << 16, "samplerate")
        + stream.WriteBoxArrayTillEnd(this);

    public override ulong CalculateSize() => base.CalculateSize() + 20 * 8 + IsoStream.CalculateBoxArray(this);
}

// The tkhd fields a track sets; the builder writes the box.
public class TrackHeaderBox
{
    public uint Width { get; set; }
    public uint Height { get; set; }
    public short Layer { get; set; }
}

// tx3g BoxRecord: 4 x 16 bits.
public class RectRecord : IMp4Serializable
{
    public ushort Top { get; set; }
    public ushort Left { get; set; }
    public ushort Bottom { get; set; }
    public ushort Right { get; set; }
    public object Parent { get; private set; }

    public void SetParent(Box parent) => Parent = parent;

    public ulong Write(IsoStream stream) =>
        stream.WriteUInt16(Top, "top") + stream.WriteUInt16(Left, "left") + stream.WriteUInt16(Bottom, "bottom") + stream.WriteUInt16(Right, "right");

    public ulong CalculateSize() => 64;
}

// tx3g StyleRecord: 12 bytes.
public class StyleRecord : IMp4Serializable
{
    public ushort StartChar { get; set; }
    public ushort EndChar { get; set; }
    public ushort FontId { get; set; }
    public byte FaceStyleFlags { get; set; }
    public byte FontSize { get; set; }
    public byte[] TextColor { get; set; } = new byte[4];
    public object Parent { get; private set; }

    public void SetParent(Box parent) => Parent = parent;

    public ulong Write(IsoStream stream) =>
        stream.WriteUInt16(StartChar, "startChar") + stream.WriteUInt16(EndChar, "endChar") + stream.WriteUInt16(FontId, "fontID")
        + stream.WriteUInt8(FaceStyleFlags, "faceStyleFlags") + stream.WriteUInt8(FontSize, "fontSize")
        + stream.WriteUInt8Array(4, TextColor, "textColor");

    public ulong CalculateSize() => 96;
}
