namespace Welsavio.Core.Audio;

/// <summary>
/// Acoustic echo canceller: far end (audio played out of the speakers) in, clean mic out.
/// </summary>
public interface IEchoCanceller : IDisposable
{
    /// <summary>
    /// Frames are 480 samples at this rate.
    /// </summary>
    public const int SampleRate = 48_000;

    /// <summary>10 ms.</summary>
    public const int FrameSize = SampleRate / 100;

    /// <summary>Reference: the audio being played out, in playback order.</summary>
    void ProcessFarEnd(ReadOnlySpan<short> frame);

    /// <summary>Microphone in, echo removed in place.</summary>
    void ProcessNearEnd(Span<short> frame);
}
