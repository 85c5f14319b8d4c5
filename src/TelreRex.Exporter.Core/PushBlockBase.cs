/*
 * Base for a terminal block that receives items through a bounded channel and consumes them in a
 * subclass's ProcessAsync. PushAsync waits while the buffer (10 items by default) is full.
 * RunAsync runs ProcessAsync and wraps unexpected errors in a PipelineBlockException named after
 * the concrete type. On exit it closes the channel and disposes any items left in it. Dispose
 * cancels a private token that is linked into both pushes and the run, which releases blocked
 * writers and the reader.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace TelreRex.Exporter.Core;

public abstract class PushBlockBase<TInput>(ILogger logger, int maxBufferSize = 10) : IProgressBlock, IInput<TInput>, IMultiSourceSink
	where TInput : class
{
	/// <summary>
	/// SingleReader matches the one ProcessAsync loop; SingleWriter is false because several
	/// connected sources may push at once.
	/// </summary>
	private readonly Channel<TInput> _inputChannel = Channel.CreateBounded<TInput>(new BoundedChannelOptions(maxBufferSize) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = false, SingleReader = true });
	private readonly ILogger _logger = logger;
	private int _sourceCount;
	/// <summary>
	/// Never less than 1, so a block never registered through Connect still counts one source; 0
	/// registrations gives 1, 3 gives 3.
	/// </summary>
	protected int SourceCount => Math.Max(1, _sourceCount);
	private bool _disposed;
	private readonly CancellationTokenSource _disposeCts = new();

	public abstract int Progress { get; }
	public abstract IUploadSessionResult Result { get; protected set; }

	public void RegisterSource() => Interlocked.Increment(ref _sourceCount);

	public async Task PushAsync(TInput item, CancellationToken cancellationToken)
	{
		using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
		await _inputChannel.Writer.WriteAsync(item, cts.Token);
	}

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		try
		{
			using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
			await ProcessAsync(cts.Token);
		}
		catch (Exception ex)
		{
			// Exceptions that are already wrapped pass through unchanged, so they are not wrapped
			// twice.
			if (ex is PipelineBlockException)
				throw;

			// Cancellation from the caller or from Dispose is rethrown as is, and Pipeline treats
			// it as a normal stop.
			if (ex is OperationCanceledException && (cancellationToken.IsCancellationRequested || _disposeCts.IsCancellationRequested))
				throw;

			_logger.LogError(ex, "Error in {Name}: {Message}", GetType().Name, ex.Message);
			throw new PipelineBlockException(GetType().Name, ex);
		}
		finally
		{
			// The writer is completed first so no new item can arrive, then buffered items are
			// disposed so their native frame memory is released.
			_inputChannel.Writer.TryComplete();
			while (_inputChannel.Reader.TryRead(out TInput? item))
				(item as IDisposable)?.Dispose();
		}
	}

	protected abstract Task ProcessAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Returns null both when the channel is completed and when the token is cancelled, so
	/// subclasses read null as end of input.
	/// </summary>
	protected async Task<TInput?> GetNextInputAsync(CancellationToken cancellationToken)
	{
		try
		{
			return await _inputChannel.Reader.ReadAsync(cancellationToken);
		}
		catch (ChannelClosedException)
		{
			return null;
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in {Name}: {Message}", GetType().Name, ex.Message);
			throw;
		}
	}

	/// <summary>
	/// Does not wait; returns false when nothing is buffered.
	/// </summary>
	protected bool TryGetPendingInput(out TInput? item) => _inputChannel.Reader.TryRead(out item);

	public virtual void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		_disposeCts.Cancel();
	}
}
