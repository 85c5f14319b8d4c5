namespace TelreRex.Exporter.Core;

public class PipelineBlockException(
    string blockName,
    Exception innerException)
    : Exception($"Pipeline block '{blockName}' failed: {innerException.Message}", innerException)
{
    public string BlockName { get; } = blockName;
}
