using System.Linq;
using Welsavio.Core.Bridge;

namespace Welsavio.Core.Recording;

/// <summary>What the service does about the microphone given what the session now knows. The
/// planner owns every decision; the service owns the I/O that acts on it.</summary>
public readonly record struct MicPlan(bool DropCandidate, AudioInputDevice? Open, bool Beside, bool RetryLater)
{
    public static readonly MicPlan Nothing = new(false, null, false, false);
}

/// <summary>
/// Input selection for the recorder. A microphone is not a constant of the session: devices
/// appear and disappear at runtime, and a default that was alive at session start can die while
/// recording is live. Policy and candidate lifecycle live here; enumeration, matching and stream
/// handling stay with the caller, who hands those decisions in.
/// Pure so the rebuild path, avoidance, and the order of operations around a swap are tested without
/// an audio device.
/// </summary>
public sealed class MicSwitchPlanner
{
    /// <summary>Failures a device is allowed before it stops being chosen.</summary>
    public const int FailuresBeforeSkip = 2;

    /// <summary>Let endpoint volume and driver state settle before capturing from a freshly selected
    /// default: the first buffers from such a device can come out silent.</summary>
    public static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(1);

    /// <summary>A rebuild that failed again waits before the next attempt.</summary>
    public static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(15),
    ];

    /// <summary>How long a newly opened microphone gets to produce its first buffer before the
    /// attempt is treated as failed and the next in line is tried.</summary>
    public static readonly TimeSpan FirstBufferTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How long a running microphone may go without a buffer before it is treated as
    /// silently stalled. Longer than <see cref="SettleDelay"/> on purpose.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(5);

    public MicSwitchPlanner(string? preferred)
    {
        Preferred = preferred;
    }

    public string? Preferred { get; private set; }
    public int RebuildFailures { get; private set; }

    public IReadOnlyCollection<string> Avoided => _avoided;
    readonly HashSet<string> _avoided = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _failures = new(StringComparer.Ordinal);

    /// <summary>A new preferred device: failures and avoidance earned against the old target are
    /// void.</summary>
    public void SetPreferred(string? uid)
    {
        Preferred = uid;
        _avoided.Clear();
        _failures.Clear();
    }

    public AudioInputDevice? Resolve(IReadOnlyList<AudioInputDevice> devices)
    {
        // Avoided devices are passed over while anything else is present.
        var eligible = devices.Where(d => !_avoided.Contains(d.Uid)).ToList();
        // Order: preferred, system default, built-in transport, any eligible device; if every
        // device is avoided, the same order is tried again over all devices, so a present device
        // is always returned.
        return
            eligible.FirstOrDefault(d => Preferred is not null && d.Uid == Preferred) ??
            eligible.FirstOrDefault(d => d.IsSystemDefault) ??
            eligible.FirstOrDefault(d => d.Transport == "builtin") ??
            eligible.FirstOrDefault() ??
            devices.FirstOrDefault(d => d.Uid == Preferred) ??
            devices.FirstOrDefault(d => d.IsSystemDefault) ??
            devices.FirstOrDefault();
    }

    /// <summary>
    /// What the service should do about the microphone, given both sides of the question at once.
    /// <paramref name="activeUid"/> is the stream actually engaged. <paramref name="candidateUid"/> is
    /// the half-open attempt and is the only thing ever left to conclude.
    ///
    /// A replacement for an engaged stream opens beside it rather than after closing it, so the
    /// recording is never left without a microphone. If the pass settles on the device that was
    /// already open, no stream work happens at all and the candidate is dropped instead.
    /// </summary>
    public MicPlan Plan(IReadOnlyList<AudioInputDevice> devices, string? activeUid, string? candidateUid)
    {
        var present = devices.Select(d => d.Uid).ToHashSet(StringComparer.Ordinal);
        // Avoidance and failure counts are dropped for devices that have gone, so a reconnected
        // device starts with a clean record.
        _avoided.IntersectWith(present);
        foreach (var uid in _failures.Keys.Where(k => !present.Contains(k)).ToList()) _failures.Remove(uid);

        var target = Resolve(devices);
        if (activeUid is not null)
        {
            // Nothing better is on offer; a candidate still pending for some other device is
            // abandoned.
            if (target is null || target.Uid == activeUid)
                return candidateUid is not null && candidateUid != target?.Uid
                    ? new MicPlan(DropCandidate: true, Open: null, false, false)
                    : MicPlan.Nothing;
            // The wanted device is already being opened; opening it again would duplicate the
            // attempt.
            if (candidateUid == target.Uid) return MicPlan.Nothing;
            // The replacement opens beside the engaged stream; any older candidate is dropped
            // first.
            return new MicPlan(candidateUid is not null, target, Beside: true, false);
        }

        // With no engaged stream, an open attempt is already in flight and its outcome is awaited.
        if (candidateUid is not null) return MicPlan.Nothing;
        return target is not null
            ? new MicPlan(false, target, false, false)
            : new MicPlan(false, null, false, RetryLater: true);
    }

    /// <summary>True when this is a repeat offense and the device has just been suppressed.</summary>
    public bool NoteFailure(string uid)
    {
        var count = _failures.GetValueOrDefault(uid) + 1;
        _failures[uid] = count;
        // With FailuresBeforeSkip at 2, the first failure only counts and the second puts the
        // device on the avoided list.
        if (count < FailuresBeforeSkip) return false;
        _avoided.Add(uid);
        return true;
    }

    /// <summary>A device that recorded is trusted again; the retry budget resets with it.</summary>
    public void NoteRecording(string uid)
    {
        _failures.Remove(uid);
        RebuildFailures = 0;
    }

    public TimeSpan NextRebuildDelay()
    {
        // Delays run 2, 4, 8, 15 seconds, then stay at 15 for every later failure.
        var delay = RetryDelays[Math.Min(RebuildFailures, RetryDelays.Length - 1)];
        RebuildFailures++;
        return delay;
    }
}
