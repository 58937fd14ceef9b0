namespace Welsavio.Core.Recording;

/// <summary>The outcome of taking a captured recording to its terminal state — the success-side
/// counterpart to the upload failures, so a caller branches totally instead of matching
/// exceptions.</summary>
public abstract record HandoffOutcome
{
    /// <summary>The recording is on the server and ready to transcribe; its directory is deleted.</summary>
    public sealed record Done(string RecordingId) : HandoffOutcome;

    /// <summary>Retries are exhausted or the failure needs the user. The directory and its manifest
    /// persist, so the same retry gets offered again on the next launch — a capture is never lost to
    /// a server outage. <paramref name="NeedsSignIn"/> is the signed-out case, which prompts the
    /// sign-in flow rather than a plain retry.</summary>
    public sealed record Failed(
        string? RecordingId,
        string Message,
        bool NeedsSignIn) : HandoffOutcome;
}

/// <summary>Runs an UploadEngine through its transient-retry budget and hands back a user-facing
/// outcome: retry transient failures on the backoff sequence, surface the rest. The delay is
/// injectable so tests run instantly.</summary>
public static class HandoffRunner
{
    /// <summary>0s immediately, then 5s / 30s / 2min — four attempts before surfacing a failure.</summary>
    public static readonly TimeSpan[] Delays = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)];

    public static async Task<HandoffOutcome> RunAsync(
        string directory,
        Func<UploadManifest, UploadEngine?> engineFor,
        Func<string, Task>? onMinted = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken ct = default)
    {
        // Tests pass an instant delay; production waits for real and honours cancellation.
        delay ??= Task.Delay;
        var manifest = UploadManifest.Load(directory);
        if (manifest is null)
        {
            // No RecordingId exists without a manifest, and sign-in cannot help, so this is a
            // plain failure.
            return new HandoffOutcome.Failed(null, "Recording handoff file is missing.", false);
        }

        // A manifest that already reached Done but whose directory delete failed on an earlier
        // launch: clean up and report success rather than running the engine's short-circuit.
        // Clean-up delete, best-effort.
        if (manifest.State == HandoffState.Done && manifest.RecordingId is { } finished)
        {
            // The result is ignored: a leftover Done directory is still reaped by the next
            // SweepAtLaunch.
            RecordingStore.TryDelete(directory);
            return new HandoffOutcome.Done(finished);
        }

        // attempt indexes Delays, so attempts 0 to 2 may retry and attempt 3 always surfaces: four
        // runs, 5s+30s+2min of waiting at most.
        for (var attempt = 0; ; attempt++)
        {
            // A fresh engine per attempt picks up the latest manifest, so work finished by an
            // earlier attempt resumes where it stopped.
            var engine = engineFor(manifest);
            if (engine is null)
            {
                // No engine can be built now; the directory stays for the next launch.
                return new HandoffOutcome.Failed(manifest.RecordingId, "Upload isn't available.", false);
            }
            try
            {
                // Cancellation surfaces as OperationCanceledException, which is not caught here
                // and propagates to the caller.
                var recordingId = await engine.RunAsync(onMinted, ct).ConfigureAwait(false);
                RecordingStore.TryDelete(directory);
                return new HandoffOutcome.Done(recordingId);
            }
            catch (UploadException e)
            {
                // Taken from the engine before deciding, so both the next attempt and the reported
                // RecordingId see progress made this attempt.
                manifest = engine.Manifest;
                if (e.IsAutoRetryable && attempt < Delays.Length)
                {
                    await delay(Delays[attempt], ct).ConfigureAwait(false);
                    continue;
                }

                // A sign-in failure is never auto-retried, since it does not override
                // IsAutoRetryable.
                return new HandoffOutcome.Failed(manifest.RecordingId, e.Message,
                    NeedsSignIn: e is UploadNotAuthenticatedException);
            }
        }
    }
}
