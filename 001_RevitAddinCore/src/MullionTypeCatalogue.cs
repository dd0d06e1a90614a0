namespace RevitAddin.Core;

/// <summary>A resolved mullion type's shape and dimensions — the value the generic profile port
/// carries across: the host's own live type for a named mullion, or a get-or-created profile
/// type's exact target. <see cref="ProfileFamilyName"/> is that variant's family and
/// <see cref="ProfileLoop"/> its boundary (a profile without its boundary cannot be written back,
/// so the pair travels together); both are <see langword="null"/> for every other shape.</summary>
/// <remarks>Widths and depths are along the wall's length and across its thickness; thickness is
/// along the wall's normal — the same axes the slot parameters use.</remarks>
public sealed record MullionTypeSpec(
    MullionShape Shape,
    EquatableArray<MullionParameterValue> Values,
    string? ProfileFamilyName = null,
    EquatableArray<PointXY>? ProfileLoop = null);

/// <summary>A mullion type read from the open Revit document — its name, and its parameters
/// reduced to the documented slot contract. A null <see cref="Shape"/> is a type whose geometry this
/// add-in cannot designate unambiguously — one whose columns match no known
/// contract — and such a type is never recommended or written.</summary>
public sealed record MullionTypeRecord(
    long Id,
    string Name,
    MullionShape? Shape,
    IReadOnlyDictionary<MullionParameter, double> Values,
    string? ProfileFamilyName = null)
{
    /// <summary>Rectangular facts for recommendation — or null for any other shape.</summary>
    public MullionTypeFacts? RectangularFacts =>
        Shape == MullionShape.Rectangular
        && Values.TryGetValue(MullionParameter.WidthSide1, out var side1)
        && Values.TryGetValue(MullionParameter.WidthSide2, out var side2)
        && Values.TryGetValue(MullionParameter.Thickness, out var thickness)
            ? new MullionTypeFacts(Id, Name, side1 + side2, thickness)
            : null;
}

/// <summary>The decision rule for mullion types: which shape a type's parameters designate (or
/// refuse to), what statement describes each shape, and whether the type already encodes a
/// statement — so a shape designation writes a type only when none does, and the catalogue carries
/// exactly one type per distinct contract.</summary>
public static class MullionTypeSpecs
{
    /// <summary>Prefix of the family name given to a profile type derived from an exact
    /// outline.</summary>
    public const string ProfileFamilyPrefix = "Lanlafen AI Mullion Profile ";

    /// <summary>True when the parameter set carries both corner legs.</summary>
    public static bool IsLeggedCorner(IReadOnlySet<MullionParameter> present)
    {
        ArgumentNullException.ThrowIfNull(present);
        return present.Contains(MullionParameter.Leg1)
            && present.Contains(MullionParameter.Leg2);
    }

    /// <summary>Which shape a type's slot columns designate, or null when the set matches no
    /// single contract. A sketched profile is a different kind of thing — it
    /// carries an in-place profile, not columns of numbers — so the caller says so explicitly and it
    /// overrules any column shape rather than being read around them.</summary>
    /// <remarks>The corner arms are tried before the rectangular test; a legged corner is told
    /// apart as L or V only by the measured corner shape, and is refused without one.</remarks>
    public static MullionShape? Classify(IReadOnlySet<MullionParameter> present, bool hasProfile,
        MullionShape? measuredCorner = null)
    {
        ArgumentNullException.ThrowIfNull(present);
        // A profile overrides the column shapes, whatever columns are also present.
        if (hasProfile)
        {
            return MullionShape.Profile;
        }

        // The order settles which shape wins when a set carries columns from more than one
        // contract. Radius beats every corner column, and the rectangular test runs last, so any
        // circle or corner column overrides the width and thickness columns.
        if (present.Contains(MullionParameter.Radius))
        {
            return MullionShape.Circular;
        }

        if (present.Contains(MullionParameter.CenterWidth))
        {
            return MullionShape.TrapezoidCorner;
        }

        if (present.Contains(MullionParameter.Depth1) && present.Contains(MullionParameter.Depth2))
        {
            return MullionShape.QuadCorner;
        }

        if (IsLeggedCorner(present))
        {
            // A legged corner never falls back to rectangular. Without a measured L or V shape, or
            // with any other measured shape, it is refused with null.
            return measuredCorner is MullionShape.LCorner or MullionShape.VCorner ? measuredCorner : null;
        }

        return present.Contains(MullionParameter.WidthSide1)
            && present.Contains(MullionParameter.WidthSide2)
            && present.Contains(MullionParameter.Thickness)
                ? MullionShape.Rectangular
                : null;
    }

