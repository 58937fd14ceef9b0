using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsavio.Core.Pet;

/// <param name="QuickBar">Width and height of the quick-action bar.</param>
/// <param name="CardsHeight">Height of the result-cards panel.</param>
/// <param name="Composer">The composer is shown.</param>
/// <param name="BubbleHeight">Height of the speech bubble.</param>
/// <param name="RecordingBar">The minimal recording bar is shown instead of stacked surfaces.</param>
public sealed record PetLayoutRequest(PetRect Pet, PetRect Visible, bool RecordingBar = false,
    (double Width, double Height)? QuickBar = null, double? CardsHeight = null,
    bool Composer = false, double? BubbleHeight = null);

/// <summary>
/// Pure window geometry for the pet's surfaces: the quick bar, the cards and the bubble are
/// grown by the shadow insets so only the visible card casts a shadow.
/// </summary>
public sealed record PetLayoutResult(PetRect? RecordingBar, PetRect? QuickBar, PetRect? Cards, PetRect? Composer,
    PetComposerPlacement ComposerPlacement, PetRect? Bubble, PetBubbleSide BubbleSide, double BubbleTailY);

public static class PetLayout
{
    public static PetLayoutResult Compute(PetLayoutRequest r)
    {
        var pet = r.Pet;
        var visible = r.Visible;
        var shadow = PetMetrics.ShadowInsets;
        // The column fills one side first, then the other.
        var below = pet.Bottom + 2; // space for the stack
        var above = pet.Top - 2;    // surfaces above the pet

        // A visible card of the given size. Below the pet while there is room, above it once the
        // column cannot fit there.
        PetRect Stack(double width, double height, double gap = 0)
        {
            // Center under the pet, then keep inside the visible area. When width exceeds the
            // area, Min wins and the card starts left of visible.Left.
            var x = Math.Min(Math.Max(pet.CenterX - width / 2, visible.Left), visible.Right - width);
            PetRect card;
            // A card goes below only if all of it fits. Otherwise it is stacked upward, and that
            // slot is never checked against visible.Top.
            if (below + gap + height <= visible.Bottom)
            {
                card = new PetRect(x, below + gap, width, height);
                // The extra 2 keeps the same spacing between cards that the pet has to the first
                // card.
                below += gap + height + 2;
            }
            else
            {
                card = new PetRect(x, above - gap - height, width, height);
                above -= gap + height + 2;
            }
            return card;
        }

        PetRect Frame(PetRect rect) => new(
            rect.X - shadow.Left, rect.Y - shadow.Top,
            rect.Width + shadow.Left + shadow.Right, rect.Height + shadow.Top + shadow.Bottom);

        // The order of these calls sets the stacking order: recording bar, quick bar, then cards.
        // Each takes the next free slot on one side.
        var recordingBar = r.RecordingBar ? Stack(PetMetrics.RecordingBarWidth, PetMetrics.RecordingBarHeight) : (PetRect?)null;
        var quickBar = r.QuickBar is { } quickSize
            ? Frame(Stack(quickSize.Width, quickSize.Height, 4))
            : (PetRect?)null;
        var cardsRect = r.CardsHeight is { } cardsHeight
            ? Frame(Stack(PetMetrics.CardWidth, cardsHeight, 4))
            : (PetRect?)null;

        PetRect? composerRect = null;
        var composerPlacement = PetComposerPlacement.Below;
        if (r.Composer)
        {
            double width = PetMetrics.ComposerWidth;
            double height = PetMetrics.ComposerHeight;
            var x = Math.Min(Math.Max(pet.CenterX - width / 2, visible.Left), visible.Right - width);
            double gap = 4;
            // Below the pet in the same slot its cards and quick bar use. Above it once that
            // would leave the work area.
            var startY = below + gap + PetMetrics.PillHeight <= visible.Bottom
                ? below + gap
                : above - gap - PetMetrics.PillHeight;
            // The composer card starts 6 above the slot, so its arrow can reach up into the gap
            // under the pet. If 420 does not fit below, its bottom is set 70 past startY (the
            // 46-high slot plus 24), so the card grows upward from the slot.
            var cardY = startY - PetMetrics.PillInsetTop;
            var fitsBelow = cardY + height <= visible.Bottom;
            var y = fitsBelow
                ? cardY // arrow up
                : startY + PetMetrics.PillHeight + PetMetrics.PillInsetBottom - height;
            // Clamp to the work area after choosing the side. On a work area shorter than 420, Max
            // then Min leaves the card's bottom on visible.Bottom and its top off screen.
            y = Math.Min(Math.Max(y, visible.Top), visible.Bottom - height);
            composerPlacement = fitsBelow ? PetComposerPlacement.Below : PetComposerPlacement.Above;
            composerRect = new PetRect(x, y, width, height);
        }

        PetRect? bubbleRect = null;
        var bubbleSide = BubbleSide(pet, visible);
        double bubbleTailY = 30;
        if (r.BubbleHeight is { } bubbleHeight)
        {
            double bubbleWidth = PetMetrics.BubbleWidth;

            var bubbleX = bubbleSide == PetBubbleSide.Left
                ? pet.Left + PetMetrics.BubbleOverlap - bubbleWidth
                : pet.Right - PetMetrics.BubbleOverlap;
            var bubbleY = pet.Bottom - 8 - bubbleHeight;
            bubbleY = Math.Min(Math.Max(bubbleY, visible.Top), visible.Bottom - bubbleHeight);
            // The tail points at a spot 66% of the pet's height up from its bottom, measured from
            // the bubble's top. For a pet 100 tall with bottom 500 and bubbleY 400, the tail sits
            // at 34. The value is set before Frame adds the shadow, so it is relative to the
            // visible card.
            bubbleTailY = pet.Bottom - pet.Height * 0.66 - bubbleY;
            bubbleRect = Frame(new PetRect(bubbleX, bubbleY, bubbleWidth, bubbleHeight));
        }

        return new PetLayoutResult(recordingBar, quickBar, cardsRect, composerRect, composerPlacement, bubbleRect, bubbleSide, bubbleTailY);
    }

