/*
 * Lists audio input devices and exposes a settable, nullable preferred-device string.
 */
namespace Welsavio.Core.Bridge;

public interface IAudioDeviceCatalog
{
    IReadOnlyList<AudioInputDevice> Inputs();
    string? Preferred { get; set; }
}
