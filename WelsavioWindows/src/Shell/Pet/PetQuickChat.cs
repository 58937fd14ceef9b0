using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Welsavio.Core;
using Welsavio.Core.Pet;
using Welsavio.Windows.Platform;

namespace Welsavio.Windows.Shell.Pet;

sealed class PetQuickChat
{
  const string Path = "desktop/pet-chat";
  readonly PetQuickChatWindow _window = new();
  readonly WelsavioEnvironment _env;
  WebView2CompositionControl? _view;
  Task? _init;
  bool _ready;
  (PetQuickChatMode Mode, PetComposerPlacement Placement)? _pendingOpen;

  public PetQuickChat(WelsavioEnvironment env)
  {
    _env = env;
    // Clicking away, or pressing escape, puts the conversation away and tells listeners so.
    _window.LeftByUser += () =>
    {
      if (!IsOpen) return;
      Close();
      EventReceived?.Invoke(new PetChatEvent.Close());
    };
  }

  public Window Window => _window;
  public bool IsOpen { get; private set; }

  /// True when the chat page has landed on the sign-in screen.
  public bool IsSignedOut { get; private set; }
  public event Action<PetChatEvent>? EventReceived;

  /// Builds the WebView2 page ahead of the first open.
  public void Preload()
  {
    _init ??= InitializeAsync();
  }

  public void Open(PetQuickChatMode mode, PetComposerPlacement placement)
  {
    Preload();
    IsOpen = true;
    _window.Present();
    if (_ready)
    {
      SendOpen(mode, placement);
      return;
    }
    _pendingOpen = (mode, placement);
  }

  public void Close()
  {
    if (!IsOpen) return;
    IsOpen = false;
    _pendingOpen = null;
    _window.Retract();
    _ = Run("window.welsavioPetChat && window.welsavioPetChat.close()");
  }

  public void Place(PetComposerPlacement placement)
  {
    if (!IsOpen) return;
    if (_ready)
    {
      // `place` only tells a panel that is already open where to sit.
      _ = Run($"window.welsavioPetChat && window.welsavioPetChat.place('{Name(placement)}')");
      return;
    }
    if (_pendingOpen is { } pending)
      _pendingOpen = (pending.Mode, placement);
  }

  /// Reloads the page, which is what a browser does when a page stops answering.
  public void Reload()
  {
    _ready = false;
    IsSignedOut = false;
    _view?.CoreWebView2?.Navigate(_env.Web(Path).AbsoluteUri);
  }

  void SendOpen(PetQuickChatMode mode, PetComposerPlacement placement) =>
    _ = Run($"window.welsavioPetChat && window.welsavioPetChat.open({{ mode: '{(mode == PetQuickChatMode.Voice ? "voice" : "type")}', placement: '{Name(placement)}' }})");

  static string Name(PetComposerPlacement placement) =>
    placement == PetComposerPlacement.Above ? "above" : "below";

  async Task Run(string script)
  {
    var core = _view?.CoreWebView2;
    if (core is null) return;
    try { await core.ExecuteScriptAsync(script); }
    catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException)
    { Log.Warn($"pet chat: script failed ({e.Message})"); }
  }

  async Task InitializeAsync()
  {
    try
    {
      var view = new WebView2CompositionControl { DefaultBackgroundColor = System.Drawing.Color.Transparent };
      _view = view;
      _window.Content = view;
      _window.ShowInvisibly();
      var env = await WebViewEnvironment.GetAsync();
      await view.EnsureCoreWebView2Async(env);
      var core = view.CoreWebView2;
      // Marks the page as hosted by the desktop app.
      core.Settings.UserAgent += " WelsavioDesktop";
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.AreDevToolsEnabled = false;
      core.NavigationStarting += OnNavigationStarting;
      core.NewWindowRequested += (_, e) =>
      {
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) && target.Scheme is "http" or "https")
          ExternalBrowser.Open(target);
      };
      core.PermissionRequested += OnPermissionRequested;
      core.SourceChanged += (_, _) => NoteLanding(core.Source);
      core.WebMessageReceived += OnWebMessageReceived;
      core.ProcessFailed += (_, e) =>
      {
        // The page is gone, not the app: put the panel away and load the page again.
        Log.Error($"pet chat: webview process failed: {e.ProcessFailedKind}");
        if (IsOpen)
        {
          Close();
          EventReceived?.Invoke(new PetChatEvent.Close());
        }
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
          // The browser went with it and this web view is closed: the next open builds a new one.
          _view = null;
          _init = null;
          _ready = false;
          _ = _window.Dispatcher.InvokeAsync(view.Dispose);
          return;
        }
        Reload();
      };
      core.Navigate(_env.Web(Path).AbsoluteUri);
      // Preloading must not leave the panel on screen.
      if (!IsOpen) _window.Retract();
      Log.Info("pet chat: page loading");
    }
    catch (Exception e) when (e is WebView2RuntimeNotFoundException or System.Runtime.InteropServices.COMException or InvalidOperationException)
    {
      Log.Error("pet chat: could not start the web view", e);
      _init = null;
    }
  }

  bool IsOwnHost(Uri url) => string.Equals(url.Host, _env.WebHost, StringComparison.OrdinalIgnoreCase);

  void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
  {
    // The panel only ever shows this page; a request to leave it is handed to the browser.
    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) || target.Scheme == "about" || IsOwnHost(target)) return;
    e.Cancel = true;
    if (target.Scheme is "http" or "https") ExternalBrowser.Open(target);
  }

  void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
  {
    var ours = Uri.TryCreate(e.Uri, UriKind.Absolute, out var requester) && IsOwnHost(requester);
    e.State = ours && e.PermissionKind == CoreWebView2PermissionKind.Microphone
      ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
  }

  /// Watches for the page landing on the sign-in screen.
  void NoteLanding(string source)
  {
    if (Uri.TryCreate(source, UriKind.Absolute, out var page)
        && IsOwnHost(page)
        && (page.AbsolutePath == "/signin" || page.AbsolutePath.StartsWith("/signin/", StringComparison.Ordinal)))
    {
      IsSignedOut = true;
      _ready = false;
    }
  }

  void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
  {
    if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var from) || !IsOwnHost(from)) return;
    if (PetChatEvent.Parse(e.WebMessageAsJson) is not { } message) return;
    switch (message)
    {
      case PetChatEvent.Ready:
        _ready = true;
        IsSignedOut = false;
        if (IsOpen && _pendingOpen is { } pending)
        {
          _pendingOpen = null;
          SendOpen(pending.Mode, pending.Placement);
        }
        break;
      case PetChatEvent.Close:
        // Closed from the page: put the panel away.
        if (!IsOpen) return;
        IsOpen = false;
        _pendingOpen = null;
        _window.Retract();
        break;
    }
    EventReceived?.Invoke(message);
  }
}
