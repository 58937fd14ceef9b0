/*
 * Builds a fixed-size meeting toast window in code and fills it from a ToastContent each time
 * Present is called. Present swaps icon, text and action visuals, positions the window by slot,
 * draws the progress bar once and starts a 100ms timer that keeps redrawing it through Advance.
 * The timer runs until Retract or the dismiss button stops it. Clicks on the action and dismiss
 * buttons surface only as the ActionClicked and Dismissed events; dismissing does not hide the
 * window, which is left to whoever handles Dismissed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Welsavio.Core.Meetings;

namespace Welsavio.Windows.Shell;

/// <summary>
/// Top-right meeting toast: an icon, title and subtitle, an action button
/// and a dismiss button, with a bar along the bottom edge that fills toward
/// the toast's timeout.
/// </summary>
internal sealed class ToastWindow : OverlayWindow
{
    /// <summary>
    /// The visible card's size; the window adds ShadowPad on every side, so it is 384 by 86.
    /// </summary>
    public static readonly Size CardSize = new(360, 62);
    private const double EdgeMargin = 16;
    /// <summary>
    /// Room around the card for its drop shadow; the card's Margin uses it and Present subtracts it
    /// back when placing the window.
    /// </summary>
    private const double ShadowPad = 12;

    private readonly Image _icon;
    private readonly Border _glyphTile;
    private readonly TextBlock _glyph;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly Image _actionIcon;
    private readonly TextBlock _actionGlyph;
    private readonly TextBlock _actionLabel;
    private readonly Border _progress;

    private readonly System.Windows.Threading.DispatcherTimer _tick;
    /// <summary>
    /// Content from the latest Present; null until then, which makes Advance do nothing.
    /// </summary>
    private ToastContent? _content;

    public event Action ActionClicked;
    public event Action Dismissed;

    public ToastWindow(string dismissTooltip)
    {
        Width = CardSize.Width + 2 * ShadowPad;
        Height = CardSize.Height + 2 * ShadowPad;

        // The content's icon, over a brand-green glyph tile that shows
        // when there is no icon
        _icon = new Image { Width = 30, Height = 30, Stretch = Stretch.UniformToFill };
        _glyphTile = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(7),
            Background = Rgba(51, 199, 97, 0.12),
            Child = _glyph = new TextBlock
            {
                FontFamily = IconFont, FontSize = 15,
                Foreground = BrandGreen,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The glyph tile goes in first so the icon, when visible, covers it; the 7px clip matches
        // the tile's corner radius so a square image gets the same rounded corners.
        var icons = new Grid { Width = 30, Height = 30, Clip = new RectangleGeometry(new Rect(0, 0, 30, 30), 7, 7) };
        icons.Children.Add(_glyphTile);
        icons.Children.Add(_icon);
        _title = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _subtitle = new TextBlock
        {
            FontSize = 11, Foreground = Secondary,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(ShadowPad, 0, ShadowPad, 0) };
        text.Children.Add(_title);
        text.Children.Add(_subtitle);

        // Action button: an icon or a glyph, 6pt before the label
        _actionIcon = new Image { Width = 15, Height = 15, Margin = new Thickness(0, 0, 6, 0) };
        _actionGlyph = new TextBlock
        {
            FontFamily = IconFont, FontSize = 12, Foreground = BrandGreen,
            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        _actionLabel = new TextBlock
        {
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actionRow.Children.Add(_actionIcon);
        actionRow.Children.Add(_actionGlyph);
        actionRow.Children.Add(_actionLabel);
        var action = new Border
        {
            Height = 30, Padding = new Thickness(ShadowPad, 0, ShadowPad, 0),
            CornerRadius = new CornerRadius(9),
            Background = Brushes.White,
            BorderBrush = Rgba(0, 0, 0, 0.06),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.1 },
            Child = actionRow,
        };
        // Fires on button release over the pill, so a press that ends elsewhere does nothing.
        action.MouseLeftButtonUp += (_, _) => ActionClicked?.Invoke();

        // Dismiss button; the card body itself does not dismiss
        var dismiss = new Border
        {
            Width = 26, Height = 26, Margin = new Thickness(8, 0, 0, 0),
            CornerRadius = new CornerRadius(13),
            Background = Rgba(0, 0, 0, 0.05),
            Cursor = Cursors.Hand,
            ToolTip = dismissTooltip,
            Child = new TextBlock
            {
                Text = "\uE711", FontFamily = IconFont, FontSize = 10,
                Foreground = Secondary,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        dismiss.MouseLeftButtonUp += (_, _) => Dismiss();

        // Docking follows insertion order: icons take the left, dismiss the far right, the action
        // sits just left of it, and the text, added last, fills whatever width remains and trims
        // with an ellipsis.
        var row = new DockPanel { Margin = new Thickness(EdgeMargin, 0, EdgeMargin, 0), LastChildFill = true };
        DockPanel.SetDock(icons, Dock.Left);
        DockPanel.SetDock(dismiss, Dock.Right);
        DockPanel.SetDock(action, Dock.Right);
        row.Children.Add(icons);
        row.Children.Add(dismiss);
        row.Children.Add(action);
        row.Children.Add(text);

        // Progress bar on the card's bottom edge: a faint 2.5px track with a
        // brand-green fill that grows toward the timeout
        _progress = new Border { Background = BrandGreen, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        var track = new Grid { Height = 2.5, VerticalAlignment = VerticalAlignment.Bottom, Background = Rgba(0, 0, 0, 0.05) };
        track.Children.Add(_progress);

        // The clip is 2px smaller than the card to sit inside its 1px border, with radius 13
        // against the card's 14, so the row and the progress fill never paint over the outline or
        // past the rounded corners.
        var clip = new Grid
        {
            Clip = new RectangleGeometry(new Rect(new Size(CardSize.Width - 2, CardSize.Height - 2)), 13, 13),
        };
        clip.Children.Add(row);
        clip.Children.Add(track);

        // The card: hairline outline, rounded corners and a soft drop shadow
        Content = new Border
        {
            Width = CardSize.Width, Height = CardSize.Height, Margin = new Thickness(ShadowPad),
            CornerRadius = new CornerRadius(14),
            Background = Rgba(250, 251, 252),
            BorderBrush = Hairline,
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = ShadowPad, ShadowDepth = 2, Direction = 270, Opacity = 0.12,
            },
            Child = clip,
        };

        // Ten redraws a second keep the bar moving smoothly; the Tick handler runs on the UI
        // thread, so Advance can touch the visuals directly.
        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _tick.Tick += (_, _) => Advance();
    }

    /// <summary>Places the toast at the top right of the main window's work
    /// area; each slot sits one card lower.</summary>
    public void Present(ToastContent content, Window main, int slot = 0)
    {
        _icon.Source = content.Icon;
        // When the icon is collapsed, the glyph tile beneath it shows instead.
        _icon.Visibility = content.Icon == null ? Visibility.Collapsed : Visibility.Visible;
        _glyph.Text = content.Glyph;
        _title.Text = content.Title;
        _subtitle.Text = content.Subtitle;
        // An empty subtitle is collapsed so the title alone centres vertically in the stack.
        _subtitle.Visibility = content.Subtitle.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _actionLabel.Text = content.ActionLabel;
        // The action icon when there is one; the action glyph otherwise
        _actionIcon.Source = content.ActionIcon;
        _actionIcon.Visibility = content.ActionIcon == null ? Visibility.Collapsed : Visibility.Visible;
        _actionGlyph.Text = content.ActionGlyph ?? "";
        // At most one of icon and glyph shows; with both null only the label is left, and an empty
        // but non-null glyph still counts as shown.
        _actionGlyph.Visibility = content.ActionIcon == null && content.ActionGlyph != null
            ? Visibility.Visible : Visibility.Collapsed;

        var area = WorkAreaOf(main);
        // Puts the card's right edge 16px inside the work area: the window's left plus ShadowPad
        // plus 360 ends at Right minus 16.
        Left = area.Right - EdgeMargin - CardSize.Width - ShadowPad;
        // The card's top lands 16px below the work area's top; each slot adds 62 plus an 8px gap,
        // so slot 2 sits 140px lower than slot 0.
        Top = area.Top + EdgeMargin - ShadowPad + slot * (CardSize.Height + 8);

        _content = content;
        // Drawing once before the timer starts gives the bar its true width at once instead of
        // after the first 100ms tick.
        Advance();
        _tick.Start();
        // A toast that is already showing is updated and moved in place rather than shown again.
        if (!IsVisible) Show();
    }

    /// <summary>Stops the countdown and hides the toast at once.</summary>
    public void Retract()
    {
        _tick.Stop();
        if (IsVisible) Hide();
    }

    private void Advance()
    {
        if (_content == null) return;
        // p is the fraction PromptTiming.Progress computes from the content's timing and the
        // current UTC time.
        var p = PromptTiming.Progress(_content.ShownAt, DateTimeOffset.UtcNow, _content.Lifetime, _content.ProgressEndsAt);
        // The fill is scaled against the 358px clipped width, so p of 0.5 gives 179px.
        _progress.Width = (CardSize.Width - 2) * p;
    }

    private void Dismiss()
    {
        // Only the countdown stops here; the window stays up until a Dismissed handler retracts
        // it.
        _tick.Stop();
        Dismissed?.Invoke();
    }
}
