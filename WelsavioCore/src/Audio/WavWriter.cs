using System.Buffers.Binary;

namespace Welsavio.Core.Audio;

/// <summary>
/// Path-based 16-bit PCM mono WAV writer: the fixed 44-byte layout <see cref="WavReader"/> accepts.
/// </summary>
public sealed class WavWriter : IDisposable
{
    private readonly FileStream _stream;
    private readonly byte[] _buffer = new byte[32 * 1024];
    private readonly int _sampleRate;
    private long _dataBytes;
    private bool _disposed;

    public WavWriter(string path, int sampleRate)
    {
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        // Sizes are written as 0 here and patched on Dispose; WavReader goes by the file length anyway.
        _stream.Write(Header(sampleRate, 0));
        _sampleRate = sampleRate;
    }

    public void Write(ReadOnlySpan<short> samples)
    {
        while (!samples.IsEmpty)
        {
            int n = Math.Min(samples.Length, _buffer.Length / 2);
            for (int i = 0; i < n; i++)
                BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(i * 2), samples[i]);
            _stream.Write(_buffer, 0, n * 2);
            _dataBytes += n * 2;
            samples = samples[n..];
        }
    }

    /// <summary>Patches the RIFF and data sizes so other readers (NAudio) see the real length.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        using (_stream)
        {
            _stream.Position = 0;
            _stream.Write(Header(_sampleRate, _dataBytes));
        }
    }

    private static byte[] Header(int sampleRate, long dataBytes)
    {
        uint data = (uint)dataBytes;
        var h = new byte[44];
        "RIFF"u8.CopyTo(h);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), 36 + data);
        "WAVEfmt "u8.CopyTo(h.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 16);                 // fmt chunk size
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20), 1);                  // PCM
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(22), 1);                  // mono
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(24), (uint)sampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(28), (uint)sampleRate * 2); // byte rate
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(32), 2);                  // block align
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(34), 16);                 // bits per sample
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), data);
        return h;
    }
}
