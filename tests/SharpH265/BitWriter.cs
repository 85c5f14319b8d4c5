namespace TelreRex.Exporter.Tests.SharpH265;

// Writes syntax elements most significant bit first, as the H.265 syntax tables lay them out.
internal sealed class BitWriter
{
    private readonly List<bool> _bits = [];

    public int BitCount => _bits.Count;

    public BitWriter U(int count, ulong value)
    {
        for (int i = count - 1; i >= 0; i--)
            _bits.Add(((value >> i) & 1) != 0);
        return this;
    }

    public BitWriter Ue(ulong value)
    {
        // For ue(v), length is the bit length of value + 1, written after length - 1 zeros. Value
        // 3 gives 4 = 100, so the bits are 00100. Value 0 gives the single bit 1.
        int length = 64 - (int)ulong.LeadingZeroCount(value + 1);
        return U(length - 1, 0).U(length, value + 1);
    }

    public BitWriter Bytes(params byte[] bytes)
    {
        foreach (var b in bytes)
            U(8, b);
        return this;
    }

    // The RBSP bytes, padded with rbsp_trailing_bits.
    public byte[] ToArray()
    {
        // The stop bit is always added, so a byte-aligned body still gains a whole 0x80 byte.
        var bits = new List<bool>(_bits) { true };
        while (bits.Count % 8 != 0)
            bits.Add(false);
        var bytes = new byte[bits.Count / 8];
        for (int i = 0; i < bits.Count; i++)
            if (bits[i])
                bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        return bytes;
    }
}
