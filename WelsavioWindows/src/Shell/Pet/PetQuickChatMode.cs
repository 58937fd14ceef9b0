namespace Welsavio.Windows.Shell.Pet;

/// <summary>How the quick chat opens: ready for typing, or listening.</summary>
internal enum PetQuickChatMode
{
    Type,
    Voice,
}
