/*
 * Decides whether a wall's elevation profile is left alone, rewritten from the design, or kept as
 * the host has it, by comparing design loops in meters with live loops in feet. Design outlines
 * become local rings at Z = 0, and live loops are split into an outer ring and holes by largest
 * enclosed area. Every ring comparison goes through FloorBoundaryIdempotency.RingsMatch with the
 * caller's tolerance. Curved edges and unaccounted holes end in PreserveHostProfile, and otherwise
 * the outer ring, or the whole loop set when openings are involved, chooses between None and
 * Rewrite.
 */
namespace RevitAddin.Core;

/// <summary>
/// Decides the design-apply update for a wall's elevation-plane profile: leave it, rewrite it, or preserve the
/// host's own profile. <c>liveOuterRingLocalFeet</c> is the live outer ring (null when there is none) and the
/// interior loop arguments are the live and last-written holes.
/// </summary>
public static class WallElevationProfileUpdate
{
    public static WallProfileAction Decide(
        IReadOnlyList<PointXY>? dslProfileMeters,
        IReadOnlyList<PointXYZ> liveOuterRingLocalFeet,
        double lengthFeet,
        double heightFeet,
        double toleranceFeet,
        bool hasCurvedEdge = false,
        IReadOnlyList<WallPatchRing>? designInteriorLoopsMeters = null,
        IReadOnlyList<IReadOnlyList<PointXYZ>>? liveInteriorLoopsLocalFeet = null,
        IReadOnlyList<IReadOnlyList<PointXYZ>>? lastWrittenInteriorLoopsLocalFeet = null)
    {
        // A curved edge keeps the host profile before any ring comparison is made.
        if (hasCurvedEdge)
        {
            return WallProfileAction.PreserveHostProfile;
        }

        // With fewer than three design vertices, or none, the design outer falls back to the
        // length × height rectangle; 10 × 8 ft gives (0,0),(10,0),(10,8),(0,8).
        var designHasFace = dslProfileMeters is { Count: >= 3 };
        var designOuter =
            designHasFace ? ToLocalRingFeet(dslProfileMeters!) : RectangleRingFeet(lengthFeet, heightFeet);
        var designInteriors =
            (designInteriorLoopsMeters ?? [])
            .Select(loop => ToLocalRingFeet(loop.Vertices))
            .ToArray();
        IReadOnlyList<IReadOnlyList<PointXYZ>> liveLoops;
        // With no live outer ring, only the interior loops go to SplitBoundary, so the largest of
        // them becomes the outer.
        if (liveOuterRingLocalFeet is null)
        {
            liveLoops = liveInteriorLoopsLocalFeet ?? [];
        }
        else
        {
            var outer = liveOuterRingLocalFeet;
            var interiors = liveInteriorLoopsLocalFeet ?? [];
            var index = 0;
            // The live outer goes first and the interiors follow, but SplitBoundary still chooses
            // the outer by area, not by position.
            var combined = new IReadOnlyList<PointXYZ>[1 + interiors.Count];
            combined[index] = outer;
            index++;
            foreach (var interior in interiors)
            {
                combined[index] = interior;
                index++;
            }

            liveLoops = combined;
        }

        var (liveOuter, liveHoles) = SplitBoundary(liveLoops);
        // A hole counts as known if the design declares it now or if it was in the last write.
        var designAll = designInteriors
            .Concat(lastWrittenInteriorLoopsLocalFeet ?? [])
            .ToArray();
        // A live hole matching neither set is not accounted for by the design or the last write,
        // so the host profile is kept.
        if (liveHoles.Any(hole =>
                !designAll.Any(known => FloorBoundaryIdempotency.RingsMatch(hole, known, toleranceFeet))))
        {
            return WallProfileAction.PreserveHostProfile;
        }

        // A design hole missing from the live wall keeps the host profile when it was in the last
        // write or when no write record is given. A design hole missing from both falls through to
        // the comparison below.
        if (liveOuter is not null
            && designInteriors.Any(hole =>
                !liveHoles.Any(live => FloorBoundaryIdempotency.RingsMatch(live, hole, toleranceFeet))
                && (lastWrittenInteriorLoopsLocalFeet is null || lastWrittenInteriorLoopsLocalFeet.Any(
                    written => FloorBoundaryIdempotency.RingsMatch(written, hole, toleranceFeet)))))
        {
            return WallProfileAction.PreserveHostProfile;
        }

        // A wall with declared or live openings is compared and rebuilt as a whole set of loops.
        if (designInteriorLoopsMeters is not null && (designInteriors.Length > 0 || liveHoles.Count > 0))
        {
            // The design outer plus holes and the live outer plus holes must pair up one-to-one. A
            // missing live outer gives an empty set, which never matches the non-empty design set,
            // so that case is a Rewrite.
            var designAllLoops = new[]
                {
                    designOuter
                }.Concat(designInteriors)
                .ToArray();
            var liveAllLoops = liveOuter is null
                ? []
                : new[]
                    {
                        liveOuter
                    }.Concat(liveHoles)
                    .ToArray();
            return LoopsMatch(designAllLoops, liveAllLoops, toleranceFeet)
                ? WallProfileAction.None
                : WallProfileAction.Rewrite;
        }

        // Without a live outer there is nothing to compare: a declared face is written, and the
        // default rectangle leaves the wall as it is.
        if (liveOuter is null)
        {
            return designHasFace ? WallProfileAction.Rewrite : WallProfileAction.None;
        }

        if (FloorBoundaryIdempotency.RingsMatch(liveOuter, designOuter, toleranceFeet))
        {
            return WallProfileAction.None;
        }

        // Reaching this point with holes means no design interior list was given, so the host
        // profile is kept rather than losing those holes to an outer-only rewrite.
        if (liveHoles.Count > 0)
        {
            return WallProfileAction.PreserveHostProfile;
        }

        // With no declared face, a non-rectangular live outline is kept. A plain rectangle of
        // another size, or any mismatch against a declared face, is rewritten.
        return !designHasFace && !IsPlainRectangle(liveOuter, toleranceFeet)
            ? WallProfileAction.PreserveHostProfile
            : WallProfileAction.Rewrite;
    }

