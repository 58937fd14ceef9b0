using Welsavio.Core.Audio;

namespace Welsavio.Core.Recording;

/// <summary>
/// Microphone and system audio, timeline-aligned and written as one WAV per side.
/// </summary>
public interface IAudioCapture
{
    /// <summary>
    /// Each capture side writes its own WAV file in the directory given to Start.
    /// </summary>
    public const string MicFile = "mic.wav";
    public const string SystemFile = "system.wav";

    System.TimeSpan Now { get; }
    double MicLevel { get; }
    string? MicDeviceName { get; }
    /// <summary>
    /// A null micDeviceId leaves the choice of device open.
    /// </summary>
    void Start(string directory, CaptureTimeline timeline, string? micDeviceId);
    void UsePreferredMicrophone(string? micDeviceId);
    void Stop();

    void InputDevicesChanged();
}
