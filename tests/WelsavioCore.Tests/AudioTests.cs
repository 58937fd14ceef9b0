using System.Buffers.Binary;
using System.Security.Cryptography;
using Welsavio.Core.Audio;
using Welsavio.Core.Recording;

namespace WelsavioCore.Tests;

/// <summary>
/// Each test gets its own temporary directory, deleted with everything in it on Dispose.
/// </summary>
public sealed class AudioTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welsavio-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ExportChannel_writes_flac_whose_streaminfo_and_frame_crcs_match_the_pcm()
    {
        // Three full blocks (smooth, silent, full-scale noise) and a short tail: fixed, constant and verbatim subframes.
        var random = new Random(7);
        // 3 × 4096 + 200 = 12488 samples. The tail is a linear ramp from −3984 (i = 12288) to
        // −2591 (i = 12487), which a fixed predictor fits.
        var pcm = new short[3 * 4096 + 200];
        for (int i = 0; i < pcm.Length; i++)
            pcm[i] = i < 4096 ? (short)(8000 * Math.Sin(i * 0.05))
                : i < 8192 ? (short)0
                : i < 12288 ? (short)random.Next(short.MinValue, short.MaxValue + 1)
                : (short)(i * 7 - 90000);
        var wav = Path.Combine(_dir, "mixed.wav");
        using (var writer = new WavWriter(wav, 48000))
            writer.Write(pcm);

        var flacPath = Path.Combine(_dir, "channel_mixed.flac");
        RecordingPostProcessor.ExportChannel(wav, flacPath);
        byte[] flac = File.ReadAllBytes(flacPath);

        Assert.Equal("fLaC"u8.ToArray(), flac[..4]);
        Assert.Equal([0x80, 0, 0, 34], flac[4..8]); // last metadata block, STREAMINFO, 34 bytes
        var info = new Bits(flac, 8);
        // Min and max block size are both 4096 though the tail frame is shorter, since FLAC lets
        // the last block be smaller.
        Assert.Equal(4096u, info.Read(16));
        Assert.Equal(4096u, info.Read(16));
        uint minFrame = info.Read(24), maxFrame = info.Read(24);
        Assert.Equal(48000u, info.Read(20));
        Assert.Equal(0u, info.Read(3));  // one channel
        Assert.Equal(15u, info.Read(5)); // 16 bits
        // Total samples is a 36-bit field, read as the top 4 bits and then the low 32.
        Assert.Equal((long)pcm.Length, ((long)info.Read(4) << 32) | info.Read(32));
        var littleEndian = new byte[pcm.Length * 2];
        for (int i = 0; i < pcm.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(littleEndian.AsSpan(i * 2), pcm[i]);
        // The MD5 starts at byte 26 = 8 header + 4 block sizes + 6 frame sizes + 8 bytes of rate,
        // channels, depth and total. It covers the samples as little-endian 16-bit values.
        Assert.Equal(MD5.HashData(littleEndian), flac[26..42]);

        // Decoding every frame finds its exact end, so each CRC is checked over exactly its bytes.
        var decoded = new List<int>();
        var frames = new Bits(flac, 42);
        var sizes = new List<int>();
        // Frames run to the end of the file, so no trailing data may follow the last frame.
        for (int frame = 0; frames.Position < flac.Length; frame++)
        {
            int start = frames.Position;
            Assert.Equal(0b1111_1111_1111_1000u, frames.Read(16)); // sync, reserved, fixed blocksize
            uint sizeCode = frames.Read(4);
            Assert.Equal(0b1010u, frames.Read(4)); // 48 kHz
            Assert.Equal(0b0000_1000u, frames.Read(8)); // mono, 16 bits
            Assert.Equal((uint)frame, frames.Read(8));  // frame number (below 128, one UTF-8 byte)
            // Code 1100 is 4096. 0110 stores size − 1 in 8 bits, and any other code is read as the
            // 16-bit form.
            int n = sizeCode switch { 0b1100 => 4096, 0b0110 => (int)frames.Read(8) + 1, _ => (int)frames.Read(16) + 1 };
            // CRC-8 covers the header from the sync code through the block size bytes.
            Assert.Equal(Crc8(flac.AsSpan(start, frames.Position - start)), frames.Read(8));
            DecodeSubframe(frames, n, decoded);
            // Subframes end on any bit, and the CRC-16 footer is byte-aligned over everything
            // before it, CRC-8 included.
            frames.Align();
            Assert.Equal(Crc16(flac.AsSpan(start, frames.Position - start)), frames.Read(16));
            sizes.Add(frames.Position - start);
        }

        Assert.Equal(pcm.Select(s => (int)s), decoded);
        // STREAMINFO's frame sizes must equal the smallest and largest frames actually decoded.
        Assert.Equal([(uint)sizes.Min(), (uint)sizes.Max()], [minFrame, maxFrame]);
    }

    [Fact]
    public void Run_keeps_mixing_raw_mic_after_the_canceller_throws_and_resamples_to_48k()
    {
        // 1 s of a ramp at 16 kHz, and no system.wav at all.
        using (var mic = new WavWriter(Path.Combine(_dir, "mic.wav"), 16000))
            mic.Write(Enumerable.Range(0, 16000).Select(i => (short)i).ToArray());
        // Indices count from 0, so the second frame is cleared and then the canceller throws.
        var canceller = new FakeCanceller { FailOnFrame = 1 };

        var result = RecordingPostProcessor.Run(_dir, "mic.wav", "system.wav", () => canceller);

        Assert.False(result.EchoCancelled);
        Assert.Equal("canceller broke", result.EchoCancellationError);
        Assert.True(canceller.Disposed);
        // 16000 samples at 16 kHz is exactly 1 second.
        Assert.Equal(1, result.DurationSeconds);
        Assert.True(File.Exists(Path.Combine(_dir, result.ChannelFile!)));
        var mixed = ReadWav(Path.Combine(_dir, result.MixedFile), out byte[] header);
        // Resampled to 48 kHz, the data holds 48000 × 2 bytes, and the RIFF size at offset 4 adds
        // the 36 header bytes after it.
        Assert.Equal(48000 * 2, BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(40))); // data size patched
        Assert.Equal(36 + 48000 * 2, BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)));
        // Frame 0 was cancelled (to silence); frame 1 was cleared before the throw, yet mixes the raw mic.
        var expected = Enumerable.Range(0, 48000)
            .Select(n => n < IEchoCanceller.FrameSize ? 0 : (int)Math.Min(Math.Round(n / 3.0), 15999));
        // Sample n comes from input n / 3, rounded and held at the last input 15999. For example,
        // n = 300 gives 100.
        Assert.Equal(expected, mixed);
    }

    [Fact]
    public void Run_feeds_far_end_before_near_end_and_pads_the_shorter_system_track()
    {
        using (var mic = new WavWriter(Path.Combine(_dir, "mic.wav"), 48000))
            mic.Write(Enumerable.Repeat((short)30000, 1000).ToArray());
        // 700 system samples against 1000 mic samples leaves 300 to pad.
        var system = Enumerable.Range(0, 700).Select(i => (short)(100 + i)).ToArray();
        using (var wav = new WavWriter(Path.Combine(_dir, "system.wav"), 48000))
            wav.Write(system);
        var canceller = new FakeCanceller();

        var result = RecordingPostProcessor.Run(_dir, "mic.wav", "system.wav", () => canceller);

        Assert.True(result.EchoCancelled);
        Assert.Null(result.EchoCancellationError);
        // The fake cancels the whole mic, so the mix is the system track, padded with silence to the mic's length.
        Assert.Equal(system.Select(s => (int)s).Concat(Enumerable.Repeat(0, 300)),
            ReadWav(Path.Combine(_dir, result.MixedFile), out _));
    }

    /// <summary>Silences each near-end frame, demanding its far-end frame first; throws on frame FailOnFrame after clearing it.</summary>
    private sealed class FakeCanceller : IEchoCanceller
    {
        private int _frames;
        private bool _farFed;
        /// <summary>
        /// -1 never matches, because the frame count starts at 0 and only grows.
        /// </summary>
        public int FailOnFrame { get; init; } = -1;
        public bool Disposed { get; private set; }

        public void ProcessFarEnd(ReadOnlySpan<short> frame)
        {
            Assert.Equal(IEchoCanceller.FrameSize, frame.Length);
            _farFed = true;
        }

        public void ProcessNearEnd(Span<short> frame)
        {
            // Each near-end frame needs its own far-end frame, so the flag is reset after use.
            if (!_farFed) throw new InvalidOperationException("near end before far end");
            _farFed = false;
            frame.Clear();
            if (_frames++ == FailOnFrame) throw new InvalidOperationException("canceller broke");
        }

        public void Dispose() => Disposed = true;
    }

    private static List<int> ReadWav(string path, out byte[] header)
    {
        // The first 44 bytes are the canonical PCM WAV header, with the RIFF size at 4 and the
        // data size at 40.
        header = File.ReadAllBytes(path)[..44];
        using var reader = new WavReader(path);
        Assert.Equal(48000, reader.SampleRate);
        var samples = new List<int>();
        var buffer = new short[4096];
        int read;
        while ((read = reader.Read(buffer)) > 0)
            samples.AddRange(buffer.Take(read).Select(s => (int)s));
        return samples;
    }

    private static void DecodeSubframe(Bits bits, int n, List<int> output)
    {
        // A zero padding bit comes first. The 6-bit type is 0 for constant, 1 for verbatim and
        // 8–12 for fixed orders 0–4.
        Assert.Equal(0u, bits.Read(1));
        uint type = bits.Read(6);
        Assert.Equal(0u, bits.Read(1)); // no wasted bits
        if (type == 0)
        {
            output.AddRange(Enumerable.Repeat(bits.Signed(16), n));
            return;
        }
        // Types 2–7 give a negative order and fail the assertion below.
        int order = type == 1 ? n : (int)type - 8; // verbatim is all "warm-up"
        Assert.True(type == 1 || order is >= 0 and <= 4, $"subframe type {type}");
        int first = output.Count;
        for (int i = 0; i < order; i++)
            output.Add(bits.Signed(16));
        if (type == 1) return;

        // Method 0 is 4-bit Rice parameters, and the 5-bit method is not accepted.
        Assert.Equal(0u, bits.Read(2)); // 4-bit Rice parameters
        // Partition order p gives 2^p partitions of n / 2^p samples, and the first holds order
        // fewer residuals because warm-up fills its start.
        int partitions = 1 << (int)bits.Read(4);
        // These are the fixed predictor coefficients. For example, order 2 predicts 2·x[−1] −
        // x[−2].
        int[] c = order switch { 0 => [], 1 => [1], 2 => [2, -1], 3 => [3, -3, 1], _ => [4, -6, 4, -1] };
        for (int p = 0; p < partitions; p++)
        {
            int k = (int)bits.Read(4);
            for (int i = p == 0 ? order : 0; i < n / partitions; i++)
            {
                uint q = 0;
                while (bits.Read(1) == 0) q++;
                uint u = (q << k) | bits.Read(k);
                // Zigzag decoding maps u = 0, 1, 2, 3 to 0, −1, 1, −2.
                int value = (int)(u >> 1) ^ -(int)(u & 1);
                for (int j = 0; j < order; j++)
                    value += c[j] * output[^(j + 1)];
                output.Add(value);
            }
        }
        Assert.Equal(first + n, output.Count);
    }

    /// <summary>
    /// CRC-8 uses polynomial 0x07, initial value 0, MSB first, as FLAC frame headers use.
    /// </summary>
    private static uint Crc8(ReadOnlySpan<byte> data)
    {
        int crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
        }
        return (uint)crc;
    }

    /// <summary>
    /// CRC-16 uses polynomial 0x8005, initial value 0, MSB first, as the FLAC frame footer uses.
    /// </summary>
    private static uint Crc16(ReadOnlySpan<byte> data)
    {
        int crc = 0;
        foreach (byte b in data)
        {
            crc ^= b << 8;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return (uint)crc;
    }

    /// <summary>MSB-first bit reader over the FLAC bytes.</summary>
    private sealed class Bits(byte[] data, int bytePosition)
    {
        /// <summary>
        /// The position is kept in bits from the start of the array.
        /// </summary>
        private long _bit = bytePosition * 8L;

        /// <summary>
        /// The value rounds down, so mid-byte it names the byte being read.
        /// </summary>
        public int Position => (int)(_bit / 8);

        public uint Read(int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++, _bit++)
                value = (value << 1) | (uint)((data[_bit >> 3] >> (7 - (int)(_bit & 7))) & 1);
            return value;
        }

        /// <summary>
        /// Sign-extends by shifting the field to the top and arithmetic-shifting back. For example,
        /// 16 bits of 0xFFFF give −1.
        /// </summary>
        public int Signed(int count) => (int)(Read(count) << (32 - count)) >> (32 - count);

        /// <summary>
        /// Rounds up to the next byte boundary, and an already aligned position stays put.
        /// </summary>
        public void Align() => _bit = (_bit + 7) / 8 * 8;
    }
}
