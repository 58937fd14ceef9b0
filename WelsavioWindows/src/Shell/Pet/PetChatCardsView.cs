/*
 * Builds a vertical stack of clickable cards from a list. Each card passes its id to onOpen when
 * clicked, and to onDismiss through a close button shown on hover. The panel is margined by the
 * shadow insets so the shadows have room, and MeasureHeight reports the height without those
 * insets.
 */
namespace Welsavio.Windows.Shell.Pet;

using System.Collections.Generic;
using System.Windows.Controls;
using Welsavio.Core.Pet;

/// Achieved and failed processes as a stack of linked cards.
///
/// The card's own background carries no colour: its status is the icon at the front of the
/// title.
internal sealed class PetChatCardsView : StackPanel
{
    public PetChatCardsView(
        IReadOnlyList<PetChatCard> cards, System.Action<string> onOpen, System.Action<string> onDismiss)
    {
        // Their visible width is the card's own, not the window's.
        var shadow = PetMetrics.ShadowInsets;
        Margin = new System.Windows.Thickness(shadow.Left, shadow.Top, shadow.Right, shadow.Bottom);
        Width = PetMetrics.CardWidth;
        // Every card after the first gets CardSpacing as its top margin, so n cards have n-1 gaps.
        for (var i = 0; i < cards.Count; i++)
        {
            var card = Card(cards[i], onOpen, onDismiss);
            if (i > 0)
            {
                card.Margin = new System.Windows.Thickness(0, PetMetrics.CardSpacing, 0, 0);
            }

            Children.Add(card);
        }
    }

    /// The height the stack will occupy at the card width, without the shadow buffers.
    public double MeasureHeight()
    {
        // DesiredSize includes the margin, so the insets are subtracted. For example, a desired
        // height of 230.4 with top and bottom insets of 10 and 14 gives Ceiling(206.4) = 207.
        var shadow = PetMetrics.ShadowInsets;
        // The available width is the card width plus both side insets, which matches the panel's
        // width plus its margin. The infinite height lets the stack report its full natural
        // height.
        Measure(new System.Windows.Size(PetMetrics.CardWidth + shadow.Left + shadow.Right,
            double.PositiveInfinity));
        // The shadow buffers are the window's own, not real layout height.
        return System.Math.Ceiling(DesiredSize.Height - shadow.Top - shadow.Bottom);
    }

    /// <summary>
    /// Builds one card as a single-cell Grid whose children overlap: shadow layers first, then the
    /// text column, then the dismiss button, each drawn over the ones before.
    /// </summary>
    private static Grid Card(PetChatCard card, System.Action<string> onOpen, System.Action<string> onDismiss)
    {
        var root = new Grid
        {
            // Card width, not window.
            Width = PetMetrics.CardWidth,
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
        };

        const double radius = PetMetrics.CardCornerRadius;
        // PetStyle.ShadowLayers receives a factory for rounded rectangles with the card's corner
        // radius.
        foreach (var layer in PetStyle.ShadowLayers(() => new System.Windows.Shapes.Rectangle { RadiusX = radius, RadiusY = radius }))
        {
            root.Children.Add(layer);
        }

        // LastChildFill gives the title the width left over after the icon docked at the left. A
        // status with no icon leaves the title the full width.
        var header = new DockPanel { LastChildFill = true };
        if (StatusIcon(card.Status) is { } icon)
        {
            icon.Margin = new System.Windows.Thickness(0, 0, 6, 0);
            DockPanel.SetDock(icon, Dock.Left);
            header.Children.Add(icon);
        }

        header.Children.Add(PetStyle.Lines(card.Title, 14, System.Windows.FontWeights.SemiBold, PetStyle.Ink, 1, 19));
        var text = new StackPanel { Margin = new System.Windows.Thickness(18, 10, 30, 10) };
        text.Children.Add(header);
        // Done cards pass 2 as this argument to PetStyle.Lines, and every other status passes 1.
        var detail = PetStyle.Lines(card.Detail, 13, System.Windows.FontWeights.Normal, PetStyle.Muted52,
            card.Status == PetChatCardStatus.Done ? 2 : 1, 18);
        detail.Margin = new System.Windows.Thickness(0, 2, 0, 0);

        // The Thinking pulse only plays when the system's client-area animation setting is on. It
        // fades opacity from 1 to 0.45 over 0.9 s and back, a 1.8 s cycle repeated forever.
        if (card.Status == PetChatCardStatus.Thinking && System.Windows.SystemParameters.ClientAreaAnimation)
        {
            var breathe = new System.Windows.Media.Animation.DoubleAnimation(
                1, 0.45, System.TimeSpan.FromSeconds(0.9))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut,
                },
            };
            // Only the detail text animates, so the title and icon stay steady.
            detail.BeginAnimation(System.Windows.UIElement.OpacityProperty, breathe);
        }

        text.Children.Add(detail);
        root.Children.Add(text);

        // The button calls onDismiss with this card's id, and the hover handlers below show and
        // hide it.
        var dismiss = PetStyle.DismissButton(() => onDismiss(card.Id), Strings.Dismiss);
        dismiss.Margin = new System.Windows.Thickness(0, 9, 10, 0);
        root.Children.Add(dismiss);

        // Leaving collapses the button rather than hiding it, so it takes no space while hidden.
        root.MouseEnter += (_, _) => { dismiss.Visibility = System.Windows.Visibility.Visible; };
        root.MouseLeave += (_, _) => { dismiss.Visibility = System.Windows.Visibility.Collapsed; };

        root.MouseLeftButtonUp += (_, e) =>
        {
            // The release is marked handled so it does not bubble past the card, and onOpen gets
            // this card's id.
            e.Handled = true;
            onOpen(card.Id);
        };

        return root;
    }

    /// The card's status icon. Colour is never the only carrier: each state also has a shape.
    private static System.Windows.FrameworkElement? StatusIcon(PetChatCardStatus status) => status switch
    {
        PetChatCardStatus.Done => Badge(PetStyle.DoneGreen, "\uE73E"),
        PetChatCardStatus.Failed => BadgeText(PetStyle.FailedRed, "!"),
        PetChatCardStatus.Stalled => new System.Windows.Controls.TextBlock
        {
            Text = "\uE823",
            FontFamily = OverlayWindow.IconFont,
            FontSize = 12,
            Foreground = OverlayWindow.Rgba(0, 0, 0, 0.45),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        },
        _ => null,
    };

    /// <summary>
    /// A 14-unit circle (corner radius 7, half the size) filled with the status brush, holding a
    /// white icon-font glyph centred inside.
    /// </summary>
    private static System.Windows.Controls.Border Badge(
        System.Windows.Media.Brush fill, string glyph) => new()
    {
        Width = 14,
        Height = 14,
        CornerRadius = new System.Windows.CornerRadius(7),
        Background = fill,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Child = new System.Windows.Controls.TextBlock
        {
            Text = glyph,
            FontFamily = OverlayWindow.IconFont,
            FontSize = 8,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// The same circle as Badge, but it holds a text character in PetStyle.Font at size 10, shifted
    /// up by one unit.
    /// </summary>
    private static System.Windows.Controls.Border BadgeText(
        System.Windows.Media.Brush fill, string text) => new()
    {
        Width = 14,
        Height = 14,
        CornerRadius = new System.Windows.CornerRadius(7),
        Background = fill,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Child = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontFamily = PetStyle.Font,
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, -1, 0, 0),
        },
    };
}
