using Welsavio.Core.Audio;

namespace Welsavio.Core.Recording;

/// <summary>
/// Exports channel_mixed.flac derived from the transcription mix, mixed.wav.
/// </summary>
public sealed class MixedWavChannelExporter : IChannelExporter
{
    public Task<ExportedChannel> ExportAsync(string directory, UploadManifest manifest, CancellationToken ct)
    {
        var source = Path.Combine(directory, "mixed.wav");
        // Only mixed.wav is checked; the exported file is always made from it.
        if (!File.Exists(source))
        {
            // The export derives from the transcription mix; without it there is nothing to export.
            throw new InvalidOperationException(
                "Neither the transcription audio nor the mix it's made from is on disk.");
        }

        var name = "channel_mixed.flac";
        // Runs synchronously; the task is already complete on return and ct is never checked.
        RecordingPostProcessor.ExportChannel(source, Path.Combine(directory, name));
        return Task.FromResult(new ExportedChannel(name, "audio/flac"));
    }
}
