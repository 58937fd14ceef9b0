/*
 * Turns screen-point events from the native host into a capture rectangle, moving through four
 * phases: hovering picks a window or screen, a press that travels past DragThreshold draws a free
 * rectangle, and a committed selection can then be resized by a handle or moved. The host calls
 * MouseMove, MouseDown, MouseDrag and MouseUp in event order, redraws from Active and Style
 * whenever Changed fires, and asks CursorAt for the pointer shape. Select is the only way into
 * Selected: it clips the rectangle to one screen and pins that screen, and later moves and resizes
 * stay inside it.
 */
using System.Linq;

namespace Welsavio.Core.Screenshot;

/// <summary>Selection state machine for the screenshot overlay.
/// Pure and synchronous: the native host feeds screen-point events and draws Active.</summary>
public sealed class ScreenshotSelection
{
    /// <summary>
    /// Distance in points a press must travel before picking turns into a drag; a press at (0,0)
    /// dragged to (3,3) covers about 4.24 and starts one.
    /// </summary>
    public const double DragThreshold = 4;
    /// <summary>
    /// Drags smaller than this in either dimension are discarded, and resizes that shrink below it
    /// are undone.
    /// </summary>
    public const double MinimumSize = 4;

    readonly IReadOnlyList<PxRect> _screens;
    readonly IReadOnlyList<PxRect> _windows;
    readonly double _handleRadius;

    enum Phase { Picking, Dragging, Selected, Adjusting }

    Phase _phase;
    PxRect? _hover;
    PxPoint? _down;
    PxPoint _dragStart, _dragNow;
    PxRect _rect;       // Selected and Adjusting
    bool _moving;
    PxPoint _grab;      // offset of the pointer from _rect's origin while moving
    int _dx, _dy;       // which handle is held: -1 left, 0 middle, 1 right
    /// <summary>
    /// The rectangle as it was when a handle was grabbed; resizing measures from it, and a release
    /// that leaves it too small restores it.
    /// </summary>
    PxRect _original;

    public ScreenshotSelection(IReadOnlyList<PxRect> screens, IReadOnlyList<PxRect> windows, double handleRadius = 8)
    {
        // ScreenUnder falls back to _screens[0], so an empty list would fail on that index.
        if (screens.Count == 0) throw new ArgumentException("At least one screen.", nameof(screens));
        _screens = screens;
        _windows = windows;
        _handleRadius = handleRadius;
    }

    /// <summary>The rectangle to dim outside of; null while nothing is outlined.</summary>
    public PxRect? Active => _phase switch
    {
        Phase.Picking => _hover,
        Phase.Dragging => PxRect.Spanning(_dragStart, _dragNow),
        _ => _rect,
    };

    public SelectionStyle Style => _phase switch
    {
        Phase.Picking => SelectionStyle.Hover,
        Phase.Selected => SelectionStyle.Selected,
        _ => SelectionStyle.Committed,
    };

    /// <summary>
    /// Null while adjusting as well as while picking, so callers only see a rectangle that is at
    /// rest.
    /// </summary>
    public PxRect? Selected => _phase == Phase.Selected ? _rect : null;

    /// <summary>Set once a rectangle has settled inside a screen; the constraint stays for the rest of
    /// the overlay's life.</summary>
    public PxRect? PinnedScreen { get; private set; }

    public bool ToolbarVisible => _phase == Phase.Selected;

    public event Action? Changed;

    public void MouseMove(PxPoint p)
    {
        // Hover only tracks the pointer while picking; the other phases ignore plain moves.
        if (_phase != Phase.Picking) return;
        var windowUnder = _windows.FirstOrDefault(w => w.Contains(p));
        // Windows are searched in list order and the first one containing the point wins; an empty
        // result means none, and the screen under the pointer is used instead.
        _hover = !windowUnder.IsEmpty ? windowUnder : ScreenUnder(p);
        Changed?.Invoke();
    }

