/*
 * Names the two shell surfaces, Home and Onboarding.
 */
namespace Welsavio.Core;

public enum ShellSurface
{
    Home,
    Onboarding,
}
