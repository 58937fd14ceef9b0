using System.Runtime.InteropServices;
using System.Security;

namespace Welsavio.Core.Meetings;

public sealed record MicrophoneUse(string Executable);

/// <summary>A meeting app matched while it holds the microphone, awaiting the user's
/// answer.</summary>
public sealed record DetectedMeeting(string AppId, string DisplayName, string? ExecutablePath);

/// <summary>
/// Watches which processes hold the microphone and raises one prompt at a time for a
/// meeting app that has just started using it.
/// </summary>
public sealed class MeetingDetector(IMicrophoneUsage usage, Action<string>? log = null)
{
    public DetectedMeeting? Pending { get; private set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Ids are compared by exact, case-sensitive ordinal, so an entry must match a catalog Id
    /// exactly.
    /// </summary>
    public ISet<string> MutedAppIds { get; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Read at poll time; while it answers true no prompt is raised.</summary>
    public Func<bool> RecordingIsActive { get; set; } = () => false;

    private readonly IMicrophoneUsage _usage = usage;
    private readonly Action<string> _log = log ?? (_ => { });

    /// <summary>
    /// Holds the ids seen on the previous poll. A prompt fires only for an id that is absent here,
    /// which is what makes a use count as just started.
    /// </summary>
    private HashSet<string> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Dismissal lasts only while the app stays on the microphone; Poll drops the id once the app
    /// leaves it.
    /// </summary>
    private readonly HashSet<string> _dismissed = new(StringComparer.Ordinal);
    /// <summary>
    /// Executables already logged as ignored. Trimmed each poll to those still in use, so one that
    /// returns is logged again.
    /// </summary>
    private readonly HashSet<string> _noted = new(StringComparer.Ordinal);

    public event Action? Changed;

    public void DismissPending()
    {
        if (Pending is { } meeting) _dismissed.Add(meeting.AppId);
        SetPending(null);
    }

    public void ClearPending() => SetPending(null);

    /// <summary>Forgets everything observed so far, so the next poll treats every
    /// current microphone use as new.</summary>
    public void Reset()
    {
        _active.Clear();
        _dismissed.Clear();
        _noted.Clear();
        SetPending(null);
    }

    public void Poll()
    {
        if (!IsEnabled) { SetPending(null); return; }

        var current = CurrentMeetings();

        // A matched app that has gone from the microphone no longer counts as a call in
        // progress, and what the user did about the last one no longer matters — they get
        // asked again when they actually join.
        foreach (var id in _active.Where(id => !current.ContainsKey(id)))
            _dismissed.Remove(id);

        // A prompt whose app has left the microphone is withdrawn before anything new is chosen.
        if (Pending is { } shown && !current.ContainsKey(shown.AppId))
            SetPending(null);

        // While recording, _active is still refreshed, so apps already on the microphone do not
        // prompt once recording stops.
        if (RecordingIsActive())
        {
            SetPending(null);
            _active = new HashSet<string>(current.Keys, StringComparer.Ordinal);
            return;
        }

        if (Pending is null)
        {
            // Only one prompt is raised at a time. The ordinal sort makes the choice stable when
            // several apps start together: "teams" is picked before "zoom".
            var next = current.Keys
                .Where(id => !_active.Contains(id) && !_dismissed.Contains(id))
                .Order(StringComparer.Ordinal)
                .FirstOrDefault();
            if (next is not null) SetPending(current[next]);
        }

        _active = new HashSet<string>(current.Keys, StringComparer.Ordinal);
    }

    private Dictionary<string, DetectedMeeting> CurrentMeetings()
    {
        var result = new Dictionary<string, DetectedMeeting>(StringComparer.Ordinal);

        // One app, one prompt. Lark/Feishu ships a helper under that name too, and
        // Teams runs a second ms-teams.exe, so walking every use would surface a single
        // meeting two or three times over.
        IReadOnlyList<MicrophoneUse> uses;
        // An unreadable usage source yields no meetings for this poll, which also clears any
        // pending prompt, instead of throwing out of Poll.
        try
        {
            uses = _usage.InUse();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or SecurityException or ExternalException)
        {
            _log($"meeting detection: microphone usage unreadable ({ex.Message})");
            return result;
        }

        foreach (var use in uses)
        {
            var app    = MeetingAppCatalog.Match(use.Executable);
            var reason = app is null         ? "not a meeting app, no prompt"
                       : MutedAppIds.Contains(app.Id) ? "muted, no prompt"
                       : null;

            if (reason is not null)
            {
                // Logged the once per executable: enough to see whether the detector
                // is running at all, not one line a second.
                if (_noted.Add(use.Executable))
                    _log($"meeting detection: {MeetingAppCatalog.ExecutableName(use.Executable)} is using the microphone — {reason}");
                continue;
            }

            // NonPackaged uses carry a path; packaged ones do not, and get none.
            var path = use.Executable.Contains('\\') ? use.Executable : null;
            // TryAdd keeps the first use of an app, so helpers and duplicate processes collapse
            // into one entry.
            result.TryAdd(app!.Id, new DetectedMeeting(app.Id, app.DisplayName, path));
        }

        // Runs even when every use was skipped, so the log set never grows past what is currently
        // in use.
        _noted.IntersectWith(uses.Select(u => u.Executable));
        return result;
    }

    private void SetPending(DetectedMeeting? value)
    {
        // DetectedMeeting is a record, so equality is by value. An unchanged prompt neither logs
        // nor raises Changed.
        if (Equals(Pending, value)) return;
        Pending = value;
        if (value is not null)
            _log($"meeting detection: {value.DisplayName} is using the microphone");
        Changed?.Invoke();
    }
}
