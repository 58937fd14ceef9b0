using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsavio.Core.Recording;

/// <summary>
/// One bucket's progress inside handoff.json. A leg's body goes out whole in one request,
/// so <see cref="PutDone"/> ("the whole body went out with a 2xx") is the only put progress,
/// and it alone gates the confirm: a half-written body is never confirmed.
/// </summary>
public sealed class UploadLegState
{
    [JsonPropertyName("upload_id")]
    public required string UploadId { get; set; }

    /// <summary>The presigned URL, persisted so a resume never re-mints it.</summary>
    [JsonPropertyName("url")]
    public required string Url { get; set; }

    [JsonPropertyName("method")]
    public required string Method { get; set; }

    [JsonPropertyName("headers")]
    public Dictionary<string, string> Headers { get; set; } = new();

    [JsonPropertyName("put_done")]
    public bool PutDone { get; set; }

    [JsonPropertyName("confirmed")]
    public bool Confirmed { get; set; }

    /// <summary>True while the bytes still have to go out: neither the put finished nor a
    /// confirm happened. Not serialized.</summary>
    [JsonIgnore]
    public bool NeedsBytes => !PutDone && !Confirmed;
}

/// <summary>
/// handoff.json — the single source of truth for the upload handoff.
/// Rewritten atomically (tmp + rename) on every state change.
/// </summary>
public sealed class UploadManifest
{
    public const string FileName = "handoff.json";

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("duration")]
    public int Duration { get; set; }

    [JsonPropertyName("mixed_file")]
    public required String MixedFile { get; set; }

    [JsonPropertyName("mixed_content_type")]
    public String MixedContentType { get; set; }

    [JsonPropertyName("calendar_event_id")]
    public String CalendarEventId { get; set; }

    [JsonPropertyName("channel_file")]
    public String ChannelFile { get; set; }

    [JsonPropertyName("channel_content_type")]
    public String ChannelContentType { get; set; }

    [JsonPropertyName("recording_id")]
    public String RecordingId { get; set; }            // idempotency key

    [JsonPropertyName("abandoned_recording_ids")]
    public List<String> AbandonedRecordingIds { get; set; }

    /// <summary>UTC.</summary>
    [JsonPropertyName("minted_at")]
    public DateTimeOffset? MintedAt { get; set; }

    [JsonPropertyName("video")]
    public UploadLegState Video { get; set; }

    [JsonPropertyName("channel")]
    public UploadLegState Channel { get; set; }        // null = no mic device at all

    [JsonPropertyName("state")]
    public HandoffState State { get; set; }

    [JsonPropertyName("last_error")]
    public String LastError { get; set; }

    /// <summary>
    /// Enums are written as snake_case names, and the converter's second argument also lets numeric
    /// values be read back. Null legs and strings are left out of the file, so an absent "channel"
    /// reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, true) },
    };

    public static UploadManifest? Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        try
        {
            // A missing file and malformed JSON both come back as null, so a corrupt handoff.json
            // looks the same as no handoff at all. Other I/O errors are not caught and reach the
            // caller.
            return File.Exists(path) ? JsonSerializer.Deserialize<UploadManifest>(File.ReadAllText(path), Json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(string directory)
    {
        var path = Path.Combine(directory, FileName);
        var tmp = path + ".tmp";
        // The full body goes to the .tmp sibling first, so a crash mid-write leaves the previous
        // handoff.json intact.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // Overwriting rename swaps in the new state in one step; without overwrite the second save
        // would throw.
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>
/// Start-up recovery, one task no matter how many bodies are waiting: every unfinished
/// directory is handed to <see cref="HandoffRunner"/> on a single chain, so two runs
/// never overlap and the same directory is never queued twice.
/// </summary>
public sealed class UploadRecovery
{
    private readonly RecordingStore _store;
    private readonly Func<string, UploadManifest, UploadEngine?> _engineFor;
    private readonly Action<string>? _log;
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;
    private readonly object _lock = new();
    private readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);
    private Task _chain = Task.CompletedTask;   // runs are serialized on this chain
    private bool _swept;

    public UploadRecovery(
        RecordingStore store,
        Func<string, UploadManifest, UploadEngine?> engineFor,
        Action<string>? log = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _store = store;
        _engineFor = engineFor;
        _log = log;
        _delay = delay;
    }

    /// <summary>
    /// Queue every unfinished directory, except <paramref name="skipDirectory"/> — the one
    /// a recording running in THIS process is about to claim — at most once per process.
    /// The skip is judged by full path, case-insensitively.
    /// Calling more than once queues nothing new.
    /// </summary>
    public void SweepOnce(string? skipDirectory)
    {
        lock (_lock)
        {
            // The flag is set under the lock before scanning, so concurrent callers cannot both
            // sweep. The scan itself runs outside the lock.
            if (_swept) return;
            _swept = true;
        }

        foreach (var directory in _store.ScanUnfinished())
        {
            // Both sides go through GetFullPath, so relative and absolute spellings of the same
            // directory still match.
            if (skipDirectory != null &&
                string.Equals(Path.GetFullPath(directory), Path.GetFullPath(skipDirectory), StringComparison.OrdinalIgnoreCase))
                continue;   // the directory a recording in this process is about to claim

            Enqueue(directory);
        }
    }

    /// <summary>
    /// Run <see cref="HandoffRunner"/> for one directory, strictly queued behind
    /// whatever is already running. A directory that is already queued is not queued again.
    /// </summary>
    public void Enqueue(string directory)
    {
        lock (_lock)
        {
            // The set holds a directory from queueing until its run ends. A second Enqueue in that
            // window is dropped, not chained.
            if (!_queued.Add(directory)) return;

            // ContinueWith without options runs whether the previous run succeeded or faulted, so
            // one failed directory never stalls the rest. Unwrap makes the chain wait for
            // RunAsync's own task, not just its start.
            _chain = _chain.ContinueWith(
                _ => RunAsync(directory),
                TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// The chain that is currently live; it completes once every queued run has finished.
    /// Read under the same lock that <see cref="Enqueue"/> takes.
    /// </summary>
    public Task WhenIdle() { lock (_lock) return _chain; }

    private async Task RunAsync(string directory)
    {
        try
        {
            // The engine factory is closed over the directory so HandoffRunner only has to supply
            // the loaded manifest.
            var result = await HandoffRunner.RunAsync(directory, m => _engineFor(directory, m), null, _delay).ConfigureAwait(false);
            if (_log != null)
                _log(result switch
                {
                    HandoffOutcome.Done d => $"recovery: uploaded {Path.GetFileName(directory)} as {d.RecordingId}",
                    HandoffOutcome.Failed f => $"recovery: {Path.GetFileName(directory)} still not uploaded ({f.Message}); retrying next launch",
                    _ => $"recovery: {Path.GetFileName(directory)} finished",
                });
        }
        finally
        {
            // Released on finish OR throw, so the directory can be queued again later.
            lock (_lock) _queued.Remove(directory);
        }
    }
}
