using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;

namespace Welsavio.Core.Audio.Flac;

/// <summary>
/// Lossless mono FLAC encoder for 16-bit PCM.
///
/// Scope is deliberately narrow rather than a general libFLAC: no stereo decorrelation
/// because there's one channel, no LPC, fixed-block frames at a single sample rate.
/// </summary>
public sealed partial class FlacWriter : IDisposable
{
    /// <summary>Frames per block. Set in the STREAMINFO header, so it cannot change mid-stream.</summary>
    public const int BlockSize = 4096;

    /// <summary>
    /// Fixed at 16: the header bit codes, the verbatim cost and the overflow-free residual all
    /// assume it.
    /// </summary>
    private const int BitsPerSample = 16;

    /// <summary>Highest residual partition order tried.</summary>
    private const int MaxPartitionOrder = 6;

    private readonly Stream _out;
    private readonly int _sampleRate;
    private readonly long _streamInfoPosition;
    private readonly int[] _block = new int[BlockSize];
    private readonly IncrementalHash _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
    private readonly BitWriter _bits = new();

    private int _fill;
    private long _frameNumber;
    private long _totalSamples;
    /// <summary>
    /// Starts at its maximum so the first frame sets it; StreamInfo writes 0 while no frame exists.
    /// </summary>
    private int _minFrameBytes = int.MaxValue;
    private int _maxFrameBytes;
    private bool _finished;

    /// <summary>
    /// Writes the stream marker and a placeholder STREAMINFO. Both are fixed size, so the
    /// final header is patched in place by <see cref="Finish"/> once the length and
    /// checksum are known.
    /// </summary>
    public FlacWriter(Stream output, int sampleRate)
    {
        if (!output.CanSeek)
            throw new ArgumentException("FLAC output must be seekable (STREAMINFO is patched at the end).", nameof(output));
        // STREAMINFO stores the rate in 20 bits; this bound lies below 2^20.
        if (sampleRate is < 1 or > 655_350)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        _out = output;
        _sampleRate = sampleRate;

        _out.Write("fLaC"u8);
        // Saved so Finish can seek back and overwrite the placeholder header.
        _streamInfoPosition = _out.Position;
        // An all-zero MD5 placeholder; it is overwritten in Finish.
        _out.Write(StreamInfo(new byte[16]));
    }

    public long TotalSamples => _totalSamples;

    public void Write(ReadOnlySpan<short> samples)
    {
        Span<byte> pair = stackalloc byte[2];
        foreach (short s in samples)
        {
            // FLAC's MD5 is of the samples as interleaved signed 16-bit little-endian.
            pair[0] = (byte)s;
            // Low byte first, so the checksum matches little-endian PCM.
            pair[1] = (byte)(s >> 8);
            _md5.AppendData(pair);

            _block[_fill++] = s;
            // Full blocks are encoded as soon as they fill, so only the final block can be short.
            if (_fill == BlockSize)
                FlushBlock();
        }
    }

    /// <summary>Encodes the partial block, patches STREAMINFO, and leaves the stream at its end.</summary>
    public void Finish()
    {
        // Guard so Dispose after an explicit Finish doesn't encode or patch twice.
        if (_finished) return;
        _finished = true;

        if (_fill > 0)
            FlushBlock();

        long end = _out.Position;
        _out.Position = _streamInfoPosition;
        _out.Write(StreamInfo(_md5.GetHashAndReset()));
        // Restore the end position so further writes by the caller append rather than overwrite.
        _out.Position = end;
        _out.Flush();
    }

    public void Dispose()
    {
        Finish();
        _md5.Dispose();
    }

    private void FlushBlock()
    {
        int n = _fill;
        _fill = 0;
        // Counted before encoding so the patched STREAMINFO covers every flushed sample.
        _totalSamples += n;

        Span<int> block = _block.AsSpan(0, n);

        _bits.Reset();
        WriteFrameHeader(n);
        WriteSubframe(block);
        _bits.AlignToByte();

        ReadOnlySpan<byte> frame = _bits.Bytes;
        // CRC-16 covers the header, including its CRC-8, and the subframe, but not itself.
        ushort crc = Crc.Crc16(frame);

        _out.Write(frame);
        Span<byte> trailer = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(trailer, crc);
        _out.Write(trailer);

        int size = frame.Length + 2;
        _minFrameBytes = Math.Min(_minFrameBytes, size);
        _maxFrameBytes = Math.Max(_maxFrameBytes, size);
        _frameNumber++;
    }

    private void WriteFrameHeader(int n)
    {
        _bits.WriteBits(0b1111_1111_1111_10, 14); // sync
        _bits.WriteBits(0, 1);                    // reserved
        // Fixed-blocksize streams put a frame number in the header, not a sample number.
        _bits.WriteBits(0, 1);                    // fixed blocksize: frames are numbered, not sample-numbered

        // Last block usually isn't BlockSize, so encode its size explicitly.
        int code = n == BlockSize ? 0b1100 : n <= 256 ? 0b0110 : 0b0111;
        _bits.WriteBits((uint)code, 4);
        _bits.WriteBits(SampleRateCode(_sampleRate), 4);

        _bits.WriteBits(0b0000, 4); // channels: 1, uncorrelated
        _bits.WriteBits(0b100, 3);  // 16 bits per sample
        _bits.WriteBits(0, 1);      // reserved

        // Must precede the explicit block size, which is the order the format reads them in.
        WriteUtf8Number(_frameNumber);

        if (code == 0b0110)
            _bits.WriteBits((uint)(n - 1), 8);
        else if (code == 0b0111)
            _bits.WriteBits((uint)(n - 1), 16);

        // The header is byte-aligned here, so Bytes is readable and the CRC covers exactly the
        // header.
        _bits.WriteBits(Crc.Crc8(_bits.Bytes), 8);
    }

