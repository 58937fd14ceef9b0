namespace Welsavio.Core.Meetings;

/// <summary>How long a tip is shown for, and how far through that time it is.</summary>
public static class PromptTiming
{
    public static readonly TimeSpan DetectedLifetime = TimeSpan.FromSeconds(10);

    /// <summary>From the lead time before the start until the grace period after it.</summary>
    public static readonly TimeSpan ReminderLifetime = UpcomingMeetingWatcher.LeadTime + UpcomingMeetingWatcher.Grace;

    /// <summary>The fraction of its countdown already elapsed, 0..1. A non-positive span
    /// counts as fully elapsed.</summary>
    public static double Progress(DateTimeOffset shownAt, DateTimeOffset now, TimeSpan lifetime,
                                  DateTimeOffset? endsAt = null)
    {
        // An end time overrides lifetime. If endsAt is null, the subtraction is null and lifetime
        // is used.
        var span = endsAt - shownAt ?? lifetime;
        if (span <= TimeSpan.Zero) return 1;
        // For example, shown at 10:00 and ending 10:05, at 10:02:30 this gives 0.5. Times before
        // shownAt clamp to 0.
        return Math.Clamp((now - shownAt) / span, 0, 1);
    }

    /// <summary>The close time a reminder's countdown points at: the meeting's start.</summary>
    public static DateTimeOffset ReminderProgressEnd(UpcomingMeetingReminder reminder)
        => reminder.StartAt;

    /// <summary>True once the meeting's start has been reached.</summary>
    public static bool HasStarted(UpcomingMeetingReminder reminder, DateTimeOffset now)
        => reminder.StartAt <= now;

    /// <summary>Time until the reminder closes, a grace period after the start. Floored at
    /// one second so the countdown never says it is closing in zero seconds.</summary>
    public static TimeSpan ReminderCloseIn(UpcomingMeetingReminder reminder, DateTimeOffset now)
    {
        // Past start plus Grace this is negative, so it is floored at one second and the countdown
        // never reads zero or below.
        var remaining = reminder.StartAt + UpcomingMeetingWatcher.Grace - now;
        return remaining < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining;
    }
}
