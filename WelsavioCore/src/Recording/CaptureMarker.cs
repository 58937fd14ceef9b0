using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsavio.Core.Recording;

/// <summary>On-disk record of a recording that is owed to a server: capture.json. It names the
/// directory as a recording to finalize, who it is for, and when it started.</summary>
public sealed class CaptureMarker
{
    public const string FileName = "capture.json";

    /// <summary>Finalize attempts after which the recording is given up on.</summary>
    public const int MaxFinalizeAttempts = 3;

    [JsonPropertyName("version")] public int Version { get; set; } = 1;

    /// <summary>The server the recording is owed to.</summary>
    [JsonPropertyName("api_base")] public string ApiBase { get; set; } = "";

    /// <summary>The calendar event the recording is owed to, if any.</summary>
    [JsonPropertyName("calendar_event_id")] public string? CalendarEventId { get; set; }

    [JsonPropertyName("started_at")] public DateTimeOffset StartedAt { get; set; }

    /// <summary>Finalize attempts made so far for this recording.</summary>
    [JsonPropertyName("finalize_attempts")] public int FinalizeAttempts { get; set; }

    public bool BelongsTo(string apiBase) => Normalized(ApiBase) == Normalized(apiBase);

    static string Normalized(string value) => value.Trim().TrimEnd('/').ToLowerInvariant();

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static CaptureMarker? Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        try
        {
            if (!File.Exists(path)) return null;
            var marker = JsonSerializer.Deserialize<CaptureMarker>(File.ReadAllText(path), Options);
            // A marker with no server is treated as absent, since there is nobody to finalize for.
            return marker is { ApiBase: { Length: > 0 } } ? marker : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed markers read as absent rather than failing the caller.
            return null;
        }
    }

    public bool TrySave(string directory)
    {
        try
        {
            var path = Path.Combine(directory, FileName);
            // Writing a temporary file and then renaming it over the marker means a reader sees
            // either the old file or the new one, never a half-written one.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            // overwrite replaces an existing marker, which is needed when attempt counts are
            // re-saved.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The marker's presence is the whole signal: it names a directory that has to be
    /// finalized.</summary>
    public static bool ExistsIn(string directory) => File.Exists(Path.Combine(directory, FileName));
}
