/*
 * Enumerates the three handoff states: Pending, Done and Failed.
 */
namespace Welsavio.Core.Recording;

public enum HandoffState
{
    Pending,
    Done,
    Failed,
}
