/*
 * Keeps the floating surfaces around the pet window in place. Show methods store a view and rerun
 * Layout, Hide methods clear the view and retract its surface, and Follow shifts the visible
 * surfaces when the pet moves. Layout converts the pet's frame and work area into
 * device-independent units, asks PetLayout for geometry, then scales each rectangle back for
 * placement. The composer is only repositioned here, and its placement is handed back to the
 * caller.
 */
namespace Welsavio.Windows.Shell.Pet;

using System.Windows;
using Welsavio.Core.Pet;

/// The pet's attached controls and the composer, on surfaces of their own.
///
/// The spoken line, the recording bar, the quick bar and the cards each draw in a separate
/// floating window; the composer is a small input window that is only moved here.
internal sealed class PetAttachments
{
    private readonly Window _pet;

    private readonly PetAttachmentWindow _bubbleWindow = new();
    private readonly PetAttachmentWindow _barWindow = new();
    private readonly PetAttachmentWindow _quickBarWindow = new();
    private readonly PetAttachmentWindow _cardsWindow = new();

    public PetComposerPlacement ComposerPlacement { get; private set; }

    /// <summary>
    /// Null while no quick bar view is set. Otherwise this is the surface's current physical frame.
    /// </summary>
    public PetRect? QuickBarFrame => _quickBar is null ? null : PetNative.Frame(_quickBarWindow);

    public PetRect? CardsFrame => _cards is null ? null : PetNative.Frame(_cardsWindow);
    /// <summary>
    /// Builds the bubble for a given side, so Layout can choose the side before the view is
    /// created.
    /// </summary>
    private System.Func<PetBubbleSide, PetBubbleView>? _bubble;
    private System.Windows.UIElement? _bar;
    private PetQuickBar? _quickBar;
    private PetChatCardsView? _cards;
    private Window? _composer;

    public PetAttachments(Window pet) => _pet = pet;

    public void ShowBubble(System.Func<PetBubbleSide, PetBubbleView> view)
    {
        _bubble = view;
        Layout();
    }

    public void HideBubble()
    {
        _bubble = null;
        _bubbleWindow.Retract();
    }

    public void ShowBar(System.Windows.UIElement view)
    {
        _bar = view;
        Layout();
    }

    public void HideBar()
    {
        _bar = null;
        _barWindow.Retract();
    }

    public void ShowQuickBar(PetQuickBar view)
    {
        _quickBar = view;
        Layout();
    }

    public void HideQuickBar()
    {
        _quickBar = null;
        _quickBarWindow.Retract();
    }

    public void ShowCards(PetChatCardsView view)
    {
        _cards = view;
        Layout();
    }

    public void HideCards()
    {
        _cards = null;
        _cardsWindow.Retract();
    }

    public PetComposerPlacement ShowComposer(Window composer)
    {
        _composer = composer;
        Layout();
        return ComposerPlacement;
    }

    /// <summary>
    /// Only forgets the composer. Its window's visibility is left to the caller.
    /// </summary>
    public void HideComposer() => _composer = null;

    /// Retracts every attachment at once.
    public void HideAll()
    {
        HideBubble();
        HideBar();
        HideQuickBar();
        HideCards();
        HideComposer();
    }

    /// Move every visible attachment by the same distance as the character.
    public void Follow(double dx, double dy)
    {
        _bubbleWindow.Offset(dx, dy);
        _barWindow.Offset(dx, dy);
        _quickBarWindow.Offset(dx, dy);
        _cardsWindow.Offset(dx, dy);
        // The composer has no attachment window, so it is moved directly, and only while visible.
        if (_composer is { IsVisible: true } composer)
        {
            var frame = PetNative.Frame(composer);
            PetNative.MoveTo(composer, frame.X + dx, frame.Y + dy);
        }
    }

    public void Layout()
    {
        // While the pet is hidden nothing is placed. Stored views are kept for the next Layout.
        if (!_pet.IsVisible)
        {
            return;
        }

        var scale = PetNative.Scale(_pet);
        // Dividing by the scale gives device-independent units. For example, a 300-pixel frame at
        // scale 1.5 becomes 200. Place later receives rectangles multiplied back to pixels, plus
        // widths in these units.
        var character = PetNative.Frame(_pet).Scale(1 / scale);
        var workArea = PetNative.WorkAreaOf(_pet).Scale(1 / scale);
        var side = PetLayout.BubbleSide(character, workArea);
        var spoken = _bubble?.Invoke(side);
        var speechHeight = spoken?.MeasureHeight();
        var cardsHeight = _cards?.MeasureHeight();
        (double Width, double Height)? quick = _quickBar is not null
            ? (_quickBar.Width - PetMetrics.ShadowInsets.Left - PetMetrics.ShadowInsets.Right,
               _quickBar.Height - PetMetrics.ShadowInsets.Top - PetMetrics.ShadowInsets.Bottom)
            : null;
        // The quick bar size above excludes its shadow insets, so layout sees only the visible
        // bar. Each flag and height tells PetLayout which attachments to make room for.
        var geometry = PetLayout.Compute(new PetLayoutRequest(
            character, workArea, _bar is not null, quick, cardsHeight,
            _composer is not null, speechHeight));

        // A surface is placed only when it has a view and the layout returned a rectangle for it.
        if (_bar is not null && geometry.RecordingBar is { } bar)
        {
            _barWindow.Place(_pet, _bar, bar.Scale(scale), bar.Width, bar.Height);
        }

        if (_quickBar is not null && geometry.QuickBar is { } quickBar)
        {
            _quickBarWindow.Place(_pet, _quickBar, quickBar.Scale(scale), quickBar.Width, quickBar.Height);
        }
        // Its own surface rather than a stack over the bubble.
        if (_cards is not null && geometry.Cards is { } cards)
        {
            _cardsWindow.Place(_pet, _cards, cards.Scale(scale), cards.Width, cards.Height);
        }

        if (_composer is not null && geometry.Composer is { } composer)
        {
            // Its own small window rather than a surface over the pet's.
            ComposerPlacement = geometry.ComposerPlacement;
            // Only the position is scaled back. The composer keeps its own size.
            PetNative.MoveTo(_composer, composer.X * scale, composer.Y * scale);
        }

        if (spoken is not null && geometry.Bubble is { } speech)
        {
            // A new Border wraps the bubble on every layout, so Place always swaps in fresh
            // content.
            spoken.SetTail(geometry.BubbleTailY);
            // Padded by the shadow insets so the card's shadow has room inside the window.
            var pad = PetMetrics.ShadowInsets;
            var carrier = new System.Windows.Controls.Border
            {
                Padding = new System.Windows.Thickness(pad.Left, pad.Top, pad.Right, pad.Bottom),
                Child = spoken,
            };
            _bubbleWindow.Place(_pet, carrier, speech.Scale(scale), speech.Width, speech.Height);
        }
    }
}
