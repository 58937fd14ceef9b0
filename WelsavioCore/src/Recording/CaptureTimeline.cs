namespace Welsavio.Core.Recording;

/// <summary>
/// Active recording time on the capture clock: time since Start minus the pauses, frozen by Stop.
/// Shared by the session and the capture threads, so every member takes the lock.
/// </summary>
public sealed class CaptureTimeline
{
    private readonly object _lock = new();
    private TimeSpan _counted;
    // Start of the running stretch not yet added to _counted; null while paused, stopped or not started.
    private TimeSpan? _runningSince;
    private bool _paused;

    public bool IsPaused
    {
        get { lock (_lock) return _paused; }
    }

    public void Start(TimeSpan now)
    {
        lock (_lock)
        {
            _counted = TimeSpan.Zero;
            _runningSince = now;
            _paused = false;
        }
    }

    public void Pause(TimeSpan now)
    {
        lock (_lock)
        {
            if (_runningSince is not { } since) return;
            _counted += now - since;
            _runningSince = null;
            _paused = true;
        }
    }

    public void Resume(TimeSpan now)
    {
        lock (_lock)
        {
            if (!_paused) return;
            _runningSince = now;
            _paused = false;
        }
    }

    /// <summary>Freezes the elapsed time; a stop while paused counts nothing more.</summary>
    public void Stop(TimeSpan now)
    {
        lock (_lock)
        {
            if (_runningSince is { } since) _counted += now - since;
            _runningSince = null;
            _paused = false;
        }
    }

    /// <summary>Active time at <paramref name="now"/>; after Stop, <paramref name="now"/> is ignored.</summary>
    public TimeSpan Elapsed(TimeSpan now)
    {
        lock (_lock)
            return _runningSince is { } since ? _counted + (now - since) : _counted;
    }
}
