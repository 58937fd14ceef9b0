using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Welsavio.Core.Audio;
using Welsavio.Core.Bridge;
using Welsavio.Core.Recording;
using Welsavio.Windows.Platform;

namespace Welsavio.Windows.Recording;

/// <summary>
/// The recorder page's input meter: the preferred microphone, open while the page asks for levels.
/// Opening and closing run on one serial queue, off the UI thread.
/// </summary>
internal sealed class InputLevelMeter : IInputLevelMeter, IDisposable
{
    /// <summary>Buffers arrive every ~10 ms; the page needs a level far less often.</summary>
    private static readonly TimeSpan RaiseEvery = TimeSpan.FromMilliseconds(50);

    private readonly IAudioDeviceCatalog _catalog;
    private readonly SerialQueue _queue = new("input meter", e => Log.Error("input meter: could not open the microphone", e));

    // Queue-owned.
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private WasapiRecorder? _recorder;
    private bool _started;

    // Capture thread: the loudest sample since the last raise, and when that was.
    private float _peak;
    private long _raisedAt;

    public InputLevelMeter(IAudioDeviceCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>Raised on the audio thread with the peak level, 0..1.</summary>
    public event Action<double>? LevelChanged;

    public void Start() => _queue.Post(() =>
    {
        if (_started) return;
        _started = true;
        Open();
    });

    public void Stop() => _queue.Post(() =>
    {
        _started = false;
        Close();
    });

    public void Reopen() => _queue.Post(() =>
    {
        if (!_started) return;
        Close();
        Open();
    });

    public void Dispose()
    {
        Stop();
        _queue.Post(() => _enumerator?.Dispose());
        _queue.Dispose();
    }

    private void Open()
    {
        // Resolved as the device list resolves it, so the meter shows the input a recording would use.
        if (new MicSwitchPlanner(_catalog.Preferred).Resolve(_catalog.Inputs()) is not { } input) return;
        _enumerator ??= new MMDeviceEnumerator();
        var device = _device = _enumerator.GetDevice(input.Uid);
        WaveFormat format;
        using (var client = device.CreateAudioClient()) format = client.MixFormat;
        var encoding = WasapiAudioCapture.EncodingOf(format);
        var bytes = format.BitsPerSample / 8;
        var recorder = _recorder = new WasapiRecorderBuilder().WithDevice(device).WithFormat(format).Build();
        recorder.DataAvailable += (buffer, flags, _, _) =>
            Measure(flags.HasFlag(AudioClientBufferFlags.Silent) ? [] : buffer, encoding, bytes);
        recorder.StartRecording();
    }

    private void Close()
    {
        _recorder?.Dispose();
        _device?.Dispose();
        _recorder = null;
        _device = null;
    }

    /// <summary>A buffer flagged silent arrives empty.</summary>
    private void Measure(ReadOnlySpan<byte> data, SampleEncoding encoding, int bytes)
    {
        for (var i = 0; i + bytes <= data.Length; i += bytes)
        {
            _peak = Math.Max(_peak, Math.Abs(WasapiAudioCapture.SampleAt(data[i..], encoding)));
        }

        if (Stopwatch.GetElapsedTime(_raisedAt) < RaiseEvery) return;
        _raisedAt = Stopwatch.GetTimestamp();
        LevelChanged?.Invoke(Math.Min(_peak, 1));
        _peak = 0;
    }
}
