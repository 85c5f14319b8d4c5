/*
 * Tests the exporter pipeline from three sides: filtered routing, failure handling, and native
 * frame memory. A producer pushes disposable items to every sink whose connection filter accepts
 * them. A block that throws ends the run with a PipelineException naming that block as root cause,
 * while the other blocks see cancellation. An audio message copies part of a byte array into
 * native memory that its disposal releases.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Exporter.Core;

namespace TelreRex.Exporter.Tests.Core;

public class PipelineTests
{
    /// <summary>
    /// Disposable, so tests can check which items the pipeline disposed and which it left alone.
    /// </summary>
    private sealed class Item(int value) : IDisposable
    {
        public int Value { get; } = value;
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    private sealed class Result : IUploadSessionResult;

    /// <summary>
    /// Pushes the items in list order and then returns, which ends its output.
    /// </summary>
    private sealed class Producer(IReadOnlyList<Item> items) : TransformBlockBase<Item, Item>(NullLogger.Instance)
    {
        protected override async Task ProcessAsync(CancellationToken cancellationToken)
        {
            foreach (var item in items)
                await PushToOutputAsync(item, cancellationToken);
        }
    }

    /// <summary>
    /// Throws as soon as it runs, so no item ever reaches the downstream sink.
    /// </summary>
    private sealed class FailingDecoder() : TransformBlockBase<Item, Item>(NullLogger.Instance)
    {
        protected override Task ProcessAsync(CancellationToken cancellationToken) =>
            throw new InvalidOperationException("corrupt input");
    }

    private sealed class Sink(int expected) : PushBlockBase<Item>(NullLogger.Instance)
    {
        private int _progress;
        public List<int> Received { get; } = [];
        public bool Cancelled { get; private set; }
        public override int Progress => _progress;
        public override IUploadSessionResult Result { get; protected set; }

        protected override async Task ProcessAsync(CancellationToken cancellationToken)
        {
            // Reads until the expected count arrives, then reports progress 100 and a result;
            // ending early leaves both unset.
            while (Received.Count < expected)
            {
                var item = await GetNextInputAsync(cancellationToken);
                if (item is null)
                {
                    // A null input ends reading early; this records whether cancellation caused
                    // it.
                    Cancelled = cancellationToken.IsCancellationRequested;
                    return;
                }

                Received.Add(item.Value);
            }

            _progress = 100;
            Result = new Result();
        }
    }

    [Fact]
    public async Task ItemsReachTheSinkWhoseFilterTakesThem()
    {
        // Values 1 to 6: evens takes 2, 4 and 6, smallOdds takes 1 and 3, and neither filter takes
        // 5.
        var items = Enumerable.Range(1, 6).Select(v => new Item(v)).ToList();
        var evens = new Sink(3);
        var smallOdds = new Sink(2);
        var producer = new Producer(items);
        using var pipeline = new Pipeline()
            .Connect(producer, evens, i => i.Value % 2 == 0)
            .Connect(producer, smallOdds, i => i.Value < 4);

        await pipeline.RunAsync(CancellationToken.None);

        Assert.Equal([2, 4, 6], evens.Received);
        Assert.Equal([1, 3], smallOdds.Received);
        Assert.True(items[4].Disposed); // 5: no filter takes it
        Assert.False(items[0].Disposed);
        Assert.Equal(100, pipeline.Progress);
        Assert.IsType<Result>(pipeline.SessionResult);
    }

    [Fact]
    public async Task AFailingBlockEndsThePipelineWithItsErrorAndCancelsTheOthers()
    {
        var sink = new Sink(1);
        using var pipeline = new Pipeline().Connect(new FailingDecoder(), sink);

        var error = await Assert.ThrowsAsync<PipelineException>(() => pipeline.RunAsync(CancellationToken.None));

        var root = Assert.Single(error.Errors);
        Assert.True(root.IsRootCause);
        Assert.Equal(nameof(FailingDecoder), root.BlockName);
        Assert.Equal(PipelineErrorCode.DecodingFailed, root.Code);
        Assert.Equal("corrupt input", root.Message);
        // The sink received null input because the failure cancelled its token.
        Assert.True(sink.Cancelled);
    }

    [Fact]
    public void FrameDataIsCopiedIntoNativeMemoryAndFreedOnDispose()
    {
        var message = new AudioMessage { ChannelId = 1, Server = "archive" };
        // Offset 1 skips the leading 9, so three bytes, 1, 2 and 3, are copied.
        message.SetDataFromBytes([9, 1, 2, 3], offset: 1);

        var handle = Assert.IsType<SafeNativeMemoryHandle>(message.Data);
        var copy = new byte[3];
        Marshal.Copy(handle.DangerousGetHandle(), copy, 0, 3);
        Assert.Equal([1, 2, 3], copy);
        Assert.Equal(3, message.Data.Size);

        // Disposing the message must close the native handle it owns.
        message.Dispose();
        Assert.True(handle.IsClosed);
    }
}
