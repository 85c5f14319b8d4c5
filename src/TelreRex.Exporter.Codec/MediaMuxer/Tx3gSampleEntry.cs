using SharpISOBMFF;

namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// 'tx3g' sample entry for MOV/MP4 subtitle track (movtext).
/// Structure: 8-byte BoxHeader + 6-byte reserved + 2-byte dataReferenceIndex +
/// displayFlags(4) + horizontalJustification(1) + verticalJustification(1) +
/// backgroundColorRGBA(4) + defaultTextBox(8) + defaultStyleRecord(12) + fontTable box.
/// The given width/height become the default text box.
/// </summary>
internal sealed class Tx3gSampleEntry : SampleEntry
{
    // Defaults.
    public uint DisplayFlags { get; } = 0;
    public sbyte HorizontalJustification { get; } = 0; // Left
    public sbyte VerticalJustification { get; set; } = -1; // Bottom
    public byte[] BackgroundColorRgba { get; } = new byte[] { 0, 0, 0, 0 };

    // 8-byte RectRecord
    public RectRecord DefaultTextBox { get; set; }
    // 12-byte StyleRecord
    public StyleRecord DefaultStyle { get; set; }

    public Tx3gSampleEntry(ushort width = 0, ushort height = 0)
        : base(IsoStream.FromFourCC("tx3g"))
    {
        // Children must exist before the font table is added; Write emits them last through
        // WriteBoxArrayTillEnd.
        Children = new List<Box>();
        ReservedSampleEntry = new byte[6];
        DataReferenceIndex = 1;

        // The text box spans the whole frame, or is empty when the size is 0.
        DefaultTextBox = new RectRecord { Top = 0, Left = 0, Bottom = height, Right = width };
        DefaultTextBox.SetParent(this);

        // Default style (font 1 / font size 18 / white) + font table holding the "Serif" font name.
        DefaultStyle = new StyleRecord
        {
            StartChar = 0,
            EndChar = 0,
            FontId = 1,
            FaceStyleFlags = 0,
            FontSize = 18,
            TextColor = new byte[] { 255, 255, 255, 255 },
        };
        DefaultStyle.SetParent(this);

        // fontTable: defines the font referenced by the default style's FontId
        var fontTable = new FontTableBox { Data = BuildFontTable(1, "Serif") };
        // FontId 1 in the default style must match the fontId given to BuildFontTable.
        fontTable.SetParent(this);
        Children.Add(fontTable);
    }

    /// <summary>FontTableBox data: entryCount(2)=1 + FontRecord(fontID(2), name length(1), UTF-8 name)</summary>
    private static byte[] BuildFontTable(ushort fontId, string fontName)
    {
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(fontName);
        // "Serif" is 5 UTF-8 bytes, so the data is 10 bytes: 00 01 00 01 05 followed by the name.
        // The name length is held in one byte.
        var data = new byte[2 + 2 + 1 + nameBytes.Length];
        data[0] = 0;
        data[1] = 1; // entryCount = 1
        // fontId is stored big-endian.
        data[2] = (byte)(fontId >> 8);
        data[3] = (byte)(fontId & 0xFF);
        data[4] = (byte)nameBytes.Length;
        nameBytes.CopyTo(data, 5);
        return data;
    }

    public override ulong Write(IsoStream stream)
    {
        // Field order follows the tx3g sample entry layout and must stay in step with
        // CalculateSize.
        return base.Write(stream)
            + stream.WriteUInt32(DisplayFlags, "displayFlags")
            + stream.WriteUInt8((byte)HorizontalJustification, "horizontalJustification")
            + stream.WriteUInt8((byte)VerticalJustification, "verticalJustification")
            + stream.WriteUInt8Array(4, BackgroundColorRgba, "backgroundColorRgba")
            + stream.WriteClass(DefaultTextBox, "defaultTextBox")
            + stream.WriteClass(DefaultStyle, "defaultStyle")
            + stream.WriteBoxArrayTillEnd(this); // fontTable
    }

    public override ulong CalculateSize()
    {
        // Sizes here are in bits: 32 for each 4-byte field and 8 for each 1-byte justification.
        return base.CalculateSize()
            + 32 // displayFlags
            + 8  // horizontalJustification
            + 8  // verticalJustification
            + 32 // backgroundColorRgba
            + IsoStream.CalculateClassSize(DefaultTextBox)
            + IsoStream.CalculateClassSize(DefaultStyle)
            + IsoStream.CalculateBoxArray(this); // fontTable
    }
}
