namespace Welsavio.Core.Meetings;

/// A meeting-threaded recording start is only trusted while its meeting is
/// still live: an armed meeting id stays valid until a grace period after the
/// meeting's `End`; when `End` was unknown it falls back to a fixed span from
/// the moment it was armed.
public sealed class MeetingIntentStore
{
    public static readonly TimeSpan GraceAfterEnd = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan FallbackWindow = TimeSpan.FromHours(2);

    readonly object _lock = new();
    (string Id, DateTimeOffset Expires)? _current;

    /// <summary>
    /// Replaces any earlier armed meeting; only one id is tracked at a time.
    /// </summary>
    public void Arm(string eventId, DateTimeOffset? endAt, DateTimeOffset now)
    {
        lock (_lock)
        {
            // Ending 10:00 gives expiry 10:15; with no end, arming at 09:00 gives 11:00.
            _current = (eventId, endAt is { } e ? e + GraceAfterEnd : now + FallbackWindow);
        }
    }

    public string? ValidEventId(DateTimeOffset now)
    {
        lock (_lock)
        {
            // Expiry is exclusive: at exactly Expires the id is no longer valid.
            return _current is { } c && now < c.Expires ? c.Id : null;
        }
    }
}
