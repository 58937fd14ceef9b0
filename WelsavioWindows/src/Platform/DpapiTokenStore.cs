using System.IO;
using System.Security.Cryptography;
using System.Text;
using Welsavio.Core.Auth;

namespace Welsavio.Windows.Platform;

/// <summary>
/// The refresh token in a file encrypted with DPAPI for the current Windows user, so another
/// account on the PC cannot read it.
/// </summary>
internal sealed class DpapiTokenStore(string path) : ITokenStore
{
    public string? Load()
    {
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (CryptographicException ex)
        {
            // Written by another user or another machine: as good as signed out.
            Log.Warn($"session file unreadable ({ex.Message})");
            return null;
        }
    }

    public void Save(string refreshToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, bytes);
    }

    public void Delete() => File.Delete(path);
}
