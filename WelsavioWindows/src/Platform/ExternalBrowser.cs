using System.ComponentModel;
using System.Diagnostics;

namespace Welsavio.Windows.Platform;

/// <summary>Hands a link to the user's default handler: the browser, the mail app, the dialer.</summary>
internal static class ExternalBrowser
{
    public static void Open(Uri url)
    {
        // No caller can do anything about a missing handler, so the failure ends here; the URL
        // itself stays out of the log.
        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Error($"could not open a {url.Scheme} link", ex);
        }
    }
}
