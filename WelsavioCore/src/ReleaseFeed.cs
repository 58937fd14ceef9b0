/*
 * Holds the release feed URL and pack identifier as constants.
 */
namespace Welsavio.Core;

public static class ReleaseFeed
{
    public const string Url = "https://releases.example/desktop/";
    public const string PackId = "WelsavioWindows";
}
