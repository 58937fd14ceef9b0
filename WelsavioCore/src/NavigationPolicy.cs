namespace Welsavio.Core;

/// <summary>
/// What the shell's web view does with a navigation, a new window or a media permission request.
/// Pure: the shell acts on the answer.
/// </summary>
public static class NavigationPolicy
{
    public static NavigationDecision Decide(
        Uri destination, string webHost, ShellSurface surface, bool signOutHandled, bool handoffStarted)
    {
        if (DeepLink.Classify(destination) == DeepLinkKind.AuthCallback) return NavigationDecision.AuthCallback;

        if (!IsHost(destination, webHost))
        {
            // Only web links leave for the browser; about:blank and other schemes stay with the shell.
            return IsWeb(destination) ? NavigationDecision.OpenExternal : NavigationDecision.Allow;
        }

        // The web app landing on its sign-in page means it signed out; the shell follows once.
        var signIn = Under(destination, "/signin");
        if (signIn && !signOutHandled) return NavigationDecision.SignOut;

        // Leaving onboarding for any other page of the app means onboarding is done.
        if (surface == ShellSurface.Onboarding && !handoffStarted && !signIn && !Under(destination, "/onboarding"))
            return NavigationDecision.OnboardingComplete;

        return NavigationDecision.Allow;
    }

    /// <summary>window.open and target=_blank: web links go to the browser, anything else nowhere.</summary>
    public static bool ShouldOpenNewWindowExternally(Uri destination) => IsWeb(destination);

    /// <summary>Microphone and camera go to the web app's own host only.</summary>
    public static bool ShouldGrantMediaPermission(Uri origin, string webHost) => IsHost(origin, webHost);

    static bool IsHost(Uri url, string webHost) => string.Equals(url.Host, webHost, StringComparison.OrdinalIgnoreCase);

    static bool IsWeb(Uri url) => url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps;

    // The path itself or anything below it, so "/signin-help" is not the sign-in page.
    static bool Under(Uri url, string path) =>
        url.AbsolutePath == path || url.AbsolutePath.StartsWith(path + "/", StringComparison.Ordinal);
}
