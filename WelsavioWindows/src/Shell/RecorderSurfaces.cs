/*
 * Drives the shell-side surfaces around recording: a floating pill shown while recording with the
 * main window hidden, a detected-meeting prompt fed by polling microphone sessions, and a calendar
 * reminder fed by periodic refreshes. Each prompt appears either as a toast window or, while the
 * desktop pet is showing, as a pet bubble, and both prompts are re-presented whenever the pet's
 * showing state flips. Watching (timers, detector polls, calendar refreshes) runs only while
 * signed in and not suspended; sign-out or Suspend stops it and retracts both toasts. Recording
 * and session notifications are posted through the dispatcher before they touch windows, and
 * Dispose must run to unhook the static power-mode handler.
 */
namespace Welsavio.Windows.Shell;

using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Welsavio.Core.Auth;
using Welsavio.Core.Meetings;
using Welsavio.Core.Recording;
using Welsavio.Core.Screenshot;
using Welsavio.Windows.Platform;
using Welsavio.Windows.Shell.Pet;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Interop = System.Windows.Interop;

/// <summary>
/// Everything the recorder surfaces it for — the floating pill while it records
/// and the two meeting prompts — which lives exactly as long as the surface does.
/// The recorder belongs to the shell; the web UI only hears about it.
/// </summary>
sealed class RecorderSurfaces : IDisposable
{
    /// <summary>
    /// The bubble ids let the pet show, replace or dismiss each prompt's bubble on its own; the
    /// same id is passed on show and on dismiss.
    /// </summary>
    private const string DetectedBubbleId = "meeting-detected";
    private const string ReminderBubbleId = "meeting-reminder";

    /// <summary>
    /// Detection polls every 2 seconds and the reminder clock ticks every 5 seconds; both timers
    /// run only between StartWatching and StopWatching.
    /// </summary>
    private static readonly TimeSpan DetectEvery = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReminderTickEvery = TimeSpan.FromSeconds(5);

    private readonly MainWindow _main;
    private readonly Core.Recording.RecordingSession _recording;
    private readonly SessionManager _session;
    private readonly ShellPreferences _preferences;
    private readonly Dispatcher _dispatcher;
    private readonly CalendarClient _calendar;
    private readonly MeetingDetector _detector;
    private readonly UpcomingMeetingWatcher _watcher = new();
    private readonly MeetingIntentStore _intents = new();
    private readonly ToastWindow _detectedToast = new(Strings.Dismiss);
    private readonly ToastWindow _reminderToast = new(Strings.Dismiss);
    private readonly ImageSource? _logo;
    private readonly FloatingRecorderWindow _pill;
    private readonly Pet.DesktopPetController _pet;

    private readonly System.Windows.Threading.DispatcherTimer _detectTimer = new() { Interval = DetectEvery };
    private readonly System.Windows.Threading.DispatcherTimer _reminderTick = new() { Interval = ReminderTickEvery };
    private readonly System.Windows.Threading.DispatcherTimer _calendarRefresh = new()
    {
        Interval = UpcomingMeetingWatcher.RefreshInterval,
    };
    /// <summary>
    /// One-shot auto-close timers, one per prompt; their Tick handlers stop the timer first, so
    /// each fires once per arming.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _detectedClose = new();
    private readonly System.Windows.Threading.DispatcherTimer _reminderClose = new();

    /// <summary>
    /// The moment each prompt first appeared, handed to toast and bubble alike, so a re-present
    /// after the pet toggles keeps the running countdown instead of restarting it.
    /// </summary>
    private DateTimeOffset _detectedShownAt;
    private DateTimeOffset _reminderShownAt;
    /// <summary>
    /// _wasRecording is the last seen recording state, used to find start and stop edges; _watching
    /// blocks repeated starts and lets a late calendar result be discarded; _refreshing keeps one
    /// calendar request in flight; once _suspended is set, OnAuthState and OnRecordingChanged
    /// return early.
    /// </summary>
    private bool _wasRecording;
    private bool _watching;
    private bool _refreshing;
    private bool _suspended;

    /// <summary>Log a failed refresh once, then stay quiet until it recovers.</summary>
    private string? _lastCalendarError;

