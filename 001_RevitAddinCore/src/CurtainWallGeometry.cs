namespace RevitAddin.Core;

/// <summary>Native curtain-host geometry: the host axis at zero Z, and the checks a curved
/// host must pass before it is built.</summary>
public static class CurtainWallGeometry
{
    /// <summary>Whether the host needs explicit grids: a curved location curve or grid overrides.</summary>
    public static bool UsesExplicitGrid(CreateCurtainWallCommand command)
    {
        return command.LocationCurveIsCurved
            || command.GridOverrides is not null;
    }

    public static ElementAxis? Axis(CreateCurtainWallCommand command, double baseElevationMeters)
    {
        if (command.EllipseMeters is { } ellipse)
        {
            return ElementAxis.BuildElliptical(
                ellipse with { CenterMeters = new PointXYZ(ellipse.CenterMeters.X, ellipse.CenterMeters.Y, 0.0) },
                baseElevationMeters);
        }
        var start = new PointXYZ(command.StartXMeters, command.StartYMeters, 0.0);
        var end = new PointXYZ(command.EndXMeters, command.EndYMeters, 0.0);
        var arc = command.PointOnArcMeters is { } onArc ? new PointXYZ(onArc.X, onArc.Y, 0.0) : (PointXYZ?)null;
        return ElementAxis.Build(start, end, arc, baseElevationMeters);
    }

    /// <summary>Null when the host can be built. Otherwise the reason a curved host cannot be.</summary>
    public static string? CurvedGridRejection(CreateCurtainWallCommand command)
    {
        // The joint qualification is checked first and applies to straight hosts as well.
        if (CurtainWallQualification.Rejection(command) is { } closure)
        {
            return closure.Reason;
        }
        if (!command.LocationCurveIsCurved)
        {
            return null;
        }
        // Revit places a wall location curve at its base level, so a nonzero source Z cannot be kept.
        var locationZMeters = command.EllipseMeters?.CenterMeters.Z
            ?? command.PointOnArcMeters?.Z
            ?? 0.0;
        // The check is done in feet with a 1e-9 margin, so only float noise around zero is
        // accepted.
        if (Math.Abs(RevitLengthUnits.ToFeet(locationZMeters)) > 1e-9)
        {
            return "Revit places a wall location curve at its base level and cannot retain this nonzero source Z. The source curve is preserved; express its vertical placement through base_level and base_offset before applying it.";
        }
        if (command.ElevationProfile is not null)
        {
            return "A curved curtain host cannot carry an elevation profile.";
        }
        // The axis is built at elevation zero only to read its kind. Only Circlish or Ellipselet
        // axes pass.
        if (Axis(command, baseElevationMeters: 0.0) is not
            { Kind: AxisKind.Arc or AxisKind.Elliptical })
        {
            return "The exact location curve cannot form a bounded native curtain host.";
        }
        // Both grid directions are required. Either set alone is rejected.
        if (command.ResolvedUGridAnchors is not { } uAnchors || command.ResolvedVGridAnchors is not { } vAnchors)
        {
            return "The curved curtain host is missing resolved grid anchors. Regenerate the model payload so the DSL supplies both grid directions.";
        }
        var anchors = uAnchors.Concat(vAnchors);
        // Empty anchor sets pass, because All over nothing is true.
        return !anchors.All(Finite) ? "The resolved curtain grid contains a non-finite anchor." : null;
    }

    public static EquatableArray<PointXYZ>? TranslateAnchors(EquatableArray<PointXYZ>? anchors, double dxMeters, double dyMeters)
    {
        // Z is left unchanged and a null input stays null.
        return anchors is { } values
            ? new EquatableArray<PointXYZ>([.. values.Select(point => new PointXYZ(point.X + dxMeters, point.Y + dyMeters, point.Z))])
            : null;
    }

    private static bool Finite(PointXYZ point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
}
