namespace Welsavio.Core.Pet;

/// <summary>
/// Holding the pet and dragging it around: which way it runs, and where the
/// window it stands on belongs.
/// </summary>
/// <remarks>
/// This is not a click that happened to move. The threshold is what separates
/// the two.
/// </remarks>
public sealed class PetDrag(
    double mouseX,
    double mouseY,
    double originX,
    double originY,
    double threshold = PetDrag.DefaultThreshold)
{
    /// <summary>Cursor movement needed before the drag counts as moving.</summary>
    public const double DefaultThreshold = 4;

    private readonly double _startX = mouseX;
    private readonly double _startY = mouseY;
    private readonly double _originX = originX;
    private readonly double _originY = originY;
    private readonly double _threshold = threshold;
    private double _sampleX = mouseX;
    private double _sampleY = mouseY;

    /// <summary>
    /// True once the cursor has moved at least the threshold — the line between
    /// a click and dragging the pet somewhere else. Once it has, it stays true
    /// for the whole drag even if the cursor then comes back to where it began.
    /// </summary>
    public bool Moved { get; private set; }

    /// <returns>
    /// What the cursor's movement asks for: running to one side or the other
    /// while it moved far enough, the window's new origin once the drag has
    /// begun (otherwise null, which is the platform's cue not to touch the
    /// window at all, not a request to move it to 0, 0), and whether this
    /// movement is the one that crossed the threshold.
    /// </returns>
    public (PetState? Running, (double X, double Y)? Origin, bool Began) Move(double mouseX, double mouseY)
    {
        PetState? running = null;
        var began = false;
        var deltaX = mouseX - _sampleX;
        var deltaY = mouseY - _sampleY;
        // Each axis is measured from the last sample that crossed the threshold rather than from
        // the previous call, so slow movement still adds up until it reaches the threshold.
        if (System.Math.Abs(deltaX) >= _threshold || System.Math.Abs(deltaY) >= _threshold)
        {
            began = !Moved;
            Moved = true;
            _sampleX = mouseX;
            _sampleY = mouseY;
            // Mostly vertical movement resets the sample but returns no running state, so the
            // caller keeps whatever row it already had.
            if (deltaX >= _threshold)
            {
                running = PetState.RunningRight;
            }
            else if (deltaX <= -_threshold)
            {
                running = PetState.RunningLeft;
            }
        }

        (double X, double Y)? origin = Moved
            ? (_originX + mouseX - _startX, _originY + mouseY - _startY)
            : null;
        return (running, origin, began);
    }
}
