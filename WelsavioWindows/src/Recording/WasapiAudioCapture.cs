using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Welsavio.Core.Audio;
using Welsavio.Core.Bridge;
using Welsavio.Core.Recording;
using Welsavio.Windows.Platform;

namespace Welsavio.Windows.Recording;

/// <summary>
/// Microphone and system audio through WASAPI, each side written as 16-bit mono at the rate of the
/// first device it opened. Every buffer is placed where the timeline says it ends, so silence fills
/// what loopback skips while nothing plays and the gap of a microphone switch; nothing is written
/// while paused. The planner picks the microphone; opening, closing and the watchdogs run on one
/// serial queue.
/// </summary>
internal sealed class WasapiAudioCapture : IAudioCapture
{
    /// <summary>How far a track may stray from the timeline before it is padded or trimmed: buffers
    /// arrive in bursts, so a small lag is jitter, not a gap.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan WatchEvery = TimeSpan.FromSeconds(1);

    private readonly Action<string> _log;
    private readonly SerialQueue _queue;
    private readonly long _epoch = Stopwatch.GetTimestamp();
    private double _micLevel;
    private volatile string? _micName;

    // Set on the queue, read by the capture threads to route their buffers.
    private volatile CaptureTimeline? _timeline;
    private volatile Track? _mic, _system;
    private volatile Feed? _active, _candidate, _loopback;

    // Queue-owned.
    private MMDeviceEnumerator? _enumerator;
    private MicSwitchPlanner _planner = new(null);
    private int _generation;

    public WasapiAudioCapture(Action<string> log)
    {
        _log = log;
        _queue = new SerialQueue("audio capture", e => log("audio capture: " + e.GetType().Name + ": " + e.Message));
    }

    public TimeSpan Now => Stopwatch.GetElapsedTime(_epoch);
    public double MicLevel => Volatile.Read(ref _micLevel);
    public string? MicDeviceName => _micName;

    public void Start(string directory, CaptureTimeline timeline, string? micDeviceId) => _queue.Invoke(() =>
    {
        _planner = new MicSwitchPlanner(micDeviceId);
        var mic = OnSide(CaptureSide.Microphone, () =>
        {
            var input = _planner.Resolve(Inputs()) ?? throw new InvalidOperationException("no microphone is connected");
            var feed = _candidate = Open(input);
            _mic = new Track(Path.Combine(directory, IAudioCapture.MicFile), feed.Rate);
            _micName = input.Name;
            return feed;
        });
        OnSide(CaptureSide.SystemAudio, () =>
        {
            var feed = _loopback = Open(null);
            _system = new Track(Path.Combine(directory, IAudioCapture.SystemFile), feed.Rate);
            return feed;
        });
        _timeline = timeline;
        _generation++;
        AwaitFirstBuffer(mic);
        Later(WatchEvery, WatchStall);
        return true;
    });

    public void UsePreferredMicrophone(string? micDeviceId) => _queue.Post(() =>
    {
        _planner.SetPreferred(micDeviceId);
        Replan();
    });

    /// <summary>A device that just appeared or became the default gets SettleDelay first: its first
    /// buffers can come out silent.</summary>
    public void InputDevicesChanged() => _queue.Post(() => Later(MicSwitchPlanner.SettleDelay, Replan));

    public void Stop() => _queue.Invoke(() =>
    {
        Close(_timeline?.Elapsed(Now) ?? TimeSpan.Zero);
        return true;
    });

    /// <summary>A side that cannot start closes everything opened so far and names itself.</summary>
    private T OnSide<T>(CaptureSide side, Func<T> open)
    {
        try
        {
            return open();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Close(TimeSpan.Zero);
            throw new CaptureException(side, e.Message, e);
        }
    }

