using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Welsavio.Core;
using Welsavio.Core.Auth;
using Welsavio.Core.Bridge;
using Welsavio.Core.Notifications;
using Welsavio.Core.Recording;
using Welsavio.Core.Screenshot;
using Welsavio.Windows.Platform;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Welsavio.Windows.Shell;

// The only place the shell touches WebView2 directly, and deliberately the only
// place aware of it at all: everything else (bridge, recording, host, session)
// speaks through interfaces, so a front-end swap replaces this one file.
//
// Threading: WebView2 is created and driven on the UI thread. The first
// navigation is gated behind EnsureInitializedAsync/StartAsync; nothing may
// navigate a half-initialized view.
internal sealed class WebShell
{
    private readonly WebView2 _view;
    private readonly ShellServices _services;
    private readonly Dispatcher _ui;
    private readonly BridgeDispatcher _bridge = new();

    private Task? _init;
    private ShellSurface _surface;

    private bool _signOutHandled;
    private bool _handoffStarted;
    private bool _awaitingFirstPaint;

    // Bumped on every StartAsync/Stop. A start whose awaits are overtaken by a
    // newer start or by a Stop does not navigate.
    private int _generation;

    // The single authority over recording. Shared across sign-outs and surface
    // transitions, because recording must keep working even while the page
    // behind it is a different account or none at all.
    private readonly RecordingSession _recording;

    // The page is told about recording changes twice: immediately when one
    // happens, and on a slow heartbeat while one is in flight, so the page's
    // elapsed-time display needs no clock of its own.
    private readonly DispatcherTimer _statePump;
    /// <summary>
    /// Last state message actually posted; PushState compares against it so the 66 ms heartbeat
    /// posts only when the text differs. Cleared on first paint to force one post.
    /// </summary>
    private string? _lastPushed;
    /// <summary>
    /// Deep link held until the home surface is up; at most one is held, and a newer open replaces
    /// it.
    /// </summary>
    private string? _pendingOpen;
    /// <summary>
    /// True only after the first real page of a home-surface start has completed; Stop and every
    /// StartAsync reset it.
    /// </summary>
    private bool _homeUp;
    private (string Path, DateTime At)? _lastOpen;

    public event Action? FirstPaint;

    public WebShell(
        WebView2 view,
        ShellServices services,
        Dispatcher ui,
        RecordingSession recording,
        IAudioDeviceCatalog microphones,
        IInputLevelMeter inputMeter,
        ScreenshotInbox screenshots,
        INotificationSink notifications)
    {
        _view = view;
        _services = services;
        _ui = ui;
        _recording = recording;

        _bridge.Register("signOut", _ =>
        {
            // Deferred to the dispatcher so the sign-out runs after the bridge call returns, not
            // inside the dispatch.
            _ui.InvokeAsync(SignOutFromWeb);
            return Task.FromResult<object?>(null);
        });

        // The page changed workspace. Renew the session so every surface acts in
        // the workspace that was chosen rather than the one it was signed into.
        // A failure is only logged; the next rotation catches up.
        _bridge.Register("sessionChanged", async _ =>
        {
            var renewed = await services.Session.RenewAsync();
            Log.Info(renewed
                ? "session: renewed after the page changed workspace"
                : "session: renew after a workspace change failed; the next rotation catches up");
            return null;
        });

        RecordingBridge.Register(_bridge, recording, microphones, inputMeter);
        screenshots.Register(_bridge);
        Welsavio.Core.Notifications.NotificationBridge.Register(_bridge, notifications, Strings.TrayOpen);
        // About fifteen ticks a second, at Background priority so it yields to input and
        // rendering. Created disabled; PushState alone switches it on and off.
        _statePump = new DispatcherTimer(TimeSpan.FromMilliseconds(66), DispatcherPriority.Background, (_, _) => PushState(), ui);

        // Changed may fire off the UI thread, so the push is marshalled onto it.
        recording.Changed += () => _ui.InvokeAsync(PushState);
    }

