namespace Welsavio.Core.Audio;

/// <summary>Sequential 16-bit PCM mono reader.</summary>
public interface IMonoSource
{
    int SampleRate { get; }

    /// <summary>
    /// Fills as much of <paramref name="destination"/> as remains; 0 once exhausted.
    /// </summary>
    int Read(Span<short> destination);
}
