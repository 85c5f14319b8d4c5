namespace TelreRex.Exporter.Core;

public interface IUploadService
{
    Task<IUploadSession> OpenUploadAsync(
        UploadRequest request,
        string contentType = "application/octet-stream",
        CancellationToken ct = default);
}
