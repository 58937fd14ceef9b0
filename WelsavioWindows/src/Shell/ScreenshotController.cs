/*
 * Runs one screenshot session: after a short delay it captures all screens and windows, opens one
 * overlay per screen sharing a single selection, and gives the keyboard to the overlay under the
 * cursor. Each overlay's toolbar crops the current selection and either copies it to the clipboard
 * or stores PNG bytes in the inbox, then shows the main window and notifies the web app. _overlays
 * also marks a session in progress: Begin ignores calls while it is non-null, and Finish closes
 * every overlay and resets it so a new session can start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Welsavio.Core.Screenshot;
using Welsavio.Windows.Platform;

namespace Welsavio.Windows.Shell;

/// <summary>
/// The tray's screenshot command: freeze every display, let the user frame or
/// hover a window, then put the result on the clipboard or in the web app's
/// inbox.
/// </summary>
internal sealed class ScreenshotController
{
    /// <summary>
    /// Given in device-independent units; Begin multiplies it by the primary screen scale, so at
    /// 150% it becomes 8 × 1.5 = 12 device pixels.
    /// </summary>
    private const double HoverPadding = 8;

    private readonly ScreenshotInbox _inbox;
    private readonly Action _showMainWindow;
    private readonly Action _notifyWeb;
    private List<ScreenshotOverlay>? _overlays;

    public ScreenshotController(ScreenshotInbox inbox, Action showMainWindow, Action notifyWeb)
    {
        _inbox = inbox;
        _showMainWindow = showMainWindow;
        _notifyWeb = notifyWeb;
    }

    /// <summary>
    /// An async void method, so failures are caught inside it; the list is assigned before the
    /// first await, so a second tray click during the delay returns early.
    /// </summary>
    public async void Begin()
    {
        if (_overlays is not null)
        {
            return;
        }

        _overlays = new List<ScreenshotOverlay>();
        try
        {
            // Let the menu close and any flyout finish before the freeze.
            await Task.Delay(250);

            var capture = ScreenCapture.Take();
            var selection = new ScreenshotSelection(
                capture.Screens,
                capture.Windows,
                HoverPadding * SystemScale());

            foreach (var screen in capture.Screens)
            {
                var overlay = new ScreenshotOverlay(capture, screen, selection, Toolbar(capture, selection));
                overlay.CancelRequested += Finish;
                overlay.Loaded += (_, _) => overlay.Render();
                overlay.SizeChanged += (_, _) => overlay.Render();
                _overlays.Add(overlay);
                overlay.Show();
            }

            // The display under the cursor takes the keyboard; the rest follow
            // from their own mouse events.
            var cursor = ScreenCapture.CursorPosition();
            // FindIndex yields -1 when no screen contains the cursor, and Math.Max maps that to
            // the first overlay.
            var active = capture.Screens.ToList().FindIndex(s => s.Contains(cursor));
            var owner = _overlays[Math.Max(0, active)];
            owner.Activate();
            Keyboard.Focus(owner);
            selection.MouseMove(cursor);   // Start hovering before the first move.

            Log.Info($"screenshot: selecting on {capture.Screens.Count} screen(s)");
        }
        catch (Exception ex)
        {
            Log.Error("screenshot: capture failed", ex);
            // Closes any overlays already shown and clears the marker, so the command can be run
            // again.
            Finish();
        }
    }

    private void Finish()
    {
        if (_overlays is null)
        {
            return;
        }

        foreach (var overlay in _overlays)
        {
            overlay.Close();
        }

        _overlays = null;
    }

    private void Copy(BitmapSource image)
    {
        // Overlays close before the clipboard write; a COMException from a busy clipboard is
        // logged and the image is dropped.
        Finish();
        try
        {
            System.Windows.Clipboard.SetImage(image);
        }
        catch (COMException ex)
        {
            Log.Error("screenshot: clipboard busy", ex);
        }
    }

    private void Send(BitmapSource image)
    {
        // Overlays close first, and the web is notified only after the PNG is already in the
        // inbox.
        Finish();
        _inbox.Put(ScreenshotOverlay.Png(image));
        Log.Info($"screenshot: {image.PixelWidth}×{image.PixelHeight} sent to the web");

        _showMainWindow();
        _notifyWeb();
    }

    /// <summary>
    /// Built once per overlay, and each toolbar shares the one selection; Act does nothing while no
    /// rectangle is selected, so Copy and Send never receive a crop without a selection.
    /// </summary>
    private FrameworkElement Toolbar(ScreenCapture capture, ScreenshotSelection selection)
    {
        void Act(Action<BitmapSource> outcome)
        {
            if (selection.Selected is { } rect)
            {
                outcome(capture.Crop(rect));
            }
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(ToolButton("\uE8C8", Strings.ScreenshotCopy, () => Act(Copy)));
        row.Children.Add(ToolButton("\uE711", Strings.ScreenshotCancel, Finish));
        row.Children.Add(new Border
        {
            Width = 1,
            Height = 18,
            Margin = new Thickness(4, 0, 4, 0),
            Background = OverlayWindow.Rgba(0, 0, 0, 0.1),
        });
        row.Children.Add(SendButton(() => Act(Send)));

        return new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(10),
            BorderBrush = OverlayWindow.Hairline,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(6),
            Effect = new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.18,
            },
            Cursor = Cursors.Arrow,
            Child = row,
        };
    }

    private static Button ToolButton(string glyph, string label, Action onClick)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = OverlayWindow.IconFont,
            FontSize = 12,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return FlatButton(content, OverlayWindow.Rgba(0, 0, 0, 0.75), Brushes.Transparent, OverlayWindow.Rgba(0, 0, 0, 0.06), onClick);
    }

    private static Button SendButton(Action onClick)
    {
        var label = new TextBlock
        {
            Text = Strings.ScreenshotSend,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var blue = OverlayWindow.Rgba(37, 99, 235);
        return FlatButton(label, Brushes.White, blue, OverlayWindow.Rgba(29, 78, 216), onClick);
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded Border whose background binds to the
    /// button's Background, and a trigger swaps in the hover brush on the element named Chrome;
    /// Focusable false keeps keyboard focus on the overlay.
    /// </summary>
    private static Button FlatButton(object content, Brush foreground, Brush background, Brush hover, Action onClick)
    {
        var template = new ControlTemplate(typeof(Button));
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.Name = "Chrome";
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        chrome.SetValue(Border.PaddingProperty, new Thickness(10, 6, 10, 6));
        chrome.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Control.Background))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        chrome.AppendChild(presenter);
        template.VisualTree = chrome;

        var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Chrome"));
        template.Triggers.Add(trigger);

        var button = new Button
        {
            Content = content,
            Foreground = foreground,
            Background = background,
            Template = template,
            Cursor = Cursors.Hand,
            Focusable = false,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>The primary screen's scale — the hover margin is a device
    /// margin, and the windows are in device pixels too.</summary>
    private static double SystemScale()
    {
        // Falls back to a scale of 1 when there is no main window, it has no presentation source
        // yet, or the source has no composition target.
        var source = Application.Current?.MainWindow is { } window
            ? PresentationSource.FromVisual(window)
            : null;
        return source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
    }
}