    /// <summary>Closes every stream, then both files, padded to <paramref name="elapsed"/>.</summary>
    private void Close(TimeSpan elapsed)
    {
        // Bumping the generation cancels every pending retry and watchdog.
        _generation++;
        _timeline = null;
        _active?.Dispose();
        _candidate?.Dispose();
        _loopback?.Dispose();
        _active = _candidate = _loopback = null;
        _mic?.Close(elapsed);
        _system?.Close(elapsed);
        _mic = _system = null;
        _micName = null;
        Volatile.Write(ref _micLevel, 0);
    }

    /// <summary>Runs <paramref name="work"/> on the queue after <paramref name="delay"/>, unless the
    /// recording it belongs to has ended by then.</summary>
    private void Later(TimeSpan delay, Action work)
    {
        var generation = _generation;
        _queue.PostAfter(delay, () =>
        {
            if (generation == _generation) work();
        });
    }

    private IReadOnlyList<AudioInputDevice> Inputs()
    {
        try
        {
            return WasapiDevices.Inputs();
        }
        catch (COMException e)
        {
            _log("audio capture: could not list microphones: " + e.Message);
            return [];
        }
    }

    /// <summary>Opens and starts a microphone, or with a null input the loopback of the default output.</summary>
    private Feed Open(AudioInputDevice? input)
    {
        _enumerator ??= new MMDeviceEnumerator();
        var device = input is null
            ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
            : _enumerator.GetDevice(input.Uid);
        var feed = new Feed(device, input?.Name ?? "system audio", loopback: input is null);
        try
        {
            feed.Recorder.DataAvailable += (buffer, flags, _, _) => OnData(feed, buffer, flags);
            // Only a stop nobody asked for carries an exception: the device went away or was invalidated.
            feed.Recorder.RecordingStopped += (_, e) =>
            {
                if (e.Exception is { } error) _queue.Post(() => Lost(feed, error));
            };
            feed.Recorder.StartRecording();
            return feed;
        }
        catch
        {
            feed.Dispose();
            throw;
        }
    }

    /// <summary>Capture thread. A candidate's first buffer hands it the track (Engage runs after the
    /// open that may still be assigning it); only the engaged microphone and the loopback write.</summary>
    private void OnData(Feed feed, ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags)
    {
        if (feed.Mark()) _queue.Post(() => Engage(feed));
        var track = feed == _loopback ? _system : feed == _active ? _mic : null;
        if (track is null || _timeline is not { } timeline) return;
        var samples = feed.Convert(buffer, flags.HasFlag(AudioClientBufferFlags.Silent), track.Rate, out var peak);
        if (track == _mic) Volatile.Write(ref _micLevel, Math.Min(peak, 1));
        track.Append(timeline, Now, samples);
    }

    /// <summary>The candidate delivered: it takes over the microphone track and the stream it
    /// replaces closes.</summary>
    private void Engage(Feed feed)
    {
        if (feed != _candidate) return;
        var previous = _active;
        _active = feed;
        _candidate = null;
        _micName = feed.Name;
        _planner.NoteRecording(feed.Uid);
        previous?.Dispose();
        _log("audio capture: recording from " + feed.Name);
    }

    private void AwaitFirstBuffer(Feed feed) => _queue.PostAfter(MicSwitchPlanner.FirstBufferTimeout, () =>
    {
        if (feed == _candidate && !feed.Delivered) Fail(feed, "gave no audio");
    });

    private void WatchStall()
    {
        if (_active is { } feed && feed.Quiet > MicSwitchPlanner.StallTimeout) Fail(feed, "stalled");
        Later(WatchEvery, WatchStall);
    }

    private void Lost(Feed feed, Exception error)
    {
        if (feed == _loopback)
        {
            // The rest of system.wav is silence, padded when the recording stops.
            _log("audio capture: system audio lost: " + error.Message);
        }
        else if (feed == _active || feed == _candidate)
        {
            Fail(feed, "stopped: " + error.Message);
        }
    }

