namespace TelreRex.Exporter.Core;

public interface IUploadSessionResult;
