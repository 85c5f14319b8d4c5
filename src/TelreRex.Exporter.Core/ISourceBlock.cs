/*
 * Runnable block sending its output to an input, optionally through a predicate filter.
 */
namespace TelreRex.Exporter.Core;

public interface ISourceBlock<out TOutput> : IRunBlock where TOutput : class
{
    void SetOutput(IInput<TOutput> inputBlock, Predicate<TOutput>? filter = null);
}
