using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

/// <summary>Identity and integrity rules for curtain panel facet shapes.</summary>
public static class CurtainPanelFacetGeometry
{
    /// <summary>Application id stamped on facet shapes.</summary>
    public const string DirectShapeApplicationId = "FennoRa.CurtainPanelFacet";

    /// <summary><c>{wall}:{index}</c>, with the digest as a third segment when one is given.</summary>
    public static string ApplicationDataIdFor(string wallUniqueId, int index, string? digest = null)
    {
        // A null digest and an empty digest both leave the id at two segments.
        return digest?.Length > 0
            ? $"{wallUniqueId}:{index}:{digest}"
            : $"{wallUniqueId}:{index}";
    }

    public static bool BelongsToWall(string? applicationId, string? applicationDataId, string? wallUniqueId)
    {
        // The trailing colon in the prefix keeps wall "A" from claiming shapes of wall "AB".
        return string.Equals(applicationId, DirectShapeApplicationId, StringComparison.Ordinal)
            && !string.IsNullOrEmpty(applicationDataId)
            && !string.IsNullOrEmpty(wallUniqueId)
            && applicationDataId.StartsWith(wallUniqueId + ":", StringComparison.Ordinal);
    }

    /// <summary>The third segment of an application data id, or null when there is none.</summary>
    public static string? DigestFromApplicationDataId(string? applicationDataId)
    {
        if (string.IsNullOrEmpty(applicationDataId))
        {
            return null;
        }
        // An id without a third segment, or with an empty one, yields null.
        var parts = applicationDataId.Split(':');
        return parts.Length >= 3 && parts[2].Length > 0 ? parts[2] : null;
    }

    /// <summary>
    /// Panel type name for a material, <c>{base} - {material}</c>, sanitized. Without a material
    /// the base type name is returned.
    /// </summary>
    public static string PanelTypeNameFor(string baseTypeName, CurtainPanelMaterialIntent? material)
    {
        if (material is null)
        {
            return baseTypeName;
        }
        // An appearance may supply the display name. Without one, the material's own name is used.
        var resolved = material.Appearance?.ResolveName(material.Name.Value) ?? material.Name.Value;
        return RevitNameSanitizer.Sanitize($"{baseTypeName} - {resolved}");
    }

    /// <summary>
    /// Whether the live family and type names match the requested ones, compared trimmed and
    /// case-insensitive. When neither is requested, nothing matches.
    /// </summary>
    public static bool MatchesPanelFamily(string liveFamilyName, string liveTypeName, string? requestedFamilyName, string? requestedTypeName)
    {
        var hasFamily = !string.IsNullOrWhiteSpace(requestedFamilyName);
        var hasType = !string.IsNullOrWhiteSpace(requestedTypeName);
        // An empty request matches nothing, so an unset filter never selects every panel.
        if (!hasFamily && !hasType)
        {
            return false;
        }
        var famOk = !hasFamily || string.Equals(liveFamilyName.Trim(), requestedFamilyName!.Trim(), StringComparison.OrdinalIgnoreCase);
        var typeOk = !hasType || string.Equals(liveTypeName.Trim(), requestedTypeName!.Trim(), StringComparison.OrdinalIgnoreCase);
        return famOk && typeOk;
    }

    /// <summary>Returns the ring in the requested winding, reversing it when needed.</summary>
    public static IReadOnlyList<PointXY> OrientRing(IReadOnlyList<PointXY> vertices, bool clockwise)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // Fewer than three vertices have no winding and are returned as given.
        if (vertices.Count < 3)
        {
            return vertices;
        }
        // Shoelace sum, where positive means counterclockwise. The unit square
        // (0,0),(1,0),(1,1),(0,1) gives 2, which is twice its area of 1.
        var signedDoubledArea = 0.0;
        for (var index = 0; index < vertices.Count; index++)
        {
            var a = vertices[index];
            var b = vertices[(index + 1) % vertices.Count];
            signedDoubledArea += a.X * b.Y - b.X * a.Y;
        }
        // A zero-area ring counts as counterclockwise, so it is reversed when clockwise is
        // requested.
        if ((signedDoubledArea < 0) == clockwise)
        {
            return vertices;
        }
        var reversed = new PointXY[vertices.Count];
        for (var index = 0; index < vertices.Count; index++)
        {
            reversed[index] = vertices[^(1 + index)];
        }
        return reversed;
    }

    /// <summary>
    /// Short SHA-256 fingerprint of the facets' boundaries, thickness, offset, material and
    /// openings. Null when there are no facets.
    /// </summary>
    public static string? Digest(EquatableArray<CurtainPanelFacetIntent>? facets)
    {
        if (facets is not { Count: > 0 } values)
        {
            return null;
        }
        var seed = new System.Text.StringBuilder();
        foreach (var facet in values)
        {
            AppendRing(seed, facet.BoundaryMeters);
            // Round-trip "R" formatting with the invariant culture keeps the seed identical across
            // machines. Any change to a coordinate bit changes the digest.
            seed.Append('|').Append(facet.ThicknessMeters.ToString("R", CultureInfo.InvariantCulture))
                .Append('|').Append(facet.NormalOffsetMeters.ToString("R", CultureInfo.InvariantCulture))
                .Append('|').Append(facet.Material?.Name.Value);
            if (facet.Material?.Appearance is { } appearance)
            {
                seed.Append('|').Append(appearance.ResolveName(facet.Material.Name.Value));
            }
            if (facet.OpeningsMeters is { Count: > 0 } holes)
            {
                foreach (var hole in holes)
                {
                    // The "#H:" marker keeps hole points from reading as more boundary points. The
                    // ";" after each facet separates facets, so facet and vertex order both affect
                    // the digest.
                    seed.Append("#H:");
                    AppendRing(seed, hole);
                }
            }
            seed.Append(';');
        }
        // The first 8 hash bytes give 16 lowercase hex characters. These contain no colon, so they
        // fit as the third id segment.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed.ToString()))[..8]).ToLowerInvariant();
    }

    private static void AppendRing(System.Text.StringBuilder sb, EquatableArray<PointXY> ring)
    {
        foreach (var point in ring)
        {
            sb.Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(point.Y.ToString("R", CultureInfo.InvariantCulture)).Append(';');
        }
    }
}
