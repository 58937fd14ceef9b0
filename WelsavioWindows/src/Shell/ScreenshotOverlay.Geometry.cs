using System.Windows;
using System.Windows.Controls;
using Welsavio.Core.Screenshot;

namespace Welsavio.Windows.Shell;

/// <summary>Conversions between screen pixels and this overlay's window-local DIPs.</summary>
internal sealed partial class ScreenshotOverlay {
    /// <summary>A screen-pixel rectangle in DIPs relative to this overlay's screen.</summary>
    private Rect ToLocal(PxRect r) {
        // The window covers _screen exactly, so its origin is the screen's top-left pixel.
        var scale = PixelsPerDip();
        return new Rect((r.X - _screen.X) / scale.X, (r.Y - _screen.Y) / scale.Y, r.Width / scale.X, r.Height / scale.Y);
    }

    /// <summary>The toolbar in screen pixels while this overlay shows it, else null.</summary>
    private PxRect? ToolbarBounds() {
        if (_toolbar.Visibility != Visibility.Visible) return null;
        var scale = PixelsPerDip();
        // DesiredSize, since PlaceToolbar has just measured it and it may not be arranged yet.
        var size = _toolbar.DesiredSize;
        return new PxRect(
            _screen.X + Canvas.GetLeft(_toolbar) * scale.X,
            _screen.Y + Canvas.GetTop(_toolbar) * scale.Y,
            size.Width * scale.X,
            size.Height * scale.Y);
    }
}