    public RecorderSurfaces(
        MainWindow main,
        Core.Recording.RecordingSession recording,
        ShellServices services,
        ShellPreferences preferences,
        Dispatcher dispatcher,
        Pet.DesktopPetController pet)
    {
        _main = main;
        _pet = pet;
        _recording = recording;
        _session = services.Session;
        _preferences = preferences;
        _dispatcher = dispatcher;
        // The token callback returns null when signed out rather than asking the session;
        // otherwise it awaits a valid access token with the caller's cancellation token.
        _calendar = new CalendarClient(
            services.Api,
            services.Env,
            accessToken: async cancellationToken =>
                _session.State == AuthState.SignedOut
                    ? null
                    : await _session.ValidAccessTokenAsync(cancellationToken));

        // Detector settings come from saved preferences; RecordingIsActive reads a fresh recording
        // snapshot each time it is called.
        _detector = new MeetingDetector(
            new MicrophoneSessions(Log.Info),
            log: Log.Info)
        {
            IsEnabled = preferences.MeetingDetectionEnabled,
            RecordingIsActive = () => _recording.Snapshot().IsRecording,
        };
        // Muted app ids are copied into the detector once, at construction.
        foreach (var appId in preferences.MutedMeetingApps)
        {
            _detector.MutedAppIds.Add(appId);
        }

        _watcher.IsEnabled = preferences.MeetingRemindersEnabled;
        // Gives the recording session a callback returning the event id that JoinMeeting armed, as
        // long as it is still valid at the current UTC time.
        recording.MeetingIntent = () => _intents.ValidEventId(DateTimeOffset.UtcNow);

        _logo = FloatingRecorderWindow.LoadLogo();
        _pill = new FloatingRecorderWindow(_logo, Meter, Strings.Pill);
        _pill.ReturnToAppRequested += () => _main.BringToFront();
        _pill.PauseToggleRequested += () => _recording.TogglePause();
        _pill.StopRequested += () => _recording.Stop();

        // Toast actions and dismissals go to the same handlers the pet bubbles use, so either
        // surface clears the detector or watcher the same way.
        _detectedToast.ActionClicked += RecordFromPrompt;
        _detectedToast.Dismissed += () => _detector.DismissPending();
        _reminderToast.ActionClicked += JoinMeeting;
        _reminderToast.Dismissed += () => _watcher.DismissPending();

        _detector.Changed += OnDetectionChanged;
        _watcher.Changed += OnReminderChanged;

        // When a prompt's lifetime runs out, its timer stops itself and dismisses the pending
        // prompt just as a user dismissal would.
        _detectedClose.Tick += (_, _) =>
        {
            _detectedClose.Stop();
            _detector.DismissPending();
        };
        _reminderClose.Tick += (_, _) =>
        {
            _reminderClose.Stop();
            _watcher.DismissPending();
        };

        // When the pet appears or disappears, both prompts are re-presented so each moves between
        // toast and bubble, and the pill is rechecked because it yields to the pet.
        _pet.ShowingChanged += () =>
        {
            PresentReminder();
            PresentDetection();
            UpdatePill();
        };

        _detectTimer.Tick += (_, _) => _detector.Poll();
        _reminderTick.Tick += (_, _) => _watcher.Tick(DateTimeOffset.UtcNow);
        // RecalendarAsync catches its expected failures itself, so this async handler normally
        // completes without throwing onto the dispatcher.
        _calendarRefresh.Tick += async (_, _) => await RefreshCalendarAsync();

        // A hibernation resume invalidates any connection kept through it, so
        // re-issue rather than waiting on bytes that will never arrive.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // These notifications are posted onto the dispatcher before they touch windows or timers.
        recording.Changed += () => _dispatcher.InvokeAsync(OnRecordingChanged);
        _main.StateChanged += (_, _) => UpdatePill();
        _main.IsVisibleChanged += (_, _) => UpdatePill();
        _session.StateChanged += state => _dispatcher.InvokeAsync(() => OnAuthState(state));
        // Applies the current state right away, so a session already signed in starts watching
        // without waiting for a change event.
        OnAuthState(_session.State);
    }

    /// <summary>Start recording; if it cannot start, bring the main window
    /// forward instead.</summary>
    public void StartRecording()
    {
        if (!_recording.Start())
        {
            _main.BringToFront();
        }
    }