    /// <summary>STREAMINFO metadata block, header included, big-endian.</summary>
    private byte[] StreamInfo(byte[] md5)
    {
        var s = new BitWriter();
        s.WriteBits(1, 1);                // last metadata block
        s.WriteBits(0, 7);                // block type: STREAMINFO
        s.WriteBits(34, 24);              // body length
        s.WriteBits(BlockSize, 16);
        s.WriteBits(BlockSize, 16);
        // Before any frame, min is still int.MaxValue and would not fit 24 bits, so 0 stands for
        // unknown.
        s.WriteBits(_maxFrameBytes == 0 ? 0 : _minFrameBytes, 24);
        s.WriteBits((uint)_maxFrameBytes, 24);
        s.WriteBits((uint)_sampleRate, 20);
        s.WriteBits(1 - 1, 3);            // channels - 1
        s.WriteBits(BitsPerSample - 1, 5);
        // Total samples is a 36-bit field, split into 4 high bits and 32 low bits.
        s.WriteBits((uint)(_totalSamples >> 32), 4);
        s.WriteBits((uint)_totalSamples, 32);
        // 4 header bytes plus 18 bytes of fields plus a 16-byte MD5 gives 34 body bytes, matching
        // the length field.
        return [.. s.Bytes.ToArray(), .. md5];
    }

    private static uint SampleRateCode(int rate) => rate switch
    {
        8000 => 0b0100,
        16000 => 0b0101,
        22050 => 0b0110,
        24000 => 0b0111,
        32000 => 0b1000,
        44100 => 0b1001,
        48000 => 0b1010,
        96000 => 0b1011,
        _ => 0b0000, // signalled in STREAMINFO
    };

    /// <param name="Parameters">One Rice parameter per partition, in write order.</param>
    /// <param name="Bits">Predicted size of the residual section, used when comparing against verbatim.</param>
    private readonly record struct RicePlan(int PartitionOrder, int[] Parameters, long Bits);
}

/// <summary>MSB-first bit accumulator. Frames are byte-aligned in FLAC, so this is reused per frame.</summary>
internal sealed class BitWriter
{
    private byte[] _buffer = new byte[16 * 1024];
    private int _length;
    private ulong _acc;   // bits not yet flushed; only the low _accBits are live
    private int _accBits;

    public ReadOnlySpan<byte> Bytes
    {
        get
        {
            // Partial bytes can't be exposed, so callers must align first.
            if (_accBits % 8 != 0) throw new InvalidOperationException("Not byte-aligned.");
            FlushWhole();
            return _buffer.AsSpan(0, _length);
        }
    }

    public void Reset()
    {
        _length = 0;
        _acc = 0;
        _accBits = 0;
    }

    public void WriteBits(uint value, int count)
    {
        if (count == 0) return;

        // Keep the accumulator below 32 bits between calls so one more shift fits in a ulong.
        _acc = (_acc << count) | (value & (count == 32 ? 0xFFFF_FFFFu : (1u << count) - 1));
        _accBits += count;
        if (_accBits >= 32) // drains to fewer than 8 bits, leaving headroom for the next shift
            FlushWhole();
    }

    public void WriteBits(int value, int count) => WriteBits((uint)value, count);

    public void WriteSigned(int value, int count)
        => WriteBits((uint)value, count); // masked down to 'count', which two's complement makes exact

    /// <summary>Unary high part as zeros ended by a one, then the k low bits.</summary>
    public void WriteRice(uint u, int k)
    {
        uint high = u >> k;
        // Emit as zero-chunks no wider than WriteBits allows, then one chunk that carries the 1.
        while (high >= 32) { WriteBits(0, 32); high -= 32; }
        // high zeros followed by a one, in a single write of high + 1 bits.
        WriteBits(1u, (int)high + 1);
        if (k > 0) WriteBits(u & ((1u << k) - 1), k);
    }

    public void AlignToByte()
    {
        int pad = (8 - _accBits % 8) % 8;
        if (pad > 0) WriteBits(0, pad);
    }

    /// <summary>Moves whole bytes out of the accumulator (top bits first).</summary>
    private void FlushWhole()
    {
        while (_accBits >= 8)
        {
            if (_length == _buffer.Length)
                Array.Resize(ref _buffer, _buffer.Length * 2);
            _accBits -= 8;
            // Takes the top 8 live bits, keeping MSB-first order.
            _buffer[_length++] = (byte)(_acc >> _accBits);
        }
        _acc &= _accBits == 0 ? 0 : (1UL << _accBits) - 1; // drop the bytes that were just flushed
    }
}
