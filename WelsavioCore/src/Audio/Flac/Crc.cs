/*
 * Computes FLAC's CRC-8 and CRC-16 from two 256-entry tables built once when the class
 * initializes; each input byte updates the running CRC with a single table lookup.
 */
namespace Welsavio.Core.Audio.Flac;

/// <summary>
/// Table-driven CRC-8 (frame header) and CRC-16 (whole frame) for FLAC framing, both
/// MSB-first starting at zero.
/// </summary>
internal static class Crc
{
    private static readonly byte[] Table8 = BuildTable8();
    private static readonly ushort[] Table16 = BuildTable16();

    public static byte Crc8(ReadOnlySpan<byte> data)
    {
        byte crc = 0;
        foreach (byte b in data)
            crc = Table8[crc ^ b];
        return crc;
    }

    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (byte b in data)
            crc = (ushort)((crc << 8) ^ Table16[(crc >> 8) ^ b]);
        return crc;
    }

    private static byte[] BuildTable8()
    {
        var table = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            byte c = (byte)i;
            for (int bit = 0; bit < 8; bit++)
                c = (byte)((c & 0x80) != 0 ? (c << 1) ^ 0x07 : c << 1);
            table[i] = c;
        }
        return table;
    }

    private static ushort[] BuildTable16()
    {
        var table = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            // The byte index starts in the top eight bits so that the 0x8005 reduction is driven
            // by bit 15.
            ushort c = (ushort)(i << 8);
            for (int bit = 0; bit < 8; bit++)
                c = (ushort)((c & 0x8000) != 0 ? (c << 1) ^ 0x8005 : c << 1);
            table[i] = c;
        }
        return table;
    }
}