    /// <summary>Apply (and persist) the two meeting prompts.</summary>
    public void ApplyMeetingPrompts(bool reminder, bool detection)
    {
        // No-op when both flags already match, so a repeated apply neither rewrites preferences
        // nor logs.
        if (_preferences.MeetingRemindersEnabled == reminder &&
            _preferences.MeetingDetectionEnabled == detection)
        {
            return;
        }

        _preferences.MeetingRemindersEnabled = reminder;
        _preferences.MeetingDetectionEnabled = detection;
        _preferences.Save();

        Log.Info($"meeting prompts: reminders {(reminder ? "on" : "off")}, detection {(detection ? "on" : "off")}");

        // Turning a prompt off also clears whatever is pending; turning reminders on while
        // watching triggers an immediate refresh instead of waiting a full refresh interval.
        _detector.IsEnabled = detection;
        if (!detection)
        {
            _detector.ClearPending();
        }

        _watcher.IsEnabled = reminder;
        if (!reminder)
        {
            _watcher.ClearPending();
        }
        else if (_watching)
        {
            _ = RefreshCalendarAsync();
        }
    }

    /// <summary>Idle-logout teardown: stop every surface and the work behind
    /// it, but survive the sign-in that follows.</summary>
    public void Suspend()
    {
        // Set before StopWatching, so auth or recording events queued behind this call return
        // early and cannot restart watching or re-present the pill.
        _suspended = true;
        StopWatching();
        _pill.Retract();
    }

    /// <summary>
    /// Polled by the pill for the microphone level and paused flag, read from a fresh snapshot on
    /// every call.
    /// </summary>
    private (double Level, bool Paused) Meter()
    {
        var snapshot = _recording.Snapshot();
        return (snapshot.MicLevel, snapshot.IsPaused);
    }

    /// <summary>Hidden or minimized — back in the tray. A window moved to another
    /// screen is still “in” the app. Visible, not Shown: the latter is sticky.</summary>
    private bool MainHidden => !_main.IsVisible || _main.WindowState == WindowState.Minimized;

    /// <summary>
    /// Acts on edges of the recording state. On a start (false to true) it clears any pending
    /// detection prompt and minimizes a visible main window; on a stop (true to false) with the
    /// window hidden it brings the window back. For example, recording starts with the window open:
    /// the window minimizes, MainHidden becomes true, and UpdatePill presents the pill.
    /// </summary>
    private void OnRecordingChanged()
    {
        if (_suspended)
        {
            return;
        }

        var isRecording = _recording.Snapshot().IsRecording;

        if (isRecording && !_wasRecording)
        {
            _detector.ClearPending();

            // Recording is now visible in the pill; drop back to the tray.
            if (!MainHidden)
            {
                _main.WindowState = WindowState.Minimized;
            }
        }
        else if (!isRecording && _wasRecording && MainHidden)
        {
            _main.BringToFront();
        }

        _wasRecording = isRecording;
        UpdatePill();
    }

    /// <summary>
    /// The pill is presented only when all four conditions hold: not suspended, pet not showing,
    /// recording active, main window hidden or minimized; any other combination retracts it.
    /// </summary>
    private void UpdatePill()
    {
        // The companion owns the recording surface while it is showing.
        if (!_suspended && !_pet.IsShowing && _recording.Snapshot().IsRecording && MainHidden)
        {
            _pill.Present(_main);
        }
        else
        {
            _pill.Retract();
        }
    }

    private void OnAuthState(AuthState state)
    {
        if (_suspended)
        {
            return;
        }

        if (state == AuthState.SignedIn)
        {
            StartWatching();
        }
        else
        {
            StopWatching();
        }
    }

    private void StartWatching()
    {
        // Repeated SignedIn notifications must not restart the timers or re-log.
        if (_watching)
        {
            return;
        }

        _watching = true;
        _detectTimer.Start();
        _reminderTick.Start();
        _calendarRefresh.Start();

        Log.Info($"recorder surfaces: watching (meeting detection {(_detector.IsEnabled ? "on" : "off")}, reminders {(_watcher.IsEnabled ? "on" : "off")})");

        // An immediate poll and refresh let a prompt or reminder appear without waiting for the
        // first tick.
        _detector.Poll();
        _ = RefreshCalendarAsync();
    }