    /// <summary>Which side of the pet the bubble appears on: toward the screen's middle, mirrored
    /// when it would leave the screen.</summary>
    public static PetBubbleSide BubbleSide(PetRect pet, PetRect visible)
    {
        double bubbleWidth = PetMetrics.BubbleWidth;
        var side = pet.CenterX > visible.CenterX ? PetBubbleSide.Left : PetBubbleSide.Right;
        // Mirror only when the flipped side fits. If neither side fits, the second check can send
        // it back to Left.
        if (side == PetBubbleSide.Left && pet.Left + PetMetrics.BubbleOverlap - bubbleWidth < visible.Left) side = PetBubbleSide.Right;
        if (side == PetBubbleSide.Right && pet.Right - PetMetrics.BubbleOverlap + bubbleWidth > visible.Right) side = PetBubbleSide.Left;
        return side;
    }
}

/// <summary>A monitor: its full bounds and its work area (screen minus the shell's reserved amounts).</summary>
public readonly record struct PetScreen(PetRect Bounds, PetRect WorkArea);

/// <summary>
/// Saved-position handling stays separate from window adapters: positions live on a monitor,
/// unplug/replug keeps the saved one reachable, and clamping sets a window back into one work area.
/// </summary>
public static class PetPlacement
{
    /// <summary>The position to open at, or on the primary monitor's work area when nothing usable
    /// was saved (corner offset against the pet's size scaled for DPI).</summary>
    public static (double X, double Y) Restore(
        (double X, double Y)? saved, double width, double height,
        IReadOnlyList<PetScreen> screens, PetScreen primary, double scale)
    {
        if (saved is { } position)
        {
            var rect = new PetRect(position.X, position.Y, width, height);
            // A saved spot counts only if its center still falls in some work area. After the
            // monitor it was on is unplugged, this falls to the default corner.
            if (screens.Any(s => s.WorkArea.Contains(rect.CenterX, rect.CenterY)))
            {
                var clamped = Clamp(rect, screens);
                return (clamped.X, clamped.Y);
            }
        }

        var work = primary.WorkArea;
        // The default is 24 from the right and 56 from the bottom of the primary work area, in
        // device-independent units scaled by DPI. At scale 1.5 the gaps are 36 and 84.
        return (work.Right - width - 24 * scale, work.Bottom - 56 * scale - height);
    }

    /// <summary>Sets a frame back inside one monitor's work area — the monitor containing its
    /// center, else the nearest — without resizing it.</summary>
    public static PetRect Clamp(PetRect rect, IReadOnlyList<PetScreen> screens)
    {
        if (screens.Count == 0) return rect;
        var cx = rect.CenterX;
        var cy = rect.CenterY;
        // Prefer the monitor holding the center. In a gap between monitors, use the nearest by
        // edge distance.
        var screen = screens.FirstOrDefault(s => s.Bounds.Contains(cx, cy),
            screens.MinBy(s => Distance(s.Bounds, cx, cy)));
        var work = screen.WorkArea;
        var x = Math.Min(Math.Max(rect.X, work.Left), work.Right - rect.Width);
        var y = Math.Min(Math.Max(rect.Y, work.Top), work.Bottom - rect.Height);
        return rect with { X = x, Y = y };
    }

    /// <summary>The monitor containing the point or, in a gap, the one with the smallest
    /// distance to it.</summary>
    public static PetScreen ScreenAt(double x, double y, IReadOnlyList<PetScreen> screens, PetScreen fallback)
    {
        if (screens.Count == 0) return fallback;
        return screens.FirstOrDefault(s => s.Bounds.Contains(x, y),
            screens.MinBy(s => Distance(s.Bounds, x, y)));
    }

    private static double Distance(PetRect frame, double x, double y)
    {
        // Zero on an axis where the point lies inside the frame's span, so a point inside gives
        // distance 0.
        var dx = Math.Max(Math.Max(frame.Left - x, 0), x - frame.Right);
        var dy = Math.Max(Math.Max(frame.Top - y, 0), y - frame.Bottom);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>What the pet is doing, derived from the recorder and the upload.</summary>
public static class PetActivities
{
    /// <summary>Recording and saving outrank the upload; no uploads counts as nothing to show.</summary>
    public static PetActivity From(bool isRecording, bool isPaused, bool isMixing, string uploadPhase)
    {
        if (isRecording) return isPaused ? PetActivity.RecordingPaused : PetActivity.Recording;
        if (isMixing) return PetActivity.WrappingUp;
        // Any other phase, including unknown strings, shows no activity.
        return uploadPhase is "preparing" or "uploading" ? PetActivity.WrappingUp : PetActivity.None;
    }

    /// <summary>Whether the activity is a recording, paused or not.</summary>
    public static bool IsRecording(PetActivity activity) =>
        activity is PetActivity.Recording or PetActivity.RecordingPaused;
}
