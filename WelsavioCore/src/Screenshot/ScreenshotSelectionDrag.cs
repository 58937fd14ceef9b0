namespace Welsavio.Core.Screenshot;

/// <summary>
/// The cursor a selection handle and a window row each show.
/// </summary>
public enum SelectionCursor
{
    /// <summary>
    /// Crosshair is the default cursor.
    /// </summary>
    Crosshair,
    Arrow,
    Move,
    ResizeWestEast,
    ResizeNorthSouth,
    ResizeNorthWestSouthEast,
    ResizeNorthEastSouthWest,
}

/// <summary>
/// How a selection outline is drawn.
/// </summary>
public enum SelectionStyle
{
    /// <summary>
    /// Hover is the default outline style.
    /// </summary>
    Hover,
    Committed,
    Selected,
}
