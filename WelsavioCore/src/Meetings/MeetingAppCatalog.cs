namespace Welsavio.Core.Meetings;

/// <summary>A conferencing client and the executable names that mean it is running
/// there.</summary>
public sealed record MeetingApp(
    string                  Id,
    string                  DisplayName,
    IReadOnlyList<string>   Executables);

/// <summary>
/// The order decides Match: the first app listing an executable wins, so a name shared by two
/// entries always resolves to the earlier one.
/// </summary>
public static class MeetingAppCatalog
{
    public static readonly IReadOnlyList<MeetingApp> All =
    [
        new("lark",           "Lark / 飞书",          ["feishu.exe", "lark.exe"]),
        new("zoom",           "Zoom",                 ["zoom.exe"]),
        new("tencent-meeting","腾讯会议",              ["wemeetapp.exe", "wemeet.exe"]),
        new("teams",          "Microsoft Teams",      ["ms-teams.exe", "teams.exe"]),
        new("slack",          "Slack",                ["slack.exe"]),
        new("discord",        "Discord",              ["discord.exe"]),
        new("webex",          "Webex",                ["ciscocollabhost.exe", "webex.exe", "atmgr.exe", "webexmta.exe"]),
        new("dingtalk",       "钉钉",                 ["dingtalk.exe"]),
        // Browsers count too: a web-hosted meeting holds the microphone from its tab.
        new("chrome",         "Chrome",               ["chrome.exe"]),
        new("edge",           "Edge",                 ["msedge.exe"]),
        new("firefox",        "Firefox",              ["firefox.exe"]),
        new("brave",          "Brave",                ["brave.exe"]),
        new("arc",            "Arc",                  ["arc.exe"]),
    ];

    /// <summary>
    /// Null, empty or whitespace input never matches. Case is ignored, so "Zoom.exe" and "ZOOM.EXE"
    /// both match zoom.
    /// </summary>
    public static MeetingApp? Match(string executable)
    {
        if (string.IsNullOrWhiteSpace(executable)) return null;

        // Registry values can carry a path, so only the bare file name is compared.
        var name = ExecutableName(executable);
        return All.FirstOrDefault(app => app.Executables.Any(e =>
            string.Equals(e, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Both separators are accepted, so "C:\\x\\zoom.exe" and "a/b/zoom.exe" both give "zoom.exe".
    /// A name ending in a separator gives an empty string.
    /// </summary>
    public static string ExecutableName(string executable)
    {
        var slash = executable.LastIndexOfAny(['\\', '/']);
        return slash >= 0 ? executable[(slash + 1)..] : executable;
    }
}
