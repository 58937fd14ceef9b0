namespace Welsavio.Core.Pet;

public readonly record struct PetFrame(int Row, int Column, double Duration);

/// <summary>
/// Layout of the pet sheet: eight columns of 192x208 cells. Sheets with nine, eleven
/// or twelve rows are accepted as drawn; anything else is the wrong file.
/// </summary>
public static class PetSheet
{
    public const int Columns = 8;
    public const int CellWidth = 192;
    public const int CellHeight = 208;

    /// <summary>Rows accepted: nine, eleven or twelve; null for any other size.</summary>
    public static int? RowsFor(int pixelWidth, int pixelHeight)
    {
        // Width must be exactly 8 x 192 = 1536 px, and height a whole number of 208 px rows.
        // Example: 2496 px high gives 12 rows, while 2288 (11 rows) and 1872 (9 rows) are also
        // accepted.
        var ok = pixelWidth == Columns * CellWidth
                 && pixelHeight % CellHeight == 0
                 && pixelHeight / CellHeight is 9 or 11 or 12;
        return ok ? pixelHeight / CellHeight : null;
    }

    public static bool HasGaze(int rows) => rows >= 11;

    /// <summary>The listening row (row 11) is drawn only on twelve-row sheets.</summary>
    public static bool HasListening(int rows) => rows >= 12;
}

/// <summary>
/// Which sheet row plays for each state, and the hold time of each frame; the last
/// frame of a row pauses longer.
/// </summary>
public static class PetCycles
{
    private static readonly IReadOnlyList<PetFrame> IdleCycle =
    [
        new(0, 0, 0.28), new(0, 1, 0.11), new(0, 2, 0.11),
        new(0, 3, 0.14), new(0, 4, 0.14), new(0, 5, 0.32),
    ];

    /// <summary>Resting cycle - the idle row with every frame held six times as long.</summary>
    public static readonly IReadOnlyList<PetFrame> RestingIdle =
        IdleCycle.Select(f => f with { Duration = f.Duration * 6 }).ToArray();

    public static IReadOnlyList<PetFrame> Cycle(PetState state) => state switch
    {
        PetState.RunningRight => Row(1, 8, 0.12, 0.22),
        PetState.RunningLeft => Row(2, 8, 0.12, 0.22),
        PetState.Waving => Row(3, 4, 0.14, 0.28),
        PetState.Jumping => Row(4, 5, 0.14, 0.28),
        PetState.Failed => Row(5, 8, 0.14, 0.24),
        PetState.Waiting => Row(6, 6, 0.15, 0.26),
        PetState.Working => Row(7, 6, 0.12, 0.22),
        PetState.Review => Row(8, 6, 0.15, 0.28),
        PetState.Listening => Row(11, 6, 0.24, 0.6),
        _ => IdleCycle,
    };

    private static PetFrame[] Row(int row, int count, double each, double last)
        => Enumerable.Range(0, count)
            .Select(i => new PetFrame(row, i, i == count - 1 ? last : each)).ToArray();
}

/// <summary>
/// Playback plan for one state. Transient states play three times and then hold the
/// resting idle cycle until the state is superseded. Reduce motion never animates:
/// pose 0 of the state's row, held.
/// </summary>
public sealed record PetSequence(IReadOnlyList<PetFrame> Frames, int? LoopStart)
{
    /// <param name="held">Held states never time out and loop their own row like idle.</param>
    public static PetSequence Make(PetState state, bool held, bool reduceMotion)
    {
        if (reduceMotion)
            return new([PetCycles.Cycle(state)[0]], null);
        if (state == PetState.Idle)
            return new(PetCycles.RestingIdle, 0);    // resting cycle IS the idle motion
        if (held)
            return new(PetCycles.Cycle(state), 0);
        var cycle = PetCycles.Cycle(state);
        // Example: a six-frame row yields 18 frames before the resting idle tail, and LoopStart 18
        // makes only that tail repeat.
        return new([.. cycle, .. cycle, .. cycle, .. PetCycles.RestingIdle], cycle.Count * 3);
    }
}

/// <summary>
/// Gaze rows 9 and 10: sixteen poses, eight per row. Given the pet's on-screen position
/// and the pointer it picks the pose facing the pointer - a 16-way pick over 22.5 degree
/// sectors clockwise from up. Inside a 1 px dead circle there is no new pose.
/// </summary>
public static class PetGaze
{
    /// <summary>Pointer inside the 1 px dead circle - hold the last pose (null).</summary>
    public static PetFrame? Frame(double centerX, double centerY, double targetX, double targetY)
    {
        var dx = targetX - centerX;
        var dy = centerY - targetY;         // screen y grows downward; the sheet's 0 is straight up
        if (Math.Sqrt((dx * dx) + (dy * dy)) <= 1)
            return null;
        // Atan2(dx, dy) measures clockwise from up. Example: a pointer straight right gives dx >
        // 0, dy = 0, a bearing of 90 and pose 4. Adding 360 and taking the modulo keeps the result
        // in 0..360.
        var bearing = (Math.Atan2(dx, dy) * 180 / Math.PI + 360) % 360;
        // Bearings of 348.75 and above round to 16, and the modulo folds that back to pose 0 (up).
        var pose = (int)Math.Round(bearing / 22.5, MidpointRounding.AwayFromZero) % 16;
        // Poses 0-7 map to row 9 and poses 8-15 to row 10, column pose % 8. Duration 0 because
        // gaze poses are not timed.
        return new PetFrame(9 + (pose / 8), pose % 8, 0);
    }
}
