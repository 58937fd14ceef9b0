/*
 * Names the two pet composer placements: Below and Above.
 */
namespace Welsavio.Core.Pet;

public enum PetComposerPlacement
{
    Below,
    Above,
}