    /// <summary>Drops a failed microphone; the track gets silence until a replacement engages.</summary>
    private void Fail(Feed feed, string why)
    {
        var avoided = _planner.NoteFailure(feed.Uid);
        _log($"audio capture: {feed.Name} {why}" + (avoided ? "; passed over from now on" : ""));
        if (feed == _active) _active = null;
        if (feed == _candidate) _candidate = null;
        feed.Dispose();
        Replan();
    }

    /// <summary>Acts on the planner's answer for the devices present now.</summary>
    private void Replan()
    {
        if (_timeline is null) return;
        var plan = _planner.Plan(Inputs(), _active?.Uid, _candidate?.Uid);
        if (plan.DropCandidate)
        {
            _candidate?.Dispose();
            _candidate = null;
        }

        if (plan.Open is { } input)
        {
            try
            {
                // Beside an engaged stream, the replacement takes over only once it delivers.
                var feed = _candidate = Open(input);
                AwaitFirstBuffer(feed);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                _planner.NoteFailure(input.Uid);
                _log($"audio capture: could not open {input.Name}: {e.Message}");
                Later(_planner.NextRebuildDelay(), Replan);
            }
        }
        else if (plan.RetryLater)
        {
            Later(_planner.NextRebuildDelay(), Replan);
        }
    }

    /// <summary>The sample layout of a shared-mode WASAPI format.</summary>
    internal static SampleEncoding EncodingOf(WaveFormat format) => format switch
    {
        { Encoding: WaveFormatEncoding.IeeeFloat, BitsPerSample: 32 } => SampleEncoding.Float32,
        WaveFormatExtensible { BitsPerSample: 32 } x when x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT => SampleEncoding.Float32,
        { Encoding: WaveFormatEncoding.Pcm or WaveFormatEncoding.Extensible, BitsPerSample: 16 } => SampleEncoding.Pcm16,
        { Encoding: WaveFormatEncoding.Pcm or WaveFormatEncoding.Extensible, BitsPerSample: 24 } => SampleEncoding.Pcm24,
        { Encoding: WaveFormatEncoding.Pcm or WaveFormatEncoding.Extensible, BitsPerSample: 32 } => SampleEncoding.Pcm32,
        _ => throw new NotSupportedException($"unsupported capture format {format}"),
    };

    /// <summary>One little-endian sample, scaled to -1..1.</summary>
    internal static float SampleAt(ReadOnlySpan<byte> b, SampleEncoding encoding) => encoding switch
    {
        SampleEncoding.Float32 => BinaryPrimitives.ReadSingleLittleEndian(b),
        SampleEncoding.Pcm16 => BinaryPrimitives.ReadInt16LittleEndian(b) / 32768f,
        // The three bytes go to the top of an int, so its sign bit is the sample's.
        SampleEncoding.Pcm24 => (b[0] << 8 | b[1] << 16 | b[2] << 24) / 2147483648f,
        _ => BinaryPrimitives.ReadInt32LittleEndian(b) / 2147483648f,
    };

    /// <summary>One open WASAPI stream and what its buffers need: decoding, resampling, liveness.</summary>
    private sealed class Feed : IDisposable
    {
        private readonly MMDevice _device;
        private readonly SampleEncoding _encoding;
        private readonly int _channels;
        private readonly int _bytes;
        // Stopwatch timestamp of the latest buffer; 0 until the first.
        private long _last;
        // Read position of the resampler, carried across buffers; 0 is the previous buffer's last frame.
        private double _at = 1;
        private float[] _mono = new float[1];
        private short[] _out = [];

        public Feed(MMDevice device, string name, bool loopback)
        {
            _device = device;
            Uid = device.ID;
            Name = name;
            // Captured in the engine's own mix format: the conversion below covers every layout it uses.
            WaveFormat format;
            using (var client = device.CreateAudioClient()) format = client.MixFormat;
            _encoding = EncodingOf(format);
            Rate = format.SampleRate;
            _channels = format.Channels;
            _bytes = format.BitsPerSample / 8;
            var builder = new WasapiRecorderBuilder().WithDevice(device).WithFormat(format);
            Recorder = (loopback ? builder.WithLoopbackCapture() : builder).Build();
        }

