using System.Text.Json;
using Welsavio.Core.Audio;

namespace Welsavio.Core.Recording;

/// <summary>A flat, render-ready view of the recorder. <see cref="RecordingSession.Snapshot"/> reads the clock and the upload
/// state in one coherent pair, so a per-second tick cannot show one while another has moved (the two go stale independently).</summary>
public sealed record RecordingSnapshot(
    bool IsRecording,
    bool IsPaused,
    bool IsMixing,
    bool CanStartDuringMix,
    double MicLevel,
    double Elapsed,
    UploadStatus Upload,
    string? LastError,
    /// <summary>The microphone actually open now, for the recording screen; null between recordings.</summary>
    string? MicDevice = null);

/// <summary>The authoritative lifecycle of one ad hoc recording, from capture through mixing to handoff.</summary>
/// <remarks>
/// <para>
/// Mixing runs on a background thread so Stop returns at once, and a new recording may start while an earlier one
/// is still mixing.
/// </para>
/// <para>
/// Concurrency: the capture's reader thread and the mixer thread both touch this object, so shared state is guarded
/// by <see cref="_lock"/>. State drives the UI through <see cref="Changed"/>.
/// </para>
/// </remarks>
public sealed class RecordingSession
{
    /// <summary>
    /// Retries are bounded by this array's length: with N delays an upload gets at most N+1
    /// attempts before it is shown as failed.
    /// </summary>
    private static readonly TimeSpan[] AutoRetryDelays = HandoffRunner.Delays;

    private readonly RecordingStore _store;
    private readonly IAudioCapture _capture;
    private readonly Func<Audio.IEchoCanceller?> _echoCanceller;
    private readonly IPlayableEncoder _encoder;
    private readonly Func<string, UploadManifest, UploadEngine?> _engineFor;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _log;

    private CaptureTimeline? _timeline;
    private string? _directory;
    private string? _pinnedCalendarEvent;
    private int _mixesInFlight;
    /// <summary>
    /// Bumped by every handoff; only the handoff holding the latest value may publish status or
    /// release ActiveUploadDirectory, so a late, older upload cannot overwrite a newer one.
    /// </summary>
    private int _uploadGeneration;
    /// <summary>Every background continuation (mix plus handoff), for tests and shutdown. Pruned as each finishes.</summary>
    private readonly List<Task> _background = [];
    private readonly object _lock = new();

    private UploadStatus _upload = UploadStatus.Idle;
    private string? _lastError;

    public RecordingSession(
        RecordingStore store,
        IAudioCapture capture,
        Func<Audio.IEchoCanceller?> echoCanceller,
        IPlayableEncoder encoder,
        Func<string, UploadManifest, UploadEngine?> engineFor,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<string>? log = null)
    {
        _store = store;
        _capture = capture;
        _echoCanceller = echoCanceller;
        _encoder = encoder;
        _engineFor = engineFor;
        // Injectable so tests can skip the real retry waits.
        _delay = delay ?? Task.Delay;
        _log = log ?? (_ => { });
    }

    /// <summary>Raised, sometimes from a background thread, whenever observable state changes.</summary>
    public event Action? Changed;

    /// <summary>The recording (or failed upload) the session still holds, for detaching from the active one. A background mix
    /// still writes into it, and a failed handoff still owns its audio, so a new recording must not delete either out from under
    /// the session. Null once the upload has been confirmed.</summary>
    public string? ActiveUploadDirectory { get; private set; }

    /// <summary>The microphone to open: the operator's remembered choice by default, or the one they just picked on the
    /// recording screen. Read at each Start.</summary>
    public Func<string?> PreferredMicrophone { get; set; } = () => null;

    /// <summary>The meeting's calendar event attached just before recording begins ("Add recording"), or null. Read once at
    /// Start and pinned to the session so the upload and the call record file back against the right event.</summary>
    public Func<string?> MeetingIntent { get; set; } = () => null;

    /// <summary>Where capture.json records the API base, so a leftover recording from an earlier install can still upload. Empty in tests that never upload.</summary>
    public string ApiBase { get; init; } = "";

    /// <summary>Told the directory of a retained failed recording that the session has stopped holding, so the caller can sweep it.</summary>
    public Action<string> OnFailureDisplaced { get; set; } = _ => { };

