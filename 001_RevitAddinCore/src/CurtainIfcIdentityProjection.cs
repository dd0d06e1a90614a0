#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>One native curtain and its already-accepted export identity.</summary>
public sealed record CurtainIfcIdentity(
    long NativeId,
    string NativeGlobalId,
    string AcceptedGlobalId);

/// <summary>
/// The fail-loud identity comparisons for a selected curtain export.
/// </summary>
public static class CurtainIfcIdentityProjection
{
    /// <summary>
    /// Every refusal thrown here begins with this text.
    /// </summary>
    public const string RefusalPrefix =
        "Curtain wall IFC identity projection requires review: ";

    /// <summary>
    /// Carries the one accepted curtain coordinate through the whole native
    /// identity snapshot, its expected carrier, and the actual Revit readback.
    /// </summary>
    /// <remarks>
    /// A wall or floor guid cannot be reused merely because a curtain shares
    /// its mark or design UID; no second identity authority exists.
    /// </remarks>
    public static void RequireAcceptedIdentity(
        ModelSnapshot snapshot,
        NativeCheckpointEntry entry,
        string actualGlobalId,
        string carriedGlobalId,
        string sourceName,
        string designUid)
    {
        // The expected identity comes only from the snapshot, looked up by the entry's source
        // name. The carried guid, the Revit readback, the server key and the design UID must all
        // agree with it. A null design UID counts as empty on both sides.
        var expected = ElementBindingIdentity.ForSnapshot(snapshot, entry.SourceName);
        if (!entry.Owned
            || !entry.Supported
            || expected.ServerKey != entry.ServerKey
            || carriedGlobalId != expected.IfcGlobalId
            || actualGlobalId != expected.IfcGlobalId
            || sourceName != entry.SourceName
            || (designUid ?? string.Empty) != (entry.DesignUid ?? string.Empty)
            || ElementBindingIdentity.UidForSnapshot(snapshot, entry.SourceName)
               != (entry.DesignUid ?? string.Empty))
        {
            throw Refuse(
                $"Accepted curtain '{entry.SourceName}' disagrees with its native identity carriers.");
        }
    }

    /// <summary>
    /// Replaces only the native curtain guid entry in
    /// <paramref name="exportedIds"/> with the accepted curtain guid.
    /// </summary>
    public static IReadOnlyDictionary<string, long> ProjectIds(
        IReadOnlyList<CurtainIfcIdentity> curtains,
        IReadOnlyDictionary<string, (string Type, string Tag)> roots,
        IReadOnlyDictionary<string, long> exportedIds)
    {
        // Maps each tag to the guids of curtain roots only. A tag used by several roots keeps all
        // of them, so the duplication is refused below.
        var curtainTags = roots
            .Where(item => IsCurtain(item.Value.Type))
            .ToLookup(
                item => item.Value.Tag,
                item => item.Key,
                StringComparer.Ordinal);
        // Works on a copy keyed ordinally. A refusal partway through leaves the caller's map
        // untouched and returns nothing partial.
        var projected = new Dictionary<string, long>(exportedIds, StringComparer.Ordinal);
        foreach (var curtain in curtains)
        {
            // The exporter stamps the native Element Id as the IFC Tag, so
            // this tag is exact bookkeeping, not a fallback name match.
            var tag = curtain.NativeId.ToString(CultureInfo.InvariantCulture);
            // Exactly one curtain root may carry this tag, and it must be the native guid. No
            // match, or more than one, is refused.
            var sameTag = curtainTags[tag].ToArray();
            // CurtainWall and GUID are the stable co-key for which native
            // curtain produced this root; the accepted GUID selects the map
            // entry.
            if (!roots.TryGetValue(curtain.NativeGlobalId, out var root)
                || !IsCurtain(root.Type)
                || sameTag.Length != 1
                || sameTag[0] != curtain.NativeGlobalId)
            {
                throw Refuse(
                    "The native curtain has no unique exported curtain with its exact identity and tag.");
            }

            // An accepted guid equal to the native one is allowed. Any other existing root holding
            // it would leave two roots sharing one guid.
            if (roots.ContainsKey(curtain.AcceptedGlobalId)
                && curtain.AcceptedGlobalId != curtain.NativeGlobalId)
            {
                throw Refuse(
                    "The accepted curtain identity already belongs to another exported IFC root.");
            }

            // The native guid must map to this element. If the accepted guid is already in the
            // map, it must also point to this element.
            if (!projected.TryGetValue(curtain.NativeGlobalId, out var native)
                || native != curtain.NativeId
                || (projected.TryGetValue(curtain.AcceptedGlobalId, out var accepted)
                    && accepted != curtain.NativeId))
            {
                throw Refuse(
                    "The exported curtain identity map disagrees with its exact native element.");
            }

            // Remove comes before set. When the accepted guid equals the native one, the pair is
            // removed and then written back unchanged.
            projected.Remove(curtain.NativeGlobalId);
            projected[curtain.AcceptedGlobalId] = curtain.NativeId;
        }

        return projected;
    }

    private static bool IsCurtain(string type) =>
        string.Equals(type, "IfcCurtainWall", StringComparison.OrdinalIgnoreCase);

    private static InvalidOperationException Refuse(string reason) =>
        new(RefusalPrefix + reason);
}
