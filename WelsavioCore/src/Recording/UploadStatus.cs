namespace Welsavio.Core.Recording;

/// <summary>Where the upload of a finished recording stands, for example "idle", "uploading", "transcribing" or "failed".</summary>
public sealed record UploadStatus(string Phase, string? RecordingId = null, string? Message = null)
{
    /// <summary>
    /// The single shared idle value; Phase is compared as a string elsewhere, so these phase names
    /// must stay exactly as spelled.
    /// </summary>
    public static readonly UploadStatus Idle = new("idle");

    public static UploadStatus Uploading(string? id) => new("uploading", id);

    public static UploadStatus Transcribing(string? id) => new("transcribing", id);

    public static UploadStatus Failed(string message, string? id) => new("failed", id, message);
}
