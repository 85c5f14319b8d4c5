// Stand-in for SharpH26X's ItuStream: reads RBSP bits, most significant first, from a NAL unit payload,
// dropping the emulation-prevention bytes (the 03 of 00 00 03). Every read returns the bits it consumed.
namespace SharpH26X;

public class ItuStream(Stream stream)
{
    private int _currentByte;
    private int _bitsLeft;
    private int _zeroCount;
    private ulong _bitsPosition;
    private ulong _markedBitsPosition;

    private int ReadRbspByte()
    {
        int value = ReadStreamByte();
        if (_zeroCount >= 2 && value == 3)
        {
            _zeroCount = 0;
            value = ReadStreamByte();
        }

        _zeroCount = value == 0 ? _zeroCount + 1 : 0;
        return value;
    }

    private int ReadStreamByte()
    {
        int value = stream.ReadByte();
        return value >= 0 ? value : throw new EndOfStreamException("The RBSP ended before the syntax element");
    }

    private ulong ReadValue(ulong count)
    {
        ulong value = 0;
        for (ulong i = 0; i < count; i++)
        {
            if (_bitsLeft == 0)
            {
                _currentByte = ReadRbspByte();
                _bitsLeft = 8;
            }

            _bitsLeft--;
            _bitsPosition++;
            value = (value << 1) | (uint)((_currentByte >> _bitsLeft) & 1);
        }

        return value;
    }

    public ulong ReadUnsignedInt(ulong size, int count, ref byte value, string name)
    {
        value = (byte)ReadValue((ulong)count);
        return (ulong)count;
    }

    public ulong ReadUnsignedInt(ulong size, int count, ref uint value, string name)
    {
        value = (uint)ReadValue((ulong)count);
        return (ulong)count;
    }

    public ulong ReadUnsignedInt(ulong size, int count, ref ulong value, string name)
    {
        value = ReadValue((ulong)count);
        return (ulong)count;
    }

    public ulong ReadUnsignedInt(ulong size, int count, int index, Dictionary<int, byte> values, string name)
    {
        values[index] = (byte)ReadValue((ulong)count);
        return (ulong)count;
    }

    public ulong ReadFixed(ulong size, int count, int index, Dictionary<int, uint> values, string name)
    {
        values[index] = (uint)ReadValue((ulong)count);
        return (ulong)count;
    }

    public ulong ReadBits(ulong size, int count, ref byte value, string name) => ReadUnsignedInt(size, count, ref value, name);

    public ulong ReadUnsignedIntVariable(ulong size, ulong count, ref ulong value, string name)
    {
        value = ReadValue(count);
        return count;
    }

    // i(n): a two's complement integer of count bits.
    public ulong ReadSignedInt(ulong size, int count, ref int value, string name)
    {
        ulong raw = ReadValue((ulong)count);
        value = (int)((long)(raw << (64 - count)) >> (64 - count));
        return (ulong)count;
    }

    // ue(v)
    public ulong ReadUnsignedIntGolomb(ulong size, ref ulong value, string name)
    {
        int leadingZeroBits = 0;
        while (ReadValue(1) == 0)
            leadingZeroBits++;

        value = (1UL << leadingZeroBits) - 1 + ReadValue((ulong)leadingZeroBits);
        return (ulong)(2 * leadingZeroBits + 1);
    }

    // se(v)
    public ulong ReadSignedIntGolomb(ulong size, ref long value, string name)
    {
        ulong codeNum = 0;
        ulong bits = ReadUnsignedIntGolomb(size, ref codeNum, name);
        value = (codeNum & 1) != 0 ? (long)((codeNum + 1) / 2) : -(long)(codeNum / 2);
        return bits;
    }

    // Looks at the next bits without consuming them.
    public uint ReadNextBits(IItuSerializable serializable, int count)
    {
        var (position, currentByte, bitsLeft, zeroCount, bitsPosition) = (stream.Position, _currentByte, _bitsLeft, _zeroCount, _bitsPosition);
        uint value = (uint)ReadValue((ulong)count);
        stream.Position = position;
        (_currentByte, _bitsLeft, _zeroCount, _bitsPosition) = (currentByte, bitsLeft, zeroCount, bitsPosition);
        return value;
    }

    public bool ByteAligned() => _bitsLeft == 0;

    public void MarkCurrentBitsPosition() => _markedBitsPosition = _bitsPosition;

    public ulong ReadClass<T>(ulong size, IItuContext context, T value, string name) where T : IItuSerializable
        => value.Read(context, this);
}
