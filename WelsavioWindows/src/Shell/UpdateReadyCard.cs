/*
 * Keeps an "update ready" card window pinned to the bottom-left corner of the main window's
 * content. Present marks the card as wanted and Sync shows it; from then on every move, resize,
 * state change or visibility change of the main window runs Sync again, which hides the card while
 * the main window is hidden or minimized and otherwise repositions and shows it. Once the card's
 * window has closed, Sync does nothing, since a closed WPF window cannot be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welsavio.Windows.Shell.Pet;

namespace Welsavio.Windows.Shell;

/// <summary>
/// "Update ready" card over the main window's content, offering to install
/// the update. It follows the main window and hides while that window is
/// hidden or minimized.
/// </summary>
internal sealed class UpdateReadyCard : OverlayWindow
{
    private const double Inset = 16;
    private const double CardHeight = 46;
    private const double ShadowPad = 16;

    private static readonly SolidColorBrush Blue = Rgba(37, 99, 235);
    private static readonly SolidColorBrush BlueHover = Rgba(29, 78, 216);

    private readonly Window _main;
    private readonly Border _install;
    /// <summary>
    /// Set only by Present; until then Sync keeps the card hidden.
    /// </summary>
    private bool _wanted;
    private bool _closed;

    public event Action InstallClicked;

    public UpdateReadyCard(Window main)
    {
        _main = main;
        Topmost = false;
        // Width follows the title and button, while the height is fixed at the 46px card plus the
        // 16px inset on both sides.
        SizeToContent = SizeToContent.Width;
        Height = CardHeight + 2 * Inset;

        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new TextBlock
        {
            Text = "\uE7B8", FontFamily = IconFont, FontSize = 15,
            Foreground = Secondary, VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text = Strings.UpdateCardTitle,
            Margin = new Thickness(12, 0, 16, 0),
            FontSize = 13, FontWeight = FontWeights.Medium,
            Foreground = Ink, VerticalAlignment = VerticalAlignment.Center,
        });
        _install = new Border
        {
            Height = 28, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(14),
            Background = Blue, Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock
            {
                Text = Strings.UpdateCardInstall, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Swaps to the darker blue while the pointer is over the button.
        _install.MouseEnter += (_, _) => _install.Background = BlueHover;
        _install.MouseLeave += (_, _) => _install.Background = Blue;
        _install.MouseLeftButtonUp += (_, _) => InstallClicked?.Invoke();
        row.Children.Add(_install);

        Content = new Border
        {
            Height = CardHeight, Margin = new Thickness(Inset),
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(12),
            Background = Rgba(250, 251, 252),
            BorderBrush = Hairline,
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.14,
            },
            Child = row,
        };

        main.LocationChanged += (_, _) => Sync();
        main.SizeChanged += (_, _) => Sync();
        main.StateChanged += (_, _) => Sync();
        main.IsVisibleChanged += (_, _) => Sync();
        Closed += (_, _) => _closed = true;
    }

    public void Present(string version)
    {
        _install.ToolTip = Strings.TrayRestartToUpdate(version);
        _wanted = true;
        Sync();
    }

    private void Sync()
    {
        if (_closed) return;
        // Hides rather than closes so the card can return when the main window is restored or
        // shown again.
        if (!_wanted || !_main.IsVisible || _main.WindowState == WindowState.Minimized)
        {
            if (IsVisible) Hide();
            return;
        }
        // Owner is assigned only here, after the main window is known to be visible, because WPF
        // rejects an owner that has never been shown; it also keeps the card above the main window
        // without being topmost.
        if (Owner == null) Owner = _main;
        Place();
        if (!IsVisible) Show();
    }

    private void Place()
    {
        // The card's window sits on the bottom-left corner of the main
        // window's content, its bottom edge on the content's bottom edge.
        if (_main.Content is not FrameworkElement content ||
            PresentationSource.FromVisual(content) == null) return;

        // PointToScreen returns screen pixels for the content's bottom-left corner.
        var source = content.PointToScreen(new Point(0, content.ActualHeight));
        var scale = PetNative.Scale(_main);
        // Height is in WPF units, so it is multiplied by the scale PetNative.Scale returns for the
        // main window; at 1.5, the 78-unit window rises 117 pixels, and the card's 16px margin
        // leaves it inset from the content's left and bottom edges.
        PetNative.MoveTo(this, source.X,
            source.Y - Height * scale);
    }
}
