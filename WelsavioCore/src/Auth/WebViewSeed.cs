/*
 * Turns raw Set-Cookie header strings into SeedCookie records. ParseAll runs each header through
 * Parse and drops the ones Parse rejects. Parse splits on ';', reads the first segment as
 * name=value, then applies the recognised attributes with a default path of "/". Max-Age is
 * resolved against the supplied clock.
 */
using System.Globalization;
using System.Net;

namespace Welsavio.Core.Auth;

// A browser cookie the platform layer replays into its web view.
public sealed record SeedCookie(
    string Name,
    string Value,
    string Path,
    string? Domain,
    bool Secure,
    bool HttpOnly,
    string? SameSite,
    DateTimeOffset? Expires);

// Parses Set-Cookie headers for the desktop web view seed. A malformed header
// yields "no cookie" and is skipped.
public static class SetCookieParser
{
    /// <summary>
    /// OfType drops the nulls Parse returns for malformed headers, so the result keeps input order
    /// minus the rejected entries; one now value is shared by every header.
    /// </summary>
    public static IReadOnlyList<SeedCookie> ParseAll(
        IEnumerable<string> headers,
        DateTimeOffset? now = null) =>
        headers.Select(h => Parse(h, now)).OfType<SeedCookie>().ToList();

    public static SeedCookie? Parse(string header, DateTimeOffset? now = null)
    {
        string[] parts = header.Split(';');
        string nameValue = parts[0];
        int eq = nameValue.IndexOf('=');
        // Rejects a segment with no '=' and one starting with '=', such as "=x".
        if (eq <= 0)
        {
            return null;
        }

        // Splits at the first '=', so "a=b=c" yields name "a" and value "b=c".
        string name = nameValue[..eq].Trim();
        string value = nameValue[(eq + 1)..].Trim();
        // Catches names that only become empty after trimming, such as " =x".
        if (name.Length == 0)
        {
            return null;
        }

        string path = "/";
        string? domain = null;
        string? sameSite = null;
        bool secure = false, httpOnly = false;
        DateTimeOffset? expires = null;
        int? maxAge = null;

        foreach (string part in parts.Skip(1))
        {
            string segment = part.Trim();
            int index = segment.IndexOf('=');
            // Lowercasing lets "HttpOnly" or "SECURE" match; a flag attribute without '=' gets an
            // empty attr. A repeated attribute takes its last value.
            string key = (index < 0 ? segment : segment[..index]).Trim().ToLowerInvariant();
            string attr = index < 0 ? "" : segment[(index + 1)..].Trim();

            switch (key)
            {
                // A path not starting with '/' is ignored, leaving the default "/".
                case "path" when attr.StartsWith('/'):
                    path = attr;
                    break;
                case "domain" when attr.Length > 0:
                    domain = attr;
                    break;
                case "secure":
                    secure = true;
                    break;
                case "httponly":
                    httpOnly = true;
                    break;
                case "samesite" when attr.Length > 0:
                    sameSite = attr;
                    break;
                case "expires":
                    if (DateTimeOffset.TryParse(attr, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal, out DateTimeOffset exp))
                    {
                        expires = exp;
                    }

                    break;
                case "max-age":
                    if (int.TryParse(attr, out int age))
                    {
                        maxAge = age;
                    }

                    break;
            }
        }

        // Max-Age wins over Expires.
        if (maxAge is int seconds)
        {
            // Max-Age=3600 with now at 12:00 gives 13:00, replacing any Expires. A negative value
            // gives a time in the past.
            expires = (now ?? DateTimeOffset.UtcNow).AddSeconds(seconds);
        }

        return new SeedCookie(name, value, path, domain, secure, httpOnly, sameSite, expires);
    }
}
