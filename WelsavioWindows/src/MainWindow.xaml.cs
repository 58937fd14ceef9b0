namespace Welsavio.Windows;

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Welsavio.Core;
using Welsavio.Core.Auth;
using Welsavio.Core.Bridge;
using Welsavio.Core.Notifications;
using Welsavio.Core.Recording;
using Welsavio.Core.Screenshot;
using Welsavio.Windows.Platform;
using Welsavio.Windows.Shell;

/// <summary>
/// The window that hosts the web app. A native WebView2 loads the deployed web app once signed in.
/// There is no other UI layer -- the app is the web app, wrapped.
/// Sign-in is the one thing rendered natively, because signing in is what makes everything else possible.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Built once in App.OnStartup and shared; this window reads Session and Login from it but
    /// never disposes anything it holds.
    /// </summary>
    readonly ShellServices _services;
    readonly WebShell _web;
    bool _allowClose;

    /// <summary>Raised once the window has actually been taken to the tray, so the app can tell the user it is still running.</summary>
    internal event Action? HiddenToTray;

    /// <summary>Raised once a signed-in start has seeded the session's cookies, so pages sharing the cookie store can load signed in.</summary>
    internal event Action? SessionSeeded;

    internal MainWindow(ShellServices services, RecordingSession recording, IAudioDeviceCatalog microphones, IInputLevelMeter inputMeter, ScreenshotInbox screenshots, INotificationSink notifications)
    {
        InitializeComponent();

        _services = services;
        // WebView is the named control from the XAML, so this has to come after
        // InitializeComponent or the shell would get a null control.
        _web = new WebShell(WebView, services, Dispatcher, recording, microphones, inputMeter, screenshots, notifications);
        // FirstPaint is the only path that makes the WebView visible; until it fires, StartAsync
        // leaves the loading panel up even after navigation begins.
        _web.FirstPaint += () => ShowOnly(web: true);   // only now is there something other than the animating dot to look at

        LoadingText.Text = Strings.Loading;
        SignInTitle.Text = Strings.SignInTitle;
        SignInBody.Text = Strings.SignInBody;
        SignInButton.Content = Strings.SignInButton;   // the native sign-in control

        // Session and Login events can arrive on any thread, so both are marshalled to the UI
        // dispatcher before they touch controls.
        services.Session.StateChanged += state => Dispatcher.InvokeAsync(() => Render(state));
        services.Login.Changed += () => Dispatcher.InvokeAsync(RenderSignIn);

        Loaded += OnLoaded;
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A missing runtime is the one problem there is no web surface to carry:
        // nothing loads without it.
        try
        {
            // The runtime has to be initialized before RestoreAsync, because a restored session
            // renders straight into the WebView through Render.
            await _web.EnsureInitializedAsync();
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException ex)
        {
            Log.Error("WebView2 runtime missing", ex);
            LoadingText.Text = Strings.WebViewMissing;
            // Return without restoring the session: with no runtime there is no surface to show,
            // so the missing-runtime text stays as the final state.
            return;
        }

        await _services.Session.RestoreAsync();
    }

    /// <summary>
    /// This is async void because it is an event target; any exception other than the two caught
    /// below would be raised on the dispatcher.
    /// </summary>
    async void Render(AuthState state)
    {
        Log.Info($"auth state: {state}");
        switch (state)
        {
            case AuthState.Loading:
                ShowOnly(loading: true);
                break;

            case AuthState.SignedOut:
                // Stop runs before the panel swap so signed-out content never sits behind the
                // sign-in panel.
                _web.Stop();   // the web app has no signed-out screen of its own
                ShowOnly(signIn: true);
                RenderSignIn();
                break;

            case AuthState.SignedIn:
            case AuthState.NeedsOnboarding:
                // Loading stays up until FirstPaint, so a start failure caught below leaves the
                // user on the loading text rather than on a blank page.
                ShowOnly(loading: true);
                try
                {
                    // NeedsOnboarding loads the onboarding surface instead of the web app, so a
                    // user who still needs onboarding finishes it before reaching home.
                    await _web.StartAsync(state == AuthState.NeedsOnboarding ? ShellSurface.Onboarding : ShellSurface.Home);
                    if (state == AuthState.SignedIn) SessionSeeded?.Invoke();
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
                {
                    Log.Error("could not start the web surface", ex);
                }
                break;
        }
    }

    void RenderSignIn()
    {
        var login = _services.Login;
        // The button stays disabled only while the code exchange is running; while the app is
        // waiting on the browser it stays enabled, so a second click can open the browser again.
        SignInButton.IsEnabled = !login.IsExchanging;

        if (login.Error != LoginError.None)
        {
            // An error takes precedence over the progress text, and it is drawn in red so it
            // stands apart from the grey status text below.
            SignInStatus.Text = Strings.For(login.Error);
            SignInStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
        }
        else
        {
            // With no error and nothing in progress the status is cleared to an empty string, so
            // stale text from an earlier attempt never lingers.
            SignInStatus.Text = login.IsExchanging ? Strings.FinishingSignIn : login.AwaitingBrowser ? Strings.WaitingForBrowser : "";
            SignInStatus.Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        }
    }

    void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        ExternalBrowser.Open(_services.Login.BeginBrowserSignIn());
    }

    /// <summary>Another copy of Welsavio was launched -- or the OS re-launched this one under the welsavio:// scheme. Never a second window.</summary>
    internal void HandleActivation(string message)
    {
        BringToFront();
        // Activation may carry plain text that is not a link; the window is still raised, but
        // nothing else happens.
        if (!Uri.TryCreate(message, UriKind.Absolute, out var url))
        {
            return;
        }

        var kind = DeepLink.Classify(url);
        // Log the kind only. Writing the full URL would put login and share values into the log.
        Log.Info($"activated by welsavio link: {kind}");   // kind only -- the URL carries login and share values
        switch (kind)
        {
            case DeepLinkKind.AuthCallback:
                // This is fire-and-forget: failures are caught inside, and their result shows up
                // through Login.Changed and RenderSignIn.
                _ = FinishSignInAsync(url);
                break;

            // An Open link whose path does not resolve falls through and is ignored, the same as
            // any unknown kind.
            case DeepLinkKind.Open when DeepLink.OpenPath(url) is { } path:
                _web.OpenPath(path);
                break;
        }
    }

    async Task FinishSignInAsync(Uri url)
    {
        try
        {
            await _services.Login.HandleCallbackAsync(url);
        }
        catch (Exception ex) when (ex is AuthException or InvalidOperationException)
        {
            Log.Error("login callback failed", ex);   // shows LoginFlow.Error on the next render
        }
    }

    /// <summary>A device was plugged in or unplugged.</summary>
    internal void NotifyAudioDevicesChanged()
    {
        _web.NotifyAudioDevicesChanged();
    }

    /// <summary>Forwards the current input level to the recorder page.</summary>
    internal void PushInputLevel(double level)
    {
        _web.PushInputLevel(level);
    }

    /// <summary>Hands the bridge to the shell once it exists -- it is constructed after this window.</summary>
    internal void RegisterBridge(Action<BridgeDispatcher> register)
    {
        _web.RegisterBridge(register);
    }

    /// <summary>A calendar notification's Join button. The same page open as the call start's `navigate` frame.</summary>
    internal void OpenPath(string path)
    {
        BringToFront();
        _web.OpenPath(path);
    }

    /// <summary>A screenshot was delivered. The web app re-reads the inbox and attaches it.</summary>
    internal void NotifyScreenshotReady()
    {
        _web.NotifyScreenshotReady();
    }

    /// <summary>Tray Quit owns the shutdown; a bare Close keeps the process in the tray.</summary>
    internal void AllowClose()
    {
        // Once this is set, closing can no longer be undone, so call it only right before a real
        // shutdown.
        _allowClose = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            // Cancel the close and hide the window, so the process and tray icon stay alive and
            // HiddenToTray fires only on this path.
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
        }

        base.OnClosing(e);
    }

    /// <summary>Brings the window to the front. <c>Topmost</c> is transient -- it is only there to defeat the foreground-lock restriction and is reset on the next line.</summary>
    internal void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Show();
        Activate();
        // Setting Topmost and clearing it at once raises the window above others without leaving
        // it pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    void ShowOnly(bool loading = false, bool signIn = false, bool web = false)
    {
        LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        SignInPanel.Visibility = signIn ? Visibility.Visible : Visibility.Collapsed;
        // Collapsed would drop the WebView's layout and make it repaint white when it shows again;
        // Hidden keeps it laid out.
        WebView.Visibility = web ? Visibility.Visible : Visibility.Hidden;   // Hidden, not Collapsed: no reparent, no white flash
    }
}
