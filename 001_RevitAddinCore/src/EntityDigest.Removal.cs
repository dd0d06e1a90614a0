using System.Security.Cryptography;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public static partial class EntityDigest
{
    /// <summary>
    /// One removal entry's digest: its fields in <see cref="RemovalFields"/> order, framed as the
    /// entity digest frames its own (a presence octet before each optional field).
    /// </summary>
    private static byte[] RemovalOf(RemovedEntity entry)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendFramed(sha, entry.Name);
        AppendFramed(sha, entry.EntityType);
        AppendOptional(sha, entry.IfcGlobalId);
        sha.AppendData(entry.FanOut is { } fanOut ? [1, fanOut ? (byte)1 : (byte)0] : [0]);
        if (entry.PreviousEntities is { } previous)
        {
            Span<byte> count = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(count, (uint)previous.Count);
            sha.AppendData([1]);
            sha.AppendData(count);
            foreach (var entity in previous)
                sha.AppendData(Of(entity));
        }
        else
        {
            sha.AppendData([0]);
        }
        AppendOptional(sha, entry.SupersededByStair);
        AppendOptional(sha, entry.RekeyedTo);
        return sha.GetHashAndReset();
    }
}
