using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Welsavio.Core.Pet;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>
/// The transparent, topmost host for the pet's quick-chat WebView: a borderless window that
/// reports when the user clicks away from it or presses escape.
/// </summary>
sealed class PetQuickChatWindow : Window
{
  /// <summary>
  /// GWL_EXSTYLE and WS_EX_TOOLWINDOW, for the extended-style read-modify-write below.
  /// </summary>
  const int GwlExStyle = -20;
  const nint WsExToolWindow = 0x80;

  [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
  static extern nint GetWindowLongPtr(nint hwnd, int index);

  [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
  static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

  nint _previousForeground;

  public PetQuickChatWindow()
  {
    WindowStyle = WindowStyle.None;
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    // No resize grip, no chrome: the panel is a bubble, not a window the user manages.
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;
    Topmost = true;
    // Initial size, before the web page is laid out.
    Width = PetMetrics.ComposerWidth;
    Height = PetMetrics.ComposerHeight;

    // Clicking away deactivates the window; deferring one dispatcher tick lets the activation
    // settle before deciding. Only another application counts as "away".
    Deactivated += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
    {
      // Still visible, active again, or focus moved to one of our own windows: the user has not
      // left.
      if (!IsVisible || IsActive || PetNative.ForegroundIsOwnedBy(this)) return;
      LeftByUser?.Invoke();
    });

    KeyDown += (_, e) =>
    {
      if (e.Key != Key.Escape) return;
      // Handled so the key does not also reach the page.
      e.Handled = true;
      LeftByUser?.Invoke();
    };
  }

  /// Fired when the user clicks off the panel (or presses escape).
  public event Action? LeftByUser;

  protected override void OnSourceInitialized(EventArgs e)
  {
    base.OnSourceInitialized(e);
    // The handle exists only from here on, so the style cannot be set in the constructor.
    var hwnd = new WindowInteropHelper(this).Handle;
    // A tool window stays off Alt+Tab and the taskbar.
    SetWindowLongPtr(hwnd, GwlExStyle, GetWindowLongPtr(hwnd, GwlExStyle) | WsExToolWindow);
  }

  /// Puts the window on screen, hidden, so the web page can load behind it.
  public void ShowInvisibly()
  {
    Opacity = 0;
    // Transparent and not hit-testable while loading, so it takes no clicks.
    IsHitTestVisible = false;
    // Showing it must not steal focus from the user's current application.
    ShowActivated = false;
    PetNative.Handle(this);
    // Offscreen, so it does not block a click on whatever is under it.
    PetNative.MoveTo(this, -32_000, -32_000);
    Show();
  }

  /// Puts the panel on screen and takes keyboard focus, so the composer receives typing.
  public void Present()
  {
    // Record the app to return to only on a fresh open; re-presenting an active panel would record
    // itself.
    if (!IsActive) _previousForeground = PetNative.Foreground();
    Opacity = 1;
    IsHitTestVisible = true;
    ShowActivated = true;
    if (!IsVisible) Show();
    Activate();
    // The window's content (the WebView2CompositionControl) must have focus for keystrokes
    // to reach the page.
    (Content as UIElement)?.Focus();
  }

  /// Puts the panel away and gives the previously frontmost application back its place.
  public void Retract()
  {
    // Hiding twice would restore the foreground twice.
    if (!IsVisible) return;
    var wasActive = IsActive;
    Hide();
    // Only hand focus back if the panel held it; otherwise the user already moved elsewhere.
    if (wasActive) PetNative.RestoreForeground(_previousForeground);
    _previousForeground = nint.Zero;
  }
}
