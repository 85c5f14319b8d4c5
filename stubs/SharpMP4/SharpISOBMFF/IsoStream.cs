// Stand-in for SharpISOBMFF's IsoStream (SharpISOBMFF is not served here): writes big-endian box fields.
// Sizes are counted in bits, as the boxes' CalculateSize and Write return them.
namespace SharpISOBMFF;

public interface IMp4Serializable
{
    ulong Write(IsoStream stream);
    ulong CalculateSize();
}

public class IsoStream(Stream stream)
{
    public static uint FromFourCC(string fourCC) =>
        (uint)(fourCC[0] << 24 | fourCC[1] << 16 | fourCC[2] << 8 | fourCC[3]);

    public ulong WriteUInt8(byte value, string name)
    {
        stream.WriteByte(value);
        return 8;
    }

    public ulong WriteUInt16(ushort value, string name) => WriteUInt8Array(2, [(byte)(value >> 8), (byte)value], name);

    public ulong WriteUInt32(uint value, string name) =>
        WriteUInt8Array(4, [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value], name);

    public ulong WriteUInt8Array(uint count, byte[] value, string name)
    {
        stream.Write(value, 0, (int)count);
        return count * 8UL;
    }

    public ulong WriteClass(IMp4Serializable value, string name) => value.Write(this);

    public ulong WriteBoxArrayTillEnd(Box box)
    {
        ulong size = 0;
        foreach (var child in box.Children)
            size += child.Write(this);
        return size;
    }

    public static ulong CalculateClassSize(IMp4Serializable value) => value.CalculateSize();

    public static ulong CalculateBoxArray(Box box) => box.Children.Aggregate(0UL, (size, child) => size + child.CalculateSize());
}
