using Microsoft.Win32;
using Welsavio.Core.Meetings;

namespace Welsavio.Windows.Platform;

/// <summary>
/// Who holds the microphone right now, from Windows' microphone consent store: each app that used
/// it has a key whose LastUsedTimeStop stays 0 while the use lasts. Desktop apps sit under
/// NonPackaged, named by their exe path with '#' for '\'; packaged apps by package family name.
/// </summary>
internal sealed class MicrophoneSessions(Action<string> log) : IMicrophoneUsage
{
    private const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    private bool _reportedMissing;

    /// <summary>Registry failures propagate; the detector treats them as an unreadable poll.</summary>
    public IReadOnlyList<MicrophoneUse> InUse()
    {
        var uses = new List<MicrophoneUse>();
        using var store = Registry.CurrentUser.OpenSubKey(Store);
        if (store is null)
        {
            // Polled every two seconds: say it once.
            if (!_reportedMissing) log("meeting detection: no microphone consent store; nothing to watch");
            _reportedMissing = true;
            return uses;
        }

        foreach (var name in store.GetSubKeyNames())
        {
            using var app = store.OpenSubKey(name);
            if (app is null) continue;
            if (name == "NonPackaged")
            {
                foreach (var exe in app.GetSubKeyNames())
                {
                    using var use = app.OpenSubKey(exe);
                    if (use is not null && Active(use)) uses.Add(new MicrophoneUse(exe.Replace('#', '\\')));
                }
            }
            else if (Active(app))
            {
                uses.Add(new MicrophoneUse(name));
            }
        }

        return uses;
    }

    // A use has begun and not yet stopped.
    private static bool Active(RegistryKey key)
        => key.GetValue("LastUsedTimeStart") is long start && start != 0
           && key.GetValue("LastUsedTimeStop") is long stop && stop == 0;
}
