using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Welsavio.Core.Notifications;

/// <summary>
/// The toast as XML, separate from the WinRT call so what a toast carries is
/// pinnable by a test that never loads a notification API: the launch link, the
/// grouping and each text line, as Windows received them.
///
/// The kicker is the attribution line rather than body text, so Windows draws it
/// secondary.
///
/// Body is omitted when it is empty rather than sent as an empty line.
/// </summary>
public static class ToastXml
{
    /// <summary>
    /// The toast group all of this app's notifications share.
    /// </summary>
    public const string Group = "welsavio";

    public const int MaxTagLength = 64;

    public static string For(DesktopNotification n)
    {
        // The launch attribute carries a full protocol link built from the path, so activation
        // goes through the deep link rather than a raw path.
        var link = DeepLink.OpenLink(n.Path).AbsoluteUri;
        var body = n.Body.Length > 0 ? $"<text>{Escape(n.Body)}</text>" : "";
        return $"<toast launch=\"{Escape(link)}\" activationType=\"protocol\">"
            + $"<visual><binding template=\"ToastGeneric\"><text>{Escape(n.Title)}</text>"
            + $"{body}<text placement=\"attribution\">{Escape(n.Kicker)}</text></binding></visual></toast>";
    }

    /// <summary>The id, or its SHA-256 where the id is too long to be a tag.</summary>
    public static string Tag(string id) => id.Length > MaxTagLength
        ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..MaxTagLength]
        : id;

    // SecurityElement.Escape also escapes quotes, which are only required in
    // attribute values and are harmless in text lines.
    private static string Escape(string value) => SecurityElement.Escape(value) ?? "";
}
