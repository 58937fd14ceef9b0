/*
 * Names the login outcomes: None plus four distinct failure kinds.
 */
namespace Welsavio.Core.Auth;

public enum LoginError
{
    None,
    InvalidResponse,
    StateMismatch,
    LinkExpired,
    ExchangeFailed,
}
