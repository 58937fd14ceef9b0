namespace Welsavio.Core.Screenshot;

/// <summary>A point on the virtual desktop, in device pixels.</summary>
public readonly record struct PxPoint(double X, double Y);

/// <summary>A rectangle on the virtual desktop, in device pixels. The default value is empty.</summary>
public readonly record struct PxRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public PxPoint Center => new(X + Width / 2, Y + Height / 2);
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Left and top edges inside, right and bottom outside, so adjacent screens never share a pixel.</summary>
    public bool Contains(PxPoint p) => !IsEmpty && p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;

    public bool IntersectsWith(PxRect other) => !Intersect(other).IsEmpty;

    /// <summary>The overlap, or an empty rectangle where there is none.</summary>
    public PxRect Intersect(PxRect other)
    {
        var left = Math.Max(X, other.X);
        var top = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        return right > left && bottom > top ? new PxRect(left, top, right - left, bottom - top) : default;
    }

    /// <summary>The rectangle with these two corners, whichever way round they are.</summary>
    public static PxRect Spanning(PxPoint a, PxPoint b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
}
