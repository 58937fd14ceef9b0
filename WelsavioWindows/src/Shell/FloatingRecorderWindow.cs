using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Welsavio.Windows.Shell;

/// <summary>
/// The floating recording pill, shown while the main window is away and no pet carries the
/// recording: a drag handle, the logo that goes back to the app, a level meter, pause/resume and
/// stop.
/// </summary>
internal sealed class FloatingRecorderWindow : OverlayWindow
{
    private static readonly Size PillSize = new(176, 44);
    private const double EdgeMargin = 16;
    private const double ShadowPad = 12;

    /// <summary>Each meter bar's share of the level, so a louder input raises the middle bars most.</summary>
    private static readonly double[] Profile = [0.55, 1, 0.8, 0.45];
    private static readonly SolidColorBrush Rest = Rgba(0, 0, 0, 0.20);

    private readonly Func<(double Level, bool Paused)> _meter;
    private readonly Strings.PillText _text;
    private readonly Rectangle[] _bars = new Rectangle[4];
    private readonly TextBlock _pauseGlyph;
    private readonly Border _pause;
    private readonly DispatcherTimer _tick;
    private bool _placed;

    public event Action? ReturnToAppRequested;
    public event Action? PauseToggleRequested;
    public event Action? StopRequested;

    public FloatingRecorderWindow(ImageSource? logo, Func<(double Level, bool Paused)> meter, Strings.PillText text)
    {
        _meter = meter;
        _text = text;
        // Larger than the pill by ShadowPad on every side so its drop shadow has room to draw.
        Width = PillSize.Width + 2 * ShadowPad;
        Height = PillSize.Height + 2 * ShadowPad;

        // Drag handle; the transparent background makes its whole strip grab the pill
        var handle = new Border
        {
            Width = 16, Background = Brushes.Transparent, Cursor = Cursors.SizeAll, ToolTip = text.Drag,
            Child = new TextBlock
            {
                Text = "\uE784", FontFamily = IconFont, FontSize = 12, Foreground = Secondary,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        handle.MouseLeftButtonDown += (_, e) => { e.Handled = true; DragMove(); };

        // The logo goes back to the app; without one, a glyph stands in
        var idle = Brushes.Transparent;
        var hover = Rgba(0, 0, 0, 0.06);
        var back = new Border
        {
            Width = 30, Height = 30, Margin = new Thickness(4, 0, 8, 0), Padding = new Thickness(3),
            CornerRadius = new CornerRadius(8), Background = idle, Cursor = Cursors.Hand, ToolTip = text.BackToApp,
            VerticalAlignment = VerticalAlignment.Center,
            Child = logo is null
                ? new TextBlock
                {
                    Text = "\uE8A7", FontFamily = IconFont, FontSize = 14, Foreground = Ink,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                }
                : new Image { Source = logo, Stretch = Stretch.Uniform, Clip = new RectangleGeometry(new Rect(0, 0, 24, 24), 5, 5) },
        };
        back.MouseEnter += (_, _) => back.Background = hover;
        back.MouseLeave += (_, _) => back.Background = idle;
        back.MouseLeftButtonUp += (_, e) => { e.Handled = true; ReturnToAppRequested?.Invoke(); };

        var meterRow = new StackPanel { Orientation = Orientation.Horizontal, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i] = new Rectangle
            {
                Width = 3, Height = 4, RadiusX = 1.5, RadiusY = 1.5,
                Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            meterRow.Children.Add(_bars[i]);
        }

        _pauseGlyph = new TextBlock
        {
            FontFamily = IconFont, FontSize = 10, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _pause = Disc(Rgba(56, 56, 56), _pauseGlyph, () => PauseToggleRequested?.Invoke());
        var stop = Disc(
            Rgba(239, 68, 68),
            new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(2), Background = Brushes.White },
            () => StopRequested?.Invoke());
        stop.ToolTip = text.Stop;
        stop.Margin = new Thickness(6, 0, 0, 0);

        // Dock order: the two discs take the right end, the rest stacks from the left.
        var row = new DockPanel { Margin = new Thickness(8, 0, 8, 0), LastChildFill = false };
        DockPanel.SetDock(stop, Dock.Right);
        DockPanel.SetDock(_pause, Dock.Right);
        row.Children.Add(stop);
        row.Children.Add(_pause);
        row.Children.Add(handle);
        row.Children.Add(back);
        row.Children.Add(meterRow);

        Content = new Border
        {
            Width = PillSize.Width, Height = PillSize.Height, Margin = new Thickness(ShadowPad),
            CornerRadius = new CornerRadius(PillSize.Height / 2),
            Background = Rgba(247, 249, 250),
            BorderBrush = Hairline,
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = ShadowPad, ShadowDepth = 2, Direction = 270, Opacity = 0.14,
            },
            Child = row,
        };

        // About 30 frames a second drive the meter while the pill is up.
        _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _tick.Tick += (_, _) => Animate();
        Closed += (_, _) => _tick.Stop();
    }

    /// <summary>The app logo from the shell's resources, or null when it is not bundled.</summary>
    public static ImageSource? LoadLogo()
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/Assets/logo.png");
            // OnLoad decodes now, so a missing resource surfaces in this try.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException)
        {
            Platform.Log.Warn($"recorder pill: logo unavailable ({e.Message})");
            return null;
        }
    }

    /// <summary>Shows the pill; the first time at the top centre of the main window's screen,
    /// afterwards wherever the user left it.</summary>
    public void Present(Window main)
    {
        if (!_placed)
        {
            var area = WorkAreaOf(main);
            Left = area.Left + (area.Width - Width) / 2;
            // Subtracting ShadowPad puts the visible pill, not the padded window, EdgeMargin down.
            Top = area.Top + EdgeMargin - ShadowPad;
            _placed = true;
        }

        // Animate first so the glyph and meter are right on the first frame.
        Animate();
        _tick.Start();
        if (!IsVisible) Show();
    }

    /// <summary>Stops the meter and hides the pill.</summary>
    public void Retract()
    {
        _tick.Stop();
        if (IsVisible) Hide();
    }

    private void Animate()
    {
        var (level, paused) = _meter();
        _pauseGlyph.Text = paused ? "\uE768" : "\uE769";
        _pause.ToolTip = paused ? _text.Resume : _text.Pause;
        // Paused, the bars rest flat and grey; level is capped at 1 so a bar stays within 22.
        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i].Height = paused ? 4 : 4 + Profile[i] * Math.Min(1, level) * 18;
            _bars[i].Fill = paused ? Rest : BrandGreen;
        }
    }

    private static Border Disc(Brush fill, UIElement child, Action onClick)
    {
        var disc = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = fill, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Child = child,
        };
        disc.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return disc;
    }
}
