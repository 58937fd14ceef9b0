using System.Text.Json.Serialization;

namespace Welsavio.Core.Auth;

// Mirror of the server's problem envelope (RFC 9457). Clients only read
// (status, code, title, detail); always discriminate on `code`.
public sealed record ProblemDetails(
    [property: JsonPropertyName("status")] int? Status,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("detail")] string? Detail);

/// <summary>
/// Base for every sign-in failure. SessionManager and LoginFlow catch this type and branch only on
/// Code, never on the concrete subclass.
/// </summary>
public abstract class AuthException : Exception
{
    protected AuthException(string message, Exception? inner = null) : base(message, inner)
    {
    }

    /// <summary>
    /// Null unless a server envelope exists; AuthErrorCodes.IsTerminal treats null as recoverable,
    /// so non-server failures never sign out.
    /// </summary>
    public virtual string? Code => null;
}

// Authoritative server answer (4xx / 5xx). Terminal vs recoverable is decided
// by AuthErrorCodes, not by the HTTP status alone.
public sealed partial class AuthProblemException : AuthException
{
    public ProblemDetails Problem { get; }

    /// <summary>
    /// A server answer without a `code` yields null here and is therefore treated as recoverable.
    /// </summary>
    public override string? Code => Problem.Code;
}

// No HTTP response at all (timeout, DNS, connection refused). Recoverable:
// the refresh token was never spent, so the session can still be renewed.
public sealed class AuthTransportException : AuthException
{
    public AuthTransportException(Exception inner) : base(inner.Message, inner)
    {
    }
}

// A status this build doesn't model. Treated as transient: never a reason
// to destroy the session.
public sealed partial class AuthUnexpectedStatusException : AuthException
{
    /// <summary>
    /// The raw HTTP status. Code stays null, so this failure never counts as terminal.
    /// </summary>
    public int Status { get; }
}
