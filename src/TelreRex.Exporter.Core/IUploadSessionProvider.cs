/*
 * Opens upload sessions in sequence, exposing the current one and the collected locations.
 */
namespace TelreRex.Exporter.Core;

public interface IUploadSessionProvider
{
    IUploadSession? Current { get; }

    IReadOnlyList<string> Locations { get; }

    Task<IUploadSession> OpenNextAsync(CancellationToken ct = default);

    Task AbortCurrentAsync();
}
