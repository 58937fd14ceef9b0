using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using Welsavio.Core;
using Welsavio.Core.Auth;
using Welsavio.Core.Pet;
using Welsavio.Core.Recording;
using Welsavio.Core.Screenshot;
using Welsavio.Windows.Platform;
using Welsavio.Windows.Recording;
using Welsavio.Windows.Shell;
using Welsavio.Windows.Shell.Pet;
using Forms = System.Windows.Forms;

namespace Welsavio.Windows;

/// <summary>
/// The composition root: builds every part once in OnStartup, joins them, and owns quitting and
/// updating. Nothing it builds outlives the process, so only what holds a window or a timer is disposed.
/// </summary>
public partial class App : Application
{
    const string Name = "Welsavio";
    static readonly TimeSpan UpdateCheckEvery = TimeSpan.FromHours(4);

    // Held for the whole run: while this process owns it, later launches hand over and exit.
    Mutex? _instance;
    ShellServices _services = null!;
    RecordingStore _store = null!;
    UploadRecovery _recovery = null!;
    RecordingSession _recording = null!;
    InputLevelMeter _meter = null!;
    UpdateManager _updates = null!;
    TrayIcon _tray = null!;
    WindowsToasts _toasts = null!;
    DesktopPetController _pet = null!;
    PetQuickChat _quickChat = null!;
    PetChatFlow _chat = null!;
    MainWindow _main = null!;
    ScreenshotController _screenshots = null!;
    RecorderSurfaces _surfaces = null!;
    UpdateReadyCard _card = null!;
    AudioDeviceWatcher? _watcher;
    readonly DispatcherTimer _updateTimer = new() { Interval = UpdateCheckEvery };

    /// <summary>Leftovers found at launch, held until the first sign-in; null once handed on.</summary>
    IReadOnlyList<string>? _leftovers;
    string _uploadPhase = UploadStatus.Idle.Phase;
    bool _toldStillRunning;
    bool _checking;
    bool _downloading;
    int _percent;
    VelopackAsset? _ready;
    bool _exiting;
    bool _closed;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // One app per user: a later launch -- the user's, or the OS's for a welsavio:// link
        // or a toast click -- hands its argument to the first one and exits.
        var id = "Welsavio-" + WindowsIdentity.GetCurrent().User!.Value;
        _instance = new Mutex(true, @"Local\" + id, out var first);
        if (!first)
        {
            HandOver(id, e.Args.Length > 0 ? e.Args[0] : "");
            Shutdown();
            return;
        }

        ProtocolRegistration.Register();
        _services = ShellServices.Create();
        var preferences = ShellPreferences.Load(AppPaths.PreferencesFile);
        var catalog = new AudioDeviceCatalog(preferences);
        var capture = new WasapiAudioCapture(Log.Info);
        _meter = new InputLevelMeter(catalog);
        _store = new RecordingStore(AppPaths.Recordings);
        // One engine per upload attempt, over the shared clients and the session's bearer.
        Func<string, UploadManifest, UploadEngine?> engineFor = (directory, manifest) => new UploadEngine(
            directory, manifest, _services.Env, _services.Api, _services.Storage,
            _services.Session.ValidAccessTokenAsync, new MixedWavChannelExporter(), Log.Info);
        _recovery = new UploadRecovery(_store, engineFor, Log.Info);
        // No echo canceller is served for this platform: the mix goes on without one.
        _recording = new RecordingSession(_store, capture, () => null, new AacEncoder(), engineFor, log: Log.Info)
        {
            ApiBase = _services.Env.ApiBase,
            PreferredMicrophone = () => catalog.Preferred,
            // A failed recording the session lets go of is queued like any leftover upload.
            OnFailureDisplaced = _recovery.Enqueue,
        };
        _updates = new UpdateManager(ReleaseFeed.Url);
        var icon = new System.Drawing.Icon(GetResourceStream(new Uri("pack://application:,,,/Assets/welsavio.ico")).Stream);
        _tray = new TrayIcon(icon, Name, _updates.IsInstalled);
        _toasts = new WindowsToasts(Program.AppId, _tray, Dispatcher);
        _pet = new DesktopPetController(preferences, Dispatcher);
        _quickChat = new PetQuickChat(_services.Env);
        _chat = new PetChatFlow(
            new PetChatText(Strings.PetThinking, Strings.PetYourAttachment, Strings.PetReplyReady,
                Strings.PetReplyFailed, Strings.PetStillWorking, Strings.PetSendFailed),
            Schedule);
        var inbox = new ScreenshotInbox();
        var router = new NotificationRouter(_toasts);
        _main = new MainWindow(_services, _recording, catalog, _meter, inbox, router);
        // WPF took the quick chat's window as the first one made; the main window is this one.
        MainWindow = _main;
        _screenshots = new ScreenshotController(inbox, _main.BringToFront, _main.NotifyScreenshotReady);
        _surfaces = new RecorderSurfaces(_main, _recording, _services, preferences, Dispatcher, _pet);
        router.Bind(_main, _pet, _surfaces);
        _card = new UpdateReadyCard(_main);
        // Null: no change notifications, the page polls instead.
        _watcher = AudioDeviceWatcher.TryStart();

        Connect(catalog);
        _pet.Start();
        // WebView2 and the session restore start only once the window has loaded.
        _main.Show();
        if (e.Args.Length > 0)
        {
            _main.HandleActivation(e.Args[0]);
        }
        _ = ListenAsync(id);
        Recover();
        CheckForUpdates(asked: false);
        _updateTimer.Start();
    }

