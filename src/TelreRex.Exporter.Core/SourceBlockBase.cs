using Microsoft.Extensions.Logging;

namespace TelreRex.Exporter.Core;

public abstract class SourceBlockBase<TOutput>(ILogger logger) : ISourceBlock<TOutput>
	where TOutput : class
{
	private readonly List<(IInput<TOutput> Input, Predicate<TOutput>? Filter)> _outputs = [];
	private readonly ILogger _logger = logger;
	private bool _disposed;

	protected CancellationTokenSource DisposeCts { get; } = new();

	public void SetOutput(IInput<TOutput> inputBlock, Predicate<TOutput>? filter = null) => _outputs.Add((inputBlock, filter));

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		try
		{
			using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, DisposeCts.Token);
			await ProcessAsync(cts.Token);
		}
		catch (Exception ex)
		{
			if (ex is PipelineBlockException)
				throw;

			if (ex is OperationCanceledException && (cancellationToken.IsCancellationRequested || DisposeCts.IsCancellationRequested))
				throw;

			_logger.LogError(ex, "Error in {Name}: {Message}", GetType().Name, ex.Message);
			throw new PipelineBlockException(GetType().Name, ex);
		}
		finally
		{
			AfterRun();
		}
	}

	protected virtual void AfterRun()
	{
	}

	protected abstract Task ProcessAsync(CancellationToken cancellationToken);

	// The item goes to the first output whose filter takes it; an item no output takes is disposed.
	protected async Task PushToOutputAsync(TOutput item, CancellationToken cancellationToken)
	{
		foreach (var (input, filter) in _outputs)
		{
			if (filter == null || filter(item))
			{
				await input.PushAsync(item, cancellationToken);
				return;
			}
		}

		(item as IDisposable)?.Dispose();
	}

	public virtual void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		DisposeCts.Cancel();
	}
}
