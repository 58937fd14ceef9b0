using Microsoft.Win32;

namespace Welsavio.Windows.Platform;

/// <summary>
/// The per-user <c>welsavio://</c> handler. Sign-in callbacks and toast links launch the app
/// through it, so it is written at every start and follows the install when it moves.
/// </summary>
internal static class ProtocolRegistration
{
    private const string Key = @"Software\Classes\welsavio";

    /// <summary>What this install writes as the open command.</summary>
    private static string Command => $"\"{Environment.ProcessPath}\" \"%1\"";

    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key);
        key.SetValue("", "URL:Welsavio");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", Command);
    }

    /// <summary>Leaves the handler alone when another install (another folder) owns it.</summary>
    public static void UnregisterIfOwnedByThisInstall()
    {
        using (var command = Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command"))
        {
            if (!string.Equals(command?.GetValue("") as string, Command, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        Registry.CurrentUser.DeleteSubKeyTree(Key, throwOnMissingSubKey: false);
    }
}
