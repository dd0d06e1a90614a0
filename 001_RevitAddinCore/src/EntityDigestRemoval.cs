using System.Security.Cryptography;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The removal-column piece of <see cref="EntityDigest"/>: one digest per removal entry.</summary>
public static partial class EntityDigest
{
    /// <summary>
    /// One removal entry's digest: its fields in <see cref="RemovalFields"/> order, strings
    /// length-framed (optional ones behind a presence octet), the fan-out flag as a presence octet
    /// and its value, the previous entities as a presence octet, their count and their digests.
    /// </summary>
    private static byte[] RemovalOf(RemovedEntity entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendFramed(sha, entry.Name);
        AppendFramed(sha, entry.EntityType);
        AppendOptional(sha, entry.IfcGlobalId);
        sha.AppendData(entry.FanOut is { } fanOut ? new byte[] { 1, fanOut ? (byte)1 : (byte)0 } : new byte[] { 0 });
        if (entry.PreviousEntities is { } previous)
        {
            Span<byte> count = stackalloc byte[5];
            count[0] = 1;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(count[1..], (uint)previous.Count);
            sha.AppendData(count);
            foreach (var entity in previous)
                sha.AppendData(Of(entity));
        }
        else
        {
            sha.AppendData(new byte[] { 0 });
        }
        AppendOptional(sha, entry.SupersededByStair);
        AppendOptional(sha, entry.RekeyedTo);
        return sha.GetHashAndReset();
    }
}
