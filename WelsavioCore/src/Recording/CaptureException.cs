namespace Welsavio.Core.Recording;

/// <summary>
/// A capture source stopped producing audio mid-session; <see cref="Side"/> names which one.
/// </summary>
public sealed class CaptureException : Exception
{
    public CaptureException(CaptureSide side, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Tells callers which source stopped, so recovery can target that side.
        Side = side;
    }

    public CaptureSide Side { get; }
}
