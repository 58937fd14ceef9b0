/*
 * Tests the calendar reminder path and microphone-based meeting detection. CalendarClient gets a
 * fake handler and a token callback, and its events feed UpcomingMeetingWatcher through Reconcile.
 * Tick moves time forward until a reminder shows as Pending. MeetingDetector polls an
 * IMicrophoneUsage fake, reduces executable paths to app ids, and exposes one Pending prompt plus
 * a Changed event. All times are offsets from the fixed Now, so thresholds can be crossed exactly.
 */
using System.Net;
using System.Text;
using Welsavio.Core;
using Welsavio.Core.Meetings;

namespace WelsavioCore.Tests;

/// Calendar reminders and microphone-based meeting detection, as RecorderSurfaces drives them.
public sealed class MeetingTests
{
    private static readonly WelsavioEnvironment Env = new(new Uri("https://api.test/"), new Uri("https://web.test/"));
    /// <summary>
    /// Fixed instant, so every start time and tick below sits at an exact offset.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);

    // --- calendar reminders ---

    [Fact]
    public async Task Upcoming_meetings_are_fetched_with_the_token_and_remind_inside_the_lead_time()
    {
        // A triple-dollar raw string: {{{...}}} interpolates while single braces stay JSON. The
        // padded title must come back trimmed, and a start 30 s away is already inside the lead
        // time.
        var http = new FakeCalendar(HttpStatusCode.OK, $$$"""
            {"events":[{"id":"e1","title":"  Standup ","start_at":"{{{Now.AddSeconds(30):O}}}","end_at":"{{{Now.AddMinutes(15):O}}}",
                        "conference":{"provider":"zoom","join_url":"https://meet.test/j/1"}}]}
            """);
        var calendar = new CalendarClient(new HttpClient(http), Env, _ => Task.FromResult<string?>("access-1"));
        var watcher = new UpcomingMeetingWatcher();

        watcher.Reconcile(await calendar.UpcomingAsync(10, CancellationToken.None), Now);

        // The limit passed to UpcomingAsync becomes the query of the upcoming-events path under
        // the API base.
        Assert.Equal("https://api.test/api/v2/me/workspace/assistant/calendar/upcoming?limit=10", http.Url?.AbsoluteUri);
        Assert.Equal("access-1", http.Bearer);
        var reminder = watcher.Pending!;
        Assert.Equal(("e1", "Standup", Now.AddSeconds(30), new Uri("https://meet.test/j/1")),
            (reminder.EventId, reminder.Title, reminder.StartAt, reminder.JoinUrl));
    }

    [Fact]
    public async Task A_signed_out_workspace_reads_as_an_empty_calendar_without_a_request()
    {
        var http = new FakeCalendar(HttpStatusCode.OK, "{}");
        // A null token yields an empty list, and Url stays null, so no request was sent.
        var calendar = new CalendarClient(new HttpClient(http), Env, _ => Task.FromResult<string?>(null));

        Assert.Empty(await calendar.UpcomingAsync(10, CancellationToken.None));
        Assert.Null(http.Url);
    }

    [Fact]
    public async Task A_failed_fetch_throws_with_its_status_rather_than_reading_as_empty()
    {
        var calendar = new CalendarClient(new HttpClient(new FakeCalendar(HttpStatusCode.BadGateway, "")), Env,
            _ => Task.FromResult<string?>("access-1"));

        // A 502 surfaces as HttpRequestException carrying the status, so callers can tell an
        // outage from an empty calendar.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => calendar.UpcomingAsync(10, CancellationToken.None));
        Assert.Equal(HttpStatusCode.BadGateway, ex.StatusCode);
    }

    [Fact]
    public void A_reminder_fires_at_its_lead_time_once_while_listed_and_again_after_it_returns()
    {
        var watcher = new UpcomingMeetingWatcher();
        // Start at Now+10 min: nothing at reconcile, nothing at 8 min 59 s, a reminder at exactly
        // 9 min, so the lead time is one minute.
        var meeting = Event("e1", Now.AddMinutes(10));
        watcher.Reconcile([meeting], Now);
        Assert.Null(watcher.Pending);

        watcher.Tick(Now.AddMinutes(9).AddSeconds(-1));
        Assert.Null(watcher.Pending);
        watcher.Tick(Now.AddMinutes(9));
        Assert.Equal("e1", watcher.Pending?.EventId);

        // After dismissal, a refresh that still lists the same event does not remind again.
        watcher.DismissPending();
        watcher.Reconcile([meeting], Now.AddMinutes(9).AddSeconds(30));
        Assert.Null(watcher.Pending);

        // Gone from one refresh, back in the next: a new reminder.
        watcher.Reconcile([], Now.AddMinutes(9).AddSeconds(40));
        // At 9 min 50 s the start is within the lead, so reconcile alone sets Pending again.
        watcher.Reconcile([meeting], Now.AddMinutes(9).AddSeconds(50));
        Assert.Equal("e1", watcher.Pending?.EventId);
    }

