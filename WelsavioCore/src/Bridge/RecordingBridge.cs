/*
 * Maps named bridge commands onto RecordingSession, the audio device catalog and the optional
 * input meter, and builds the JSON messages pushed to JS. Every handler returns a Task<object?>.
 * Session commands act and then return the session snapshot. Device commands return a devices
 * snapshot built on the thread pool. Meter commands return null. All envelopes share one set of
 * Web serializer options.
 */
using System.Text.Json;
using Welsavio.Core.Recording;

namespace Welsavio.Core.Bridge;

/// Exposes the <see cref="RecordingSession"/> and microphone commands to JS through a
/// <see cref="BridgeDispatcher"/> and builds the <c>welsavio-native-*</c> event envelopes.
public static class RecordingBridge
{
    /// <summary>
    /// Declared before the static property at the bottom, so it is already initialized when that
    /// property's initializer serializes with it.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// Wires every recording primitive plus the microphone surface; the input meter
    /// commands are registered only when a meter is supplied.
    public static void Register(
        BridgeDispatcher dispatcher,
        RecordingSession session,
        IAudioDeviceCatalog devices,
        IInputLevelMeter? meter = null)
    {
        // Start reports failure by returning false. The handler turns that into an
        // InvalidOperationException carrying the snapshot's LastError, or a fixed message when
        // LastError is null.
        dispatcher.Register("start", _ =>
        {
            if (!session.Start())
                throw new InvalidOperationException(session.Snapshot().LastError ?? "Recording couldn't start.");
            return Snap(session);
        });

        // This and the following session commands ignore their payload. Each one acts and then
        // returns a fresh snapshot so JS sees the resulting state.
        dispatcher.Register("stop", _ =>
        {
            session.Stop();
            return Snap(session);
        });

        dispatcher.Register("pause", _ =>
        {
            session.Pause();
            return Snap(session);
        });

        dispatcher.Register("resume", _ =>
        {
            session.Resume();
            return Snap(session);
        });

        dispatcher.Register("togglePause", _ =>
        {
            session.TogglePause();
            return Snap(session);
        });

        dispatcher.Register("retryUpload", _ =>
        {
            session.RetryUpload();
            return Snap(session);
        });

        dispatcher.Register("getState", _ => Snap(session));

        // Device enumeration runs on the thread pool through Task.Run instead of on the
        // dispatcher's calling thread.
        dispatcher.Register("listAudioInputDevices", _ => Task.Run<object?>(() => DevicesSnapshot(devices)));

        dispatcher.Register("setAudioInputDevice", payload =>
        {
            // Any payload that is not an object with a string uid yields null. For example, both
            // {} and {"uid":5} set the preference to null.
            string? uid = payload.ValueKind == JsonValueKind.Object
                          && payload.TryGetProperty("uid", out var el)
                          && el.ValueKind == JsonValueKind.String
                          ? el.GetString()
                          : null;
            // The catalog preference is written first so the snapshot returned below reports the
            // new value as selectedUID.
            devices.Preferred = uid;
            session.UsePreferredMicrophone(uid);
            meter?.Reopen();
            return Task.Run<object?>(() => DevicesSnapshot(devices));
        });

        if (meter is not null)
        {
            dispatcher.Register("startInputMeter", _ =>
            {
                meter.Start();
                return Task.FromResult<object?>(null);
            });
            dispatcher.Register("stopInputMeter", _ =>
            {
                meter.Stop();
                return Task.FromResult<object?>(null);
            });
        }
    }

    /// JS-observable `welsavio-native-state` envelope.
    public static string StateMessage(RecordingSnapshot snapshot) =>
        JsonSerializer.Serialize(new { type = BridgeShim.StateType, state = snapshot }, Json);

    /// JS-observable `welsavio-native-input-level` envelope.
    public static string InputLevelMessage(double level) =>
        JsonSerializer.Serialize(
            new { type = BridgeShim.InputLevelType, level = Math.Round(Math.Clamp(level, 0, 1), 3) },
            Json);

    public static object DevicesSnapshot(IAudioDeviceCatalog catalog)
    {
        IReadOnlyList<AudioInputDevice> inputs = catalog.Inputs();
        string? selected = catalog.Preferred;
        // selectedUID is the stored preference, and effectiveUID is what the planner resolves from
        // it against the current inputs. The two can differ, and effectiveUID is null when Resolve
        // returns null.
        var planner = new MicSwitchPlanner(selected);
        AudioInputDevice? effective = planner.Resolve(inputs);
        // switchesLive is always sent as true.
        return new Dictionary<string, object?>
        {
            ["devices"] = inputs.Select(Device).ToList(),
            ["selectedUID"] = selected,
            ["effectiveUID"] = effective?.Uid,
            ["switchesLive"] = true,
        };
    }

    private static Dictionary<string, object?> Device(AudioInputDevice d)
    {
        var dict = new Dictionary<string, object?>
        {
            ["uid"] = d.Uid,
            ["name"] = d.Name,
            ["isSystemDefault"] = d.IsSystemDefault,
        };
        // The transport key is added only when the device has one, so otherwise it is absent
        // rather than null.
        if (d.Transport is { } t) dict["transport"] = t;
        return dict;
    }

    /// <summary>
    /// The snapshot is taken synchronously and wrapped in an already-completed task.
    /// </summary>
    private static Task<object?> Snap(RecordingSession session) =>
        Task.FromResult<object?>(session.Snapshot());

    /// <summary>
    /// This message carries no data, so it is serialized once at type initialization and the same
    /// string is reused.
    /// </summary>
    public static string AudioDevicesChangedMessage { get; } =
        JsonSerializer.Serialize(new { type = BridgeShim.AudioDevicesChangedType }, Json);
}
