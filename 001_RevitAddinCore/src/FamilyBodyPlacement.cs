using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Compares Revit's measured body bounds with what the design declares. Measured values are min X,
/// Y, Z, then max X, Y, Z, in meters.
/// </summary>
public static class FamilyBodyPlacement
{
    public const string Field = "family_body_bounds";
    /// <summary>
    /// Applied per coordinate: a declared MinX of 1.0000 accepts 1.0004 but not 1.0006.
    /// </summary>
    private const double ToleranceMeters = 0.0005; // 0.5 mm
    /// <summary>
    /// Allows 25 mm before a body counts as starting below its level.
    /// </summary>
    private const double BelowLevelToleranceMeters = 0.025;

    /// <summary>
    /// A placed family must produce the physical solids declared by the design. A native
    /// symbol box is a fallback for indeterminate geometry, not a substitute for a body.
    /// </summary>
    public static InapplicableIntent? Finding(
        CreateFamilyCommand command, IReadOnlyList<double> measured)
    {
        var declared = command.PhysicalBounds;
        var drawing = command.DrawingPlanBounds;
        // With nothing declared there is no finding here; BelowLevel covers that case.
        if (declared is null && drawing is null) return null;
        if (measured.Count != 6 || !measured.All(double.IsFinite))
            throw new ArgumentException("Expected six finite physical bounds.",
                nameof(measured));
        var actual = measured.ToArray();
        // Declared physical bounds take precedence over the drawing plan box.
        if (declared is not null)
        {
            var expected = new[]
            {
                declared.MinX, declared.MinY, declared.MinZ,
                declared.MaxX, declared.MaxY, declared.MaxZ
            };
            if (expected.Zip(actual).All(pair => Math.Abs(pair.First - pair.Second) <= ToleranceMeters)) return null;
            return new InapplicableIntent(
                command.SourceName, "create", Describe(expected), Describe(actual),
                "The loaded type's physical body differs from the design measurement. Measure the " +
                "selected type again and verify the source plan registration and mounting datum before " +
                "applying.", "high");
        }
        // Zip stops at the shorter array, so this compares min X, min Y, min Z against 0, max X
        // and max Y; the sixth measured value takes no part.
        var expectedDrawing = new[] { drawing!.MinX, drawing.MinY, 0.0, drawing.MaxX, drawing.MaxY };
        if (expectedDrawing.Zip(actual).All(pair => Math.Abs(pair.First - pair.Second) <= ToleranceMeters))
            return null;
        return new InapplicableIntent(
            command.SourceName, Field, "Drawing-derived family with a nominal symbol box",
            Describe(actual),
            "The measured native solids sit differently around the insertion point than the nominal " +
            "plan box or level datum suggests. Compare the physical bounds with the drawing and verify " +
            "what supports the body before adjusting the design's location.");
    }

    /// <summary>
    /// A body that starts below its level floats in the model (the default hosted component is
    /// generated upward from the level datum): placing one below the floor needs its own
    /// <c>family_body_bounds</c> measurement. The family's placement origin legitimately varies
    /// across the generation pipeline, so the consequence — a body whose minimum level
    /// coordinate is negative — is what gets measured.
    /// </summary>
    public static InapplicableIntent? BelowLevel(CreateFamilyCommand command, IReadOnlyList<double> measured)
    {
        // The complement of Finding: this check runs only when the design declared no bounds.
        if (command.PhysicalBounds is not null || command.DrawingPlanBounds is not null) return null;
        if (measured.Count != 6 || !measured.All(double.IsFinite))
            throw new ArgumentException("Expected six finite physical bounds.", nameof(measured));
        // Adding the placement elevation to the measured minimum Z gives the body's lowest point
        // relative to the level. For example, elevation 0.10 with min Z -0.15 gives -0.05, which
        // is past the -0.025 allowance, so the message reports 0.05 m.
        var bodyMinZ = command.LocationZMeters + measured[2];
        if (bodyMinZ >= -BelowLevelToleranceMeters) return null;
        return new InapplicableIntent(
            command.SourceName, Field,
            "A body that starts on or above its level", Describe(measured.ToArray()),
            FormattableString.Invariant(
                $"The placed body starts {-bodyMinZ:G6} m below its level: the family's insertion point is not at ") +
            FormattableString.Invariant(
                $"its base. Raise its elevation from the level by {-bodyMinZ:G6} m and record family_type.body_bounds from ") +
            "Revit's measurement, unless the item belongs below the floor (a floor drain, a pit).");
    }

    private static string Describe(double[] a) => FormattableString.Invariant(
        $"FamilyBodyBounds(min_x={a[0]:G12}, min_y={a[1]:G12}, min_z={a[2]:G12}, max_x={a[3]:G12}, max_y={a[4]:G12}, max_z={a[5]:G12})");
}
