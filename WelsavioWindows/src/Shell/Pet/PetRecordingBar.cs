/*
 * Shows a live recording as a pill with a four-bar level meter, a running clock, and pause and
 * stop discs. While the bar is loaded, a render-priority timer calls Animate about every 33 ms.
 * Each call polls the status delegate and rewrites the clock, pause glyph, pause tooltip and meter
 * bars, so the bar keeps no recording state of its own. Animate also runs in the constructor and
 * on Loaded, so the bar shows current values before the first tick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using Welsavio.Core.Pet;

using Strings = Welsavio.Windows.Strings;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>The pill for a recording already in progress — a level meter, a count-up clock, pause,
/// stop — served off the recorder's own status.</summary>
internal sealed class PetRecordingBar : Border
{
  /// <summary>
  /// Polled on every frame: elapsed seconds, paused flag, and level.
  /// </summary>
  private readonly Func<(Double Elapsed, Boolean Paused, Double Level)> _status;
  private readonly TextBlock _clock;
  private readonly TextBlock _pauseGlyph;
  private readonly Border _pause;
  private readonly DispatcherTimer _animate;
  /// <summary>
  /// Holds the localised tooltips; pause and resume are swapped on every frame, while stop is set
  /// once.
  /// </summary>
  private readonly Strings.PillText _text;
  /// <summary>
  /// The four meter bars, resized in place each frame.
  /// </summary>
  private readonly Rectangle[] _bars = new Rectangle[4];

  public PetRecordingBar(
    Func<(Double Elapsed, Boolean Paused, Double Level)> status,
    Action onTogglePause,
    Action onStop,
    Strings.PillText text)
  {
    _status = status;
    _text = text;
    Width = PetMetrics.RecordingBarWidth;
    Height = PetMetrics.RecordingBarHeight;
    CornerRadius = new CornerRadius(18);
    Background = OverlayWindow.Rgba(247, 249, 250, 1);
    BorderBrush = OverlayWindow.Hairline;
    BorderThickness = new Thickness(1);

    // A width of 22 fits four 2.5-wide bars with three 4-unit gaps exactly, and a height of 26
    // fits the tallest bar, 4 plus 22.
    var meter = new StackPanel { Orientation = Orientation.Horizontal, Width = 22, Height = 26, VerticalAlignment = VerticalAlignment.Center };
    for (var i = 0; i < _bars.Length; i++)
    {
      _bars[i] = new Rectangle
      {
        Width = 2.5,
        Height = 4,
        RadiusX = 1.25,
        RadiusY = 1.25,
        Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
      };
      meter.Children.Add(_bars[i]);
    }

    _clock = new TextBlock
    {
      FontFamily = PetStyle.Font,
      FontSize = 13,
      FontWeight = FontWeights.SemiBold,
      Margin = new Thickness(8, 0, 0, 0),
      VerticalAlignment = VerticalAlignment.Center
    };
    // Tabular digits keep every digit the same width, so the clock does not shift as it counts.
    Typography.SetNumeralAlignment(_clock, FontNumeralAlignment.Tabular);

    _pauseGlyph = new TextBlock
    {
      FontFamily = OverlayWindow.IconFont,
      FontSize = 9,
      Foreground = Brushes.White,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    _pause = Disc(OverlayWindow.Rgba(56, 56, 56, 1), _pauseGlyph, onTogglePause);
    var stop = Disc(
      OverlayWindow.Rgba(239, 68, 68, 1),
      new Border { Width = 7.7, Height = 7.7, CornerRadius = new CornerRadius(2), Background = Brushes.White },
      onStop);
    // Stop's tooltip is fixed; the pause disc's tooltip follows the paused state in Animate.
    stop.ToolTip = text.Stop;
    stop.Margin = new Thickness(6, 0, 0, 0);

    var control = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    control.Children.Add(_pause);
    control.Children.Add(stop);

    // With LastChildFill off, the controls dock to the right instead of stretching across the
    // remaining space.
    var row = new DockPanel { Margin = new Thickness(12, 0, 7, 0), LastChildFill = false };
    DockPanel.SetDock(meter, Dock.Left);
    DockPanel.SetDock(_clock, Dock.Left);
    DockPanel.SetDock(control, Dock.Right);
    row.Children.Add(meter);
    row.Children.Add(_clock);
    row.Children.Add(control);
    Child = row;

    _animate = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    _animate.Tick += (_, _) => Animate();
    Loaded += (_, _) => { Animate(); _animate.Start(); };
    Unloaded += (_, _) => _animate.Stop();
    // Sets the first frame before the control is ever loaded.
    Animate();
  }

  private void Animate()
  {
    var (elapsed, paused, level) = _status();
    _clock.Text = Clock(elapsed);
    _clock.Foreground = paused ? OverlayWindow.Secondary : OverlayWindow.Ink;
    _pauseGlyph.Text = paused ? "\uE768" : "\uE769";
    _pause.ToolTip = paused ? _text.Resume : _text.Pause;

    // Bars move only while not paused and above a small level floor; otherwise they rest 4 high in
    // a faint grey.
    var weaving = !paused && level > 0.08;
    // Milliseconds since system start, converted to seconds, serve as the shared animation clock.
    var phase = Environment.TickCount64 / 1000.0;
    for (var i = 0; i < _bars.Length; i++)
    {
      // A sine at 9 radians per second, offset by 1.1 per bar, mapped from -1..1 into 0..1.
      var wobble = (Math.Sin(phase * 9 + i * 1.1) + 1) / 2;
      // Level is capped at 1, so the tallest bar is 26; level 0.5 with a wobble of 1 gives 4 + 11
      // = 15.
      _bars[i].Height = weaving ? 4 + wobble * Math.Min(1, level) * 22 : 4;
      _bars[i].Fill = weaving ? OverlayWindow.BrandGreen : OverlayWindow.Rgba(0, 0, 0, 0.20);
    }
  }

  /// <summary>The recording clock: <c>m:ss</c>, gaining an hour past an hour.</summary>
  internal static String Clock(Double elapsed)
  {
    // Truncates to whole seconds and treats negative values as zero.
    var total = Math.Max(0, (Int32)elapsed);
    var hours = total / 3600;
    var minutes = total / 60 % 60;
    var seconds = total % 60;
    // 65.7 gives 1:05 and 3725 gives 1:02:05; minutes are zero-padded only when hours are shown.
    return hours > 0 ? $"{hours}:{minutes:00}:{seconds:00}" : $"{minutes}:{seconds:00}";
  }

  /// <summary>
  /// A 22-unit circle, since the corner radius is half the size, that runs its action on
  /// left-button release and marks the event handled.
  /// </summary>
  private static Border Disc(Brush fill, UIElement child, Action onClick)
  {
    var disc = new Border
    {
      Width = 22,
      Height = 22,
      CornerRadius = new CornerRadius(11),
      Background = fill,
      Cursor = Cursors.Hand,
      Child = child
    };
    disc.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
    return disc;
  }
}
