/*
 * Enumerates the pet's ten states, from Idle through Listening.
 */
namespace Welsavio.Core.Pet;

public enum PetState
{
    Idle,
    RunningRight,
    RunningLeft,
    Waving,
    Jumping,
    Failed,
    Waiting,
    Working,
    Review,
    Listening,
}
