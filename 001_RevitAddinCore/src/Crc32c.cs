/*
 * Computes a CRC-32C incrementally: each Append folds more bytes into one running state through a
 * lookup table built once for the type, and Value or Base64 can be read between appends.
 */
namespace RevitAddin.Core;

/// <summary>An incremental CRC-32C (Castagnoli) checksum.</summary>
public sealed class Crc32c
{
    private const uint ReflectedCastagnoliPolynomial = 0x82F63B78u;

    private static readonly uint[] Table = BuildTable();

    /// <summary>
    /// The state starts at all ones and Value inverts it, so with nothing appended the checksum is
    /// zero.
    /// </summary>
    private uint _state = 0xFFFFFFFFu;

    /// <summary>The checksum of everything appended so far.</summary>
    public uint Value => ~_state;

    /// <summary>The checksum's four bytes, big-endian, as Base64.</summary>
    public string Base64
    {
        get
        {
            uint value = Value;
            // Most significant byte first; four bytes always encode as eight Base64 characters
            // ending in "==".
            ReadOnlySpan<byte> bytes = [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>Feeds more bytes into the checksum.</summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        uint state = _state;
        foreach (byte value in data)
        {
            // The low byte of state XOR input picks the table entry that replaces the byte shifted
            // out.
            state = Table[(state ^ value) & 0xFFu] ^ (state >> 8);
        }

        _state = state;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint index = 0u; index < 256u; index++)
        {
            uint entry = index;
            for (int bit = 0; bit < 8; bit++)
            {
                // Eight shift-and-reduce steps in least-significant-bit-first order give each
                // entry for its index byte.
                entry = (entry & 1u) != 0u ? (entry >> 1) ^ ReflectedCastagnoliPolynomial : entry >> 1;
            }

            table[index] = entry;
        }

        return table;
    }
}
