/*
 * Enumerates five navigation decisions, from Allow through OnboardingComplete.
 */
namespace Welsavio.Core;

public enum NavigationDecision
{
    Allow,
    AuthCallback,
    SignOut,
    OpenExternal,
    OnboardingComplete,
}