    /// <summary>The contract statement for a successful designation, or null for any other
    /// statement.</summary>
    public static MullionTypeSpec? SpecOf(MullionSlotStatement statement)
        => statement switch
        {
            MullionSlotStatement.Rectangle rectangle
                => Rectangle(rectangle.WidthMeters / 2, rectangle.WidthMeters / 2, rectangle.DepthMeters),
            MullionSlotStatement.Circle circle
                => Spec(MullionShape.Circular,
                    (MullionParameter.Radius, circle.RadiusMeters)),
            MullionSlotStatement.Outline outline => OutlineSpec(outline.Points),
            MullionSlotStatement.LCorner corner => Spec(MullionShape.LCorner,
                (MullionParameter.Leg1, corner.Leg1Meters), (MullionParameter.Leg2, corner.Leg2Meters),
                (MullionParameter.CornerThickness, corner.ThicknessMeters),
                (MullionParameter.Offset, corner.OffsetMeters)),
            MullionSlotStatement.VCorner corner => Spec(MullionShape.VCorner,
                (MullionParameter.Leg1, corner.Leg1Meters), (MullionParameter.Leg2, corner.Leg2Meters),
                (MullionParameter.CornerThickness, corner.ThicknessMeters)),
            MullionSlotStatement.TrapezoidCorner corner => Spec(MullionShape.TrapezoidCorner,
                (MullionParameter.CenterWidth, corner.CenterWidthMeters),
                (MullionParameter.Depth, corner.DepthMeters)),
            MullionSlotStatement.QuadCorner corner => Spec(MullionShape.QuadCorner,
                (MullionParameter.Depth1, corner.Depth1Meters), (MullionParameter.Depth2, corner.Depth2Meters)),
            _ => null,
        };

    /// <summary>Rectangular statement from its two side widths and its thickness.</summary>
    public static MullionTypeSpec Rectangle(double side1Meters, double side2Meters, double thicknessMeters)
        => Spec(MullionShape.Rectangular,
            (MullionParameter.WidthSide1, side1Meters), (MullionParameter.WidthSide2, side2Meters),
            (MullionParameter.Thickness, thicknessMeters));

    /// <summary>True when a type's profile already encodes the recommendation's statement, within
    /// the instance sizes' division tolerance.</summary>
    public static bool Holds(MullionTypeRecord type, MullionTypeSpec spec)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(spec);
        // Two non-profile shapes both carry a null family name, so they compare equal here. Extra
        // parameters on the type are ignored; only the spec's values must be present and within
        // tolerance.
        return type.Shape == spec.Shape
            && string.Equals(type.ProfileFamilyName, spec.ProfileFamilyName, StringComparison.Ordinal)
            && spec.Values.All(
                value => type.Values.TryGetValue(value.Parameter, out var existing)
                    && SymbolParamPlan.Matches(existing, value.Meters));
    }

    /// <summary>The deterministic stem for an exact arbitrary loop. The coordinate digest covers
    /// only the curve, not source layers or mullion position.</summary>
    public static string ProfileFamilyName(IReadOnlyList<PointXY> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Each point becomes rounded micrometres, so (0.05, -0.0125) contributes "50000,-12500".
        // Point order is hashed too, so the same loop starting at another vertex gets a different
        // name.
        return ProfileFamilyPrefix
            + Digest(string.Join(";", points.Select(point => Micrometers(point.X) + "," + Micrometers(point.Y))));
    }

    public static IReadOnlyList<PointXY> MirrorAcrossWallPlane(IReadOnlyList<PointXY> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Only Y, across the wall thickness, is negated, and X along the wall is kept. Applying
        // this twice returns the original points.
        return points.Select(point => new PointXY(point.X, -point.Y)).ToArray();
    }

    /// <summary>A stable type-name suffix distinguishing exact contract statements that legitimately
    /// share the same dimensions (for example a quad corner's mirrored depths). The micrometre
    /// rounding keeps the suffix insensitive to source-model double noise.</summary>
    public static string VariantSuffix(MullionTypeSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The result has a leading space and eight hex characters in brackets, ready to append to
        // a type name.
        return $" ({Digest(Canonical(spec))})";
    }

    public static string Canonical(MullionTypeSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Values appear in the spec's own order, so the same values in another order give another
        // suffix. A null family name leaves the trailing field empty.
        return $"{spec.Shape}:{string.Join(",", spec.Values.Select(value => $"{value.Parameter}={Micrometers(value.Meters)}"))}:{spec.ProfileFamilyName}";
    }

    /// <summary>
    /// This keeps only the first 32 bits of the SHA-256 hash, lowercased, which makes it short
    /// enough for a type name.
    /// </summary>
    public static string Digest(string text)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..8].ToLowerInvariant();

    private static MullionTypeSpec OutlineSpec(EquatableArray<PointXY> points)
        => Spec(MullionShape.Profile) with
        {
            ProfileFamilyName = ProfileFamilyName(points),
            ProfileLoop = points,
        };

    private static MullionTypeSpec Spec(MullionShape shape,
        params (MullionParameter Parameter, double Meters)[] values)
        => new(shape, new EquatableArray<MullionParameterValue>(values.Select(value => new MullionParameterValue(value.Parameter, value.Meters)).ToArray()));

    /// <summary>
    /// Math.Round rounds midpoints to even by default, and the invariant culture keeps the digits
    /// free of locale separators. For example, 0.0125 m gives "12500".
    /// </summary>
    public static string Micrometers(double meters)
        => Math.Round(meters * 1_000_000.0).ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
}
