using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Welsavio.Core.Meetings;

/// <summary>The workspace's calendar over /api/v2/…/calendar/upcoming. The tray sends
/// the Welsavio token; the backend answers with the events.</summary>
public sealed class CalendarClient(HttpClient http, WelsavioEnvironment env,
                                   Func<CancellationToken, Task<string?>> accessToken)
{
    /// <summary>Upcoming events. Empty list, not an exception, when the workspace is
    /// signed out.</summary>
    public async Task<IReadOnlyList<CalendarEvent>> UpcomingAsync(int limit, CancellationToken ct)
    {
        // A null token means signed out; that case returns an empty list instead of throwing, and
        // no request is sent.
        var token = await accessToken(ct).ConfigureAwait(false);
        if (token is null) return [];

        using var request = new HttpRequestMessage(HttpMethod.Get,
            env.ApiV2($"me/workspace/assistant/calendar/upcoming?limit={limit}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // Disposing the response ends the connection's hold on the body, so it is disposed only
        // after the JSON has been read below.
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        // Any non-success status throws with the status code attached, so callers can tell a real
        // failure apart from an empty calendar.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"calendar/upcoming answered HTTP {(int)response.StatusCode}",
                null, response.StatusCode);

        // A null body or a missing "events" property both come back as an empty list.
        return (await response.Content.ReadFromJsonAsync<UpcomingCalendar>(ct).ConfigureAwait(false))
               ?.Events ?? [];
    }
}

/// <summary>
/// Only the "events" property is bound; any other field in the body is ignored.
/// </summary>
internal sealed record UpcomingCalendar
{
    [System.Text.Json.Serialization.JsonPropertyName("events")]
    public List<CalendarEvent>? Events { get; init; }
}
