using System.IO;
using System.Text.Json;

namespace Welsavio.Windows.Platform;

/// <summary>
/// The user's shell settings, one JSON file per user. One instance is shared by everything that
/// reads them; each change is saved at once by whoever made it.
/// </summary>
internal sealed class ShellPreferences
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object _gate = new();
    private string _path = "";

    /// <summary>The chosen microphone's endpoint id; null follows the system default.</summary>
    public string? MicrophoneId { get; set; }

    // Both prompts start on, as the detector does.
    public bool MeetingDetectionEnabled { get; set; } = true;
    public bool MeetingRemindersEnabled { get; set; } = true;

    /// <summary>Meeting-app catalog ids that never prompt.</summary>
    public IEnumerable<string> MutedMeetingApps { get; set; } = [];

    public bool DesktopPetEnabled { get; set; } = true;

    /// <summary>The pet window's origin in screen pixels, as [x, y].</summary>
    public int[]? DesktopPetPosition { get; set; }

    /// <summary>A missing or unreadable file gives the defaults, saved over it on the next change.</summary>
    public static ShellPreferences Load(string path)
    {
        ShellPreferences? loaded = null;
        try
        {
            loaded = JsonSerializer.Deserialize<ShellPreferences>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warn($"preferences unreadable, using defaults ({ex.Message})");
        }

        loaded ??= new ShellPreferences();
        loaded._path = path;
        return loaded;
    }

    /// <summary>Callers save from the UI thread and the bridge alike, so saves take turns.</summary>
    public void Save()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error("could not save preferences", ex);
            }
        }
    }
}
