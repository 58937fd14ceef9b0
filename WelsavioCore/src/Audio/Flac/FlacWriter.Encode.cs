using System.Numerics;
using System.Security.Cryptography;

namespace Welsavio.Core.Audio.Flac;

public sealed partial class FlacWriter
{
    /// <summary>FLAC frame number: UTF-8 coded like a UTF-8 character, but able to hold 36 bits.</summary>
    private void WriteUtf8Number(long value)
    {
        // Values below 0x80 fit one byte with a clear top bit, exactly as ASCII does in UTF-8.
        if (value < 0x80)
        {
            _bits.WriteBits((uint)value, 8);
            return;
        }

        // Count of bytes in the coding; 7 bytes is the FLAC extension past UTF-8 that reaches 36
        // bits.
        int byteCount = value switch
        {
            < 0x800 => 2,
            < 0x1_0000 => 3,
            < 0x20_0000 => 4,
            < 0x400_0000 => 5,
            < 0x8000_0000 => 6,
            _ => 7,
        };
        // The lead byte keeps 7 - byteCount data bits; with 7 bytes all six continuations carry
        // the data, so it keeps none.
        int dataBits = byteCount == 7 ? 0 : 7 - byteCount;
        // Sets 'byteCount' top ones then a zero: for byteCount = 3, 0xFF00 >>> 3 = 0x1FE0, masked
        // gives 0xE0 (1110xxxx).
        uint leadMask = (uint)(byteCount == 7 ? 0xFE : (0xFF00 >>> byteCount) & 0xFF);
        _bits.WriteBits(leadMask | (((uint)(value >> (6 * (byteCount - 1)))) & ((1u << dataBits) - 1)), 8);
        // Each continuation byte is 10xxxxxx carrying the next 6 bits, most significant first.
        for (int i = byteCount - 2; i >= 0; i--)
            _bits.WriteBits(0x80u | ((uint)(value >> (6 * i)) & 0x3F), 8);
    }

    private void WriteSubframe(ReadOnlySpan<int> block)
    {
        int n = block.Length;

        bool constant = true;
        for (int i = 1; i < n && constant; i++)
            constant = block[i] == block[0];

        // A block of n == 1 counts as constant, so the fixed path below always has at least two
        // samples.
        if (constant)
        {
            _bits.WriteBits(0, 8); // constant
            _bits.WriteSigned(block[0], BitsPerSample);
            return;
        }

        // Order is capped below n so at least one residual remains after the warm-up samples.
        int maxOrder = Math.Min(4, n - 1);
        int order = BestFixedOrder(block, maxOrder);

        var residual = new int[n - order];
        FixedResidual(block, order, residual);
        RicePlan plan = PlanRice(residual, n, order);

        // Subframe header byte, then warm-up samples at 16 bits each, then the planned residual
        // bits.
        long fixedBits = 8 + 16L * order + plan.Bits;
        long verbatimBits = 8L + 16L * n;

        // Ties go to verbatim since it needs no residual decoding.
        if (fixedBits >= verbatimBits)
        {
            // Rare: pseudo-random audio. Verbatim is the only option that beats it.
            _bits.WriteBits(1 << 1, 8); // verbatim
            foreach (int s in block)
                _bits.WriteSigned(s, BitsPerSample);
            return;
        }

        // Fixed subframe type is 001xxx with xxx = order, so 8 | order, shifted past the
        // wasted-bits flag.
        _bits.WriteBits((uint)((8 | order) << 1), 8); // fixed, low bit is "wasted bits"
        for (int i = 0; i < order; i++)
            _bits.WriteSigned(block[i], BitsPerSample);

        WriteResidual(residual, n, order, plan);
    }

    /// <summary>
    /// Order with the smallest sum of absolute residuals — the usual cheap stand-in for
    /// trying every order.
    /// </summary>
    private static int BestFixedOrder(ReadOnlySpan<int> x, int maxOrder)
    {
        // Absolute residual sums for orders 0..4, built incrementally.
        Span<long> sum = stackalloc long[5];
        // Sums start at i = 4 so every order is scored over the same samples.
        for (int i = 4; i < x.Length; i++)
        {
            long d0 = x[i];
            long d1 = d0 - x[i - 1];
            // d2 equals x[i] - 2x[i-1] + x[i-2]; each order subtracts the previous order's
            // prediction term.
            long d2 = d1 - (x[i - 1] - x[i - 2]);
            long d3 = d2 - (x[i - 1] - 2 * x[i - 2] + x[i - 3]);
            long d4 = d3 - (x[i - 1] - 3 * x[i - 2] + 3 * x[i - 3] - x[i - 4]);
            sum[0] += Math.Abs(d0);
            sum[1] += Math.Abs(d1);
            sum[2] += Math.Abs(d2);
            sum[3] += Math.Abs(d3);
            sum[4] += Math.Abs(d4);
        }

        // With four samples or fewer the loop never ran and every sum is zero.
        if (x.Length <= 4) // too short to trust the sums
            return Math.Min(maxOrder, 1);

        int best = 0;
        // Strict less-than keeps the lowest order on ties, which needs the fewest warm-up samples.
        for (int order = 1; order <= maxOrder; order++)
            if (sum[order] < sum[best]) best = order;
        return best;
    }

