using System.Text.Json;

namespace Welsavio.Core.Bridge;

/// <summary>
/// Routes the JS → host commands of the native bridge: parses the binding
/// envelope, calls the registered action, and serialises a reply envelope the
/// caller posts back.
/// </summary>
public sealed class BridgeDispatcher
{
    /// <summary>
    /// Action names are case-sensitive; registering the same action twice replaces the earlier
    /// handler.
    /// </summary>
    readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers = new(StringComparer.Ordinal);

    public void Register(string action, Func<JsonElement, Task<object?>> handler) => _handlers[action] = handler;

    /// <summary>
    /// Handles one raw envelope. Returns the serialised reply for the caller to
    /// post back, or null when the message is not a well-formed command.
    /// </summary>
    public async Task<string?> DispatchAsync(string messageJson)
    {
        JsonElement root;
        // Anything that is not JSON is dropped silently, since there is no id to reply to.
        try { root = JsonDocument.Parse(messageJson).RootElement; }
        catch (JsonException) { return null; }

        // Without the command type and a numeric id no reply can be correlated, so null is
        // returned instead of an error reply.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("type", out var type)
            || type.GetString() != BridgeShim.CommandType
            || !root.TryGetProperty("id", out var idEl)
            || idEl.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // Throws if the number is not an integer within Int64; the shim always sends a whole
        // sequence counter.
        var id = idEl.GetInt64();
        if (!root.TryGetProperty("action", out var actionEl) || actionEl.ValueKind != JsonValueKind.String)
            return Reply(id, null, "welsavioNative: malformed message");

        var action = actionEl.GetString()!;
        if (!_handlers.TryGetValue(action, out var handler))
            return Reply(id, null, $"welsavioNative: unknown action '{action}'");

        // An absent payload reaches the handler as an Undefined JsonElement.
        var payload = root.TryGetProperty("payload", out var p) ? p : default;
        try
        {
            // Handler exceptions become the reply's error text, so the page's promise rejects
            // rather than waiting forever.
            var result = await handler(payload).ConfigureAwait(false);
            return Reply(id, result, null);
        }
        catch (Exception ex) { return Reply(id, null, ex.Message); }
    }

    /// <summary>
    /// The field names and ReplyType must match what the shim's message listener reads.
    /// </summary>
    static string Reply(long id, object? value, string? error) => JsonSerializer.Serialize(
        new Dictionary<string, object?>
        {
            ["type"] = BridgeShim.ReplyType,
            ["id"] = id,
            ["value"] = value,
            ["error"] = error,
        },
        RecordingBridge.Json);
}
