/*
 * Turns a JSON message into one of six chat event records, or null when it cannot be read. Parse
 * first checks an outer object whose "type" must equal MessageType, then reads the nested "event"
 * object, whose own "type" string picks the record. Fields are read leniently, so a missing field
 * still yields a record.
 */
using System.Text.Json;

namespace Welsavio.Core.Pet;

public abstract record PetChatEvent
{
    public const string MessageType = "welsavio-pet-chat";

    public static PetChatEvent? Parse(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Any shape mismatch returns null rather than throwing; for example
            // {"type":"welsavio-pet-chat","event":{}} fails because the event lacks a "type".
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out JsonElement rootType)
                || rootType.ValueKind != JsonValueKind.String
                || rootType.GetString() != MessageType
                || !root.TryGetProperty("event", out JsonElement evt)
                || evt.ValueKind != JsonValueKind.Object
                || !evt.TryGetProperty("type", out JsonElement typeElement)
                || typeElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // A field that is absent, null or not a string becomes "", so the records never hold
            // null strings.
            string Str(string key) => evt.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "")
                : "";

            // Event type names are matched case-sensitively, and an unlisted name gives null.
            return typeElement.GetString() switch
            {
                "ready" => new Ready(),
                "close" => new Close(),
                "sending" => new Sending(Str("clientId"), Str("prompt")),
                "sent" => new Sent(Str("clientId"), Str("conversationId"), Str("prompt")),
                "sendFailed" => new SendFailed(Str("clientId"), Str("message")),
                "replied" => new Replied(Str("clientId"), Str("conversationId"), Str("text"),
                    evt.TryGetProperty("failed", out JsonElement f) && f.ValueKind == JsonValueKind.True),
                _ => null
            };
        }
        catch (JsonException)
        {
            // Text that is not valid JSON is reported as null, the same as an unrecognized
            // message.
            return null;
        }
    }

    public sealed record Ready : PetChatEvent;
    public sealed record Close : PetChatEvent;
    public sealed record Sending(string ClientId, string Prompt) : PetChatEvent;
    public sealed record Sent(string ClientId, string ConversationId, string Prompt) : PetChatEvent;
    public sealed record SendFailed(string ClientId, string Message) : PetChatEvent;
    public sealed record Replied(string ClientId, string ConversationId, string Text, bool Failed) : PetChatEvent;
}

public sealed record PetChatCard(string Id, string Title, string Detail, PetChatCardStatus Status);

public sealed record PetChatText(
    string Thinking,
    string YourAttachment,
    string ReplyReady,
    string ReplyFailed,
    string StillWorking,
    string SendFailed);
