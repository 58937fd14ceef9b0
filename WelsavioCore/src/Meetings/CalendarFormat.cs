using System.Globalization;

namespace Welsavio.Core.Meetings;

/// <summary>Parsing and display of the events Welsavio's backend returns. Kept apart from
/// CalendarClient because none of it needs the network or an HttpClient. The offset the
/// server sent is kept: DateTimeOffset holds it, and is never parsed with DateTime
/// semantics.</summary>
public static class CalendarFormat
{
    /// <summary>
    /// RoundtripKind keeps the offset the server sent. Null, empty or unparseable input gives null,
    /// not an exception.
    /// </summary>
    public static DateTimeOffset? Parse(string? raw)
        => DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
               DateTimeStyles.RoundtripKind, out var value)
            ? value : null;

    /// <summary>
    /// With no start the result is empty, and with no end only the start is shown. Both ends are
    /// converted into the same zone, so a range never mixes zones.
    /// </summary>
    public static string TimeRange(CalendarEvent e, CultureInfo culture, TimeZoneInfo zone)
    {
        if (e.Start is not { } start) return "";
        if (e.End is not { } end)     return Clock(start, zone, culture);
        return Clock(start, zone, culture) + " – " + Clock(end, zone, culture);
    }

    // Converted to the user's own zone before it is formatted.
    private static string Clock(DateTimeOffset at, TimeZoneInfo zone, CultureInfo culture)
        => TimeZoneInfo.ConvertTime(at, zone).ToString("t", culture);
}
