namespace Welsavio.Core.Audio;

/// <summary>Sample-rate conversion of a mono source by linear interpolation.</summary>
public static class Resampling
{
    /// <summary>
    /// <paramref name="source"/> at <paramref name="sampleRate"/>; the source itself when the rates match.
    /// The source stays owned (and disposed) by the caller.
    /// </summary>
    public static IMonoSource To(IMonoSource source, int sampleRate) =>
        source.SampleRate == sampleRate ? source : new Linear(source, sampleRate);

    private sealed class Linear(IMonoSource source, int sampleRate) : IMonoSource
    {
        private readonly short[] _buffer = new short[8192];
        private long _bufferStart; // source index of _buffer[0]
        private int _count;
        private bool _exhausted;
        private long _next;        // next output index

        public int SampleRate => sampleRate;

        public int Read(Span<short> destination)
        {
            int written = 0;
            while (written < destination.Length)
            {
                // Output sample n sits at source position n * in / out: integer part i, fraction rem / out.
                long position = _next * source.SampleRate;
                long i = position / sampleRate;
                Fill(i + 1);
                // Output ends with the last source sample.
                if (i >= _bufferStart + _count) break;

                int at = (int)(i - _bufferStart);
                short a = _buffer[at];
                // Past the last source sample the final value is held.
                short b = at + 1 < _count ? _buffer[at + 1] : a;
                double fraction = (double)(position % sampleRate) / sampleRate;
                destination[written++] = (short)Math.Round(a + (b - a) * fraction);
                _next++;
            }
            return written;
        }

        /// <summary>Buffers source samples up to <paramref name="index"/>, or as far as the source goes.</summary>
        private void Fill(long index)
        {
            while (!_exhausted && index >= _bufferStart + _count)
            {
                // Positions only move forward, so samples before index - 1 are never needed again.
                int drop = (int)Math.Min(_count, index - 1 - _bufferStart);
                Array.Copy(_buffer, drop, _buffer, 0, _count - drop);
                _bufferStart += drop;
                _count -= drop;

                int read = source.Read(_buffer.AsSpan(_count));
                if (read == 0) _exhausted = true;
                _count += read;
            }
        }
    }
}
