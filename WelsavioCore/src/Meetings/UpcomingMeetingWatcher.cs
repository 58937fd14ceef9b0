/*
 * Schedules one join reminder per calendar meeting that has a web conference link. Reconcile
 * rebuilds the schedule from the latest events, setting each to fire LeadTime before start, then
 * calls Tick. Tick retires due entries and publishes a reminder as Pending, and Changed fires on
 * every change of Pending.
 */
namespace Welsavio.Core.Meetings;

public sealed class UpcomingMeetingWatcher
{
    public static readonly TimeSpan LeadTime = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);

    readonly Dictionary<string, (CalendarEvent meeting, DateTimeOffset start, DateTimeOffset fireAt)> _scheduled = new(StringComparer.Ordinal);
    readonly HashSet<string> _fired = new(StringComparer.Ordinal);

    public UpcomingMeetingReminder? Pending { get; private set; }

    public bool IsEnabled { get; set; } = true;

    public event Action? Changed;

    public void DismissPending() => SetPending(null);

    public void ClearPending() => SetPending(null);

    public void Reset()
    {
        _scheduled.Clear();
        _fired.Clear();
        SetPending(null);
    }

    public void Reconcile(IReadOnlyList<CalendarEvent> events, DateTimeOffset now)
    {
        _scheduled.Clear();
        if (!IsEnabled)
        {
            SetPending(null);
            return;
        }
        // Fired ids stay remembered while their event is still listed, so rebuilding the schedule
        // on every call never reminds twice.
        _fired.IntersectWith(events.Select(e => e.Id));
        foreach (var e in events)
        {
            if (!IsWorthy(e) || _fired.Contains(e.Id)) continue;
            if (e.Start is not { } start) continue;
            _scheduled[e.Id] = (e, start, start - LeadTime);
        }
        Tick(now);
    }

    public void Tick(DateTimeOffset now)
    {
        // Walks a sorted copy so entries can be removed mid-loop; if several are due, the
        // latest-firing one remains Pending.
        foreach (var (id, (meeting, start, fireAt)) in _scheduled.OrderBy(s => s.Value.fireAt).ToList())
        {
            if (fireAt > now) continue;
            _scheduled.Remove(id);
            _fired.Add(id);
            // A late entry is retired without a reminder, e.g. a meeting that started 6 minutes
            // before this Tick.
            if (now - start > Grace) continue;
            var title = meeting.Title?.Trim() ?? "";
            // IsWorthy already parsed this URL, so joinUrl is set.
            _ = Uri.TryCreate(meeting.Conference?.JoinUrl, UriKind.Absolute, out var joinUrl);
            SetPending(new UpcomingMeetingReminder(id, title, start, meeting.End, joinUrl!, meeting));
        }
    }

    public static bool IsWorthy(CalendarEvent e) =>
        e.IsAllDay != true && e.Status != "cancelled" && e.ShowAs != "free"
        && Uri.TryCreate(e.Conference?.JoinUrl, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    void SetPending(UpcomingMeetingReminder? value)
    {
        if (Equals(Pending, value)) return;
        Pending = value;
        Changed?.Invoke();
    }
}
