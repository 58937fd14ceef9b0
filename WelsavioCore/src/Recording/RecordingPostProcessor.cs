using Welsavio.Core.Audio;
using Welsavio.Core.Audio.Flac;

namespace Welsavio.Core.Recording;

/// <summary>What <see cref="RecordingPostProcessor.Run"/> made: file names are inside the recording directory.</summary>
public sealed record PostProcessResult(
    bool EchoCancelled,
    string? EchoCancellationError,
    string MixedFile,
    string? ChannelFile,
    int DurationSeconds);

/// <summary>
/// Turns the raw capture tracks into the transcription mix (mixed.wav) and its FLAC channel export.
/// </summary>
public static class RecordingPostProcessor
{
    private const int Rate = IEchoCanceller.SampleRate;
    private const int Frame = IEchoCanceller.FrameSize;

    /// <summary>
    /// Mixes mic and system audio at 48 kHz, echo-cancelling the mic against the system track when a canceller is
    /// available. A failing canceller only loses the cancellation; any other failure throws and the raw tracks stay.
    /// </summary>
    public static PostProcessResult Run(string directory, string micFile, string systemFile, Func<IEchoCanceller?> echoCanceller)
    {
        const string mixedFile = "mixed.wav";
        const string channelFile = "channel_mixed.flac";
        long total = 0;
        string? error = null;
        IEchoCanceller? canceller = null;

        using (var micReader = new WavReader(Path.Combine(directory, micFile)))
        // Recovery needs only mic.wav; a missing system track mixes as silence.
        using (var systemReader = File.Exists(Path.Combine(directory, systemFile))
            ? new WavReader(Path.Combine(directory, systemFile))
            : null)
        using (var mixed = new WavWriter(Path.Combine(directory, mixedFile), Rate))
        {
            IMonoSource mic = Resampling.To(micReader, Rate);
            IMonoSource? system = systemReader is null ? null : Resampling.To(systemReader, Rate);
            try
            {
                canceller = echoCanceller();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            try
            {
                var near = new short[Frame];
                var far = new short[Frame];
                var clean = new short[Frame];
                var output = new short[Frame];
                bool cancelling = canceller is not null;
                while (true)
                {
                    // The shorter track is padded with silence: ReadFull zeroes what it cannot fill.
                    int n = Math.Max(ReadFull(mic, near), system is null ? 0 : ReadFull(system, far));
                    if (n == 0) break;

                    ReadOnlySpan<short> voice = near;
                    if (cancelling)
                    {
                        // Cancelled on a copy, so a canceller failing mid-frame leaves the raw mic intact.
                        near.CopyTo(clean, 0);
                        try
                        {
                            canceller!.ProcessFarEnd(far);
                            canceller.ProcessNearEnd(clean);
                            voice = clean;
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            cancelling = false;
                        }
                    }

                    for (int i = 0; i < n; i++)
                        output[i] = (short)Math.Clamp(voice[i] + far[i], short.MinValue, short.MaxValue);
                    mixed.Write(output.AsSpan(0, n));
                    total += n;
                }
            }
            finally
            {
                canceller?.Dispose();
            }
        }

        ExportChannel(Path.Combine(directory, mixedFile), Path.Combine(directory, channelFile));
        return new PostProcessResult(
            EchoCancelled: canceller is not null && error is null,
            EchoCancellationError: error,
            MixedFile: mixedFile,
            ChannelFile: channelFile,
            DurationSeconds: (int)Math.Round((double)total / Rate));
    }

    /// <summary>Encodes a 16-bit mono WAV losslessly as FLAC at its own rate.</summary>
    public static void ExportChannel(string sourceWav, string destination)
    {
        using var reader = new WavReader(sourceWav);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite);
        // Disposed before the stream (declared after it), so STREAMINFO is patched while the file is open.
        using var flac = new FlacWriter(output, reader.SampleRate);
        var buffer = new short[16 * 1024];
        int read;
        while ((read = reader.Read(buffer)) > 0)
            flac.Write(buffer.AsSpan(0, read));
    }

    /// <summary>Fills the whole frame unless the source ends; the rest is silence. Returns the samples read.</summary>
    private static int ReadFull(IMonoSource source, Span<short> frame)
    {
        int filled = 0;
        int read;
        while (filled < frame.Length && (read = source.Read(frame[filled..])) > 0)
            filled += read;
        frame[filled..].Clear();
        return filled;
    }
}
