/*
 * Opens upload sessions; the content type defaults to application/octet-stream when not given.
 */
namespace TelreRex.Exporter.Core;

public interface IUploadService
{
    Task<IUploadSession> OpenUploadAsync(
        UploadSessionParameters request,
        string contentType = "application/octet-stream",
        CancellationToken ct = default);
}