    public void MouseDown(PxPoint p)
    {
        switch (_phase)
        {
            case Phase.Picking:
                // A press only records the point; MouseDrag decides whether it becomes a drag, and
                // MouseUp without one selects the hover.
                _down = p;
                break;

            case Phase.Selected:
                // Handles are tested before the interior, so a point within the radius of an edge
                // resizes rather than moves.
                if (HandleAt(p, _rect) is var (dx, dy))
                {
                    _moving = false;
                    (_dx, _dy, _original) = (dx, dy, _rect);
                    BeginAdjust();
                }
                else if (_rect.Contains(p))
                {
                    _moving = true;
                    // With the rectangle at (100,100) and a press at (130,120), the grab is
                    // (30,20), which keeps the pointer at the same spot inside while moving.
                    _grab = new PxPoint(p.X - _rect.X, p.Y - _rect.Y);
                    BeginAdjust();
                }
                // Outside the selection: swallowed. A click must not start a fresh one.
                break;
        }
    }

    public void MouseDrag(PxPoint p)
    {
        switch (_phase)
        {
            case Phase.Picking when _down is { } d && Math.Sqrt(Square(p.X - d.X) + Square(p.Y - d.Y)) > DragThreshold:
                (_phase, _dragStart, _dragNow) = (Phase.Dragging, d, p);
                Changed?.Invoke();
                break;

            case Phase.Dragging:
                _dragNow = p;
                Changed?.Invoke();
                break;

            case Phase.Adjusting:
                _rect = _moving ? Moved(p) : Resized(p);
                Changed?.Invoke();
                break;
        }
    }

    public void MouseUp(PxPoint p)
    {
        switch (_phase)
        {
            case Phase.Picking:
                Select(_hover ?? ScreenUnder(p));
                break;

            case Phase.Dragging:
                var rect = PxRect.Spanning(_dragStart, p);
                // A drag that is too small drops back to picking, and MouseMove recomputes the
                // hover and raises Changed.
                if (rect.Width < MinimumSize || rect.Height < MinimumSize)
                {
                    _phase = Phase.Picking;
                    _down = null;
                    MouseMove(p);
                }
                else
                {
                    Select(rect);
                }
                break;

            case Phase.Adjusting:
                // Only resizes can shrink the rectangle; a move keeps its size, so it is not
                // checked.
                if (!_moving && (_rect.Width < MinimumSize || _rect.Height < MinimumSize)) _rect = _original;
                _phase = Phase.Selected;
                Changed?.Invoke();
                break;
        }
    }

    public SelectionCursor CursorAt(PxPoint p, PxRect? toolbar)
    {
        if (_phase != Phase.Selected)
            return _phase == Phase.Adjusting && _moving ? SelectionCursor.Move : SelectionCursor.Crosshair;

        if (toolbar is { } bar && bar.Contains(p)) return SelectionCursor.Arrow;

        // (0, _) is a top or bottom middle handle and (_, 0) a left or right one; (-1,-1) top-left
        // and (1,1) bottom-right share the diagonal cursor.
        return HandleAt(p, _rect) is var (dx, dy)
            ? (dx, dy) switch
            {
                (0, _) => SelectionCursor.ResizeNorthSouth,
                (_, 0) => SelectionCursor.ResizeWestEast,
                (-1, -1) or (1, 1) => SelectionCursor.ResizeNorthWestSouthEast,
                _ => SelectionCursor.ResizeNorthEastSouthWest,
            }
            : _rect.Contains(p) ? SelectionCursor.Move : SelectionCursor.Crosshair;
    }

    /// <summary>Below the selection, flipping above when there is no room and inside its bottom edge
    /// when neither fits; clamped horizontally into the screen.</summary>
    public static (double X, double Y) ToolbarOrigin(PxRect selection, PxRect screen, double width, double height, double gap = 8)
    {
        // Right-aligned under the selection: with its right edge at 500 and bottom at 300, a
        // toolbar 200 by 40 goes at (300,308); with the bottom at 1050 on a 1080-high screen, 1098
        // passes 1072, so it flips above.
        var x = selection.Right - width;
        var y = selection.Bottom + gap;
        if (y + height > screen.Bottom - gap) y = selection.Y - gap - height;
        if (y < screen.Y + gap) y = selection.Bottom - gap - height;

        // When the screen is narrower than the toolbar plus both gaps, Max is applied last, so the
        // left gap is kept.
        x = Math.Max(screen.X + gap, Math.Min(x, screen.Right - width - gap));
        return (x, y);
    }

