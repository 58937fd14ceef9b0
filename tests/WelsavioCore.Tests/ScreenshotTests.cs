/*
 * Exercises ScreenshotSelection, a pointer-driven selection over two 1000×800 screens side by side
 * and one window on the left screen. It checks hover outlines and telling a click from a drag. It
 * also checks drag selections clipped to one screen, resizing and moving held inside the pinned
 * screen, and where the toolbar is placed.
 */
using Welsavio.Core.Screenshot;

namespace WelsavioCore.Tests;

public sealed class ScreenshotTests
{
    /// <summary>
    /// Left spans x 0–1000 and Right spans x 1000–2000.
    /// </summary>
    private static readonly PxRect Left = new(0, 0, 1000, 800), Right = new(1000, 0, 1000, 800);
    private static readonly PxRect Window = new(100, 100, 300, 200);

    private static ScreenshotSelection New() => new([Left, Right], [Window]);

    private static ScreenshotSelection WindowSelected()
    {
        var s = New();
        s.MouseMove(new(150, 150));
        s.MouseDown(new(150, 150));
        // A 2-pixel move stays below the drag threshold, so the press selects the window under the
        // pointer.
        s.MouseDrag(new(152, 152)); // inside the drag threshold: still a click
        s.MouseUp(new(152, 152));
        return s;
    }

    [Fact]
    public void Hover_outlines_the_window_else_the_screen_and_a_click_selects_it()
    {
        var s = New();
        s.MouseMove(new(600, 600));
        Assert.Equal(Left, s.Active);
        Assert.Equal(SelectionStyle.Hover, s.Style);

        s = WindowSelected();
        Assert.Equal(Window, s.Selected);
        Assert.True(s.ToolbarVisible);
    }

    [Fact]
    public void A_drag_selects_its_span_clipped_to_the_screen_holding_its_centre()
    {
        var s = New();
        s.MouseDown(new(900, 100));
        s.MouseDrag(new(1300, 400));
        // The 400×300 span has its centre at (1100, 250), inside Right, so clipping to Right gives
        // (1000, 100, 300, 300).
        Assert.Equal(new PxRect(900, 100, 400, 300), s.Active);
        s.MouseUp(new(1300, 400));

        Assert.Equal(new PxRect(1000, 100, 300, 300), s.Selected);
        Assert.Equal(Right, s.PinnedScreen);
    }

    [Fact]
    public void A_drag_thinner_than_the_minimum_goes_back_to_picking()
    {
        var s = New();
        s.MouseDown(new(10, 10));
        // A 10×2 span is below the minimum size, so nothing is selected.
        s.MouseDrag(new(20, 12));
        s.MouseUp(new(20, 12));

        Assert.Null(s.Selected);
        Assert.Equal(Left, s.Active);
    }

    [Fact]
    public void A_corner_handle_resizes_within_the_pinned_screen_and_a_collapse_is_undone()
    {
        var s = WindowSelected();
        Assert.Equal(SelectionCursor.ResizeNorthWestSouthEast, s.CursorAt(new(404, 296), null));

        s.MouseDown(new(400, 300));
        // Dragging the bottom-right corner to (2000, 900) clamps at Left's edge: 900×700. The next
        // drag would leave 2×1, so the previous size is kept.
        s.MouseDrag(new(2000, 900));
        s.MouseUp(new(2000, 900));
        Assert.Equal(new PxRect(100, 100, 900, 700), s.Selected);

        s.MouseDown(new(1000, 800));
        s.MouseDrag(new(102, 101));
        s.MouseUp(new(102, 101));
        Assert.Equal(new PxRect(100, 100, 900, 700), s.Selected);
    }

    [Fact]
    public void Moving_clamps_to_the_pinned_screen_and_a_press_outside_is_swallowed()
    {
        var s = WindowSelected();
        Assert.Equal(SelectionCursor.Move, s.CursorAt(new(250, 200), null));

        s.MouseDown(new(250, 200));
        // Moving 1750 px right clamps the right edge to 1000, so x = 1000 − 300 = 700.
        s.MouseDrag(new(2000, 200));
        s.MouseUp(new(2000, 200));
        Assert.Equal(new PxRect(700, 100, 300, 200), s.Selected);

        s.MouseDown(new(50, 700));
        s.MouseUp(new(50, 700));
        Assert.Equal(new PxRect(700, 100, 300, 200), s.Selected);
    }

    [Fact]
    public void The_toolbar_flips_above_then_inside_and_stays_on_screen()
    {
        // Toolbar 200×40. First: no room below the bottom edge at 780, so it sits above at 700 −
        // 40 − 8 = 652 with x = 400 − 200. Second: no room above or below, so it goes inside at
        // 1000 − 200 − 8 and 790 − 40 − 8.
        Assert.Equal((200, 652), ScreenshotSelection.ToolbarOrigin(new(100, 700, 300, 80), Left, 200, 40));
        Assert.Equal((792, 742), ScreenshotSelection.ToolbarOrigin(new(0, 20, 1000, 770), Left, 200, 40));
    }
}
