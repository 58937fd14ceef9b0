/*
 * Builds the capsule of capture buttons shown around the pet. Compose and dictate buttons are
 * always added; a divider and a record button follow when showsRecord is set, and a divider and a
 * collapse-or-expand toggle follow when cardsShown has a value. QuickBarSize is given the same two
 * conditions the buttons depend on. The outer grid is larger than the body by the shadow insets,
 * leaving the shadow layers room to spread. Each button runs its callback on left-button release
 * and marks the click handled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Welsavio.Core.Pet;

using Strings = Welsavio.Windows.Strings;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>The hover decoration around the pet — the resting pill of capture actions.</summary>
internal sealed class PetQuickBar : Grid
{
  public PetQuickBar(
    Boolean showsRecord,
    Boolean? cardsShown,
    Action onCompose,
    Action onVoice,
    Action onRecord,
    Action onToggleCards)
  {
    // Only the toggle's presence affects the size, not its state, so only whether cardsShown is
    // null is passed.
    var (width, height) = PetMetrics.QuickBarSize(showsRecord, cardsShown is not null);
    var inset = PetMetrics.ShadowInsets;
    // A body 200 wide with left and right insets of 12 gives an outer width of 224.
    Width = width + inset.Left + inset.Right;
    Height = height + inset.Top + inset.Bottom;

    var body = new Grid
    {
      Width = width,
      Height = height,
      Margin = new Thickness(inset.Left, inset.Top, inset.Right, inset.Bottom)
    };
    // A radius of half the height turns each shadow rectangle into a capsule matching the body.
    foreach (var layer in PetStyle.ShadowLayers(() => new Rectangle { RadiusX = height / 2, RadiusY = height / 2 }))
      body.Children.Add(layer);

    var buttons = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Margin = new Thickness(PetMetrics.QuickBarInset, 0, PetMetrics.QuickBarInset, 0),
      VerticalAlignment = VerticalAlignment.Center
    };
    buttons.Children.Add(Button(Glyph("\uE70F", 15), PetMetrics.IconButtonWidth, Strings.PetNewChat, onCompose));
    buttons.Children.Add(Button(Glyph("\uE720", 15), PetMetrics.IconButtonWidth, Strings.PetDictate, onVoice));
    if (showsRecord)
    {
      buttons.Children.Add(Divider());
      var inner = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
      };
      inner.Children.Add(new Ellipse
      {
        Width = 8,
        Height = 8,
        Fill = PetStyle.QuickRecordRed,
        VerticalAlignment = VerticalAlignment.Center
      });
      inner.Children.Add(new TextBlock
      {
        Text = Strings.PetRecordShort,
        FontFamily = PetStyle.Font,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = PetStyle.Ink,
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
      });
      buttons.Children.Add(Button(inner, PetMetrics.RecordButtonWidth, Strings.PetRecordMeeting, onRecord));
    }
    // A null cardsShown leaves out the toggle; true shows the collapse glyph and label, false the
    // expand ones.
    if (cardsShown is { } shown)
    {
      buttons.Children.Add(Divider());
      buttons.Children.Add(Button(
        Glyph(shown ? "\uE70D" : "\uE70E", 12),
        PetMetrics.IconButtonWidth,
        shown ? Strings.PetCollapse : Strings.PetExpand,
        onToggleCards));
    }
    body.Children.Add(buttons);
    Children.Add(body);
  }

  private static TextBlock Glyph(String glyph, Double size) =>
    new()
    {
      Text = glyph,
      FontFamily = OverlayWindow.IconFont,
      FontSize = size,
      Foreground = PetStyle.Ink,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };

  private static Border Divider() =>
    new()
    {
      Width = 1,
      Height = 18,
      Background = OverlayWindow.Rgba(0, 0, 0, 0.09),
      Margin = new Thickness(PetMetrics.DividerGap, 0, PetMetrics.DividerGap, 0),
      VerticalAlignment = VerticalAlignment.Center
    };

  /// <summary>A capsule button with the quick bar's clear plate on hover.</summary>
  private static Border Button(UIElement label, Double width, String help, Action onClick)
  {
    // Transparent rather than null keeps the whole capsule hit-testable for hover and clicks.
    var idle = Brushes.Transparent;
    var hover = OverlayWindow.Rgba(0, 0, 0, 0.055);
    var button = new Border
    {
      Width = width,
      Height = PetMetrics.ButtonHeight,
      CornerRadius = new CornerRadius(15),
      Background = idle,
      Cursor = Cursors.Hand,
      ToolTip = help,
      Child = label
    };
    // The help text doubles as the accessible name, so screen readers announce the same words as
    // the tooltip.
    AutomationProperties.SetName(button, help);
    button.MouseEnter += (_, _) => button.Background = hover;
    button.MouseLeave += (_, _) => button.Background = idle;
    // Marking it handled stops the release from bubbling to parent elements.
    button.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
    return button;
  }
}
