namespace Welsavio.Windows.Shell.Pet;

/// <summary>An action a bubble offers: a caption, its glyph, and what it runs.</summary>
internal sealed record PetBubbleAction(string Title, PetBubbleGlyph Glyph, Action Run);
