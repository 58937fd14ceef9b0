/*
 * Names the two sides, Left and Right, for the pet's bubble.
 */
namespace Welsavio.Core.Pet;

public enum PetBubbleSide
{
    Left,
    Right,
}
