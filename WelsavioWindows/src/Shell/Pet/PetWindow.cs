namespace Welsavio.Windows.Shell.Pet;

using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Welsavio.Core.Pet;

/// <summary>
/// The surface that one speech bubble, its attached controls or the text composer live on.
/// </summary>
internal sealed class PetAttachmentWindow : OverlayWindow
{
    public PetAttachmentWindow()
    {
        // Sized by Place on each layout.
        SizeToContent = SizeToContent.Manual;
    }

    /// <summary>
    /// Content is replaced only when a different element is passed, so the same element is not
    /// re-parented.
    /// </summary>
    public void Place(Window pet, UIElement content, PetRect physical, double dipWidth, double dipHeight)
    {
        if (!ReferenceEquals(Content, content))
        {
            Content = content;
        }

        Width = dipWidth;
        Height = dipHeight;
        // WPF refuses an Owner that has never been shown, so ownership is set once, only while the
        // pet is visible.
        if (Owner is null && pet.IsVisible)
        {
            Owner = pet;
        }

        // Moved before Show so the surface first appears at its new position.
        PetNative.MoveTo(this, physical.X, physical.Y);
        if (!IsVisible)
        {
            Show();
        }
    }

    /// <summary>
    /// Clearing Content detaches the element so it can be given to another window later.
    /// </summary>
    public void Retract()
    {
        if (IsVisible)
        {
            Hide();
        }

        Content = null;
    }

    /// Move a visible surface by the given physical distance.
    public void Offset(double dx, double dy)
    {
        // Hidden surfaces are not moved; the next Place positions them.
        if (!IsVisible)
        {
            return;
        }

        var frame = PetNative.Frame(this);
        PetNative.MoveTo(this, frame.X + dx, frame.Y + dy);
    }
}

internal sealed class PetWindow : OverlayWindow
{
    private readonly System.Windows.Controls.Image _sprite;

    public PetWindow()
    {
        Width = PetMetrics.Width;
        Height = PetMetrics.Height;

        _sprite = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(_sprite, BitmapScalingMode.HighQuality);

        var root = new System.Windows.Controls.Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0x01, 0x00, 0x00, 0x00)),
        };
        root.Children.Add(_sprite);
        Content = root;

        MouseEnter += (_, _) => { HoverChanged?.Invoke(true); };
        MouseLeave += (_, _) => { HoverChanged?.Invoke(false); };
        MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            // Capture keeps move and up events arriving after the pointer leaves this small
            // window.
            CaptureMouse();
            PressBegan?.Invoke();
        };
        MouseMove += (_, _) =>
        {
            if (IsMouseCaptured)
            {
                PressMoved?.Invoke();
            }
        };
        MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (IsMouseCaptured)
            {
                // Releasing capture raises LostMouseCapture, but the button is already up by then,
                // so no cancel is reported.
                ReleaseMouseCapture();
            }

            PressEnded?.Invoke(true);
        };
        // Losing capture while the button is still down cancels the press.
        LostMouseCapture += (_, _) =>
        {
            if (System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed)
            {
                PressEnded?.Invoke(false);
            }
        };
        MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            ContextMenuRequested?.Invoke();
        };
    }

    public event Action<bool>? HoverChanged;

    /// Fires on accepted primary presses. Motion fires while the mouse is captured, including
    /// after the pointer leaves this small window.
    public event Action? PressBegan;
    public event Action? PressMoved;
    public event Action<bool>? PressEnded;
    public event Action? ContextMenuRequested;

    public bool IsPointerInside => IsMouseOver;

    /// Draw a cell, at the pet's physical pixel size.
    public void Show(System.Windows.Media.ImageSource cell) { _sprite.Source = cell; }
}
