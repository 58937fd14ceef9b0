namespace Welsavio.Core.Recording;

/// <summary>One exported channel file of a recording sent to the server: its multipart file
/// name and matching content type.</summary>
///
/// <param name="FileName">"me.m4a"/"me.wav" or "them.m4a"/"them.wav" — the multipart file
/// name the server switches codecs on.</param>
/// <param name="ContentType">"audio/mp4" or "audio/wav", to match the file name.</param>
public sealed record ExportedChannel(string FileName, string ContentType);
