/*
 * Wires source blocks to sinks and runs every registered block at once under one linked
 * cancellation token. Connect records each block once, in the order first seen, and attaches the
 * sink to the source with an optional filter. It also adds to the sink's source count when the
 * sink takes several sources. RunAsync cancels all blocks on the first real failure. It then
 * throws a PipelineException listing the errors in failure order, with the earliest marked as the
 * root cause.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace TelreRex.Exporter.Core;

public sealed class Pipeline : IDisposable
{
	private readonly List<IRunBlock> _components = [];

	public Pipeline Connect<TOutput>(ISourceBlock<TOutput> source, IInput<TOutput> sink, Predicate<TOutput>? filterOutput = null)
		where TOutput : class
	{
		// The Contains checks keep a block used in several connections from being run or disposed
		// twice.
		if (!_components.Contains(source))
			_components.Add(source);

		if (!_components.Contains(sink))
			_components.Add(sink);

		source.SetOutput(sink, filterOutput);

		// sink가 MultiSourceSink를 지원하면 source 등록
		if (sink is IMultiSourceSink multiSink)
			multiSink.RegisterSource();

		return this;
	}

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		ConcurrentBag<(Exception Exception, long FailureOrder)> exceptions = [];
		using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		await Task.WhenAll(
			_components.Select(async component =>
			{
				try
				{
					await component.RunAsync(cts.Token);
				}
				catch (Exception ex)
				{
					// Cancellation from the caller or from this pipeline's own shutdown is not an
					// error. After the first failing block cancels cts, the
					// OperationCanceledException raised by the other blocks is dropped here.
					if (ex is OperationCanceledException &&
						(cts.IsCancellationRequested || cancellationToken.IsCancellationRequested))
					{
						return;
					}

					// A PipelineBlockException supplies its own timestamp; any other exception is
					// stamped when caught. Sorting ascending on this value makes the earliest
					// failure the root cause.
					long order = ex is PipelineBlockException blockException ? blockException.Timestamp : Stopwatch.GetTimestamp();
					if (!cts.IsCancellationRequested)
					{
						cts.Cancel();
					}

					exceptions.Add((ex, order));
				}
			}));

		if (!exceptions.IsEmpty)
		{
			var ordered = exceptions
				.OrderBy(x => x.FailureOrder)
				.ToList();
			var errors = new List<PipelineError>();
			for (int i = 0; i < ordered.Count; i++)
			{
				var ex = ordered[i].Exception;
				var isRootCause = i == 0;
				if (ex is PipelineBlockException pipelineError)
				{
					errors.Add(PipelineError.FromException(pipelineError.BlockName, pipelineError.InnerException ?? pipelineError, isRootCause));
				}
				else
				{
					errors.Add(PipelineError.FromException("Unknown", ex, isRootCause));
				}
			}
			throw new PipelineException(errors);
		}

		// With no errors recorded, caller cancellation is still reported, because the per-block
		// cancellations were swallowed above.
		cancellationToken.ThrowIfCancellationRequested();
	}

	public void Dispose()
	{
		foreach (var component in _components)
		{
			component.Dispose();
		}
	}

	/// <summary>
	/// Returns 0 when no block implements IProgressBlock.
	/// </summary>
	public int Progress => _components.OfType<IProgressBlock>().FirstOrDefault()?.Progress ?? 0;

	public IUploadSessionResult? SessionResult => _components.OfType<IProgressBlock>().FirstOrDefault()?.Result;
}
