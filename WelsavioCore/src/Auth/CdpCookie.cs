using System.Text.Json;

namespace Welsavio.Core.Auth;

/// <summary>
/// A seeded cookie as the params of the DevTools protocol's <c>Network.setCookie</c>.
/// </summary>
public static class CdpCookie
{
    public static string SetCookieParams(SeedCookie cookie, Uri webBase)
    {
        var p = new Dictionary<string, object>
        {
            ["name"] = cookie.Name,
            ["value"] = cookie.Value,
            ["path"] = cookie.Path,
            ["secure"] = cookie.Secure,
            ["httpOnly"] = cookie.HttpOnly,
        };
        // A host-only cookie has no Domain attribute; the protocol then takes the host from url.
        if (cookie.Domain is { } domain) p["domain"] = domain;
        else p["url"] = webBase.AbsoluteUri;
        // The protocol accepts only these three spellings; any other value is left to the browser default.
        if (SameSite(cookie.SameSite) is { } sameSite) p["sameSite"] = sameSite;
        // Without expires the cookie is a session cookie.
        if (cookie.Expires is { } expires) p["expires"] = expires.ToUnixTimeSeconds();
        return JsonSerializer.Serialize(p);
    }

    static string? SameSite(string? raw) => raw?.ToLowerInvariant() switch
    {
        "strict" => "Strict",
        "lax" => "Lax",
        "none" => "None",
        _ => null,
    };
}
