/*
 * Enumerates the pet's activity: none, recording, paused recording, or wrapping up.
 */
namespace Welsavio.Core.Pet;

public enum PetActivity
{
    None,
    Recording,
    RecordingPaused,
    WrappingUp,
}
