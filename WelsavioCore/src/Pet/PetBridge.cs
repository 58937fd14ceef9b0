using Welsavio.Core.Bridge;

namespace Welsavio.Core.Pet;

/// <summary>
/// Bridges for the desktop mascot switch: settings in the main window read and set
/// whether the companion window is enabled.
/// </summary>
public static class PetBridge
{
    public static void Register(BridgeDispatcher dispatcher, IDesktopPetSwitch pet)
    {
        dispatcher.Register("getDesktopPet", _ => Task.FromResult<object?>(Snapshot(pet)));
        dispatcher.Register("setDesktopPet", payload =>
        {
            // Only a JSON object with a real boolean "enabled" passes. A string "true", a number
            // or a missing key all throw before anything changes.
            if (payload.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !payload.TryGetProperty("enabled", out var enabled) ||
                enabled.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
                throw new InvalidOperationException("welsavioNative: setDesktopPet needs { enabled: boolean }");
            pet.SetEnabled(enabled.GetBoolean());
            // The reply reads IsEnabled after the set, so the caller sees the resulting state
            // rather than an echo of the request.
            return Task.FromResult<object?>(Snapshot(pet));
        });
    }

    private static Dictionary<string, object?> Snapshot(IDesktopPetSwitch pet) => new()
    {
        ["enabled"] = pet.IsEnabled,
    };
}
