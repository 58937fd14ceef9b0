namespace Welsavio.Core.Audio;

/// <summary>PCM sub-format of captured audio.</summary>
public enum SampleEncoding
{
    /// <summary>IEEE-754 32-bit float.</summary>
    Float32,
    /// <summary>Signed 16-bit integer.</summary>
    Pcm16,
    /// <summary>Signed 24-bit integer.</summary>
    Pcm24,
    /// <summary>Signed 32-bit integer.</summary>
    Pcm32,
}
