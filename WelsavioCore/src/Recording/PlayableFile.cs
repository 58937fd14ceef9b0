namespace Welsavio.Core.Recording;

/// <summary>
/// A playable file by name, with the content type it is sent as.
/// </summary>
public sealed record PlayableFile(string FileName, string ContentType);
