namespace Welsavio.Windows.Shell.Pet;

/// <summary>The glyph leading a bubble's action: a record dot, a camera, or an open arrow.</summary>
internal enum PetBubbleGlyph
{
    Record,
    Video,
    Open,
}
