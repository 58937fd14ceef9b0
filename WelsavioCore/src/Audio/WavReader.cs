/*
 * Reads 16-bit mono PCM from a WAV file. The constructor checks a fixed 44-byte header and derives
 * the sample count from the file length. Each Read decodes at most 16,384 little-endian samples
 * through a reused buffer and stops early at end of file.
 */
using System.Buffers.Binary;

namespace Welsavio.Core.Audio;

/// <summary>Minimal path-based 16-bit PCM mono WAV reader.</summary>
public sealed class WavReader : IMonoSource, IDisposable
{
    private readonly FileStream _stream;
    private readonly byte[] _buffer = new byte[32 * 1024];
    private long _remainingBytes;

    public WavReader(string path)
    {
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        Span<byte> header = stackalloc byte[44];
        // Accepts only format 1 (PCM), one channel, 16 bits and a data chunk at byte 36; the file
        // is closed before throwing.
        if (_stream.Read(header) != 44 ||
            !header[..4].SequenceEqual("RIFF"u8) ||
            !header[8..16].SequenceEqual("WAVEfmt "u8) ||
            BinaryPrimitives.ReadUInt16LittleEndian(header[20..]) != 1 ||
            BinaryPrimitives.ReadUInt16LittleEndian(header[22..]) != 1 ||
            BinaryPrimitives.ReadUInt16LittleEndian(header[34..]) != 16 ||
            !header[36..40].SequenceEqual("data"u8))
        {
            _stream.Dispose();
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a 16-bit mono PCM WAV written by Welsavio.");
        }

        SampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[24..]);
        // Uses the file length, not the data chunk's size field; clearing the low bit drops a
        // trailing odd byte, so 1,045 bytes give 522 samples.
        _remainingBytes = (_stream.Length - 44) & ~1L; // only whole samples
        TotalSamples = _remainingBytes / 2;
    }

    public int SampleRate { get; }
    public long TotalSamples { get; }

    public int Read(Span<short> destination)
    {
        int samples = (int)Math.Min(Math.Min(destination.Length, _buffer.Length / 2), _remainingBytes / 2);
        if (samples <= 0) return 0;

        int bytesRead = 0;
        while (bytesRead < samples * 2)
        {
            int read = _stream.Read(_buffer, bytesRead, samples * 2 - bytesRead);
            if (read == 0) break;
            bytesRead += read;
        }

        int converted = bytesRead / 2;
        for (int i = 0; i < converted; i++)
            destination[i] = BinaryPrimitives.ReadInt16LittleEndian(_buffer.AsSpan(i * 2));
        _remainingBytes -= converted * 2;
        return converted;
    }

    public void Dispose() => _stream.Dispose();
}
