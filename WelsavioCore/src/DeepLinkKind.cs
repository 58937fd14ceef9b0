/*
 * Enumerates five deep link kinds, from None through Other.
 */
namespace Welsavio.Core;

public enum DeepLinkKind
{
    None,
    AuthCallback,
    OAuthReturn,
    Open,
    Other,
}