    private void PushState()
    {
        var snapshot = _recording.Snapshot();

        // The heartbeat stops the moment there is nothing for it to update,
        // so an idle shell wakes for nobody.
        _statePump.IsEnabled = snapshot.IsRecording;

        var core = _view.CoreWebView2;
        // Before initialization there is no page to tell; the heartbeat state is still updated
        // above so it stops when idle.
        if (core is null) return;

        var message = RecordingBridge.StateMessage(snapshot);
        if (message == _lastPushed) return;

        _lastPushed = message;
        core.PostWebMessageAsJson(message);
    }

    public void NotifyScreenshotReady() =>
        _view.CoreWebView2?.PostWebMessageAsJson(ScreenshotInbox.ReadyMessage);

    // Lets the shell expose additional bridge messages beyond the base set
    // (screenshot, recording) without reaching into the dispatcher itself
    // through a second public path.
    public void RegisterBridge(System.Action<BridgeDispatcher> register) => register(_bridge);

    public void NotifyAudioDevicesChanged() =>
        _view.CoreWebView2?.PostWebMessageAsJson(RecordingBridge.AudioDevicesChangedMessage);

    public void PushInputLevel(double level) =>
        _view.CoreWebView2?.PostWebMessageAsJson(RecordingBridge.InputLevelMessage(level));

    public void OpenPath(string path)
    {
        if (!AppPath.IsAppPath(path)) return;

        // One click can arrive twice, seconds apart. Drop the echo: any second open
        // of the same path inside the window is the same click, not another one.
        var now = DateTime.UtcNow;
        // The check runs before the home test, so a duplicate is dropped even when it would only
        // have been held.
        if (_lastOpen is { } last && last.Path == path && now - last.At < TimeSpan.FromSeconds(3)) return;
        _lastOpen = (path, now);

        // Before the first paint there is no home to hold this, and afterwards
        // the shell may not be on the home surface. Hold the path and let the next
        // navigation take it.
        if (!_homeUp || _view.CoreWebView2 is null)
        {
            _pendingOpen = path;
            return;
        }

        _view.CoreWebView2.PostWebMessageAsJson(NotificationBridge.OpenMessage(path));
    }

    // ---- lifecycle ----

    public Task EnsureInitializedAsync() => _init ??= InitializeAsync();

    public async Task StartAsync(ShellSurface surface)
    {
        await EnsureInitializedAsync();

        // The increment happens after EnsureInitializedAsync, so two starts racing through
        // initialization still take distinct generations and only the later one navigates;
        // unchecked lets the counter wrap instead of throwing.
        var generation = unchecked(++_generation);
        _surface = surface;
        // Every per-start flag is reset before the first await, so policy decisions made during
        // cookie clearing and seeding already see the new surface as not signed out and not handed
        // off.
        _homeUp = false;
        _signOutHandled = false;
        _handoffStarted = false;
        _awaitingFirstPaint = true;

        var core = _view.CoreWebView2!;
        // Clearing precedes seeding so the page never starts with a mix of a previous account's
        // cookies and the new session's.
        await ClearSiteCookiesAsync(core);
        await SeedAsync(core);

        // Cookie clearing and seeding await, and a Stop or a newer start can land
        // during any of it. Navigating on now would overwrite what that later call
        // decided.
        if (generation != _generation) return;

        // The one right moment to take a deep link in. Only the home surface takes
        // it; any other surface leaves it held for later.
        var path = surface != ShellSurface.Home ? "onboarding" : _pendingOpen ?? "home";
        if (surface is ShellSurface.Home) _pendingOpen = null;

        core.Navigate(_services.Env.Web(path).AbsoluteUri);
    }

    public void Stop()
    {
        // Bump so a start still awaiting does not navigate afterwards.
        _generation = unchecked(_generation + 1);
        _awaitingFirstPaint = false;
        _homeUp = false;
        _view.CoreWebView2?.Navigate("about:blank");
    }

    // ---- WebView2 ----

    private async Task InitializeAsync()
    {
        var environment = await WebViewEnvironment.GetAsync();
        await _view.EnsureCoreWebView2Async(environment);
        var core = _view.CoreWebView2!;

        // Appended, not replaced, so the browser's own identification stays intact.
        core.Settings.UserAgent += " WelsavioDesktop";
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;

        // Registered before any page script so the bridge exists at first
        // evaluation, and the registration holds for every later navigation.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeShim.Build(_services.Env.WebOrigin));

        core.NavigationStarting += OnNavigationStarting;
        core.SourceChanged += OnSourceChanged;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        core.PermissionRequested += OnPermissionRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        core.LaunchingExternalUriScheme += OnLaunchingExternalUriScheme;
        core.ProcessFailed += (_, e) => Log.Error($"webview process failed: {e.ProcessFailedKind} ({e.Reason})");

        Log.Info($"webview ready ({core.Environment.BrowserVersionString})");
    }

