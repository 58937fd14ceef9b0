/*
 * Shows a borderless, topmost window that covers one monitor with a frozen crop of a captured
 * screen, and passes mouse input to a ScreenshotSelection in screen-pixel coordinates. The
 * selection raises Changed, which calls Render to redraw the dimming mask, frame, handles, size
 * badge and toolbar. Right-click and Escape only raise CancelRequested, so the owner decides how
 * to close the overlays. The window starts parked off-screen at 1×1 and is moved onto its monitor
 * once its native handle exists.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Welsavio.Core.Screenshot;
using Welsavio.Windows.Platform;
using Path = System.Windows.Shapes.Path;

namespace Welsavio.Windows.Shell;

/// <summary>
/// One full-screen capture window per monitor over a frozen crop of that screen; the crop is where
/// the user drags. Esc / right-click cancels.
/// </summary>
internal sealed partial class ScreenshotOverlay : Window {
    private static readonly SolidColorBrush Blue = OverlayWindow.Rgba(37, 99, 235, 1);
    private static readonly SolidColorBrush Dim = OverlayWindow.Rgba(0, 0, 0, 0.35);
    private const double HandleRadius = 4.0;

    /// <summary>
    /// Bounds of this window's monitor. Render clips the active selection to these bounds, and
    /// PlaceToolbar compares them with PinnedScreen.
    /// </summary>
    private readonly PxRect _screen;
    private readonly ScreenshotSelection _selection;
    private readonly Canvas _canvas = new() { ClipToBounds = true };
    private readonly Path _dim = new() { Fill = Dim };
    private readonly Rectangle _frame = new() { StrokeThickness = 2, StrokeDashArray = [3, 2], IsHitTestVisible = false };
    private readonly Path _handles = new() { Fill = Brushes.White, Stroke = Blue, StrokeThickness = 1.5, IsHitTestVisible = false };
    private readonly Border _badge;
    private readonly TextBlock _badgeText;
    /// <summary>
    /// The toolbar is supplied by the caller and hosted in this canvas. It is visible only while
    /// the selection reports it pinned to this screen.
    /// </summary>
    private readonly FrameworkElement _toolbar;

    public event Action? CancelRequested;

    public ScreenshotOverlay(ScreenCapture capture, PxRect screen, ScreenshotSelection selection, FrameworkElement toolbar) {
        _screen = screen;
        _selection = selection;
        _toolbar = toolbar;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Keeps the window off-screen and tiny until OnSourceInitialized positions it with
        // PlaceAt.
        Left = -32000; Top = -32000; Width = 1; Height = 1;
        _dim.IsHitTestVisible = false;

        _badgeText = new TextBlock { Foreground = Brushes.White, FontSize = 12, FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI") };
        _badge = new Border {
            Background = OverlayWindow.Rgba(0, 0, 0, 0.65),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = _badgeText,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _toolbar.Visibility = Visibility.Collapsed;

        // Stretch.Fill with nearest-neighbour scaling maps the crop onto the window without
        // smoothing when its DIP size differs from its pixel size.
        var background = new Image { Source = capture.Crop(screen), Stretch = Stretch.Fill, IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(background, BitmapScalingMode.NearestNeighbor);

        var root = new Grid();
        root.Children.Add(background);
        // A transparent brush, unlike a null background, makes the whole canvas hit-testable, so
        // clicks over empty areas still reach these handlers.
        _canvas.Background = Brushes.Transparent;
        _canvas.Children.Add(_dim);
        _canvas.Children.Add(_frame);
        _canvas.Children.Add(_handles);
        _canvas.Children.Add(_badge);
        _canvas.Children.Add(_toolbar);
        root.Children.Add(_canvas);
        Content = root;

        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving while a drag leaves
        // the canvas. Positions come from ScreenCapture.CursorPosition rather than the event args,
        // so they share the selection's coordinate space.
        _canvas.MouseLeftButtonDown += (_, e) => {
            _canvas.CaptureMouse();
            _selection.MouseDown(ScreenCapture.CursorPosition());
            e.Handled = true;
        };
        _canvas.MouseMove += (_, e) => {
            var point = ScreenCapture.CursorPosition();
            // This is a drag only while the button is held and this canvas owns capture. Otherwise
            // the move counts as hover.
            if (e.LeftButton == MouseButtonState.Pressed && _canvas.IsMouseCaptured)
                _selection.MouseDrag(point);
            else
                _selection.MouseMove(point);
            UpdateCursor(point);
        };
        _canvas.MouseLeftButtonUp += (_, e) => {
            // Ignores a release whose press did not start on this canvas.
            if (!_canvas.IsMouseCaptured) return;
            _canvas.ReleaseMouseCapture();
            var point = ScreenCapture.CursorPosition();
            _selection.MouseUp(point);
            UpdateCursor(point);
            e.Handled = true;
        };
        MouseRightButtonUp += (_, _) => CancelRequested?.Invoke();
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) CancelRequested?.Invoke(); };
        _selection.Changed += Render;
    }

    protected override void OnSourceInitialized(EventArgs e) {
        base.OnSourceInitialized(e);
        ScreenCapture.PlaceAt(this, _screen);
        // Re-placement after a DPI change is queued on the dispatcher, so it runs after the
        // current DPI handling returns.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(() => ScreenCapture.PlaceAt(this, _screen));
        Loaded += (_, _) => ScreenCapture.PlaceAt(this, _screen);
    }

    /// <summary>
    /// Returns the device-pixel scale from the composition target, or 1×1 before the window has a
    /// presentation source.
    /// </summary>
    private Vector PixelsPerDip() {
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice;
        return m == null ? new Vector(1, 1) : new Vector(m.Value.M11, m.Value.M22);
    }

    public void Render() {
        var windowBounds = new Rect(0, 0, ActualWidth, ActualHeight);
        // With the even-odd rule, the window rectangle plus the selection rectangle leaves the
        // selection as an undimmed hole.
        var dim = new GeometryGroup { FillRule = FillRule.EvenOdd };
        dim.Children.Add(new RectangleGeometry(windowBounds));
        // If there is no active selection, or it lies on another monitor, the intersection is
        // empty and the whole window is dimmed.
        var current = _selection.Active?.Intersect(_screen) ?? default(PxRect);

        if (current.IsEmpty) {
            _dim.Data = dim;
            _badge.Visibility = _handles.Visibility = _frame.Visibility = Visibility.Collapsed;
            _toolbar.Visibility = Visibility.Collapsed;
            return;
        }
        Rect local = ToLocal(current);
        dim.Children.Add(new RectangleGeometry(local));
        _dim.Data = dim;

        _frame.Visibility = Visibility.Visible;
        // Hover outlines are white, and every other style is blue.
        _frame.Stroke = _selection.Style == SelectionStyle.Hover ? Brushes.White : Blue;
        Canvas.SetLeft(_frame, local.X);
        Canvas.SetTop(_frame, local.Y);
        _frame.Width = local.Width;
        _frame.Height = local.Height;

        if (_selection.Style == SelectionStyle.Selected) {
            var handles = new GeometryGroup();
            // A 3×3 grid of corners and edge midpoints, minus the centre, gives eight handles. For
            // example, local (100,50,200×100) skips only (200,100).
            foreach (var x in new[] { local.Left, local.Left + local.Width / 2, local.Right })
            foreach (var y in new[] { local.Top, local.Top + local.Height / 2, local.Bottom }) {
                if (x == local.Left + local.Width / 2 && y == local.Top + local.Height / 2) continue;
                handles.Children.Add(new EllipseGeometry(new Point(x, y), HandleRadius, HandleRadius));
            }
            _handles.Data = handles;
            _handles.Visibility = Visibility.Visible;
        } else {
            _handles.Visibility = Visibility.Collapsed;
        }

        // The size comes from the screen-pixel rectangle, not the local one, so a width of 199.6
        // shows as 200.
        _badgeText.Text = $"{(int)Math.Round(current.Width)} × {(int)Math.Round(current.Height)}";
        _badge.Visibility = Visibility.Visible;
        // The badge must be measured before reading DesiredSize, because it has not been laid out
        // yet.
        _badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double badgeTop = local.Top - _badge.DesiredSize.Height - 6;
        Canvas.SetLeft(_badge, local.Left);
        // The badge sits 6 above the selection. If that would put it above y=4, it moves inside
        // the selection instead: Top 10 with a badge height of 20 gives -16, so it is placed at
        // 16.
        Canvas.SetTop(_badge, badgeTop < 4 ? local.Top + 6 : badgeTop);

        PlaceToolbar(local, windowBounds);
    }

    private void PlaceToolbar(Rect local, Rect bounds) {
        // Only the overlay whose monitor matches PinnedScreen shows the toolbar, so with several
        // monitors it appears once.
        bool show = _selection.ToolbarVisible && _selection.PinnedScreen == _screen;
        _toolbar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        _toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The toolbar's measured size and a margin of 8 go to ToolbarOrigin, along with the
        // selection and the window bounds expressed as PxRect.
        var (x, y) = ScreenshotSelection.ToolbarOrigin(
            new PxRect(local.X, local.Y, local.Width, local.Height),
            new PxRect(0, 0, bounds.Width, bounds.Height),
            _toolbar.DesiredSize.Width, _toolbar.DesiredSize.Height, 8);
        Canvas.SetLeft(_toolbar, x);
        Canvas.SetTop(_toolbar, y);
    }

    private void UpdateCursor(PxPoint p) {
        // Toolbar bounds are passed so CursorAt can tell the toolbar apart from the selection. Any
        // cursor value not mapped here falls back to the crosshair.
        Cursor = _selection.CursorAt(p, ToolbarBounds()) switch {
            SelectionCursor.Arrow => Cursors.Arrow,
            SelectionCursor.Move => Cursors.SizeAll,
            SelectionCursor.ResizeWestEast => Cursors.SizeWE,
            SelectionCursor.ResizeNorthSouth => Cursors.SizeNS,
            SelectionCursor.ResizeNorthWestSouthEast => Cursors.SizeNWSE,
            SelectionCursor.ResizeNorthEastSouthWest => Cursors.SizeNESW,
            _ => Cursors.Cross,
        };
    }

    /// <summary>PNG bytes.</summary>
    internal static byte[] Png(BitmapSource image) {
        // Encodes the image as a single PNG frame into memory and returns the bytes.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
