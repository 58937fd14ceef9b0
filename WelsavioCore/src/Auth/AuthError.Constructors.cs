/*
 * Constructors for two auth exceptions; each keeps the value it was built from and also puts it in
 * the message.
 */
namespace Welsavio.Core.Auth;

public sealed partial class AuthProblemException
{
    /// <summary>
    /// The message uses the code, else the title, else "problem": a 403 with only a title reads
    /// "403 " plus that title.
    /// </summary>
    public AuthProblemException(ProblemDetails problem)
        : base($"{problem.Status} {problem.Code ?? problem.Title ?? "problem"}")
    {
        Problem = problem;
    }
}

public sealed partial class AuthUnexpectedStatusException
{
    public AuthUnexpectedStatusException(int status) : base($"unexpected HTTP status {status}")
    {
        Status = status;
    }
}