        public string Uid { get; }
        public string Name { get; }
        public int Rate { get; }
        public WasapiRecorder Recorder { get; }
        public bool Delivered => Volatile.Read(ref _last) != 0;
        public TimeSpan Quiet => Stopwatch.GetElapsedTime(Volatile.Read(ref _last));

        /// <summary>Notes a buffer; true for the first.</summary>
        public bool Mark() => Interlocked.Exchange(ref _last, Stopwatch.GetTimestamp()) == 0;

        /// <summary>Mono 16-bit at <paramref name="rate"/>, linearly resampled when the device runs at
        /// another rate (a replacement microphone). The span is reused by the next call.</summary>
        public ReadOnlySpan<short> Convert(ReadOnlySpan<byte> data, bool silent, int rate, out float peak)
        {
            int frames = data.Length / (_channels * _bytes);
            if (_mono.Length < frames + 1) Array.Resize(ref _mono, frames + 1);
            peak = 0;
            for (int f = 0; f < frames; f++)
            {
                float sum = 0;
                // A buffer flagged silent is read as silence, whatever it holds.
                if (!silent)
                    for (int c = 0; c < _channels; c++) sum += SampleAt(data[((f * _channels + c) * _bytes)..], _encoding);
                var value = _mono[f + 1] = sum / _channels;
                peak = Math.Max(peak, Math.Abs(value));
            }

            double step = (double)Rate / rate;
            int capacity = (int)Math.Ceiling(frames / step) + 1;
            if (_out.Length < capacity) _out = new short[capacity];
            int n = 0;
            for (; _at < frames; _at += step)
            {
                int i = (int)_at;
                var value = _mono[i] + (_mono[i + 1] - _mono[i]) * (float)(_at - i);
                _out[n++] = (short)Math.Clamp(value * 32767f, short.MinValue, short.MaxValue);
            }

            _at -= frames;
            _mono[0] = _mono[frames];
            return _out.AsSpan(0, n);
        }

        public void Dispose()
        {
            Recorder.Dispose();
            _device.Dispose();
        }
    }

    /// <summary>One side's WAV file, kept level with the timeline.</summary>
    private sealed class Track(string path, int rate)
    {
        private readonly object _lock = new();
        private readonly WavWriter _wav = new(path, rate);
        private readonly short[] _silence = new short[4096];
        private long _written;
        private bool _closed;

        public int Rate => rate;

        /// <summary>Writes samples that end now. A track behind the timeline (silent loopback, a
        /// microphone switch) is first padded with silence; one ahead of it loses the surplus.</summary>
        public void Append(CaptureTimeline timeline, TimeSpan now, ReadOnlySpan<short> samples)
        {
            lock (_lock)
            {
                var elapsed = timeline.Elapsed(now);
                // Before the timeline starts, and while it is paused, nothing is recorded.
                if (_closed || timeline.IsPaused || elapsed <= TimeSpan.Zero) return;
                var offset = At(elapsed) - samples.Length - _written;
                if (Math.Abs(offset) > At(Slack))
                {
                    if (offset > 0) Pad(offset);
                    else samples = samples[(int)Math.Min(-offset, samples.Length)..];
                }

                _wav.Write(samples);
                _written += samples.Length;
            }
        }

        /// <summary>Pads to the end of the recording, so both files cover all of it.</summary>
        public void Close(TimeSpan elapsed)
        {
            lock (_lock)
            {
                if (_closed) return;
                _closed = true;
                Pad(At(elapsed) - _written);
                _wav.Dispose();
            }
        }

        private long At(TimeSpan time) => (long)(time.TotalSeconds * rate);

        private void Pad(long count)
        {
            while (count > 0)
            {
                var n = (int)Math.Min(count, _silence.Length);
                _wav.Write(_silence.AsSpan(0, n));
                _written += n;
                count -= n;
            }
        }
    }
}