    /// <summary>Plain rectangle from a 4-vertex local-feet ring: max-X × max-Y bounding extents on one elevation plane.</summary>
    internal static bool IsPlainRectangle(IReadOnlyList<PointXYZ> ring, double toleranceFeet)
    {
        // Only four-vertex rings qualify. The extents start at 0, so the reference rectangle is
        // anchored at the origin, and a ring with either extent within tolerance is rejected.
        if (ring.Count != 4)
        {
            return false;
        }

        double maxX = 0;
        double maxY = 0;
        foreach (var point in ring)
        {
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        return maxX > toleranceFeet
            && maxY > toleranceFeet
            && FloorBoundaryIdempotency.RingsMatch(ring, RectangleRingFeet(maxX, maxY), toleranceFeet);
    }

    /// <summary>
    /// Splits closed loops into the exterior boundary — the loop with the largest enclosed area — and the remaining
    /// hole rings. <c>(null, [])</c> when no loop has at least three vertices.
    /// </summary>
    public static (IReadOnlyList<PointXYZ>? Outer, IReadOnlyList<IReadOnlyList<PointXYZ>> Holes) SplitBoundary(
        IReadOnlyList<IReadOnlyList<PointXYZ>> loops)
    {
        ArgumentNullException.ThrowIfNull(loops);
        // MaxBy yields null when no loop has three vertices, and on an area tie it yields the
        // first such loop.
        var outer = loops.Where(loop => loop.Count >= 3).MaxBy(EnclosedArea);
        if (outer is null)
        {
            return (null, []);
        }

        // Every other loop becomes a hole, including any with fewer than three vertices; Remove
        // drops only the first element equal to the outer.
        var holes = loops.ToList();
        holes.Remove(outer);
        return (outer, holes);
    }

    private static double EnclosedArea(IReadOnlyList<PointXYZ> ring)
    {
        // Shoelace area over X and Y, with Z ignored. For (0,0),(4,0),(4,3),(0,3) the terms are
        // 0+12+12+0 = 24, giving 12.
        var sum = 0.0;
        for (var i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            sum += (a.X * b.Y) - (b.X * a.Y);
        }

        return Math.Abs(sum) / 2.0;
    }

    private static bool LoopsMatch(
        IReadOnlyList<IReadOnlyList<PointXYZ>> design,
        IReadOnlyList<IReadOnlyList<PointXYZ>> live,
        double toleranceFeet)
    {
        // Each design ring consumes the first unused live ring it matches, so duplicated rings
        // need as many live matches. Differing counts fail at once.
        if (design.Count != live.Count)
        {
            return false;
        }

        var remaining = new List<IReadOnlyList<PointXYZ>>(live);
        foreach (var ring in design)
        {
            var index = remaining.FindIndex(candidate =>
                FloorBoundaryIdempotency.RingsMatch(candidate, ring, toleranceFeet));
            if (index < 0)
            {
                return false;
            }

            remaining.RemoveAt(index);
        }

        return true;
    }

    /// <summary>Converts a profile in meters into a local ring in feet for idempotency checks.</summary>
    public static IReadOnlyList<PointXYZ> ToLocalRingFeet(IReadOnlyList<PointXY> profileMeters)
    {
        ArgumentNullException.ThrowIfNull(profileMeters);
        // Each vertex is converted from meters to feet and given Z = 0 by Ring, matching the local
        // rings compared in Decide.
        var feet = new List<PointXY>(profileMeters.Count);
        foreach (var point in profileMeters)
        {
            feet.Add(new(
                RevitLengthUnits.ToFeet(point.X),
                RevitLengthUnits.ToFeet(point.Y)));
        }

        return Ring(feet);
    }

    public static IReadOnlyList<PointXY> RectangleProfile(double length, double height)
        => new PointXY[] { new(0, 0), new(length, 0), new(length, height), new(0, height) };

    public static IReadOnlyList<PointXYZ> RectangleRingFeet(double lengthFeet, double heightFeet)
        => Ring(RectangleProfile(lengthFeet, heightFeet));

    private static IReadOnlyList<PointXYZ> Ring(IReadOnlyList<PointXY> points)
    {
        var ring = new List<PointXYZ>(points.Count);
        foreach (var point in points)
        {
            ring.Add(new(point.X, point.Y, 0));
        }

        return ring;
    }
}
