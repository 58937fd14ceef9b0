/*
 * Renders one pet message as a floating card. A canvas of shadow paths and a white fill sits under
 * a column of text, an optional action capsule and an optional countdown bar, with a dismiss
 * button layered on top. Size changes and SetTail calls rebuild the card's outline through Redraw,
 * and one frozen geometry is shared by the fill and every shadow layer. When the message has an
 * AutoDismiss window, a render-priority timer runs between Loaded and Unloaded and resizes the bar
 * from the message's timing. Before layout, Redraw falls back to the height from MeasureHeight.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using Welsavio.Core.Meetings;
using Welsavio.Core.Pet;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>The bubble's resting face: a 273-pt floating card with rounded corners, layered
/// shadows and a notch that points at the pet.</summary>
internal sealed class PetBubbleView : Grid
{
  /// <summary>
  /// Side Right puts the notch on the card's left edge, and side Left puts it on the right edge.
  /// </summary>
  private readonly PetBubbleSide _side;
  /// <summary>
  /// Holds the shadows first and the fill last, so the fill paints over them; hit testing is off so
  /// the drawn outline never takes pointer input.
  /// </summary>
  private readonly Canvas _shapes = new() { IsHitTestVisible = false };
  private readonly Path _fill = new() { Fill = Brushes.White };
  /// <summary>
  /// Each layer receives the same outline geometry as the fill in Redraw.
  /// </summary>
  private readonly Path[] _shadows;
  /// <summary>
  /// Both stay null unless the message has an AutoDismiss window; Advance checks for that before
  /// touching them.
  /// </summary>
  private readonly Border? _progress;
  private readonly Border? _progressTrack;
  private readonly DispatcherTimer? _tick;
  private readonly PetBubbleMessage _message;
  /// <summary>
  /// Notch tip position in the card's vertical coordinates, used until SetTail supplies one.
  /// </summary>
  private double _tailY = 30;

  /// <summary>Builds the card: kicker, title and detail, an optional action and countdown bar,
  /// and a dismiss button revealed on hover.</summary>
  public PetBubbleView(PetBubbleMessage message, PetBubbleSide side, string dismissTooltip)
  {
    _message = message;
    _side = side;
    // Matches the width passed to Measure and Outline, so the outline and the measured height fit
    // the content.
    Width = PetMetrics.BubbleWidth;

    // This flag drives the extra margins that keep content clear of the notch.
    var tailOnLeft = side == PetBubbleSide.Right;
    // One Path per shadow layer from the shared style, created without geometry; Redraw gives them
    // their Data.
    _shadows = PetStyle.ShadowLayers(() => new Path { })
      .Cast<Path>()
      .ToArray()!;
    foreach (var shadow in _shadows) _shapes.Children.Add(shadow);
    _shapes.Children.Add(_fill);
    Children.Add(_shapes);

    var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
    var kicker = new StackPanel { Orientation = Orientation.Horizontal };
    // The icon is clipped to a 14×14 rounded square and is only added when the message carries
    // one.
    if (message.KickerIcon is { } icon)
      kicker.Children.Add(new Image
      {
        Source = icon,
        Width = 14,
        Height = 14,
        Margin = new Thickness(0, 0, 5, 0),
        Clip = new RectangleGeometry(new Rect(0, 0, 14, 14), 3.5, 3.5),
        VerticalAlignment = VerticalAlignment.Center
      });
    kicker.Children.Add(PetStyle.Lines(message.Kicker, 12, FontWeights.Medium, PetStyle.Muted50, 1, 16));
    text.Children.Add(kicker);

    var title = PetStyle.Lines(message.Title, 14, FontWeights.SemiBold, PetStyle.Ink, 2, 19);
    title.Margin = new Thickness(0, 3, 0, 0);
    text.Children.Add(title);
    // The detail line only appears when the text is non-null and non-empty.
    if (message.Detail is { Length: > 0 } detail)
    {
      var line = PetStyle.Lines(detail, 13, FontWeights.Normal, PetStyle.Muted52, 1, 18);
      line.Margin = new Thickness(0, 3, 0, 0);
      text.Children.Add(line);
    }

    // The tail width is added on the notch side so text never runs under the notch; with the notch
    // on the left, the left margin is 18 plus the tail width and the right margin is 14.
    var column = new StackPanel { Margin = new Thickness(18 + (tailOnLeft ? PetMetrics.BubbleTailWidth : 0), 14, 14 + (tailOnLeft ? 0 : PetMetrics.BubbleTailWidth), 14) };
    column.Children.Add(text);
    if (message.Action is { } action)
    {
      var actionButton = ActionButton(action);
      actionButton.Margin = new Thickness(0, 11, 0, 0);
      column.Children.Add(actionButton);
    }
    if (message.AutoDismiss is not null)
    {
      // The decaying bar: how long the bubble has before it fades on its own.
      _progress = new Border
      {
        Background = OverlayWindow.BrandGreen,
        CornerRadius = new CornerRadius(1.25),
        HorizontalAlignment = HorizontalAlignment.Left,
        Width = 0
      };
      _progressTrack = new Border
      {
        Height = 2.5,
        Margin = new Thickness(0, 11, 0, 0),
        CornerRadius = new CornerRadius(1.25),
        Background = OverlayWindow.Rgba(0, 0, 0, 0.05)
      };
      // The bar is the track's child, so Advance sizes it as a share of the track's ActualWidth.
      _progressTrack.Child = _progress;
      column.Children.Add(_progressTrack);
      // A 33 ms interval is roughly 30 updates a second, at render priority.
      _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
      _tick.Tick += (_, _) => Advance();
      // Advance runs once on Loaded so the bar reflects elapsed time before the first tick, and
      // the timer stops on Unloaded so a removed card stops updating.
      Loaded += (_, _) => { Advance(); _tick.Start(); };
      Unloaded += (_, _) => _tick.Stop();
    }
    Children.Add(column);

    // Dismiss floats over the top corner of the card, shown while the pointer is over the bubble.
    var dismiss = PetStyle.DismissButton(message.OnDismiss, dismissTooltip);
    // When the notch is on the right, the right margin includes the tail width, keeping the button
    // on the body rather than over the notch.
    dismiss.Margin = new Thickness(0, 10, 10 + (tailOnLeft ? 0 : PetMetrics.BubbleTailWidth), 0);
    Children.Add(dismiss);

    // A transparent background, unlike a null one, makes the whole grid hit-testable, so
    // MouseEnter and MouseLeave fire anywhere over the card.
    Background = Brushes.Transparent;
    MouseEnter += (_, _) => dismiss.Visibility = Visibility.Visible;
    MouseLeave += (_, _) => dismiss.Visibility = Visibility.Collapsed;

    // Every new size, including the first layout, redraws the outline to the new height.
    SizeChanged += (_, _) => Redraw();
  }

  /// <summary>The resting height, measured at the fixed width.</summary>
  public double MeasureHeight()
  {
    // An infinite height lets the content decide, at the same fixed width used for layout.
    Measure(new Size(PetMetrics.BubbleWidth, double.PositiveInfinity));
    // Rounded up so the reported height is never below the desired one; 87.2 becomes 88.
    return Math.Ceiling(DesiredSize.Height);
  }

  /// <summary>Reposition the notch's tip so it tracks the pet.</summary>
  public void SetTail(double tailY)
  {
    // Stored so later size changes keep the same tip, then redrawn at once.
    _tailY = tailY;
    Redraw();
  }

  private void Advance()
  {
    // Does nothing for cards without a countdown.
    if (_progress is null || _progressTrack is null || _message.AutoDismiss is not { } window) return;
    var fraction = PromptTiming.Progress(_message.ShownAt, DateTimeOffset.UtcNow, window, _message.ProgressEndsAt);
    // Before layout ActualWidth is 0, so the bar stays empty; a 240-wide track and a fraction of
    // 0.25 give a bar 60 wide.
    _progress.Width = _progressTrack.ActualWidth * fraction;
  }

  private void Redraw()
  {
    // Before the first layout pass ActualHeight is 0, so the measured height is used instead; with
    // neither height there is nothing to draw.
    var height = ActualHeight > 0 ? ActualHeight : DesiredSize.Height;
    if (height <= 0) return;
    // Side Left means the notch goes on the right edge, mirroring the constructor's tailOnLeft.
    var data = Outline(PetMetrics.BubbleWidth, height, _side == PetBubbleSide.Left, _tailY);
    _fill.Data = data;
    foreach (var shadow in _shadows) shadow.Data = data;
  }

  /// <summary>The silhouette: a rounded rectangle with a notch on the tail side, its tip at
  /// <paramref name="tailY"/>.</summary>
  private static Geometry Outline(double width, double height, bool tailOnRight, double tailY)
  {
    const double inset = PetMetrics.BubbleCornerRadius;
    // The body leaves a strip of tail width on the notch side. With width 273 and tail width 10, a
    // right notch gives a body from 0 to 263 with the tip at 273, and a left notch gives a body
    // from 10 to 273 with the tip at 0.
    var bodyLeft = tailOnRight ? 0.0 : PetMetrics.BubbleTailWidth;
    var right = bodyLeft + width - PetMetrics.BubbleTailWidth;
    var notch = PetMetrics.ClampTail(tailY, height);
    const double half = PetMetrics.BubbleTailHalfHeight;
    var corner = new Size(inset, inset);

    // Traced clockwise from just right of the top-left corner: top edge, top-right arc, right
    // side, bottom-right arc, bottom edge, bottom-left arc, left side, and back through the
    // top-left arc.
    var geometry = new StreamGeometry();
    using (var context = geometry.Open())
    {
      context.BeginFigure(new Point(bodyLeft + inset, 0), isFilled: true, isClosed: true);
      context.LineTo(new Point(right - inset, 0), true, true);
      context.ArcTo(new Point(right, inset), corner, 0, false, SweepDirection.Clockwise, true, true);
      if (tailOnRight)
      {
        // The notch is a triangle whose base sits on the body edge, one half-height above and
        // below the tip.
        context.LineTo(new Point(right, notch - half), true, true);
        context.LineTo(new Point(width, notch), true, true);        // the tip sits past the body, at the pet
        context.LineTo(new Point(right, notch + half), true, true);
      }
      context.LineTo(new Point(right, height - inset), true, true);
      context.ArcTo(new Point(right - inset, height), corner, 0, false, SweepDirection.Clockwise, true, true);
      context.LineTo(new Point(bodyLeft + inset, height), true, true);
      context.ArcTo(new Point(bodyLeft, height - inset), corner, 0, false, SweepDirection.Clockwise, true, true);
      if (!tailOnRight)
      {
        // On the left side the path runs upward, so the lower base point comes first.
        context.LineTo(new Point(bodyLeft, notch + half), true, true);
        context.LineTo(new Point(0, notch), true, true);            // the tip sits past the body, at the pet
        context.LineTo(new Point(bodyLeft, notch - half), true, true);
      }
      context.LineTo(new Point(bodyLeft, inset), true, true);
      context.ArcTo(new Point(bodyLeft + inset, 0), corner, 0, false, SweepDirection.Clockwise, true, true);
    }
    // Freezing makes the geometry read-only, which lets one instance back several Paths.
    geometry.Freeze();
    return geometry;
  }

  /// <summary>The action trace — a dark capsule: a leading glyph, the title, hand cursor, hover
  /// darkening.</summary>
  private static Border ActionButton(PetBubbleAction action)
  {
    var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    // Record shows a red dot; any other glyph is an icon-font character, with Video choosing one
    // character and everything else the other.
    if (action.Glyph == PetBubbleGlyph.Record)
      content.Children.Add(new Ellipse
      {
        Width = 8,
        Height = 8,
        Fill = PetStyle.RecordRed,
        VerticalAlignment = VerticalAlignment.Center
      });
    else
      content.Children.Add(new TextBlock
      {
        Text = action.Glyph == PetBubbleGlyph.Video ? "\uE714" : "\uE8A7",
        FontFamily = OverlayWindow.IconFont,
        FontSize = 11,
        Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center
      });
    content.Children.Add(new TextBlock
    {
      Text = action.Title,
      FontFamily = PetStyle.Font,
      FontSize = 13,
      FontWeight = FontWeights.SemiBold,
      Foreground = Brushes.White,
      Margin = new Thickness(6, 0, 0, 0),
      VerticalAlignment = VerticalAlignment.Center
    });

    var idle = OverlayWindow.Rgba(23, 23, 23, 1);
    var hover = OverlayWindow.Rgba(56, 56, 56, 1);
    var button = new Border
    {
      Height = 30,
      Padding = new Thickness(14, 0, 14, 0),
      CornerRadius = new CornerRadius(15),
      Background = idle,
      Cursor = Cursors.Hand,
      HorizontalAlignment = HorizontalAlignment.Left,
      Child = content
    };
    button.MouseEnter += (_, _) => button.Background = hover;
    button.MouseLeave += (_, _) => button.Background = idle;
    // Marking the event handled stops it bubbling to the card and its ancestors before the action
    // runs.
    button.MouseLeftButtonUp += (_, e) => { e.Handled = true; action.Run(); };
    return button;
  }
}
