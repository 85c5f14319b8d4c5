/*
 * Block reporting an int progress value and an upload result that may be null.
 */
namespace TelreRex.Exporter.Core;

public interface IProgressBlock
{
    int Progress { get; }
    IUploadSessionResult? Result { get; }
}
