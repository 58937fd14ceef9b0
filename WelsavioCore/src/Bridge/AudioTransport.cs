namespace Welsavio.Core.Bridge;

/// Classifies how an audio endpoint reaches the PC, from its device enumerator
/// name or, failing that, the enumerator segment of its device interface path.
public static class AudioTransport
{
    public const string BuiltIn = "builtin";
    public const string Usb = "usb";
    public const string Bluetooth = "bluetooth";
    public const string Virtual = "virtual";
    public const string Pci = "pci";

    /// <param name="enumeratorName">CoreAudio's PKEY_Device_EnumeratorName, tried first.</param>
    /// <param name="instancePath">The endpoint's device interface path, used when the
    /// enumerator name is missing.</param>
    public static string? FromEndpoint(string? enumeratorName, string? instancePath)
    {
        // A blank enumerator name counts as missing, so the path is parsed instead.
        var enumerator = string.IsNullOrWhiteSpace(enumeratorName) ? EnumeratorOf(instancePath) : enumeratorName;
        // An unrecognised or absent enumerator gives null rather than a guessed transport.
        if (string.IsNullOrWhiteSpace(enumerator))
            return null;
        // Bluetooth adapters enumerate under several BTH* names; matched by prefix
        // rather than a list.
        return enumerator.Trim().ToUpperInvariant() switch
        {
            "USB" => Usb,
            var t when t.StartsWith("BTH", StringComparison.Ordinal) => Bluetooth,
            "HDAUDIO" or "INTELAUDIO" or "ACPI" => BuiltIn,
            "PCI" => Pci,
            "ROOT" => Virtual,
            _ => null,
        };
    }

    /// An interface path is `{class GUID}.{instance path}`; the instance path is
    /// `Enumerator\ID\Instance`. Take the enumerator from there when no name came
    /// through.
    static string? EnumeratorOf(string? instancePath)
    {
        // The path is assumed to use backslash separators, as Windows device paths do.
        if (string.IsNullOrWhiteSpace(instancePath)) return null;
        var path = instancePath.Trim();
        if (path.StartsWith('{'))
        {
            // Skips the braced class GUID and its trailing dot, leaving the instance path.
            var dot = path.IndexOf("}.", StringComparison.Ordinal);
            if (dot >= 0) path = path[(dot + 2)..];
        }
        var slash = path.IndexOf('\\');
        // A slash at index 0 means an empty enumerator segment, so it is treated as absent.
        return slash > 0 ? path[..slash] : null;
    }
}
