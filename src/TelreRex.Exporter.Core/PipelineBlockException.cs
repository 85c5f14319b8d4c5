using System.Diagnostics;

namespace TelreRex.Exporter.Core;

public class PipelineBlockException(
    string blockName,
    Exception innerException)
    : Exception($"Pipeline block '{blockName}' failed: {innerException.Message}", innerException)
{
    public string BlockName { get; } = blockName;

    // When the failure was made, on one clock for all threads: the pipeline orders its failures by it.
    public long Timestamp { get; } = Stopwatch.GetTimestamp();
}
