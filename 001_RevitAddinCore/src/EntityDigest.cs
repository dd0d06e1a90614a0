using System.Security.Cryptography;
using System.Text;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The entity-list digest — one sha256 per entity over its type, its name, and its raw data, and
/// one sha256 fold over those per-entity digests as the list's identity; the removal column folds
/// the same way over its entries.
/// </summary>
public static partial class EntityDigest
{
    private const string HashPrefix = "sha256:";

    /// <summary>
    /// One entity digest: the length-framed type, the optional name, then the raw data.
    /// </summary>
    public static byte[] Of(WireEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Length framing keeps field boundaries distinct, so type "ab" with name "c" never hashes
        // like type "a" with name "bc".
        AppendFramed(sha, entity.Type);
        AppendOptional(sha, entity.Name);
        // Data entity digest is the raw JSON-object octet string.
        sha.AppendData(Encoding.UTF8.GetBytes(entity.Data.GetRawText()));
        return sha.GetHashAndReset();
    }

    /// <summary>
    /// The list's identity (ADR 14): one sha256 over the held per-entity digests, in
    /// order, no length prefix — the reference composition.
    /// </summary>
    public static string ListHash(IEnumerable<byte[]> digests)
    {
        ArgumentNullException.ThrowIfNull(digests);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var digest in digests)
            sha.AppendData(digest);
        // Lowercase hex behind "sha256:". Served hashes are compared to this as ordinal strings,
        // so their spelling must match exactly.
        return HashPrefix + Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// The fields of a removal entry, in projection order.
    /// </summary>
    public static readonly IReadOnlyList<string> RemovalFields =
    [
        "Name", "EntityType", "IfcGlobalId", "FanOut", "PreviousEntities", "SupersededByStair", "RekeyedTo",
    ];

    /// <summary>
    /// The removal column's identity: the list composition over the ordered
    /// entry digests, or null when the column does not ship.
    /// </summary>
    public static string? RemovalsHash(DeclaredRemovals? removals)
        => removals is { } column ? ListHash(column.Entities.Select(RemovalOf)) : null;

    // Presence octet then length-framed bytes: a null is not an empty string.
    private static void AppendOptional(IncrementalHash sha, string? text)
    {
        // A null name appends only the 0 octet. An empty name appends 1 then a zero length, so the
        // two never collide.
        if (text is null)
        {
            sha.AppendData(new byte[] { 0 });
            return;
        }
        sha.AppendData(new byte[] { 1 });
        AppendFramed(sha, text);
    }

    private static void AppendFramed(IncrementalHash sha, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Span<byte> length = stackalloc byte[4];
        // A four-byte big-endian length comes before the UTF-8 bytes.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, (uint)bytes.Length);
        sha.AppendData(length);
        sha.AppendData(bytes);
    }
}
