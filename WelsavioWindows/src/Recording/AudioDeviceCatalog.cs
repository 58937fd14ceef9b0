/*
 * Caches the WASAPI microphone list for up to ten seconds under a lock. Only one caller enumerates
 * devices at a time, and others get the previous list meanwhile. Invalidate forces the next call
 * to enumerate again, and the preferred microphone id is saved through shell preferences.
 */
namespace Welsavio.Windows.Recording;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Welsavio.Core.Bridge;
using Welsavio.Windows.Platform;

/// The microphones, listed at most once per `MaxAge` and never by two callers at once.
internal sealed class AudioDeviceCatalog : IAudioDeviceCatalog
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(10);

    private readonly ShellPreferences _preferences;
    private readonly object _lock = new();
    private IReadOnlyList<AudioInputDevice>? _cache;
    private long _cachedAt;
    private IReadOnlyList<AudioInputDevice> _last = Array.Empty<AudioInputDevice>();
    private bool _reading;

    public AudioDeviceCatalog(ShellPreferences preferences)
    {
        _preferences = preferences;
    }

    public IReadOnlyList<AudioInputDevice> Inputs()
    {
        lock (_lock)
        {
            // The age is measured from the timestamp of the last successful read, so a list read 9
            // s ago is returned and one read 10 s ago is not.
            if (_cache is { } cached && Stopwatch.GetElapsedTime(_cachedAt) < MaxAge)
            {
                return cached;
            }

            // Another caller is already reading: hand out the previous list meanwhile.
            if (_reading)
            {
                // Until a read succeeds, this is the empty array.
                return _last;
            }

            _reading = true;
        }

        try
        {
            // Enumeration runs outside the lock so other callers are not blocked. On a
            // COMException the cache and the previous list stay as they were, and an empty list is
            // returned.
            var inputs = WasapiDevices.Inputs();
            lock (_lock)
            {
                _cache = _last = inputs;
                _cachedAt = Stopwatch.GetTimestamp();
            }

            return inputs;
        }
        catch (COMException e)
        {
            Log.Error("could not list microphones", e);
            return Array.Empty<AudioInputDevice>();
        }
        finally
        {
            lock (_lock)
            {
                _reading = false;
            }
        }
    }

    public void Invalidate()
    {
        lock (_lock)
        {
            _cache = null;
        }
    }

    public string? Preferred
    {
        get => _preferences.MicrophoneId;
        set
        {
            _preferences.MicrophoneId = value;
            _preferences.Save();
        }
    }
}
