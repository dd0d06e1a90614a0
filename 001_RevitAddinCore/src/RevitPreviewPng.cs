namespace RevitAddin.Core;

using System.Buffers.Binary;

/// <summary>
/// Finds the PNG image embedded in a Revit preview stream.
/// </summary>
/// <remarks>
/// The image starts at the first PNG signature, begins with an IHDR chunk, and ends with the IEND chunk. Chunk types must be
/// ASCII letters, and the whole image must fit within 256 KiB.
/// </remarks>
public static class RevitPreviewPng
{
    // Length, type and CRC fields around each chunk's data.
    private const int ChunkOverhead = 4 + 4 + 4;

    // The 8-byte PNG signature.
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>The PNG document starting at the first <see cref="Signature"/>, or <c>null</c> when no valid chunk sequence follows it.</summary>
    public static byte[]? Extract(ReadOnlySpan<byte> stream)
    {
        // Bytes before the signature are ignored. Only the first signature is tried; if its chunks
        // fail, the result is null.
        int signature = stream.IndexOf(Signature);
        if (signature < 0)
        {
            return null;
        }

        ReadOnlySpan<byte> png = stream[signature..];
        int offset = Signature.Length;
        bool first = true;
        // Each pass needs a full 12-byte length, type and CRC frame. Running out of bytes before
        // IEND gives null.
        while (offset + ChunkOverhead <= png.Length)
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(offset, 4));
            ReadOnlySpan<byte> type = png.Slice(offset + 4, 4);
            // A uint length can reach 4 GiB, so the sum is done in long to avoid overflow.
            long next = offset + (long)ChunkOverhead + length;
            if (!IsChunkType(type) || first && !type.SequenceEqual("IHDR"u8))
            {
                return null;
            }

            // The 262144-byte (256 KiB) cap counts from the signature. For example, an IHDR of
            // length 13 ends at 8 + 12 + 13 = 33.
            if (next > png.Length || next > LibraryFileLimits.PreviewPngMaxBytes)
            {
                return null;
            }

            if (type.SequenceEqual("IEND"u8))
            {
                // The copy includes IEND's CRC. CRCs are never checked.
                return png[..(int)next].ToArray();
            }

            // This is safe as int because next is at most 262144 here.
            offset = (int)next;
            first = false;
        }

        return null;
    }

    private static bool IsChunkType(ReadOnlySpan<byte> type)
    {
        foreach (byte character in type)
        {
            if (character is not ((>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z')))
            {
                return false;
            }
        }

        return true;
    }
}
