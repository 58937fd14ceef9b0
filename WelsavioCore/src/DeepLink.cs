using System.Web;
using Welsavio.Core.Notifications;

namespace Welsavio.Core;

/// <summary>
/// The welsavio:// links the OS hands the app: the browser's sign-in callback, a page to open,
/// and the web app's OAuth return.
/// </summary>
public static class DeepLink
{
    public const string Scheme = "welsavio";

    public static DeepLinkKind Classify(Uri url)
    {
        if (!url.IsAbsoluteUri || !string.Equals(url.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return DeepLinkKind.None;
        }

        // The query does not change the kind: LoginFlow itself flags a callback with no code or state.
        return (url.Host.ToLowerInvariant(), url.AbsolutePath.TrimEnd('/')) switch
        {
            ("auth", "/callback") => DeepLinkKind.AuthCallback,
            ("open", "") => DeepLinkKind.Open,
            ("oauth-return", "") => DeepLinkKind.OAuthReturn,
            _ => DeepLinkKind.Other,
        };
    }

    public static Uri OpenLink(string appPath) =>
        new($"{Scheme}://open?path={Uri.EscapeDataString(appPath)}");

    /// <summary>The app path of an Open link, or null where it is not one of the app's own pages.</summary>
    public static string? OpenPath(Uri url)
    {
        if (Classify(url) != DeepLinkKind.Open)
        {
            return null;
        }

        var path = HttpUtility.ParseQueryString(url.Query)["path"];
        return AppPath.IsAppPath(path) ? path : null;
    }
}