    void Select(PxRect rect)
    {
        // The screen holding the rectangle's centre wins; failing that, the first screen it
        // touches.
        var screen = _screens.FirstOrDefault(s => s.Contains(rect.Center));
        if (screen.IsEmpty) screen = _screens.FirstOrDefault(s => s.IntersectsWith(rect));
        // The rectangle is clipped to that screen; a clip under one point in either dimension
        // counts as no screen.
        var pinned = rect.Intersect(screen);
        if (screen.IsEmpty || pinned.Width < 1 || pinned.Height < 1)
        {
            // Released past every display, with nothing under it: there is no screen to capture.
            _phase = Phase.Picking;
            _down = null;
            Changed?.Invoke();
            return;
        }

        PinnedScreen = screen;
        (_phase, _rect, _down) = (Phase.Selected, pinned, null);
        Changed?.Invoke();
    }

    void BeginAdjust()
    {
        _phase = Phase.Adjusting;
        Changed?.Invoke();
    }

    PxRect Moved(PxPoint p)
    {
        var screen = PinnedScreen ?? ScreenUnder(p);
        // Keeps the whole rectangle on the pinned screen: with a screen 1920 wide, width 400 and
        // grab 30, a pointer at 1800 gives 1770, clamped to 1520.
        return _rect with
        {
            X = Math.Clamp(p.X - _grab.X, screen.X, screen.Right - _rect.Width),
            Y = Math.Clamp(p.Y - _grab.Y, screen.Y, screen.Bottom - _rect.Height),
        };
    }

    PxRect Resized(PxPoint p)
    {
        var screen = PinnedScreen ?? ScreenUnder(p);
        // The pointer is clamped to the screen, and only the edges of the held handle move; a
        // middle handle leaves its other axis untouched.
        var x = Math.Clamp(p.X, screen.X, screen.Right);
        var y = Math.Clamp(p.Y, screen.Y, screen.Bottom);
        var (left, right) = (_original.X, _original.Right);
        var (top, bottom) = (_original.Y, _original.Bottom);

        if (_dx == -1) left = x;
        else if (_dx == 1) right = x;
        if (_dy == -1) top = y;
        else if (_dy == 1) bottom = y;

        // An edge dragged past its opposite one is handled by Spanning, the same call that builds
        // drag rectangles from two points in any order.
        return PxRect.Spanning(new PxPoint(left, top), new PxPoint(right, bottom));
    }

    (int, int)? HandleAt(PxPoint p, PxRect rect)
    {
        // A 3×3 grid of handle points without the centre, with index minus one giving -1, 0 or 1;
        // for (100,100) 200 by 100, the point (205,96) is near (200,100) and yields (0,-1), the
        // top middle.
        double[] xs = [rect.X, rect.X + rect.Width / 2, rect.Right];
        double[] ys = [rect.Y, rect.Y + rect.Height / 2, rect.Bottom];
        for (var i = 0; i < 3; i++)
            for (var j = 0; j < 3; j++)
            {
                if (i == 1 && j == 1) continue;
                if (Math.Abs(p.X - xs[i]) <= _handleRadius && Math.Abs(p.Y - ys[j]) <= _handleRadius)
                    return (i - 1, j - 1);
            }
        return null;
    }

    PxRect ScreenUnder(PxPoint p)
    {
        var screen = _screens.FirstOrDefault(s => s.Contains(p));
        // A point off every screen falls back to the first one.
        return screen.IsEmpty ? _screens[0] : screen;
    }

    static double Square(double v) => v * v;

}