    private async Task ClearSiteCookiesAsync(CoreWebView2 core)
    {
        var existing = await core.CookieManager.GetCookiesAsync(_services.Env.WebBase.AbsoluteUri);
        foreach (var cookie in existing) core.CookieManager.DeleteCookie(cookie);
    }

    // Seeds nothing when there is no valid access token.
    private async Task SeedAsync(CoreWebView2 core)
    {
        var accessToken = await _services.Session.ValidAccessTokenAsync();
        if (accessToken is null) return;

        try
        {
            var cookies = await _services.Client.SeedWebSessionAsync(accessToken);
            foreach (var cookie in cookies)
            {
                // Set through the DevTools protocol, which reports a rejected cookie
                // in its result rather than throwing.
                var result = await core.CallDevToolsProtocolMethodAsync(
                    "Network.setCookie", CdpCookie.SetCookieParams(cookie, _services.Env.WebBase));

                // The response is JSON text; a plain ordinal substring check spots the failure
                // flag without parsing it.
                if (result.Contains("\"success\":false", StringComparison.Ordinal))
                {
                    Log.Error($"seed: WebView2 rejected cookie {cookie.Name}");
                }
            }

            // The count includes any cookies rejected above.
            Log.Info($"seed: injected {cookies.Count} cookie(s)");
        }
        catch (AuthException ex)
        {
            Log.Error("seed-session failed", ex);
        }
        catch (COMException ex)
        {
            Log.Error("seed: WebView2 rejected the session cookie", ex);
        }
    }

    // The single policy point for navigations. It only decides: it blocks,
    // diverts or lets through, never rewrites a URL.
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // An unparseable URL is let through unchanged rather than blocked.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var destination)) return;

