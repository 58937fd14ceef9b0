using System.IO;

namespace Welsavio.Core.Recording;

/// <summary>Owns recording directories on disk: create, scan what needs attention, and sweep the
/// orphans. Directories are named <c>yyyyMMdd-HHmmss-&lt;rand&gt;</c> — sortable, collision-safe, and
/// human-findable. Creation is directory creation itself, not a marker file: a directory can never
/// exist without a recording in it.</summary>
public sealed class RecordingStore
{
    /// <summary>Directories unfinished for this long are abandoned for good and get swept. Generous
    /// on purpose — a user closing the app for a week with an unresolved failure must still come
    /// back to find their recording.</summary>
    public static readonly TimeSpan UnfinishedGrace = TimeSpan.FromDays(7);

    /// <summary>Directories that nothing explains — no manifest, no capture marker, no audio — are
    /// swept once they are older than this.</summary>
    public static readonly TimeSpan OrphanGrace = TimeSpan.FromHours(24);

    /// <summary>
    /// Matched case-insensitively by HasAnyAudio, so ".WAV" counts; any of these keeps a directory
    /// out of the one-day orphan sweep.
    /// </summary>
    private static readonly string[] AudioExtensions = [".wav", ".m4a", ".flac", ".aac"];

    /// <summary>
    /// Injectable so tests can fake directory age; the default reads the filesystem creation time
    /// as UTC.
    /// </summary>
    private readonly Func<string, DateTimeOffset> _createdAt;

    public RecordingStore(
        string baseDirectory,
        Func<string, DateTimeOffset>? createdAt = null)
    {
        BaseDirectory = baseDirectory;
        // Creation time is the only age clock for directories without a marker, and it drives both
        // sweeping and oldest-first ordering.
        _createdAt = createdAt ?? (dir => new DateTimeOffset(Directory.GetCreationTimeUtc(dir), TimeSpan.Zero));
    }

    public string BaseDirectory { get; }

    /// <summary>Create the directory for a recording starting now.</summary>
    public string CreateRecordingDirectory(DateTimeOffset now)
    {
        // Eight hex characters of a fresh GUID keep two recordings started in the same second from
        // sharing a directory.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        // UTC keeps names sortable across time-zone and daylight-saving changes, e.g.
        // 20240102-030405-1a2b3c4d.
        var path = Path.Combine(BaseDirectory, $"{now.UtcDateTime:yyyyMMdd-HHmmss}-{suffix}");
        // CreateDirectory returns the existing directory if the path is already there, so a name
        // clash would not throw.
        return Directory.CreateDirectory(path).FullName;
    }

    /// <summary>Directories with work still to do: everything with an upload manifest that isn't
    /// done. Oldest first, so retries converge in the order the recordings were made.</summary>
    public IReadOnlyList<string> ScanUnfinished() =>
        !Directory.Exists(BaseDirectory)
            ? []
            : Directory.GetDirectories(BaseDirectory)
                .Where(dir =>
                {
                    // A directory with no manifest is left to ScanUnmixed or the sweep, never
                    // retried here.
                    var manifest = UploadManifest.Load(dir);
                    return manifest is not null && manifest.State != HandoffState.Done;
                })
                .OrderBy(_createdAt)
                .ToList();

    /// <summary>Recordings whose capture was interrupted before the mixdown landed: no upload
    /// manifest yet, but the raw capture is in the directory. With a capture marker, only those
    /// belonging to <paramref name="apiBase"/> with fewer than three finalize attempts count;
    /// nothing older than the unfinished grace counts. Oldest first.</summary>
    public IReadOnlyList<string> ScanUnmixed(string apiBase, DateTimeOffset now) =>
        !Directory.Exists(BaseDirectory)
            ? []
            : Directory.GetDirectories(BaseDirectory)
                .Where(dir => UploadManifest.Load(dir) is null && HasRawCapture(dir))
                .Where(dir =>
                {
                    // The marker's own start time takes over from directory creation time as the
                    // grace clock.
                    var marker = CaptureMarker.Load(dir);
                    return marker is not null
                        ? marker.BelongsTo(apiBase) && marker.FinalizeAttempts < CaptureMarker.MaxFinalizeAttempts
                            && now - marker.StartedAt < UnfinishedGrace
                        : now - _createdAt(dir) < UnfinishedGrace; // no marker: grace from creation
                })
                .OrderBy(_createdAt)
                .ToList();

    /// <summary>
    /// Only the raw microphone capture counts; mixed output alone does not make a directory
    /// unmixed.
    /// </summary>
    private static bool HasRawCapture(string dir) => File.Exists(Path.Combine(dir, "mic.wav"));

    private static bool HasAnyAudio(string dir) =>
        Directory.EnumerateFiles(dir)
            .Any(f => AudioExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));

    /// <summary>The whole janitor policy: directories with a done manifest are garbage and reaped
    /// at once; unfinished manifests are reaped after the week; directories without a manifest but
    /// with a capture marker or any audio are reaped after the week too; directories with no
    /// explanation at all are reaped after a day. Returns what was deleted.</summary>
    public IReadOnlyList<string> SweepAtLaunch(DateTimeOffset now)
    {
        var deleted = new List<string>();
        if (!Directory.Exists(BaseDirectory))
        {
            return deleted;
        }

        foreach (var dir in Directory.GetDirectories(BaseDirectory))
        {
            // A creation time in the future yields a negative age, which never expires.
            var age = now - _createdAt(dir);
            var manifest = UploadManifest.Load(dir);
            // A Done manifest expires at any age; every other case waits out its grace, so a fresh
            // capture is never reaped mid-recording.
            var expired = manifest is not null
                ? manifest.State == HandoffState.Done || age > UnfinishedGrace
                : CaptureMarker.ExistsIn(dir) || HasAnyAudio(dir)
                    ? age > UnfinishedGrace
                    : age > OrphanGrace;
            // A failed delete is left out of the result and retried on the next launch.
            if (expired && TryDelete(dir))
            {
                deleted.Add(dir);
            }
        }

        return deleted;
    }

    /// <summary>Delete a recording directory, swallowing I/O failures — a locked file must never
    /// take the janitor down, and an undeleted directory gets another chance next sweep.</summary>
    public static bool TryDelete(string directory)
    {
        try
        {
            // Recursive, so the capture, marker and manifest go together.
            Directory.Delete(directory, recursive: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Delete named files from a directory, swallowing I/O failures per file. Used to drop
    /// intermediates once they've served their purpose.</summary>
    public static void DeleteFiles(string directory, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            try
            {
                // File.Delete does not throw for a missing file, so calling this twice is
                // harmless.
                File.Delete(Path.Combine(directory, name));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // best-effort: an undeleted intermediate costs disk, not correctness
            }
        }
    }
}