    /// <summary>
    /// Residual of the fixed predictor of the given order, expanded. Only ever applied to
    /// 16-bit samples, so the expansions can't overflow Int32.
    /// </summary>
    internal static void FixedResidual(ReadOnlySpan<int> x, int order, Span<int> residual)
    {
        // The first 'order' samples are warm-up and have no residual; residual[0] pairs with
        // x[order].
        for (int i = order; i < x.Length; i++)
        {
            residual[i - order] = order switch
            {
                0 => x[i],
                1 => x[i] - x[i - 1],
                2 => x[i] - 2 * x[i - 1] + x[i - 2],
                3 => x[i] - 3 * x[i - 1] + 3 * x[i - 2] - x[i - 3],
                _ => x[i] - 4 * x[i - 1] + 6 * x[i - 2] - 4 * x[i - 3] + x[i - 4],
            };
        }
    }

    private static RicePlan PlanRice(int[] residual, int blockSize, int predictorOrder)
    {
        var u = new uint[residual.Length];
        for (int i = 0; i < u.Length; i++)
            u[i] = ZigZag(residual[i]);

        // Tries every partition order the frame geometry allows (blockSize is divisible by
        // 2^order and the first partition holds more than the warm-up samples), keeps the cheapest.
        var best = default(RicePlan);
        long bestBits = long.MaxValue;
        for (int order = 0; order <= MaxPartitionOrder; order++)
        {
            int count = 1 << order;
            // Partition counts only grow, so once one fails to divide the block no higher order
            // can.
            if (blockSize % count != 0) break;
            int perPartition = blockSize >> order;
            // The first partition loses predictorOrder samples, so it must keep at least one
            // residual.
            if (perPartition <= predictorOrder) break;

            var parameters = new int[count];
            long bits = 6; // coding method + partition order fields
            int pos = 0;
            for (int p = 0; p < count; p++)
            {
                // Partition 0 starts after the warm-up samples, matching the layout written by
                // WriteResidual.
                int n = p == 0 ? perPartition - predictorOrder : perPartition;
                (parameters[p], long cost) = BestParameter(u.AsSpan(pos, n));
                // Four bits per partition for its Rice parameter.
                bits += 4 + cost;
                pos += n;
            }

            if (bits < bestBits)
            {
                bestBits = bits;
                best = new RicePlan(order, parameters, bits);
            }
        }
        return best;
    }

    /// <summary>
    /// Rice parameter minimising Σ((u >> k) + 1 + k), searched around the analytic estimate
    /// instead of every value.
    /// </summary>
    private static (int Parameter, long Bits) BestParameter(ReadOnlySpan<uint> u)
    {
        if (u.IsEmpty) return (0, 0);

        ulong sum = 0;
        foreach (uint v in u) sum += v;
        // Residuals are at most 17 bits wide and n is at most 4096, so the sum cannot overflow a
        // ulong.
        ulong mean = sum / (ulong)u.Length;
        // Floor of log2(mean): a mean of 100 gives 6. The cap of 14 keeps k inside 4-bit Rice
        // parameters, where 15 is the escape code.
        int estimate = mean == 0 ? 0 : Math.Min(14, 64 - 1 - BitOperations.LeadingZeroCount(mean));

        int parameter = 0;
        long bestCost = long.MaxValue;
        for (int k = Math.Max(0, estimate - 1); k <= Math.Min(14, estimate + 1); k++)
        {
            // Each value costs k low bits plus the stop bit, plus the unary part added below.
            long cost = (long)u.Length * (k + 1); // the stop bit, always present
            foreach (uint v in u)
                cost += v >> k;
            if (cost < bestCost)
            {
                bestCost = cost;
                parameter = k;
            }
        }
        return (parameter, bestCost);
    }

    /// <summary>Partition order plus one Rice parameter per partition, then the coded residual.</summary>
    private void WriteResidual(int[] residual, int blockSize, int predictorOrder, RicePlan plan)
    {
        // Method 0 selects 4-bit parameters; the search never yields a k above 14.
        _bits.WriteBits(0, 2); // 4-bit Rice parameters
        _bits.WriteBits((uint)plan.PartitionOrder, 4);

        int perPartition = blockSize >> plan.PartitionOrder;
        int pos = 0;
        for (int p = 0; p < plan.Parameters.Length; p++)
        {
            int k = plan.Parameters[p];
            _bits.WriteBits((uint)k, 4);
            // Partition sizes must match PlanRice exactly or the decoder loses its position.
            int n = p == 0 ? perPartition - predictorOrder : perPartition;
            for (int i = 0; i < n; i++)
                _bits.WriteRice(ZigZag(residual[pos + i]), k);
            pos += n;
        }
    }

    /// <summary>
    /// Maps 0, -1, 1, -2, 2 to 0, 1, 2, 3, 4 so small magnitudes of either sign give small codes.
    /// </summary>
    internal static uint ZigZag(int r) => (uint)((r << 1) ^ (r >> 31));
}