    void Connect(AudioDeviceCatalog catalog)
    {
        // The page's getDesktopPet/setDesktopPet.
        _main.RegisterBridge(dispatcher => PetBridge.Register(dispatcher, _pet));
        _main.HiddenToTray += () =>
        {
            if (_toldStillRunning) return;
            _toldStillRunning = true;
            _tray.Notify(Strings.StillRunningTitle, Strings.StillRunningBody);
        };

        _tray.OpenRequested += _main.BringToFront;
        _tray.RecordRequested += StartRecording;
        _tray.StopRequested += () => _recording.Stop();
        _tray.PauseToggleRequested += _recording.TogglePause;
        _tray.ScreenshotRequested += _screenshots.Begin;
        _tray.AboutRequested += () => MessageBox.Show(Strings.AboutVersion(ShellServices.AppVersion), Strings.TrayAbout);
        _tray.DesktopPetToggleRequested += () => _pet.SetEnabled(!_pet.IsEnabled);
        _tray.CheckForUpdatesRequested += () => CheckForUpdates(asked: true);
        _tray.RestartToUpdateRequested += RestartToUpdate;
        _card.InstallClicked += RestartToUpdate;
        _tray.QuitRequested += Quit;
        _toasts.Clicked += _main.OpenPath;

        // Changed and the session can fire on any thread; everything below runs on the UI thread.
        _recording.Changed += () => Dispatcher.InvokeAsync(OnRecordingChanged);
        _pet.EnabledChanged += () => _tray.ShowDesktopPet(_pet.IsEnabled);
        _services.Session.StateChanged += state => Dispatcher.InvokeAsync(() =>
        {
            if (state != AuthState.SignedIn) return;
            ResumeUploads();
        });
        // Not on the state change itself: the quick chat shares the main window's cookie store,
        // which is cleared and only then seeded with the new session.
        _main.SessionSeeded += _quickChat.Reload;

        _pet.OpenApp = _main.BringToFront;
        _pet.TogglePause = _recording.TogglePause;
        _pet.StopRecording = () => _recording.Stop();
        _pet.StartRecording = StartRecording;
        _pet.RecordingStatus = () =>
        {
            var snapshot = _recording.Snapshot();
            return (snapshot.Elapsed, snapshot.IsPaused, snapshot.MicLevel);
        };
        _pet.QuickChat = mode =>
        {
            // The pet places the composer; the page opens once there is a place.
            if (_pet.PresentComposer(_quickChat.Window) is { } placement) _quickChat.Open(mode, placement);
        };
        _pet.ComposerPlaced = _quickChat.Place;
        _pet.QuickBarShown = _quickChat.Preload;
        _pet.CanQuickChat = () => _services.Session.State == AuthState.SignedIn && !_quickChat.IsSignedOut;
        _pet.OpenChatCard = _chat.Open;
        _pet.DismissChatCard = _chat.Remove;

        _quickChat.EventReceived += chatEvent =>
        {
            _chat.Handle(chatEvent);
            // The flow ignores Close; the composer's place beside the pet is given back here.
            if (chatEvent is PetChatEvent.Close) _pet.DismissComposer();
        };
        _chat.CardsChanged += _pet.SetChatCards;
        _chat.ThinkingChanged += _pet.SetThinking;
        _chat.Reaction += _pet.React;
        _chat.CloseComposer += () =>
        {
            _quickChat.Close();
            _pet.DismissComposer();
        };
        _chat.OpenComposer += () => _pet.QuickChat(PetQuickChatMode.Type);
        _chat.OpenPath += _main.OpenPath;

        if (_watcher is { } watcher)
        {
            // Pool thread: the catalog, the live recording and the meter take it from there.
            watcher.Changed += () =>
            {
                catalog.Invalidate();
                _recording.InputDevicesChanged();
                _meter.Reopen();
                Dispatcher.InvokeAsync(_main.NotifyAudioDevicesChanged);
            };
            // Audio thread: a renamed device changes only the list.
            watcher.PropertiesChanged += () =>
            {
                catalog.Invalidate();
                Dispatcher.InvokeAsync(_main.NotifyAudioDevicesChanged);
            };
        }
        _meter.LevelChanged += level => Dispatcher.InvokeAsync(() => _main.PushInputLevel(level));
        _updateTimer.Tick += (_, _) => CheckForUpdates(asked: false);

        _tray.ShowDesktopPet(_pet.IsEnabled);
        OnRecordingChanged();
    }

