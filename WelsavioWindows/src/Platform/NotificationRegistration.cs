using Microsoft.Win32;
using Velopack.Locators;
using Welsavio.Core;

namespace Welsavio.Windows.Platform;

/// <summary>
/// The AppUserModelID classic toasts are sent under. It is Velopack's, the id on the shortcut it
/// installs, and is also registered per user so Windows can name the sender.
/// </summary>
internal static class NotificationRegistration
{
    private const string Classes = @"Software\Classes\AppUserModelId\";

    /// <summary>Velopack's id for an installed app; the same form for a build run in place.</summary>
    private static string AppId
        => (VelopackLocator.IsCurrentSet ? VelopackLocator.Current.AppUserModelId : null)
           ?? $"velopack.{ReleaseFeed.PackId}";

    public static string ResolveAppId()
    {
        var id = AppId;
        using var key = Registry.CurrentUser.CreateSubKey(Classes + id);
        key.SetValue("DisplayName", "Welsavio");
        return id;
    }

    public static void Unregister()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Classes + AppId, throwOnMissingSubKey: false);
    }
}
