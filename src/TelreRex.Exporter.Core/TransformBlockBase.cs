/*
 * Adds a bounded input channel (4 items by default) to SourceBlockBase, so a block can receive
 * items as well as emit outputs. Pushes and reads work as in PushBlockBase, with the base class's
 * DisposeCts releasing blocked writers.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace TelreRex.Exporter.Core;

public abstract class TransformBlockBase<TInput, TOutput>(ILogger logger, int maxBufferSize = 4) : SourceBlockBase<TOutput>(logger), IInput<TInput>, IMultiSourceSink
	where TInput : class
	where TOutput : class, IDisposable
{
	private readonly Channel<TInput> _inputChannel = Channel.CreateBounded<TInput>(new BoundedChannelOptions(maxBufferSize) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = false, SingleReader = true });
	private readonly ILogger _logger = logger;
	private int _sourceCount;

	public void RegisterSource() => Interlocked.Increment(ref _sourceCount);

	public async Task PushAsync(TInput item, CancellationToken cancellationToken)
	{
		using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, DisposeCts.Token);
		await _inputChannel.Writer.WriteAsync(item, cts.Token);
	}

	/// <summary>
	/// The writer is completed before draining, so no item can be written after the drain. The base
	/// cleanup runs last.
	/// </summary>
	protected override void AfterRun()
	{
		_inputChannel.Writer.TryComplete();
		DrainInput();
		base.AfterRun();
	}

	private void DrainInput()
	{
		while (_inputChannel.Reader.TryRead(out TInput? item))
			(item as IDisposable)?.Dispose();
	}

	/// <summary>
	/// Null means the input ended or was cancelled; any other exception is logged and rethrown.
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
}