    [Fact]
    public void Unworthy_and_long_started_meetings_never_remind()
    {
        var watcher = new UpcomingMeetingWatcher();
        var start = Now.AddSeconds(30);

        // Each event is excluded for one reason: all-day, cancelled, shown as free, a join URL
        // with no scheme, a non-web scheme, or a start more than Grace before Now.
        watcher.Reconcile(
        [
            Event("all-day", start) with { IsAllDay = true },
            Event("cancelled", start) with { Status = "cancelled" },
            Event("free", start) with { ShowAs = "free" },
            Event("no-link", start) with { Conference = new CalendarConference { JoinUrl = "meet.test/j/1" } },
            Event("not-web", start) with { Conference = new CalendarConference { JoinUrl = "ftp://meet.test/j/1" } },
            // Woken from sleep past the grace: never shown late.
            Event("late", Now - UpcomingMeetingWatcher.Grace - TimeSpan.FromSeconds(1)),
        ], Now);

        Assert.Null(watcher.Pending);
    }

    // --- meeting detection ---

    [Fact]
    public void A_meeting_app_taking_the_microphone_prompts_once_until_it_leaves()
    {
        var mic = new FakeMicrophone();
        var detector = new MeetingDetector(mic);
        int changes = 0;
        detector.Changed += () => changes++;

        // One entry is a full path and the other a bare file name; both are reduced to an app id.
        mic.Uses = [@"C:\Program Files\Zoom\bin\Zoom.exe", "chrome.exe"];
        detector.Poll();
        // Several apps starting together: one prompt, in ordinal order of id.
        Assert.Equal(new DetectedMeeting("chrome", "Chrome", null), detector.Pending);

        // A repeat poll with the same apps raises no further Changed.
        detector.Poll();
        Assert.Equal(1, changes);

        // Only the prompted app leaves; the one still on the microphone is not prompted in its
        // place.
        mic.Uses = [@"C:\Program Files\Zoom\bin\Zoom.exe"];
        detector.Poll();
        Assert.Null(detector.Pending);
    }

    [Fact]
    public void A_dismissed_prompt_stays_away_until_the_app_leaves_and_rejoins()
    {
        var mic = new FakeMicrophone { Uses = ["ms-teams.exe"] };
        var detector = new MeetingDetector(mic);
        detector.Poll();

        // Dismissal holds while the app stays on the microphone; it must be absent for one poll
        // and return to prompt again.
        detector.DismissPending();
        detector.Poll();
        Assert.Null(detector.Pending);

        mic.Uses = [];
        detector.Poll();
        mic.Uses = ["ms-teams.exe"];
        detector.Poll();
        Assert.Equal("teams", detector.Pending?.AppId);
    }

    [Fact]
    public void Apps_already_on_the_microphone_while_recording_do_not_prompt_afterwards()
    {
        var mic = new FakeMicrophone { Uses = ["zoom.exe"] };
        bool recording = true;
        // RecordingIsActive is read on each poll; apps seen while it returned true stay suppressed
        // after recording stops.
        var detector = new MeetingDetector(mic) { RecordingIsActive = () => recording };

        detector.Poll();
        Assert.Null(detector.Pending);

        recording = false;
        detector.Poll();
        Assert.Null(detector.Pending);
    }

    [Fact]
    public void Muted_and_unknown_apps_are_only_logged_and_an_unreadable_source_clears_the_prompt()
    {
        var mic = new FakeMicrophone { Uses = ["slack.exe", "notepad.exe"] };
        var log = new List<string>();
        var detector = new MeetingDetector(mic, log.Add);
        // The muted set holds app ids, not executable names.
        detector.MutedAppIds.Add("slack");

        detector.Poll();
        detector.Poll();
        Assert.Null(detector.Pending);
        Assert.Equal(2, log.Count);   // once per executable, not once per poll

        mic.Uses = ["discord.exe"];
        detector.Poll();
        Assert.Equal("discord", detector.Pending?.AppId);

        mic.Fail = true;
        // A throwing source clears Pending instead of letting the exception escape Poll.
        detector.Poll();
        Assert.Null(detector.Pending);
    }

    /// <summary>
    /// Each fixture event has an https join URL, so it can remind unless a test overrides a field
    /// with a with-expression.
    /// </summary>
    private static CalendarEvent Event(string id, DateTimeOffset start) => new()
    {
        Id = id,
        Title = id,
        StartAt = start.ToString("O"),
        Conference = new CalendarConference { JoinUrl = "https://meet.test/j/" + id },
    };

    private sealed class FakeMicrophone : IMicrophoneUsage
    {
        public string[] Uses { get; set; } = [];
        public bool Fail { get; set; }

        /// <summary>
        /// Fail makes the read throw UnauthorizedAccessException.
        /// </summary>
        public IReadOnlyList<MicrophoneUse> InUse() =>
            Fail ? throw new UnauthorizedAccessException("denied") : Uses.Select(u => new MicrophoneUse(u)).ToList();
    }

    private sealed class FakeCalendar(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Url and Bearer keep the last request; Url left null means nothing was sent.
        /// </summary>
        public Uri? Url { get; private set; }
        public string? Bearer { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Url = request.RequestUri;
            Bearer = request.Headers.Authorization?.Parameter;
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            });
        }
    }
}
