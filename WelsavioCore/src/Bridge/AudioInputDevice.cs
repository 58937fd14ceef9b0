namespace Welsavio.Core.Bridge;

/// A microphone the recorder can capture from: the OS "system default" or a concrete
/// input endpoint.
public sealed record AudioInputDevice(string Uid, string Name, bool IsSystemDefault, string? Transport = null);
