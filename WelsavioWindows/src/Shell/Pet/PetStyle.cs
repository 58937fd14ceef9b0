using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>The pet surfaces' shared look: type, colours, the layered card shadow, clamped text
/// and the hover dismiss button.</summary>
internal static class PetStyle
{
    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI");

    public static readonly Brush Ink = OverlayWindow.Rgba(23, 23, 23);
    public static readonly Brush Muted50 = OverlayWindow.Rgba(0, 0, 0, 0.50);
    public static readonly Brush Muted52 = OverlayWindow.Rgba(0, 0, 0, 0.52);
    public static readonly Brush RecordRed = OverlayWindow.Rgba(255, 59, 48);
    public static readonly Brush QuickRecordRed = OverlayWindow.Rgba(239, 68, 68);
    public static readonly Brush DoneGreen = OverlayWindow.Rgba(52, 199, 89);
    public static readonly Brush FailedRed = OverlayWindow.Rgba(229, 72, 77);

    /// <summary>
    /// The card surface as two white layers, each from one <paramref name="make"/> call: a wide
    /// soft shadow under a tight contact one. The ShadowInsets leave room for the wide one.
    /// </summary>
    public static IEnumerable<Shape> ShadowLayers(Func<Shape> make)
    {
        var wide = make();
        wide.Fill = Brushes.White;
        wide.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = 0.12 };
        var tight = make();
        tight.Fill = Brushes.White;
        tight.Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0.5, Direction = 270, Opacity = 0.10 };
        // Built once, so enumerating twice does not make new shapes.
        return [wide, tight];
    }

    /// <summary>Text wrapped to at most <paramref name="maxLines"/> lines of a fixed height, the
    /// last trimmed with an ellipsis.</summary>
    public static TextBlock Lines(string text, double size, FontWeight weight, Brush brush, int maxLines, double lineHeight) =>
        new()
        {
            Text = text,
            FontFamily = Font,
            FontSize = size,
            FontWeight = weight,
            Foreground = brush,
            // A single line does not wrap, so a long one trims instead of breaking.
            TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = lineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            MaxHeight = maxLines * lineHeight,
        };

    /// <summary>A small round close button for a card's top-right corner, collapsed until the
    /// card shows it on hover.</summary>
    public static FrameworkElement DismissButton(Action onClick, string tooltip)
    {
        var idle = OverlayWindow.Rgba(0, 0, 0, 0.05);
        var hover = OverlayWindow.Rgba(0, 0, 0, 0.10);
        var button = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Background = idle,
            Cursor = Cursors.Hand,
            ToolTip = tooltip,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = new TextBlock
            {
                Text = "\uE711",
                FontFamily = OverlayWindow.IconFont,
                FontSize = 8,
                Foreground = Muted52,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        button.MouseEnter += (_, _) => button.Background = hover;
        button.MouseLeave += (_, _) => button.Background = idle;
        // Handled so the click does not also open the card underneath.
        button.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return button;
    }
}