    /// <summary>
    /// Has no early return, so it runs in full on every non-signed-in notification, on Suspend and
    /// on Dispose, resetting both sources and retracting both toasts as well as stopping the
    /// timers.
    /// </summary>
    private void StopWatching()
    {
        _watching = false;

        _detectTimer.Stop();
        _reminderTick.Stop();
        _calendarRefresh.Stop();
        _detector.Reset();
        _watcher.Reset();

        _detectedClose.Stop();
        _reminderClose.Stop();
        _detectedToast.Retract();
        _reminderToast.Retract();
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Only a resume triggers a refresh, and the refresh is posted to the dispatcher like the
        // other UI-side work.
        if (e.Mode == PowerModes.Resume)
        {
            _ = _dispatcher.InvokeAsync(async () => await RefreshCalendarAsync());
        }
    }

    /// <summary>
    /// Fetches up to 10 upcoming events and reconciles them into the watcher. It returns at once
    /// when not watching or when a refresh is already in flight, so timer, resume and preference
    /// triggers never overlap, and _refreshing is cleared in finally so a failure cannot block
    /// later refreshes.
    /// </summary>
    private async Task RefreshCalendarAsync()
    {
        if (!_watching || _refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            var events = await _calendar.UpcomingAsync(10, CancellationToken.None);
            // A success resets the remembered error, so the next failure is logged again.
            _lastCalendarError = null;

            // The refresh is slow enough that sign-out can land while it
            // flies; its result must not re-arm a reminder over that.
            if (_watching)
            {
                _watcher.Reconcile(events, DateTimeOffset.UtcNow);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or AuthException)
        {
            // Expected offline / expired-key / odd-reply cases — log once, then
            // retry on the timer rather than throwing across the dispatcher.
            if (ex.Message != _lastCalendarError)
            {
                Log.Warn($"meeting reminders: calendar unavailable ({ex.Message})");
            }

            // Only a message that differs from the last one is logged; three identical offline
            // failures in a row produce one warning.
            _lastCalendarError = ex.Message;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void RecordFromPrompt()
    {
        // Clearing first removes the detection prompt even when recording cannot start and the
        // main window is brought forward instead.
        _detector.ClearPending();
        StartRecording();
    }

    private void OnDetectionChanged()
    {
        // A fresh prompt or a cleared one, either way any show-timer still in
        // flight is for a moment that is over.
        _detectedClose.Stop();

        if (_detector.Pending is null)
        {
            _detectedToast.Retract();
            _pet.DismissBubble(DetectedBubbleId);
            return;
        }

        // The shown time and the auto-close are set before presenting, so the countdown drawn on
        // the toast or bubble matches the timer that ends it.
        _detectedShownAt = DateTimeOffset.UtcNow;
        _detectedClose.Interval = PromptTiming.DetectedLifetime;
        _detectedClose.Start();

        PresentDetection();
    }

    /// <summary>
    /// Runs on detection changes and on pet toggles; it shows the pending prompt on one surface and
    /// retracts or dismisses it on the other.
    /// </summary>
    private void PresentDetection()
    {
        var pending = _detector.Pending;
        if (pending is null)
        {
            return;
        }

        // The meeting app's own icon, not the record glyph: the companion is
        // already saying what is happening, so the object it is about leads.
        var appIcon = AppIcon(pending.ExecutablePath);

        if (_pet.IsShowing)
        {
            _detectedToast.Retract();
            _pet.ShowBubble(DetectedBubbleId, Core.Pet.PetState.Working, new PetBubbleMessage(
                title: $"{Strings.MeetingDetected} · {pending.DisplayName}",
                detail: Strings.MeetingTakeNotes,
                action: new PetBubbleAction(Strings.RecordAction, PetBubbleGlyph.Record, RecordFromPrompt),
                onDismissed: () => _detector.DismissPending(),
                lifetime: PromptTiming.DetectedLifetime,
                shownAt: _detectedShownAt,
                icon: appIcon));
        }
        else
        {
            _pet.DismissBubble(DetectedBubbleId);

            var content = new ToastContent(
                appIcon,
                "\uE720",
                Strings.MeetingDetected,
                pending.DisplayName,
                Strings.RecordAction,
                _logo,
                null,
                PromptTiming.DetectedLifetime,
                _detectedShownAt);

            // The detection toast takes slot 1 instead of 0 whenever the reminder toast is
            // visible; the reminder toast is always presented without a slot.
            _detectedToast.Present(content, _main, slot: _reminderToast.IsVisible ? 1 : 0);
        }
    }

    private void OnReminderChanged()
    {
        _reminderClose.Stop();

        if (_watcher.Pending is not { } pending)
        {
            _reminderToast.Retract();
            _pet.DismissBubble(ReminderBubbleId);
            return;
        }

        var now = DateTimeOffset.UtcNow;
        _reminderShownAt = now;
        // Unlike detection's fixed lifetime, the reminder's auto-close interval is computed from
        // the pending meeting and the current time.
        _reminderClose.Interval = PromptTiming.ReminderCloseIn(pending, now);
        _reminderClose.Start();

        PresentReminder();
    }

    private void PresentReminder()
    {
        if (_watcher.Pending is not { } pending)
        {
            return;
        }

        var ev = pending.Event;
        var time = CalendarFormat.TimeRange(
            ev,
            System.Globalization.CultureInfo.CurrentCulture,
            TimeZoneInfo.Local);
        // The prefix is chosen anew on each present by comparing the meeting with now, so a
        // re-present after a pet toggle can switch it from starting soon to started.
        var prefix = PromptTiming.HasStarted(pending, DateTimeOffset.UtcNow) ? Strings.Started : Strings.StartingSoon;

        // An empty title falls back to the untitled string, and an empty time range leaves just
        // the prefix in the timing line.
        var title = pending.Title.Length > 0 ? pending.Title : Strings.Untitled;
        var timing = time.Length > 0 ? $"{prefix} · {time}" : prefix;

        // The wall clock is the meeting's — a later timed-out start never
        // buys itself more air time than the panel's own life.
        var progressEnd = PromptTiming.ReminderProgressEnd(pending);

        if (_pet.IsShowing)
        {
            _reminderToast.Retract();
            _pet.ShowBubble(ReminderBubbleId, Core.Pet.PetState.Jumping, new PetBubbleMessage(
                title: timing,
                detail: title,
                action: pending.JoinUrl is null
                    ? null
                    : new PetBubbleAction(Strings.JoinAction, PetBubbleGlyph.Video, JoinMeeting),
                onDismissed: () => _watcher.DismissPending(),
                lifetime: PromptTiming.ReminderLifetime,
                shownAt: _reminderShownAt,
                progressEnds: progressEnd));
        }
        else
        {
            _pet.DismissBubble(ReminderBubbleId);

            var content = new ToastContent(
                Icon: null,
                Glyph: "\uE714",   // Bell.
                Title: title,
                Subtitle: time.Length > 0 ? time : prefix,
                ActionLabel: Strings.JoinAction,
                ActionIcon: null,
                ActionGlyph: "\uE714",
                Lifetime: PromptTiming.ReminderLifetime,
                ShownAt: _reminderShownAt,
                ProgressEndsAt: progressEnd);

            _reminderToast.Present(content, _main);
        }
    }

    private void JoinMeeting()
    {
        if (_watcher.Pending is { } pending)
        {
            if (pending.JoinUrl is { } url)
            {
                ExternalBrowser.Open(url);
            }

            // Even with no link to open, the user has answered this meeting,
            // so the next recording they start still belongs to it.
            _intents.Arm(pending.EventId, pending.EndAt, DateTimeOffset.UtcNow);

            Log.Info("meeting reminders: joined; the next recording links to this event");
        }

        // Clears the pending reminder whether or not one was pending when the action arrived.
        _watcher.ClearPending();
    }

    /// <summary>The executable's own icon, or null when it cannot be read.</summary>
    private static ImageSource? AppIcon(string? executablePath)
    {
        if (executablePath is null)
        {
            return null;
        }

        try
        {
            using var icon = Drawing.Icon.ExtractAssociatedIcon(executablePath);
            if (icon is null)
            {
                return null;
            }

            var source = Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // A process can exit between detection and this read.
            return null;
        }
    }

    /// <summary>
    /// Unhooks the static SystemEvents handler, which would otherwise keep this object reachable,
    /// then stops watching and closes the pill and both toasts.
    /// </summary>
    public void Dispose()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;

        StopWatching();
        _pill.Close();
        _detectedToast.Close();
        _reminderToast.Close();
    }
}
