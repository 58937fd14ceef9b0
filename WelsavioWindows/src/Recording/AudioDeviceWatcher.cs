/*
 * Subscribes to Core Audio device notifications and folds additions, removals, state changes and
 * console-role capture default changes into a single Changed event after a quiet period. Property
 * changes raise PropertiesChanged at once, without coalescing. TryStart returns null when setup
 * throws, and Dispose stops any further firing.
 */
namespace Welsavio.Windows.Recording;

using System;
using System.Runtime.InteropServices;
using System.Threading;
using Welsavio.Windows.Platform;
using NAudio.CoreAudioApi;

/// Reports audio device changes, coalesced over `Coalesce` so a burst of notifications
/// fires once.
internal sealed class AudioDeviceWatcher : IDisposable
{
    public static readonly TimeSpan Coalesce = TimeSpan.FromMilliseconds(300);

    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDeviceNotificationClient _client;
    private readonly Timer _timer;
    private int _disposed;

    public event Action? Changed;
    public event Action? PropertiesChanged;

    private AudioDeviceWatcher()
    {
        // The timer starts disarmed, and Bump arms it as a one-shot. Each rearm pushes the
        // deadline back, so notifications at 0, 100 and 250 ms fire Changed once, at about 550 ms.
        _timer = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
        _enumerator = new MMDeviceEnumerator();
        _client = _enumerator.CreateNotificationClient(false);
        _client.DeviceAdded += (_, _) => Bump();
        _client.DeviceRemoved += (_, _) => Bump();
        _client.DeviceStateChanged += (_, _) => Bump();
        _client.DefaultDeviceChanged += (_, e) =>
        {
            // Only default changes for capture or all flows in the console role count, so a change
            // of default render device is ignored.
            if (e.Flow is DataFlow.Capture or DataFlow.All && e.Role == Role.Console)
            {
                Bump();
            }
        };
        _client.PropertyValueChanged += (_, _) => PropertiesChanged?.Invoke();
    }

    /// Null when the system offers no change notifications.
    public static AudioDeviceWatcher? TryStart()
    {
        try
        {
            return new AudioDeviceWatcher();
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or NotSupportedException)
        {
            Log.Error("audio devices: change notifications unavailable; Settings falls back to polling", e);
            return null;
        }
    }

    private void Bump()
    {
        if (Volatile.Read(ref _disposed) == 0)
        {
            _timer.Change(Coalesce, Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire()
    {
        // A callback already queued when Dispose runs sees the flag and does nothing.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            Log.Error("audio devices: change handler failed", e);
        }
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes a second Dispose a no-op. Because the flag is set first, Bump
        // stops rearming the timer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _timer.Dispose();
        _client.Dispose();
        _enumerator.Dispose();
    }
}
