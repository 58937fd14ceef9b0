using System.Text.Json.Serialization;

namespace Welsavio.Core.Meetings;

/// <summary>
/// The GET /api/calendar/meeting-now answer DTOs — the page's CalendarMeetingEvent
/// minus the rows the notice does not show. One definition shared by every
/// platform.
/// </summary>
public sealed record CalendarEvent
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("start_at")]
    public string? StartAt { get; init; }

    [JsonPropertyName("end_at")]
    public string? EndAt { get; init; }

    /// <summary>
    /// Nullable so a missing flag stays distinct from false.
    /// </summary>
    [JsonPropertyName("is_all_day")]
    public bool? IsAllDay { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("show_as")]
    public string? ShowAs { get; init; }

    [JsonPropertyName("conference")]
    public CalendarConference? Conference { get; init; }

    /// <summary>
    /// Parsed again on each read; a missing or unparseable value yields null, depending on
    /// CalendarFormat.
    /// </summary>
    public DateTimeOffset? Start => CalendarFormat.Parse(StartAt);
    public DateTimeOffset? End => CalendarFormat.Parse(EndAt);
}

public sealed record CalendarConference
{
    [JsonPropertyName("provider")]
    public string? Provider { get; init; }

    [JsonPropertyName("join_url")]
    public string? JoinUrl { get; init; }
}