        switch (NavigationPolicy.Decide(destination, _services.Env.WebHost, _surface, _signOutHandled, _handoffStarted))
        {
            case NavigationDecision.AuthCallback:
                e.Cancel = true;
                _ = HandleCallbackAsync(destination);
                break;

            case NavigationDecision.SignOut:
                e.Cancel = true;
                SignOutFromWeb();
                break;

            case NavigationDecision.OpenExternal:
                e.Cancel = true;
                ExternalBrowser.Open(destination);
                break;

            case NavigationDecision.OnboardingComplete:
                e.Cancel = true;
                StartHandoff();
                break;
        }
    }

    // SourceChanged observes but never changes a URL. The same policy runs again
    // on the app host, because some source changes never produce a usable
    // NavigationStarting the policy could act on. Only sign-out and handoff apply.
    private void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        // Reads the current Source rather than event args, because the args do not carry the new
        // URL.
        if (!Uri.TryCreate(_view.CoreWebView2!.Source, UriKind.Absolute, out var destination)) return;
        if (!string.Equals(destination.Host, _services.Env.WebHost, StringComparison.OrdinalIgnoreCase)) return;

        switch (NavigationPolicy.Decide(destination, _services.Env.WebHost, _surface, _signOutHandled, _handoffStarted))
        {
            case NavigationDecision.SignOut:
                SignOutFromWeb();
                break;

            case NavigationDecision.OnboardingComplete:
                StartHandoff();
                break;
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            Log.Warn($"navigation failed: {e.WebErrorStatus} (HTTP {e.HttpStatusCode})");
        }

        // Only the first completed navigation after a start counts; later in-page navigations do
        // nothing more here.
        if (!_awaitingFirstPaint) return;

        // "about:blank" is not a page; wait for the first real one.
        if (_view.CoreWebView2!.Source == "about:blank") return;

        _awaitingFirstPaint = false;
        // Any surface other than home leaves _homeUp false, so OpenPath keeps holding links there.
        _homeUp = _surface == ShellSurface.Home;
        FirstPaint?.Invoke();

        // Force one push now the page is up: the state rarely changes while it
        // loads, so waiting for a change could leave the page without any state.
        _lastPushed = null;
        PushState();

        // A deep link that raced the load is resolved now the page is up, and
        // only on the home surface.
        var pending = _pendingOpen;
        if (pending is not null && _surface == ShellSurface.Home)
        {
            _pendingOpen = null;
            // A held link is loaded as a full navigation rather than posted, since the page that
            // just painted is a different path.
            _view.CoreWebView2!.Navigate(_services.Env.Web(pending).AbsoluteUri);
        }
    }

    // window.open, target=_blank: Handled without handing back a new window, and
    // external navigation is the only thing that happens here. NewWindowRequested
    // defaults to opening a window when nothing handles Handled.
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Set unconditionally, so an embedded popup is never created, whatever the URL.
        e.Handled = true;

        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var destination)
            && NavigationPolicy.ShouldOpenNewWindowExternally(destination))
        {
            ExternalBrowser.Open(destination);
        }
    }

    // Only microphone and camera are decided here, by the policy, never by
    // asking. Every other kind is left to WebView2's default.
    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var media = e.PermissionKind is CoreWebView2PermissionKind.Microphone
            or CoreWebView2PermissionKind.Camera;

        if (!media) return;

        var allow = Uri.TryCreate(e.Uri, UriKind.Absolute, out var origin)
            && NavigationPolicy.ShouldGrantMediaPermission(origin, _services.Env.WebHost);

        e.State = allow
            ? CoreWebView2PermissionState.Allow
            : CoreWebView2PermissionState.Deny;
    }

    // Deep links go to the login callback, mailto:/tel: out to the browser, and
    // every other scheme is dropped, so a page can never pop an OS protocol
    // dialog on its own.
    private void OnLaunchingExternalUriScheme(object? sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
    {
        // Cancelled first so every path that returns early drops the launch.
        e.Cancel = true;

        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;

        if (DeepLink.Classify(uri) is not DeepLinkKind.None)
        {
            _ = HandleCallbackAsync(uri);
            return;
        }

        if (uri.Scheme is "mailto" or "tel")
        {
            ExternalBrowser.Open(uri);
        }
    }

    // Only the app's own host may talk to the bridge.
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Origin is checked per message, since navigations can put another host in the same view.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var origin)
            || !string.Equals(origin.Host, _services.Env.WebHost, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var response = await _bridge.DispatchAsync(e.WebMessageAsJson);
            // A null response means the handler has nothing to send back.
            if (response is not null) _view.CoreWebView2?.PostWebMessageAsJson(response);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            Log.Error("bridge: message handling failed", ex);
        }
    }

    // ---- sign-in and sign-out ----

    private async Task HandleCallbackAsync(Uri url)
    {
        try
        {
            await _services.Login.HandleCallbackAsync(url);
        }
        catch (Exception ex) when (ex is AuthException or InvalidOperationException)
        {
            Log.Error("login callback failed", ex);
        }
    }

    private void StartHandoff()
    {
        // Guards against OnNavigationStarting and OnSourceChanged both reporting the same handoff.
        if (_handoffStarted) return;
        _handoffStarted = true;

        var endpoint = _services.Login.BeginEmbeddedHandoff();
        _view.CoreWebView2!.Navigate(endpoint.AbsoluteUri);
    }

    private void SignOutFromWeb()
    {
        // Same guard for sign-out, which both navigation events and the bridge can trigger;
        // StartAsync clears it.
        if (_signOutHandled) return;
        _signOutHandled = true;

        Log.Info("web signed out; signing the shell out");
        // Passed true; what the flag selects is defined by Session.
        _services.Session.SignOut(true);
    }
}

// One environment per process, shared by every window. Creating it is the expensive
// part of bringing a webview up, so a second window reuses it rather than repeating it.
//
// Autoplay without the gesture, so a recorded clip a user expects to play on its own
// actually does.
internal static class WebViewEnvironment
{
    private static Task<CoreWebView2Environment>? _shared;

    /// <summary>
    /// Concurrent first callers share one creation task; a faulted task stays cached, so later
    /// callers see the same failure.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync() =>
        _shared ??= CoreWebView2Environment.CreateAsync(
            null,
            AppPaths.WebViewData,
            new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required"));
}
