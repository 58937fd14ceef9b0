/*
 * Lists four authentication states, from Loading through SignedIn, as named values.
 */
namespace Welsavio.Core.Auth;

public enum AuthState
{
    Loading,
    SignedOut,
    NeedsOnboarding,
    SignedIn,
}