    void OnRecordingChanged()
    {
        if (_closed) return;
        var snapshot = _recording.Snapshot();
        _tray.ShowRecording(snapshot.IsRecording, snapshot.IsPaused);
        _pet.SetActivity(PetActivities.From(snapshot.IsRecording, snapshot.IsPaused, snapshot.IsMixing, snapshot.Upload.Phase));
        // Said once per failure; the folder stays, and the next start's SweepOnce uploads it again.
        if (snapshot.Upload.Phase == "failed" && _uploadPhase != "failed")
        {
            _tray.Notify(Strings.UploadFailedTitle, Strings.UploadFailedBody);
        }
        _uploadPhase = snapshot.Upload.Phase;
    }

    /// <summary>Tray and pet start. RecorderSurfaces raises the window on a refusal; the reason is shown here, verbatim.</summary>
    void StartRecording()
    {
        _surfaces.StartRecording();
        if (_recording.Snapshot() is { IsRecording: false, LastError: { } error })
        {
            MessageBox.Show(_main, error, Strings.RecordingFailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Launch recovery: sweep the store, then list the captures a crash or quit left unmixed.</summary>
    void Recover()
    {
        var now = DateTimeOffset.UtcNow;
        _store.SweepAtLaunch(now);
        // Listed now, before a recording of this run can make a folder that looks unmixed.
        _leftovers = _store.ScanUnmixed(_recording.ApiBase, now);
    }

    /// <summary>Uploads need a token and SweepOnce runs once per process, so this waits for the first sign-in.</summary>
    void ResumeUploads()
    {
        if (_leftovers is not { } leftovers) return;
        _leftovers = null;
        // Before the leftovers are mixed: none has a manifest yet, so nothing uploads twice.
        _recovery.SweepOnce(_recording.ActiveUploadDirectory);
        foreach (var directory in leftovers)
        {
            _recording.FinishLeftover(directory);
        }
    }

    /// <summary>
    /// Checks the feed and downloads what it finds. <paramref name="asked"/> is the tray's command:
    /// only then is every outcome told; the ready notice is always told.
    /// </summary>
    async void CheckForUpdates(bool asked)
    {
        if (!_updates.IsInstalled) return;
        if (_ready is { } ready)
        {
            if (asked) _tray.Notify(Strings.UpdateReadyTitle, Strings.UpdateReadyBody(ready.Version.ToString()));
            return;
        }
        if (_checking || _downloading)
        {
            if (asked) _tray.Notify(Name, _checking ? Strings.UpdateStillChecking : Strings.UpdateStillDownloading(_percent));
            return;
        }

        UpdateInfo? update;
        _checking = true;
        _tray.SetChecking(true);
        try
        {
            update = await _updates.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            Failed(ex);
            return;
        }
        finally
        {
            _checking = false;
            _tray.SetChecking(false);
        }
        if (update is null)
        {
            if (asked) _tray.Notify(Name, Strings.UpToDate);
            return;
        }

        var version = update.TargetFullRelease.Version.ToString();
        if (asked) _tray.Notify(Name, Strings.UpdateDownloading(version));
        _downloading = true;
        _percent = 0;
        try
        {
            await _updates.DownloadUpdatesAsync(update, percent => _percent = percent);
        }
        catch (Exception ex)
        {
            Failed(ex);
            return;
        }
        finally
        {
            _downloading = false;
        }
        _ready = update.TargetFullRelease;
        _tray.ShowUpdateReady(version);
        _card.Present(version);
        _tray.Notify(Strings.UpdateReadyTitle, Strings.UpdateReadyBody(version));

        // Offline or a bad feed: the periodic check tries again.
        void Failed(Exception ex)
        {
            Log.Error("updates: check failed", ex);
            if (asked) _tray.Notify(Name, Strings.UpdateCheckFailed);
        }
    }

    /// <summary>Tray Quit.</summary>
    async void Quit()
    {
        if (!await WindDownAsync(Strings.QuitWhileRecordingTitle, Strings.QuitWhileRecordingBody, Strings.QuitWhileRecordingAction)) return;
        _main.AllowClose();
        _main.Close();
        Shutdown();
    }

    /// <summary>The tray's restart entry and the card's Install: Velopack exits, installs and relaunches.</summary>
    async void RestartToUpdate()
    {
        if (_ready is { } ready &&
            await WindDownAsync(Strings.UpdateWhileRecordingTitle, Strings.UpdateWhileRecordingBody, Strings.UpdateWhileRecordingAction))
        {
            _updates.ApplyUpdatesAndRestart(ready);
        }
    }

    /// <summary>
    /// Readies the process to end; false when the user cancels. A recording is closed unmixed, for the
    /// next launch's FinishLeftover; a running mix is waited out; a running upload is not, as its
    /// handoff.json is saved and SweepOnce resumes it. Then every surface goes.
    /// </summary>
    async Task<bool> WindDownAsync(string title, string body, string action)
    {
        if (_exiting) return false;
        if (_recording.Snapshot().IsRecording && !Confirm(title, body, action)) return false;
        _exiting = true;
        // The surfaces stop answering the recording, so the stop below raises no window.
        _surfaces.Suspend();
        _recording.StopCaptureOnly();
        if (_recording.Snapshot().IsMixing)
        {
            _tray.Notify(Strings.SavingRecordingTitle, Strings.SavingRecordingBody);
            while (_recording.Snapshot().IsMixing)
            {
                await Task.Delay(250);
            }
        }

        _closed = true;
        _updateTimer.Stop();
        _surfaces.Dispose();
        _pet.Dispose();
        _watcher?.Dispose();
        _toasts.Dispose();
        _tray.Dispose();
        _meter.Dispose();
        _card.Close();
        return true;
    }

    static bool Confirm(string title, string body, string action)
    {
        var proceed = new Forms.TaskDialogButton(action);
        var page = new Forms.TaskDialogPage
        {
            Caption = Name,
            Heading = title,
            Text = body,
            AllowCancel = true,
            Buttons = { proceed, new Forms.TaskDialogButton(Strings.Cancel) },
        };
        return Forms.TaskDialog.ShowDialog(page) == proceed;
    }

    /// <summary>PetChatFlow's reply timeouts: a one-shot timer on the UI thread, stopped on dispose.</summary>
    static IDisposable Schedule(TimeSpan after, Action run)
    {
        var timer = new DispatcherTimer { Interval = after };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            run();
        };
        timer.Start();
        return new TimerStop(timer);
    }

    sealed class TimerStop(DispatcherTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }

    /// <summary>The first instance's end of the hand-over: each later launch writes its argument and hangs up.</summary>
    async Task ListenAsync(string name)
    {
        while (true)
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                // The await resumes on the UI thread, where the window lives.
                _main.HandleActivation(await reader.ReadToEndAsync());
            }
            catch (IOException ex)
            {
                // A launch that died mid-write; the next one still gets through.
                Log.Error("activation: hand-over broken", ex);
            }
        }
    }

    /// <summary>A later launch's end: the first instance may still be starting, so the connect waits a while.</summary>
    static void HandOver(string name, string argument)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(10_000);
            using var writer = new StreamWriter(pipe);
            writer.Write(argument);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            Log.Error("activation: could not reach the running instance", ex);
        }
    }
}
