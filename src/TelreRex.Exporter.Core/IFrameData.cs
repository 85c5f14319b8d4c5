/*
 * Reports the size of one frame's data as an int.
 */
namespace TelreRex.Exporter.Core;

public interface IFrameData
{
    int Size { get; }
}
