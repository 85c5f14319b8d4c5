/*
 * Pipeline unit that runs as one cancellable task and is disposable.
 */
namespace TelreRex.Exporter.Core;

public interface IRunBlock : IDisposable
{
    Task RunAsync(CancellationToken cancellationToken);
}
