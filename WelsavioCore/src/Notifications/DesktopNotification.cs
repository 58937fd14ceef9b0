using System.Text.Json;

namespace Welsavio.Core.Notifications;

/// <summary>
/// One notification, as the page sent it across the web message bridge: the same
/// six fields whichever platform shows it, so platforms cannot disagree about
/// what a payload means — only about how it is drawn.
///
/// A notification's id is also its toast tag and the key a later withdraw looks
/// it up by. An id longer than a tag may be is therefore shortened only in
/// ToastXml.Tag, never here.
/// </summary>
public sealed record DesktopNotification(
    string Id,
    string Title,
    string Body,
    string Path,
    string Kicker,
    string ActionTitle)
{
    /// <returns>
    /// The payload's notification, or null when it lacks an id or a title.
    /// The path falls back to /home unless it is one of the app's own paths.
    /// </returns>
    public static DesktopNotification? FromPayload(JsonElement payload, string defaultActionTitle)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var id = String(payload, "id");
        var title = String(payload, "title");
        // An empty title is accepted; only a missing or non-string one is refused, while the id
        // must be non-empty because withdraws look notifications up by it.
        if (string.IsNullOrEmpty(id) || title is null)
        {
            return null;
        }

        var url = String(payload, "url");
        return new DesktopNotification(
            id,
            title,
            String(payload, "body") ?? "",
            url is not null && AppPath.IsAppPath(url) ? url : "/home",
            String(payload, "kicker") ?? "Welsavio",
            String(payload, "actionTitle") ?? defaultActionTitle);
    }

    private static string? String(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}

/// <summary>The check a notification's path must pass: the app's own pages only.</summary>
public static class AppPath
{
    public static bool IsAppPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // A leading "//" is refused because it would read as a protocol-relative host, and
        // backslashes and control characters are refused outright.
        return path[0] == '/'
            && (path.Length == 1 || path[1] != '/')
            && !path.Contains('\\')
            && !path.Any(char.IsControl);
    }
}
