using System.Security.Cryptography;

namespace Welsavio.Core.Auth;

// RFC 4648 §5 base64url without padding — the encoding the server uses for the
// verifier, the challenge (S256), and the opaque `state`.
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');

    /// <summary>
    /// 16 random bytes give 128 bits of state, encoded as 22 characters.
    /// </summary>
    public static string RandomState() => Encode(RandomNumberGenerator.GetBytes(16));
}

public sealed record PkcePair(string Verifier, string Challenge)
{
    // 32 random bytes → a 43-char verifier, comfortably inside RFC 7636's
    // 43..128 window; the challenge is its base64url SHA-256.
    public static PkcePair Generate()
    {
        // 32 bytes encode to 44 base64 characters, including one '=', which is trimmed, leaving
        // 43.
        string verifier = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));

        return new PkcePair(verifier, ChallengeFor(verifier));
    }

    /// <summary>
    /// S256: the challenge hashes the ASCII bytes of the verifier string, not the raw random bytes.
    /// </summary>
    public static string ChallengeFor(string verifier) =>
        Base64Url.Encode(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
}
