/*
 * Shared geometry for the pet overlay. It provides a pixel rectangle with containment, union,
 * inflate and scale helpers, inset values for transparent margins, and the fixed sizes that
 * shaping, hit-testing and layout code read. Most sizes are plain constants. The exceptions are
 * the height, derived from the width, and the quick bar width, built from which optional buttons
 * appear.
 */
namespace Welsavio.Core.Pet;

/// <summary>Owner-side rectangle in physical pixels, independent of WPF.</summary>
public readonly record struct PetRect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2d;
    public double CenterY => Y + Height / 2d;

    /// <summary>
    /// Edges are inclusive, so a point exactly on Right or Bottom counts as inside.
    /// </summary>
    public bool Contains(double x, double y) =>
        x >= Left && x <= Right && y >= Top && y <= Bottom;

    /// <summary>
    /// Returns the smallest rectangle covering both; for example (0,0,10,10) with (5,5,10,10) gives
    /// (0,0,15,15).
    /// </summary>
    public PetRect Union(PetRect other)
    {
        double left = Math.Min(Left, other.Left);
        double top = Math.Min(Top, other.Top);
        return new PetRect(left, top, Math.Max(Right, other.Right) - left, Math.Max(Bottom, other.Bottom) - top);
    }

    /// <summary>
    /// Moves every side outward by the amount, so width and height each grow by twice it; a
    /// negative value shrinks the rectangle.
    /// </summary>
    public PetRect Inflate(double by) =>
        new(X - by, Y - by, Width + 2d * by, Height + 2d * by);

    /// <summary>
    /// Scales about the origin, so the position moves along with the size.
    /// </summary>
    public PetRect Scale(double factor) =>
        new(X * factor, Y * factor, Width * factor, Height * factor);
}

/// <summary>Transparent layout space reserved around the visible pet.</summary>
public readonly record struct PetInsets(double Top, double Left, double Bottom, double Right);

/// <summary>Every size that shaping, hit testing, and XAML must agree on.</summary>
public static class PetMetrics
{
    public const double Width = 112d;
    /// <summary>
    /// Keeps a 480:520 width-to-height proportion, rounded up: 112 × 520 / 480 ≈ 121.33, which
    /// becomes 122.
    /// </summary>
    public static readonly double Height = Math.Ceiling(Width * 520d / 480d);
    public const double GazeRadius = 320d;
    public const double BarGap = 2d;
    public const double QuickBarGap = 6d;
    public const double BubbleOverlap = 12d;
    public static readonly TimeSpan QuickBarGrace = TimeSpan.FromSeconds(0.35);
    public const double RecordingBarWidth = 176d;
    public const double RecordingBarHeight = 36d;
    public const double QuickBarHeight = 38d;
    public const double IconButtonWidth = 36d;
    public const double ButtonHeight = 30d;
    public const double RecordButtonWidth = 76d;
    public const double QuickBarInset = 3d;
    public const double DividerGap = 5d;
    public const double BubbleBodyWidth = 264d;
    public const double BubbleTailWidth = 9d;
    public const double BubbleTailHalfHeight = 8d;
    public const double BubbleCornerRadius = 18d;

    /// <summary>Body + tail — the outer figure's width.</summary>
    public const double BubbleWidth = BubbleBodyWidth + BubbleTailWidth;

    /// <summary>
    /// Holds the tail's y at 26 or more while keeping it clear of the bottom corner; for a height
    /// of 100 the upper bound is 100 − 18 − 8 = 74. Below a height of 52 that bound falls under 26,
    /// and Min makes the bound win.
    /// </summary>
    public static double ClampTail(double y, double height) =>
        Math.Min(Math.Max(y, 26d), height - BubbleCornerRadius - BubbleTailHalfHeight);

    public const double CardWidth = 320d;
    public const double CardSpacing = 8d;
    public const double CardCornerRadius = 24d;
    /// <summary>
    /// PetChatFlow keeps at most this many cards and trims the oldest ones first.
    /// </summary>
    public const int MaxCards = 3;

    public const double ComposerWidth = 380d;
    public const double ComposerHeight = 420d;
    public const double PillHeight = 46d;
    public const double PillInsetTop = 6d;
    public const double PillInsetBottom = 24d;

    /// <summary>
    /// The transparent layout figure around the visible shape.
    /// </summary>
    public static readonly PetInsets ShadowInsets = new(Top: 6, Left: 18, Bottom: 22, Right: 18);

    public static (double Width, double Height) QuickBarSize(bool showsRecord, bool showsCardsToggle)
    {
        // The base width covers the buttons that always show. Each optional button adds its own
        // width, a divider gap on both sides, and 1 more. With both shown: 78 + 87 + 47 = 212.
        double width = 78d;
        if (showsRecord)
        {
            width += RecordButtonWidth + DividerGap * 2d + 1d;
        }

        if (showsCardsToggle)
        {
            width += IconButtonWidth + DividerGap * 2d + 1d;
        }

        return (width, QuickBarHeight);
    }
}
