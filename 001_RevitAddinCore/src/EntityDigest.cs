using System.Security.Cryptography;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The digests a held model and the service's change sets are compared by: each entity's SHA-256
/// over its JSON, the list hash over the entity digests in order, and the removal column's hash.
/// Hashes are lowercase hex, so the service computes the same text from the same model.
/// </summary>
public static class EntityDigest
{
    /// <summary>The SHA-256 of the entity's JSON (UTF-8, as the wire serializes it).</summary>
    public static byte[] Of(WireEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        return SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(entity));
    }

    /// <summary>The hash of the entity list: SHA-256 over the digests concatenated in order.</summary>
    public static string ListHash(IReadOnlyList<byte[]> digests)
    {
        ArgumentNullException.ThrowIfNull(digests);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var digest in digests) hash.AppendData(digest);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>The hash of the declared-removals column's JSON; null when the model ships none.</summary>
    public static string? RemovalsHash(DeclaredRemovals? removals) =>
        removals is null
            ? null
            : Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(removals))).ToLowerInvariant();
}
