/*
 * Exports a channel asynchronously from a directory and upload manifest, cancellable.
 */
namespace Welsavio.Core.Recording;

public interface IChannelExporter
{
    Task<ExportedChannel> ExportAsync(string directory, UploadManifest manifest, CancellationToken ct);
}
