namespace RevitAddin.Core;

/// <summary>
/// An authored relief — a build site's graded ground — as the terrain speaks it:
/// its points in feet above the terrain level. One place owns this arithmetic, so
/// a fresh terrain and the repair of an earlier, flat one can never read a
/// design's heights differently.
///</summary>
public static class ToposolidRelief
{
    /// <summary>
    /// The relief findings are reported on this design field.
    /// </summary>
    public const string Field = "points";

    /// <summary>
    /// The relief the command authored, in feet and above the level the platform
    /// stands on. Empty when the design is a flat pad.
    /// </summary>
    public static IReadOnlyList<PointXYZ> ToFeetPoints(CreateToposolidCommand command, double levelElevationFeet)
    {
        ArgumentNullException.ThrowIfNull(command);

        // No relief means the platform stays a flat pad, so there are no points to shape.
        if (command.ReliefMeters.Count == 0)
        {
            return [];
        }

        // The flat part of a graded pad keeps the level's height plus the base
        // offset, so the platform authored here is the same platform with or
        // without relief.
        var flatHeightFeet = levelElevationFeet + RevitLengthUnits.ToFeet(command.BaseOffsetMeters);
        // The footprint corners are lifted to the flat height. These are the surface points that
        // the relief must not repeat.
        var boundaryFeet = command.BoundaryMeters
            .Select(point => new PointXYZ(RevitLengthUnits.ToFeet(point.X), RevitLengthUnits.ToFeet(point.Y), flatHeightFeet))
            .ToArray();

        // Relief heights are measured from the flat height, the level plus the base offset, not
        // from the level alone. A level at 10 ft with a 1 ft base offset puts a relief point 2 ft
        // up at 13 ft.
        return WithoutFlatBoundary(ToFeetPoints(command.ReliefMeters, flatHeightFeet), boundaryFeet, flatHeightFeet);
    }

    /// <summary>
    /// The relief without the points that coincide with the surface's own flat
    /// boundary. The footprint's corners at the flat height are already part of
    /// the surface, so a relief point within a millimetre of one is dropped.
    /// </summary>
    public static IReadOnlyList<PointXYZ> WithoutFlatBoundary(
        IEnumerable<PointXYZ> pointsFeet,
        IReadOnlyList<PointXYZ> boundaryFeet,
        double flatHeightFeet)
    {
        ArgumentNullException.ThrowIfNull(pointsFeet);
        ArgumentNullException.ThrowIfNull(boundaryFeet);

        // The boundary is matched at the flat height EXACTLY: a relief point shares
        // its x and y, and only a point at that height coincides with it.
        var boundary = new PointMatchIndex(boundaryFeet.Select(point => point with { Z = flatHeightFeet }).ToArray(), 0.003280839895013123, null);
        // The relief keeps its input order. Only points near a lifted corner are dropped.
        return pointsFeet.Where(point => !boundary.Contains(point)).ToArray();
    }

    /// <summary>The relief points in feet, their heights measured above the given elevation.</summary>
    public static IReadOnlyList<PointXYZ> ToFeetPoints(IReadOnlyList<PointXYZ> reliefMeters, double levelElevationFeet)
    {
        ArgumentNullException.ThrowIfNull(reliefMeters);

        var points = new PointXYZ[reliefMeters.Count];
        for (var index = 0; index < reliefMeters.Count; index++)
        {
            var point = reliefMeters[index];
            // The terrain's own vertical datum, measured from its level — the same
            // datum VertexSetMatches reads back, so a graded terrain compares equal.
            points[index] = new PointXYZ(RevitLengthUnits.ToFeet(point.X), RevitLengthUnits.ToFeet(point.Y), levelElevationFeet + RevitLengthUnits.ToFeet(point.Z));
        }
        return points;
    }

    /// <summary>
    /// The finding for a relief that was not applied — a sub-division follows its
    /// host's surface, and any other refusal carries the host's own message
    /// verbatim. No relief, no finding.
    /// </summary>
    public static InapplicableIntent? ReliefNotApplied(CreateToposolidCommand command, string hostMessage)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (command.ReliefMeters.Count == 0)
        {
            return null;
        }

        // A sub-division's refusal is explained by the add-in itself. Any other refusal has no
        // known cause, so the host's text is shown unchanged.
        var notApplied = command.IsSubDivision
            ? "not shaped — the platform is flat, following its host toposolid's surface. Revit drives a sub-division's shape from its host and refuses to edit it directly"
            : $"not shaped — Revit refused the surface edit: {hostMessage}";

        var fixByCase = command.IsSubDivision
            ? $"state the grade on the host toposolid \"{command.HostName}\" instead — a sub-division follows its host's surface, so the platform picks the grade up from there. The IFC export carries these points either way, so the Revit document and the IFC file differ here until the grade moves"
            : "ground takes its relief through Revit's slab shape editor, which accepts any number of points on every supported year — a refusal here is unexplained, so the host's own message is carried verbatim";

        return new InapplicableIntent(
            Element: command.SourceName,
            Field: Field,
            Requested: $"a {command.ReliefMeters.Count}-point graded surface",
            Actual: notApplied,
            Reason: fixByCase,
            Severity: "high");
    }
}
