/*
 * Runnable pipeline stage that accepts items pushed to it asynchronously, with cancellation.
 */
namespace TelreRex.Exporter.Core;

public interface IInput<in TInput> : IRunBlock where TInput : class
{
    Task PushAsync(TInput item, CancellationToken cancellationToken);
}
