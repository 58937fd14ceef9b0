namespace Welsavio.Core.Auth;

/// <summary>
/// Holds the refresh token.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// Null when no refresh token is stored.
    /// </summary>
    string? Load();
    void Save(string refreshToken);
    void Delete();
}
