using System.Text.Json;
using Welsavio.Core.Bridge;

namespace Welsavio.Core.Notifications;

/// <summary>
/// Where a decided notification goes and how actions come back: what the bridge
/// does with it once posting is chosen. The rules themselves
/// (NotificationRouting) do not involve this.
///
/// The page can post notifications, withdraw them by id, and set whether
/// meeting reminders and detected meetings are prompted, in one call.
/// </summary>
public static class NotificationBridge
{
    public static void Register(
        BridgeDispatcher dispatcher,
        INotificationSink sink,
        string defaultActionTitle)
    {
        dispatcher.Register("notify", payload =>
        {
            var notification = DesktopNotification.FromPayload(payload, defaultActionTitle)
                ?? throw new InvalidOperationException(
                    "welsavioNative: notify needs { id, title, body, url, kicker, actionTitle }");
            sink.Post(notification);
            return Task.FromResult<object?>(null);
        });

        dispatcher.Register("withdrawNotifications", payload =>
        {
            var ids = new List<string>();
            if (payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("ids", out var array)
                && array.ValueKind == JsonValueKind.Array)
            {
                // Non-string entries are skipped without error; an empty or missing list never
                // reaches the sink.
                ids.AddRange(array.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!));
            }

            if (ids.Count > 0)
            {
                sink.Withdraw(ids);
            }

            return Task.FromResult<object?>(null);
        });

        dispatcher.Register("setMeetingPrompts", payload =>
        {
            // Both flags must be real JSON booleans; strings like "true" or a missing key throw
            // rather than default to off.
            if (payload.ValueKind != JsonValueKind.Object
                || !TryBool(payload, "meeting_reminder", out var reminder)
                || !TryBool(payload, "meeting_detected", out var detected))
            {
                throw new InvalidOperationException(
                    "welsavioNative: setMeetingPrompts needs { meeting_reminder, meeting_detected }");
            }

            sink.SetMeetingPrompts(reminder, detected);
            return Task.FromResult<object?>(null);
        });
    }

    /// <summary>
    /// The one message a clicked toast sends back to the page, asking it to open
    /// the given path.
    /// </summary>
    public static string OpenMessage(string path) => JsonSerializer.Serialize(
        new { type = BridgeShim.OpenType, path },
        RecordingBridge.Json);

    private static bool TryBool(JsonElement obj, string name, out bool value)
    {
        value = false;
        // The last clause only assigns value and is always true once the kind is a boolean.
        return obj.TryGetProperty(name, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            && (value = v.GetBoolean()) == v.GetBoolean();
    }

}

/// <summary>
/// Where a notification goes: the pet's speech bubble if the pet is showing,
/// nowhere when the pet is hidden and the user is looking at the main window,
/// and the system otherwise. Deciding this in one place keeps the two sources
/// from drifting apart.
/// </summary>
public static class NotificationRouting
{
    public static NotificationRoute Decide(bool petShowing, bool lookingAtMainWindow)
        => petShowing ? NotificationRoute.PetBubble
        : lookingAtMainWindow ? NotificationRoute.Nothing
        : NotificationRoute.System;
}
