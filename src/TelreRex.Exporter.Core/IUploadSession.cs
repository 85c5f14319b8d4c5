/*
 * Asynchronous upload fed through WriteAsync and ended either by CompleteAsync, which returns the
 * result, or by AbortAsync; disposed asynchronously.
 */
namespace TelreRex.Exporter.Core;

public interface IUploadSession : IAsyncDisposable
{
    string? Location { get; }

    bool IsFinished { get; }

    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);

    Task<IUploadSessionResult> CompleteAsync(CancellationToken ct = default);

    Task AbortAsync(CancellationToken ct = default);
}
