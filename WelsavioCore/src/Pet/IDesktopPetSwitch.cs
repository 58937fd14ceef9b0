/*
 * Reads whether the desktop pet is enabled and sets it explicitly.
 */
namespace Welsavio.Core.Pet;

public interface IDesktopPetSwitch
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}
