/*
 * Sink for several sources; each source announces itself through RegisterSource.
 */
namespace TelreRex.Exporter.Core;

public interface IMultiSourceSink
{
    void RegisterSource();
}
