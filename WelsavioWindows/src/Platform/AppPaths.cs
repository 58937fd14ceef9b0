using System.IO;

namespace Welsavio.Windows.Platform;

/// <summary>
/// Per-user data under LocalAppData\Welsavio, apart from the install folder, so updates and
/// uninstalls leave it alone.
/// </summary>
internal static class AppPaths
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welsavio");

    /// <summary>The DPAPI-protected refresh token.</summary>
    public static string SessionFile => Path.Combine(Root, "session.dat");

    /// <summary>WebView2's user data folder: cookies, cache, site storage.</summary>
    public static string WebViewData => Path.Combine(Root, "WebView2");

    public static string Recordings => Path.Combine(Root, "Recordings");

    public static string PreferencesFile => Path.Combine(Root, "preferences.json");

    public static string LogFile => Path.Combine(Root, "Logs", "welsavio.log");
}
