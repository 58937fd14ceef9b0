namespace Welsavio.Core.Auth;

// Terminal-vs-recoverable classification keys on the `code` string of the
// problem envelope, never on the HTTP status.
public static class AuthErrorCodes
{
    /// <summary>
    /// Ordinal match: codes must arrive exactly as spelled here, with no case folding.
    /// </summary>
    private static readonly HashSet<string> Terminal = new(StringComparer.Ordinal)
    {
        "auth.refresh_reused",
        "auth.refresh_expired",
        "auth.invalid_token",
        "auth.unauthenticated",
        "auth.principal_revoked",
        "auth.token_expired",
        "auth.desktop_code_reused",
        "auth.desktop_code_mismatch",
    };

    /// <summary>
    /// Null (a transport error or an unmodelled status) is never terminal.
    /// </summary>
    public static bool IsTerminal(string? code) => code is not null && Terminal.Contains(code);
}
