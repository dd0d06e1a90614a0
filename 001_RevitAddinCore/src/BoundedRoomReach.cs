namespace RevitAddin.Core;

/// <summary>
/// A metric min/max corner pair — no Revit geometry in Core (AGENTS.md rule 2), so the named type Revit's own
/// BoundingBoxXYZ cannot be stands in for it. Revit feet are crossed once, where the caller builds this; every
/// comparison here stays in metres.
/// </summary>
public readonly record struct MeterBox(PointXYZ Min, PointXYZ Max)
{
    /// <summary>
    /// The result is the smallest box holding both, taken axis by axis.
    /// </summary>
    public MeterBox Union(MeterBox other) => new(
        new PointXYZ(
            Math.Min(Min.X, other.Min.X),
            Math.Min(Min.Y, other.Min.Y),
            Math.Min(Min.Z, other.Min.Z)),
        new PointXYZ(
            Math.Max(Max.X, other.Max.X),
            Math.Max(Max.Y, other.Max.Y),
            Math.Max(Max.Z, other.Max.Z)));

    /// <summary>Margin on every side, for and only for the reach query.</summary>
    public MeterBox Widened(double meters) => new(
        new PointXYZ(Min.X - meters, Min.Y - meters, Min.Z - meters),
        new PointXYZ(Max.X + meters, Max.Y + meters, Max.Z + meters));
}

/// <summary>
/// Bounded reach for element assignment: what an LLM-invented room number was matched
/// against major 0.0.6's 15cm name match without ever leaving the level the floor or ceiling sits on.
/// </summary>
public static class BoundedRoomReach
{
    /// <summary>~1 ft, horizontal and vertical alike — a bound, not a tie-breaker.</summary>
    public const double MarginMeters = 0.3048;

    /// <summary>
    /// The ring this command would create, joined with where its room stands now, widened by
    /// <see cref="MarginMeters"/> on every side. The stand bound is what keeps a re-assign across more than the
    /// margin findable (a measured relocation of 5.39 m defeated the margin alone); the outline bound is what
    /// keeps a fresh creation finding its room even when, as the live 0.15.9 calls did, it stands little more
    /// than a wall's width off its own boundary. Null for a command with no boundary: creation then falls back
    /// to the containing level alone, exactly as a room-less call always did.
    /// </summary>
    public static MeterBox? Of(IElementCommand command, MeterBox? standsNow = null)
    {
        // An empty boundary must stop here, because Min and Max throw on an empty sequence.
        if (OutlineOf(command) is not var (boundary, elevation) || boundary is null or { Count: 0 })
        {
            return null;
        }

        // The outline is flat: both Z values equal the elevation. Vertical reach comes only from
        // the stand box and the margin. Example: elevation 3.0 alone gives Z 2.6952 to 3.3048.
        var outline = new MeterBox(
            new PointXYZ(boundary.Min(p => p.X), boundary.Min(p => p.Y), elevation),
            new PointXYZ(boundary.Max(p => p.X), boundary.Max(p => p.Y), elevation));
        // The union comes first and the margin is added once, around the combined box.
        MeterBox reachable = standsNow is { } stands ? outline.Union(stands) : outline;
        return reachable.Widened(MarginMeters);
    }

    /// <summary>
    /// A floor ring is at the level. A ceiling ring is offset from the level a room's level is read at, and its
    /// ring is at table height to an eye — using its raw elevation as the reach's ceiling is what left major
    /// 0.4.6's ceiling assign with no room to find. A roof ring carries the same fixed authored offset from the
    /// level it inherits, so it is scoped with the same reach as the
    /// ceilings it must adopt and never guesses a neighbouring room by proximity.
    /// </summary>
    public static (IReadOnlyList<PointXY> Boundary, double Elevation)? OutlineOf(IElementCommand command) => command switch
    {
        CreateFloorCommand floor => (floor.BoundaryMeters, floor.LevelElevationMeters + floor.BaseOffsetMeters),
        CreateCeilingCommand ceiling => (ceiling.BoundaryMeters, ceiling.LevelElevationMeters + ceiling.HeightOffsetMeters),
        CreateRoofCommand roof => (roof.BoundaryMeters, roof.LevelElevationMeters + roof.BaseOffsetMeters),
        _ => null,
    };
}
