/*
 * Drives the real recording pipeline and upload code against a fake capture, a fake encoder and
 * one in-process HTTP handler that plays both the API and the presigned storage. Each test gets
 * its own temporary root folder, removed in Dispose. FakeServer records every request as "METHOD
 * path", so tests compare whole call sequences, read request bodies and headers, and inject
 * failures per call. NewSession and Engine wire RecordingSession and UploadEngine to that handler.
 * NoWait makes retry back-offs finish at once, so retry loops run without real delays.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Welsavio.Core;
using Welsavio.Core.Audio;
using Welsavio.Core.Recording;

namespace WelsavioCore.Tests;

public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// Same "METHOD path" shape that FakeServer builds, so one string both matches the mint call
    /// inside the fake and names it in assertions.
    /// </summary>
    private const string Mint = "POST /api/v2/recordings";
    private const string ApiBase = "https://api.test/";
    private static readonly WelsavioEnvironment Env = new(new Uri(ApiBase), new Uri("https://web.test/"));
    private static readonly Func<TimeSpan, CancellationToken, Task> NoWait = (_, _) => Task.CompletedTask;

    /// <summary>
    /// xUnit builds a new instance per test, so no two tests share a recording root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("welsavio-rec-").FullName;
    private readonly FakeServer _server = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // --- the pipeline: capture → mix → encode → handoff ---

    [Fact]
    public async Task Recording_is_mixed_encoded_and_handed_off_until_transcribing()
    {
        string[]? atMint = null;
        // Runs inside the handler, so it lists the single recording folder at the moment the mint
        // request arrives, before any upload starts; Single() fails if more than one folder
        // exists.
        _server.OnCall = call =>
        {
            if (call == Mint)
                atMint = Directory.GetFiles(Directory.GetDirectories(_root).Single()).Select(Path.GetFileName).Order().ToArray()!;
        };
        var capture = new FakeCapture();
        var session = NewSession(capture, new FakeEncoder());

        Assert.True(session.Start());
        // Timeline: start at 0, pause at 2 s, resume at 5 s, stop at 6 s. Active time is 2 + 1 = 3
        // s, hence the paused Elapsed of 2.0 and "duration":3 in the mint body.
        capture.Now = TimeSpan.FromSeconds(2);
        session.Pause();
        Assert.Equal((true, 2.0), (session.Snapshot().IsPaused, session.Snapshot().Elapsed));
        capture.Now = TimeSpan.FromSeconds(5);
        session.Resume();
        capture.Now = TimeSpan.FromSeconds(6);
        // Stop returns the recording folder; WhenIdle waits for the background mix, encode and
        // handoff to finish.
        var dir = session.Stop()!;
        await session.WhenIdle();

        // The raw tracks are gone once the mix, channel, playable file and manifest are on disk.
        Assert.Equal(["capture.json", "channel_mixed.flac", "conversation.m4a", "handoff.json", "mixed.wav"], atMint!);
        Assert.Contains("\"duration\":3", _server.Body(Mint));
        // Order expected: mint, then for each leg its PUT followed by its confirm, video before
        // channel, then complete.
        Assert.Equal(
            [Mint, "PUT /rec-1/video", "POST /api/v2/recordings/rec-1/legs/video/confirm",
             "PUT /rec-1/channel", "POST /api/v2/recordings/rec-1/legs/channel/confirm", "POST /api/v2/recordings/rec-1/complete"],
            _server.Calls);
        Assert.Equal("audio/mp4", _server.Request("PUT /rec-1/video").ContentType);
        Assert.StartsWith("fLaC", _server.Body("PUT /rec-1/channel"));
        Assert.Equal(UploadStatus.Transcribing("rec-1"), session.Snapshot().Upload);
        // On success the folder is deleted and no upload stays active.
        Assert.False(Directory.Exists(dir));
        Assert.Null(session.ActiveUploadDirectory);
    }

    [Fact]
    public async Task Failing_upload_is_retried_then_shown_failed_and_RetryUpload_finishes_it()
    {
        // Every mint answers 503. The test expects the waits between attempts to be exactly
        // HandoffRunner.Delays and four mint attempts in all before the upload shows failed, with
        // the folder kept as the active upload.
        _server.Fail = call => call == Mint ? 503 : null;
        var waits = new List<TimeSpan>();
        var capture = new FakeCapture();
        var session = NewSession(capture, new FakeEncoder(), (d, _) => { waits.Add(d); return Task.CompletedTask; });
        session.Start();
        capture.Now = TimeSpan.FromSeconds(1);
        var dir = session.Stop()!;
        await session.WhenIdle();

        Assert.Equal(HandoffRunner.Delays, waits);
        Assert.Equal(4, _server.Calls.Count(c => c == Mint));
        Assert.Equal("failed", session.Snapshot().Upload.Phase);
        Assert.Equal(dir, session.ActiveUploadDirectory);

        // Once failures stop, RetryUpload resumes from the kept folder and the folder is deleted
        // after success.
        _server.Fail = _ => null;
        session.RetryUpload();
        await session.WhenIdle();
        Assert.Equal(UploadStatus.Transcribing("rec-1"), session.Snapshot().Upload);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task Leftover_from_a_crash_is_mixed_and_uploaded_for_its_event()
    {
        // Simulates a folder left by a crash: only a 2-second 16 kHz mic track plus a marker
        // carrying this API base and a calendar event id. FinishLeftover must mix it and carry the
        // event id into the mint body.
        var dir = new RecordingStore(_root).CreateRecordingDirectory(DateTimeOffset.UtcNow);
        WriteWav(Path.Combine(dir, IAudioCapture.MicFile), 16000, 2);
        new CaptureMarker { ApiBase = ApiBase, CalendarEventId = "evt-7", StartedAt = DateTimeOffset.UtcNow }.TrySave(dir);
        // An encoder that fails: the meeting still ships, as 16 kHz WAV.
        var session = NewSession(new FakeCapture(), new FakeEncoder(fail: true));

        session.FinishLeftover(dir);
        await session.WhenIdle();

        Assert.Contains("\"calendar_event_id\":\"evt-7\"", _server.Body(Mint));
        Assert.Equal("audio/wav", _server.Request("PUT /rec-1/video").ContentType);
        Assert.Equal("transcribing", session.Snapshot().Upload.Phase);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task Without_an_engine_the_mix_is_kept_as_a_failed_upload()
    {
        var capture = new FakeCapture();
        // The engine factory returns null, so no upload can run; the session must still leave the
        // manifest on disk and report failed. A recovery with the same null factory must leave the
        // folder in place.
        var session = new RecordingSession(new RecordingStore(_root), capture, () => null, new FakeEncoder(), (_, _) => null, NoWait);
        session.Start();
        capture.Now = TimeSpan.FromSeconds(1);
        var dir = session.Stop()!;
        await session.WhenIdle();

        Assert.Equal("failed", session.Snapshot().Upload.Phase);
        Assert.True(File.Exists(Path.Combine(dir, UploadManifest.FileName)));

        var recovery = new UploadRecovery(new RecordingStore(_root), (_, _) => null);
        recovery.Enqueue(dir);
        await recovery.WhenIdle();
        Assert.True(Directory.Exists(dir));
    }

    // --- launch: recovery and the store ---

    [Fact]
    public async Task Recovery_uploads_unfinished_folders_once_skipping_the_claimed_one()
    {
        var store = new RecordingStore(_root);
        var pending = PendingFolder();
        var claimed = PendingFolder();
        var recovery = new UploadRecovery(store, Engines(), delay: NoWait);

        // The folder passed to SweepOnce is skipped. The second call queues nothing, so only one
        // mint happens in total.
        recovery.SweepOnce(claimed);
        recovery.SweepOnce(null);   // once per process: queues nothing
        await recovery.WhenIdle();

        Assert.False(Directory.Exists(pending));
        Assert.True(Directory.Exists(claimed));
        Assert.Single(_server.Calls, Mint);
    }

    [Fact]
    public void Store_sweeps_by_grace_and_scans_oldest_first()
    {
        var now = DateTimeOffset.UtcNow;
        var ages = new Dictionary<string, TimeSpan>();
        // Folder age comes from the name through this lookup, not from file times, so each
        // folder's age is set exactly.
        var store = new RecordingStore(_root, d => now - ages[Path.GetFileName(d)]);
        string Make(string name, double hours, Action<string> fill)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
            ages[name] = TimeSpan.FromHours(hours);
            fill(dir);
            return dir;
        }
        void Mic(string d) => File.WriteAllBytes(Path.Combine(d, "mic.wav"), [0]);
        void Marker(string d, string api, int attempts) =>
            new CaptureMarker { ApiBase = api, StartedAt = now.AddHours(-1), FinalizeAttempts = attempts }.TrySave(d);

        // Expected outcomes: done (manifest Done), orphan (48 h, empty) and stale (8 days pending)
        // are swept. fresh (1 h pending) and older (3 days failed) stay unfinished, oldest first.
        // audio (48 h, mic, no marker) and ours (2 h, marker whose API base differs only in scheme
        // case and trailing slash) are unmixed. other (foreign API) and spent (attempts at the
        // maximum) are left out of the unmixed scan.
        var done = Make("done", 1, d => Manifest(d).Save(d));
        var stale = Make("stale", 8 * 24, d => Manifest(d, HandoffState.Pending).Save(d));
        var fresh = Make("fresh", 1, d => Manifest(d, HandoffState.Pending).Save(d));
        var older = Make("older", 3 * 24, d => Manifest(d, HandoffState.Failed).Save(d));
        var orphan = Make("orphan", 48, _ => { });
        var audio = Make("audio", 48, Mic);
        Make("other", 1, d => { Mic(d); Marker(d, "https://elsewhere.test", 0); });
        Make("spent", 1, d => { Mic(d); Marker(d, ApiBase, CaptureMarker.MaxFinalizeAttempts); });
        var ours = Make("ours", 2, d => { Mic(d); Marker(d, "HTTPS://api.test", 1); });

        // Both sides are sorted because the sweep's return order is not asserted.
        Assert.Equal(new[] { done, orphan, stale }.Order(), store.SweepAtLaunch(now).Order());
        Assert.Equal([older, fresh], store.ScanUnfinished());
        Assert.Equal([audio, ours], store.ScanUnmixed(ApiBase, now));
    }

    // --- UploadEngine: rules and error mapping ---

    [Fact]
    public async Task Engine_exports_a_missing_channel_and_signs_only_api_calls()
    {
        var dir = PendingFolder();
        var manifest = UploadManifest.Load(dir)!;
        // With no channel file recorded, the engine must produce one from mixed.wav through
        // MixedWavChannelExporter before the channel PUT.
        manifest.ChannelFile = null!;
        WriteWav(Path.Combine(dir, "mixed.wav"), 16000, 1);
        var callsAtMint = -1;

        // The callback counts calls at the moment it fires; the value 1 shows it ran right after
        // mint and before any PUT.
        var id = await Engine(dir, manifest).RunAsync(m => { callsAtMint = _server.Calls.Count; return Task.CompletedTask; });

        Assert.Equal("rec-1", id);
        Assert.Equal(1, callsAtMint);   // told of the id before any body went out
        Assert.StartsWith("fLaC", _server.Body("PUT /rec-1/channel"));
        var put = _server.Request("PUT /rec-1/video");
        // Storage PUTs carry only the headers returned by mint, while API calls carry the bearer
        // token.
        Assert.Null(put.Headers.Authorization);
        Assert.Equal("signed", put.Headers.GetValues("x-amz-meta-tag").Single());
        Assert.Equal("Bearer tok", _server.Request(Mint).Headers.Authorization?.ToString());
        Assert.Equal(HandoffState.Done, manifest.State);
    }

    [Fact]
    public async Task Engine_without_a_token_or_with_401_asks_for_sign_in()
    {
        var dir = PendingFolder();
        // A null token must fail before any request goes out; a 401 must raise the same exception.
        await Assert.ThrowsAsync<UploadNotAuthenticatedException>(() => Engine(dir, UploadManifest.Load(dir)!, token: null).RunAsync(null));
        Assert.Empty(_server.Calls);

        _server.Fail = _ => 401;
        await Assert.ThrowsAsync<UploadNotAuthenticatedException>(() => Engine(dir, UploadManifest.Load(dir)!).RunAsync(null));
    }

    [Theory]
    [InlineData(503)]
    [InlineData(0)]   // the network fails
    public async Task Engine_maps_5xx_and_network_failures_to_transient(int status)
    {
        // Only the storage PUTs fail; status 0 makes the fake throw HttpRequestException.
        _server.Fail = call => call.StartsWith("PUT") ? status : null;
        var dir = PendingFolder();
        await Assert.ThrowsAsync<UploadTransientException>(() => Engine(dir, UploadManifest.Load(dir)!).RunAsync(null));
    }

    [Fact]
    public async Task Engine_other_4xx_is_fatal_and_the_next_attempt_resends_nothing_already_sent()
    {
        // A 403 on the channel confirm is fatal, but the progress made so far is saved: id, video
        // confirmed, channel PUT done. The rerun sends only the channel confirm and complete.
        _server.Fail = call => call.EndsWith("rec-1/legs/channel/confirm") ? 403 : null;
        var dir = PendingFolder();
        await Assert.ThrowsAsync<UploadFatalException>(() => Engine(dir, UploadManifest.Load(dir)!).RunAsync(null));

        var saved = UploadManifest.Load(dir)!;
        Assert.Contains("403", saved.LastError);
        Assert.Equal("rec-1", saved.RecordingId);
        Assert.True(saved.Video.Confirmed);
        Assert.True(saved.Channel.PutDone);

        _server.Fail = _ => null;
        _server.Calls.Clear();
        Assert.Equal("rec-1", await Engine(dir, saved).RunAsync(null));
        Assert.Equal(["POST /api/v2/recordings/rec-1/legs/channel/confirm", "POST /api/v2/recordings/rec-1/complete"], _server.Calls);
    }

    [Fact]
    public async Task Engine_404_on_confirm_abandons_the_recording_and_the_next_attempt_mints_afresh()
    {
        // A 404 on the video confirm moves rec-1 into AbandonedRecordingIds and clears the mint
        // state. The rerun mints again and gets rec-2 from the fake's counter.
        _server.Fail = call => call.EndsWith("rec-1/legs/video/confirm") ? 404 : null;
        var dir = PendingFolder();
        await Assert.ThrowsAsync<UploadTransientException>(() => Engine(dir, UploadManifest.Load(dir)!).RunAsync(null));

        var saved = UploadManifest.Load(dir)!;
        Assert.Equal(["rec-1"], saved.AbandonedRecordingIds);
        Assert.Null(saved.RecordingId);
        Assert.Null(saved.MintedAt);
        Assert.Null(saved.Video);

        Assert.Equal("rec-2", await Engine(dir, saved).RunAsync(null));
    }

    // --- helpers ---

    private RecordingSession NewSession(FakeCapture capture, IPlayableEncoder encoder, Func<TimeSpan, CancellationToken, Task>? delay = null) =>
        new(new RecordingStore(_root), capture, () => null, encoder, Engines(), delay ?? NoWait) { ApiBase = ApiBase };

    /// <summary>
    /// Factory handed to sessions and recovery; every engine it builds talks to the same fake
    /// server.
    /// </summary>
    private Func<string, UploadManifest, UploadEngine?> Engines() => (dir, m) => Engine(dir, m);

    private UploadEngine Engine(string dir, UploadManifest manifest, string? token = "tok")
    {
        var http = new HttpClient(_server);
        // The same client is passed for both HTTP parameters because the fake serves both API and
        // storage; the token provider always returns the given token.
        return new UploadEngine(dir, manifest, Env, http, http, _ => Task.FromResult(token), new MixedWavChannelExporter());
    }

    private static UploadManifest Manifest(string dir, HandoffState state = HandoffState.Done) => new()
    {
        MixedFile = "conversation.m4a",
        MixedContentType = "audio/mp4",
        ChannelFile = "channel_mixed.flac",
        ChannelContentType = "audio/flac",
        Duration = 1,
        State = state,
    };

    /// A mixed, not yet uploaded recording folder.
    private string PendingFolder()
    {
        // The audio files hold placeholder text, since the engine only uploads their bytes.
        var dir = new RecordingStore(_root).CreateRecordingDirectory(DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(dir, "conversation.m4a"), "aac");
        File.WriteAllText(Path.Combine(dir, "channel_mixed.flac"), "flac");
        Manifest(dir, HandoffState.Pending).Save(dir);
        return dir;
    }

    private static void WriteWav(string path, int rate, double seconds)
    {
        // rate × seconds samples, truncated to int, of a sine wave with amplitude 8000.
        var samples = new short[(int)(rate * seconds)];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)(8000 * Math.Sin(i * 0.05));
        using var wav = new WavWriter(path, rate);
        wav.Write(samples);
    }

    /// Writes the active (unpaused) time of both sides at Stop, as a real capture ends up doing.
    private sealed class FakeCapture : IAudioCapture
    {
        private string? _directory;
        private CaptureTimeline? _timeline;
        public TimeSpan Now { get; set; }
        public double MicLevel => 0.5;
        public string? MicDeviceName => "Test mic";

        public void Start(string directory, CaptureTimeline timeline, string? micDeviceId) =>
            (_directory, _timeline) = (directory, timeline);

        public void Stop()
        {
            // Track length is the timeline's active time at Now, so paused spans are left out of
            // both 48 kHz files.
            var seconds = _timeline!.Elapsed(Now).TotalSeconds;
            WriteWav(Path.Combine(_directory!, IAudioCapture.MicFile), 48000, seconds);
            WriteWav(Path.Combine(_directory!, IAudioCapture.SystemFile), 48000, seconds);
        }

        public void UsePreferredMicrophone(string? micDeviceId) { }
        public void InputDevicesChanged() { }
    }

    private sealed class FakeEncoder(bool fail = false) : IPlayableEncoder
    {
        public PlayableFile Encode(string directory, string mixedWavFile)
        {
            // Throwing here forces the pipeline to ship the mix as WAV instead of a playable file.
            if (fail)
                throw new InvalidOperationException("no AAC codec");
            File.Copy(Path.Combine(directory, mixedWavFile), Path.Combine(directory, "conversation.m4a"));
            return new PlayableFile("conversation.m4a", "audio/mp4");
        }
    }

    private sealed record Seen(string Call, string Body, string? ContentType, System.Net.Http.Headers.HttpRequestHeaders Headers);

    /// The API and presigned storage in one: mints rec-1, rec-2… with a video and a channel leg,
    /// accepts everything else. <see cref="Fail"/> answers a call with a status (0 = network error).
    private sealed class FakeServer : HttpMessageHandler
    {
        private readonly List<Seen> _seen = [];
        private int _minted;
        public Func<string, int?> Fail { get; set; } = _ => null;
        public Action<string> OnCall { get; set; } = _ => { };
        public List<string> Calls { get; } = [];

        /// <summary>
        /// Locked because requests may arrive concurrently; Last returns the most recent request
        /// for that call.
        /// </summary>
        public Seen Request(string call) { lock (_seen) return _seen.Last(s => s.Call == call); }
        public string Body(string call) => Request(call).Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var call = $"{request.Method} {request.RequestUri!.AbsolutePath}";
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (_seen)
            {
                _seen.Add(new(call, body, request.Content?.Headers.ContentType?.MediaType, request.Headers));
                Calls.Add(call);
            }
            // OnCall runs before any failure is applied, so hooks see every attempt, failed ones
            // included.
            OnCall(call);
            // null falls through to the normal reply; 0 simulates a network error, and any other
            // value is returned as that status.
            switch (Fail(call))
            {
                case 0: throw new HttpRequestException("connection reset");
                case int status: return new((HttpStatusCode)status);
            }
            if (call != Mint)
                return new(HttpStatusCode.OK);

            // Interlocked numbering makes ids rec-1, rec-2… in mint order, even for concurrent
            // mints.
            var id = "rec-" + Interlocked.Increment(ref _minted);
            object Leg(string name) => new Dictionary<string, object>
            {
                ["upload_id"] = name + "-upload",
                ["url"] = $"https://storage.test/{id}/{name}",
                ["method"] = "PUT",
                ["headers"] = new Dictionary<string, string> { ["x-amz-meta-tag"] = "signed" },
            };
            // Mint reply: the id plus a video and a channel leg, each with its upload id, URL,
            // method and headers to sign.
            var reply = JsonSerializer.Serialize(new Dictionary<string, object> { ["id"] = id, ["video"] = Leg("video"), ["channel"] = Leg("channel") });
            return new(HttpStatusCode.OK) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }
}
