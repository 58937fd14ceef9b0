/*
 * Enumerates four chat card statuses: Thinking, Done, Failed and Stalled.
 */
namespace Welsavio.Core.Pet;

public enum PetChatCardStatus
{
    Thinking,
    Done,
    Failed,
    Stalled,
}
