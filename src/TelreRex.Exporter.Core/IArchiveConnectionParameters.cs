/*
 * Exposes one archive connection setting: whether audio is requested.
 */
namespace TelreRex.Exporter.Core;

public interface IArchiveConnectionParameters
{
    bool WithAudio { get; }
}
