// Stand-in for the SharpH26X package (not served here): the contract of a syntax structure that
// reads itself from an ItuStream, and of the codec context it reads into.
namespace SharpH26X;

public interface IItuContext;

public interface IItuSerializable
{
    int HasMoreRbspData { get; set; }
    int[] ReadNextBits { get; set; }

    // Reads the structure and returns the number of bits it consumed.
    ulong Read(IItuContext context, ItuStream stream);
}
