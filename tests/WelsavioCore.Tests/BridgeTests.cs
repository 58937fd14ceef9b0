/*
 * Tests the JSON command bridge end to end. Feature modules register handlers on one
 * BridgeDispatcher. Call serializes a command the way the shim posts it and parses the reply, and
 * tests assert on the reply's value or error. Builders for pushed envelopes are checked against
 * the shim's type constants. Each test gets a fresh temp directory, removed in Dispose, which
 * serves as the recording store's root.
 */
using System.Text.Json;
using Welsavio.Core.Bridge;
using Welsavio.Core.Notifications;
using Welsavio.Core.Pet;
using Welsavio.Core.Recording;
using Welsavio.Core.Screenshot;

namespace WelsavioCore.Tests;

public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// Created for each test and deleted recursively in Dispose; the recording test checks it stays
    /// empty.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welsavio-bridge-").FullName;
    private readonly BridgeDispatcher _bridge = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Sends one command as the shim posts it and returns the parsed reply.</summary>
    private async Task<JsonElement> Call(string action, object? payload = null)
    {
        var reply = await _bridge.DispatchAsync(JsonSerializer.Serialize(
            new { type = BridgeShim.CommandType, id = 7, action, payload }));
        var root = JsonDocument.Parse(reply!).RootElement;
        Assert.Equal(BridgeShim.ReplyType, root.GetProperty("type").GetString());
        Assert.Equal(7, root.GetProperty("id").GetInt64());
        return root;
    }

    [Fact]
    public async Task ConsumeScreenshot_hands_the_latest_png_over_once()
    {
        var inbox = new ScreenshotInbox();
        inbox.Register(_bridge);
        // The second Put replaces the first, so only the four-byte buffer is handed over, as a
        // base64 data URL.
        inbox.Put([1, 2]);
        inbox.Put([0x89, 0x50, 0x4E, 0x47]);

        Assert.Equal("data:image/png;base64,iVBORw==", (await Call("consumeScreenshot")).GetProperty("value").GetString());
        // A second consume finds nothing and replies with a JSON null value.
        Assert.Equal(JsonValueKind.Null, (await Call("consumeScreenshot")).GetProperty("value").ValueKind);
    }

    [Fact]
    public void Pushed_envelopes_carry_the_type_and_field_the_shim_reads()
    {
        static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;
        // Positional snapshot whose first flag is read back as isRecording.
        var snapshot = new RecordingSnapshot(true, false, false, true, 0.5, 12, UploadStatus.Idle, null);

        var state = Parse(RecordingBridge.StateMessage(snapshot));
        Assert.Equal(BridgeShim.StateType, state.GetProperty("type").GetString());
        Assert.True(state.GetProperty("state").GetProperty("isRecording").GetBoolean());

        var level = Parse(RecordingBridge.InputLevelMessage(0.12345));
        Assert.Equal(BridgeShim.InputLevelType, level.GetProperty("type").GetString());
        // The level is rounded to three decimals, so 0.12345 becomes 0.123.
        Assert.Equal(0.123, level.GetProperty("level").GetDouble());

        var open = Parse(NotificationBridge.OpenMessage("/meetings/42"));
        Assert.Equal(BridgeShim.OpenType, open.GetProperty("type").GetString());
        Assert.Equal("/meetings/42", open.GetProperty("path").GetString());

        // These two envelopes take no arguments and are read as values, not built per call.
        Assert.Equal(BridgeShim.AudioDevicesChangedType, Parse(RecordingBridge.AudioDevicesChangedMessage).GetProperty("type").GetString());
        Assert.Equal(BridgeShim.ScreenshotReadyType, Parse(ScreenshotInbox.ReadyMessage).GetProperty("type").GetString());
    }

    [Fact]
    public async Task Refused_start_rejects_with_the_sessions_error()
    {
        // FailingCapture throws a microphone CaptureException from Start, and the bridge turns it
        // into the reply's error text.
        var session = new RecordingSession(new RecordingStore(_dir), new FailingCapture(), () => null, null!, (_, _) => null);
        RecordingBridge.Register(_bridge, session, new Catalog());

        var reply = await Call("start");

        Assert.Equal("Microphone failed to start: no device", reply.GetProperty("error").GetString());
        // A refused start leaves nothing behind in the store directory.
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }

    [Fact]
    public async Task Notify_posts_the_payload_with_an_app_path_and_the_default_action()
    {
        var sink = new Sink();
        NotificationBridge.Register(_bridge, sink, "Open");

        // The payload's url is not taken as the path: the notification falls back to /home and
        // uses the action title given at registration.
        await Call("notify", new { id = "n1", title = "Meeting", url = "https://evil.example/" });

        var posted = Assert.Single(sink.Posted);
        Assert.Equal(("n1", "Meeting", "/home", "Open"), (posted.Id, posted.Title, posted.Path, posted.ActionTitle));
    }

    [Fact]
    public async Task SetDesktopPet_replies_with_the_resulting_state_and_refuses_a_non_boolean()
    {
        var pet = new PetSwitch();
        PetBridge.Register(_bridge, pet);

        Assert.True((await Call("setDesktopPet", new { enabled = true })).GetProperty("value").GetProperty("enabled").GetBoolean());
        // The string "false" is refused with an error, and the switch keeps the true set by the
        // first call.
        Assert.Equal(JsonValueKind.String, (await Call("setDesktopPet", new { enabled = "false" })).GetProperty("error").ValueKind);
        Assert.True(pet.IsEnabled);
    }

    /// <summary>
    /// Capture whose Start always throws; every other member does nothing.
    /// </summary>
    private sealed class FailingCapture : IAudioCapture
    {
        public TimeSpan Now => TimeSpan.Zero;
        public double MicLevel => 0;
        public string? MicDeviceName => null;
        public void Start(string directory, CaptureTimeline timeline, string? micDeviceId) =>
            throw new CaptureException(CaptureSide.Microphone, "no device");
        public void UsePreferredMicrophone(string? micDeviceId) { }
        public void Stop() { }
        public void InputDevicesChanged() { }
    }

    private sealed class Catalog : IAudioDeviceCatalog
    {
        public IReadOnlyList<AudioInputDevice> Inputs() => [];
        public string? Preferred { get; set; }
    }

    private sealed class Sink : INotificationSink
    {
        public List<DesktopNotification> Posted { get; } = [];
        public void Post(DesktopNotification notification) => Posted.Add(notification);
        public void Withdraw(IReadOnlyList<string> ids) { }
        public void SetMeetingPrompts(bool reminder, bool detection) { }
    }

    private sealed class PetSwitch : IDesktopPetSwitch
    {
        public bool IsEnabled { get; private set; }
        public void SetEnabled(bool enabled) => IsEnabled = enabled;
    }
}