    /// <summary>
    /// Everything is read under one lock, so the flags, elapsed time and upload state all come from
    /// the same moment.
    /// </summary>
    public RecordingSnapshot Snapshot()
    {
        lock (_lock)
        {
            bool recording = _timeline is not null;
            bool paused = _timeline?.IsPaused ?? false;
            return new RecordingSnapshot(
                IsRecording: recording,
                IsPaused: paused,
                IsMixing: _mixesInFlight > 0,
                CanStartDuringMix: true,
                MicLevel: recording && !paused ? _capture.MicLevel : 0,
                Elapsed: _timeline?.Elapsed(_capture.Now).TotalSeconds ?? 0,
                Upload: _upload,
                LastError: _lastError,
                MicDevice: recording ? _capture.MicDeviceName : null);
        }
    }

    /// <summary>Begins a recording. Allowed while a previous one is still mixing: that is the point of
    /// backgrounding the mix. Returns false (with <see cref="Snapshot"/>'s LastError set) when capture cannot start.</summary>
    public bool Start()
    {
        bool started;
        // Changed is raised only after the lock is released, so handlers that call Snapshot cannot
        // deadlock or see a half-made change.
        lock (_lock) started = StartLocked();
        RaiseLater();
        return started;
    }

    private bool StartLocked()
    {
        // Clearing the old error and failed status happens even when this start is refused because
        // a recording is already running.
        _lastError = null;
        // A failure the operator is meeting by recording again is displaced now, so hand it over for sweeping before replacing it.
        if (_upload.Phase == "failed" && ActiveUploadDirectory is { } held)
        {
            OnFailureDisplaced(held);
        }
        _upload = UploadStatus.Idle;

        if (_timeline is not null)
        {
            _lastError = "Recording is already in progress.";
            return false;
        }

        string directory;
        try
        {
            directory = _store.CreateRecordingDirectory(DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _lastError = "Could not create the recording folder: " + ex.Message;
            return false;
        }

        var timeline = new CaptureTimeline();
        try
        {
            _capture.Start(directory, timeline, PreferredMicrophone());
        }
        catch (CaptureException ex)
        {
            // A folder whose capture never started holds nothing worth recovering, so it is
            // removed rather than left for crash recovery to find.
            RecordingStore.TryDelete(directory);
            _lastError = ex.Side == CaptureSide.Microphone
                ? "Microphone failed to start: " + ex.Message
                : "System audio failed to start: " + ex.Message;
            _log("recording: " + _lastError);
            return false;
        }

        // The timeline starts only after capture is open, so Elapsed never counts the device
        // start-up time.
        timeline.Start(_capture.Now);
        _timeline = timeline;
        _directory = directory;
        // Pin the meeting intent at capture start, so the recording uploads against the event the operator
        // tapped "Add recording" for.
        _pinnedCalendarEvent = MeetingIntent();
        // The marker is written at Start, so recovery after a crash knows the API base and event to upload with.
        var marker = new CaptureMarker
        {
            StartedAt = DateTimeOffset.UtcNow,
            ApiBase = ApiBase,
            CalendarEventId = _pinnedCalendarEvent,
        };
        // A failed marker write is recorded, not refused: the recording is live and discarding it would throw away the operator's meeting. The cost is only that a crash would recover these tracks through the raw-track path rather than a finished one.
        if (!marker.TrySave(directory))
        {
            _log("recording: could not write capture.json; recovery falls back to the raw tracks");
        }
        _log("recording: started in " + Path.GetFileName(directory));
        return true;
    }

    /// <summary>Switches the live microphone to the operator's pick. Does nothing while nothing is recording.</summary>
    public void UsePreferredMicrophone(string? micDeviceId)
    {
        // Checked under the lock; the device move itself runs outside it.
        lock (_lock)
        {
            // Between recordings there is no live device to switch; the next Start reads
            // PreferredMicrophone itself.
            if (_timeline is null)
            {
                return;
            }
        }
        _capture.UsePreferredMicrophone(micDeviceId);
    }

    /// <summary>Passes a change in the input devices on to the live recording. Between recordings there is nothing to
    /// reconcile and the next Start reads the state fresh anyway.</summary>
    public void InputDevicesChanged()
    {
        lock (_lock)
        {
            if (_timeline is null)
            {
                return;
            }
        }
        _capture.InputDevicesChanged();
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_timeline is null || _timeline.IsPaused)
            {
                return;
            }
            _timeline.Pause(_capture.Now);
        }
        RaiseLater();
    }

    public void Resume()
    {
        lock (_lock)
        {
            if (_timeline is null || !_timeline.IsPaused)
            {
                return;
            }
            _timeline.Resume(_capture.Now);
        }
        RaiseLater();
    }

    /// <summary>Toggles pause: resumes a paused recording and pauses a running one.</summary>
    public void TogglePause()
    {
        bool paused;
        lock (_lock)
        {
            // The state is read and then acted on in two separate lock sections; Pause and Resume
            // check it again, so a change in between becomes a no-op rather than a double toggle.
            paused = _timeline?.IsPaused ?? false;
        }
        if (paused)
        {
            Resume();
        }
        else
        {
            Pause();
        }
    }

    /// <summary>Stops capture and hands the recording to the mixer and uploader in the background. Returns the recording
    /// directory, or null when nothing was recording.</summary>
    public string? Stop()
    {
        string directory;
        string? calendarEvent;
        lock (_lock)
        {
            if (_timeline is not { } timeline || _directory is not { } dir)
            {
                return null;
            }

            // The timeline stops before capture, and the duration is read after both, so it counts
            // only unpaused recorded time.
            timeline.Stop(_capture.Now);
            _capture.Stop();
            double duration = timeline.Elapsed(_capture.Now).TotalSeconds;
            directory = dir;
            calendarEvent = _pinnedCalendarEvent;

            // Clearing these under the same lock means a Start made right after Stop returns sees
            // no recording and may begin at once.
            _timeline = null;
            _directory = null;
            _pinnedCalendarEvent = null;
            // Reserve the "mixing" indicator synchronously so the UI never flashes to a not-recording
            // idle between Stop returning and the mixer thread starting.
            _mixesInFlight++;
            _log($"recording: stopped after {(int)Math.Round(duration)}s");

            // The task is added inside the lock, so WhenIdle cannot miss a mix that Stop has
            // already counted in _mixesInFlight.
            Track(Task.Run(() => FinishAsync(directory, calendarEvent)));
        }
        RaiseLater();
        return directory;
    }

    /// <summary>Closes the capture tracks for process shutdown without mixing: the same effect as a crash at this exact point,
    /// so the next launch's recovery finishes the recording. Used on a quit mid-meeting, where mixing would leave an orphaned thread running past exit.</summary>
    public void StopCaptureOnly()
    {
        lock (_lock)
        {
            if (_timeline is not { } timeline)
            {
                return;
            }
            timeline.Stop(_capture.Now);
            _capture.Stop();
            // Nothing is mixed here and no handoff is tracked; the folder keeps its raw tracks and
            // capture.json for FinishLeftover at next launch.
            _log("recording: capture closed for shutdown in " + Path.GetFileName(_directory) + "; it will be mixed at next launch");
            _timeline = null;
            _directory = null;
            _pinnedCalendarEvent = null;
        }
        RaiseLater();
    }

    /// <summary>Finishes a recording left behind by a crash or kill (raw tracks, no mix, no upload), attempt by attempt across launches.</summary>
    public void FinishLeftover(string directory)
    {
        // A capture.json says which calendar event the recording belonged to; without one the upload goes up
        // without an event.
        var marker = CaptureMarker.Load(directory) ?? new CaptureMarker { StartedAt = DateTimeOffset.UtcNow, ApiBase = ApiBase };
        // The count is saved before mixing starts, so a mix that crashes the process is still
        // counted across launches.
        marker.FinalizeAttempts++;
        // A failed save is ignored; the mix still runs with the in-memory marker.
        marker.TrySave(directory);
        lock (_lock)
        {
            _mixesInFlight++;
            Track(Task.Run(() => FinishAsync(directory, marker.CalendarEventId)));
        }
        _log($"recording: mixing leftover {Path.GetFileName(directory)} (attempt {marker.FinalizeAttempts})");
        RaiseLater();
    }

    /// <summary>Re-runs the handoff over the retained mixed recording after a failure, without starting a new capture.
    /// Nothing happens unless a failed upload still owns a recording on disk.</summary>
    public void RetryUpload()
    {
        lock (_lock)
        {
            // Only a failed upload that still owns its folder can be retried; RetryUpload never
            // raises Changed itself, because the handoff publishes its own status.
            if (_upload.Phase != "failed" || ActiveUploadDirectory is not { } directory)
            {
                return;
            }
            // Without a manifest there is no mixed file to upload, so the retry is dropped.
            var manifest = UploadManifest.Load(directory);
            if (manifest is null)
            {
                return;
            }
            Track(Task.Run(() => RunHandoffAsync(directory, manifest)));
        }
    }

    /// <summary>Completes when every background mix and handoff has finished, so tests can drain the pipeline.</summary>
    public Task WhenIdle()
    {
        Task[] tasks;
        lock (_lock)
        {
            // This is a copy taken under the lock; tasks started after the copy are not awaited.
            tasks = _background.ToArray();
        }
        return Task.WhenAll(tasks);
    }


    /// <summary>Mixes the finished tracks, then hands the playable meeting to the API and removes the raw parts.</summary>
    private async Task FinishAsync(string directory, string? calendarEvent)
    {
        PlayableFile playable;
        PostProcessResult result;
        try
        {
            // Any failure from here to the encode leaves the raw tracks on disk and writes no
            // manifest.
            result = RecordingPostProcessor.Run(directory, "mic.wav", "system.wav", _echoCanceller);
            _log(result.EchoCancelled
                ? "recording: echo cancelled"
                : "recording: mixed WITHOUT echo cancellation (" + (result.EchoCancellationError ?? "not available") + ")");
            playable = EncodePlayable(directory, result.MixedFile);
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                _lastError = "Mixing recordings failed: " + ex.Message;
                // Each path out of mixing decrements exactly once, matching the increment made in
                // Stop or FinishLeftover.
                _mixesInFlight--;
            }
            _log("recording: " + ex.GetType().Name + " while mixing: " + ex.Message);
            RaiseLater();
            return;
        }

        var manifest = new UploadManifest
        {
            MixedFile = playable.FileName,
            MixedContentType = playable.ContentType,
            ChannelFile = result.ChannelFile,
            ChannelContentType = "audio/flac",
            Duration = result.DurationSeconds,
            CalendarEventId = calendarEvent,
        };
        try
        {
            // The manifest is written before the raw tracks are deleted, so at no point does the
            // folder hold neither the raw tracks nor a record of the mix.
            manifest.Save(directory);
            // The raw tracks are no longer needed: the mix and channels are what upload.
            RecordingStore.DeleteFiles(directory, ["mic.wav", "system.wav"]);
        }
        finally
        {
            lock (_lock)
            {
                _mixesInFlight--;
            }
            RaiseLater();
        }

        // The handoff starts only after the mixing indicator is cleared, so upload progress and
        // mixing are never shown at the same time.
        if (_engineFor is null)
        {
            return;
        }
        await RunHandoffAsync(directory, manifest).ConfigureAwait(false);
    }

    /// <summary>Encodes the mix as AAC so the recording stays listenable. Without a usable encoder the meeting ships as
    /// the same audio as 16 kHz WAV: identical speech, just without the size savings AAC buys.</summary>
    private PlayableFile EncodePlayable(string directory, string mixedFile)
    {
        try
        {
            return _encoder.Encode(directory, mixedFile);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"recording: AAC encoding unavailable ({ex.GetType().Name}: {ex.Message}); uploading 16 kHz WAV instead");
            using var src = new WavReader(Path.Combine(directory, mixedFile));
            // A mix at any sample rate is converted to 16 kHz, so the fallback file has a fixed
            // rate.
            IMonoSource voice = Resampling.To(src, 16000);
            using var wav = new WavWriter(Path.Combine(directory, "conversation.wav"), 16000);
            var buffer = new short[8192];
            int read;
            while ((read = voice.Read(buffer)) > 0)
            {
                wav.Write(buffer.AsSpan(0, read));
            }
            return new PlayableFile("conversation.wav", "audio/wav");
        }
    }

    /// <summary>Uploads the mixed recording, retrying after each of <see cref="AutoRetryDelays"/> while the failure allows it.
    /// Runs in the background after Stop, so the operator can start the next meeting now; a new recording does not delete this one (the session holds it).</summary>
    private async Task RunHandoffAsync(string directory, UploadManifest initial)
    {
        int generation;
        lock (_lock)
        {
            // A failure from a different folder stops being shown once this upload starts; a retry
            // of the same folder keeps its own files.
            if (_upload.Phase == "failed" &&
                ActiveUploadDirectory is { } held && held != directory)
            {
                // The failure shown until now is displaced by this upload, so its directory can be swept.
                OnFailureDisplaced(held);
            }
            generation = ++_uploadGeneration;
            // The newest handoff always takes the hold, even over one that is still running.
            ActiveUploadDirectory = directory;
        }
        var manifest = initial;
        for (var attempt = 0; ; attempt++)
        {
            Publish(UploadStatus.Uploading(manifest.RecordingId), generation);
            // One engine per attempt, built from the latest manifest, so a retry resumes the
            // recording already created on the server.
            UploadEngine? engine = _engineFor(directory, manifest);
            if (engine is null)
            {
                // No engine can be built now: the mix stays on disk and is offered as a failed upload.
                Publish(UploadStatus.Failed("Upload isn't available.", manifest.RecordingId), generation);
                return;
            }
            try
            {
                var id = await engine.RunAsync(minted =>
                {
                    PublishMinted(generation, minted);
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
                Publish(UploadStatus.Transcribing(id), generation);
                // Only the newest upload releases ActiveUploadDirectory; an older one finishing late must not
                // release a newer one's hold.
                RecordingStore.TryDelete(directory);
                lock (_lock)
                {
                    if (generation == _uploadGeneration)
                    {
                        ActiveUploadDirectory = null;
                    }
                }
                _log("recording: uploaded as " + id);
                return;
            }
            catch (UploadException ex)
            {
                // Take the engine's manifest, so a retry resumes the recording it already created rather than
                // creating another.
                manifest = engine.Manifest;
                _log($"recording: upload attempt {attempt + 1} failed: {ex.Message}");
                // With attempt counting from zero, AutoRetryDelays[attempt] is the wait before the
                // next try; once all delays are used, the failure is final.
                if (ex.IsAutoRetryable && attempt < AutoRetryDelays.Length)
                {
                    // CancellationToken.None means a retry wait is never cut short, not even by a
                    // new recording.
                    await _delay(AutoRetryDelays[attempt], CancellationToken.None).ConfigureAwait(false);
                    continue;
                }
                bool superseded;
                lock (_lock)
                {
                    // A superseded handoff leaves the status alone, so the newer upload's progress
                    // is not replaced by this error.
                    superseded = generation != _uploadGeneration;
                    if (!superseded)
                    {
                        _upload = UploadStatus.Failed(ex.Message, manifest.RecordingId);
                    }
                }
                // A newer recording now owns the session's retention slot, so this directory is immediately due for sweeping.
                if (superseded)
                {
                    OnFailureDisplaced(directory);
                }
                else
                {
                    RaiseLater();
                }
                return;
            }
        }
    }

    private void Publish(UploadStatus status, int generation)
    {
        lock (_lock)
        {
            if (generation != _uploadGeneration)
            {
                return;
            }
            _upload = status;
        }
        RaiseLater();
    }

    /// <summary>Records the created recording's id before its body has uploaded, so the operator sees which meeting it belongs to while transfer is still running.</summary>
    private void PublishMinted(int generation, string recordingId)
    {
        lock (_lock)
        {
            // Revalidate under the lock: a newer transfer must not be stamped with a late id from the old one.
            var phase = _upload.Phase;
            // The id is applied only while this upload is still in an uploading or preparing
            // phase; a late id never changes a transcribing or failed status.
            if (generation == _uploadGeneration && (phase is "uploading" or "preparing"))
            {
                _upload = UploadStatus.Uploading(recordingId);
            }
        }
        RaiseLater();
    }

    private void Track(Task task)
    {
        // Callers hold _lock here, since the list is shared with the pruning continuation.
        _background.Add(task);
        // Prune on completion so the list holds only what is in flight.
        _ = task.ContinueWith(t => { lock (_lock) { _background.Remove(t); } }, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on whatever thread calls it, often a background one, so handlers must marshal to the UI
    /// thread themselves.
    /// </summary>
    private void RaiseLater() => Changed?.Invoke();
}
