/*
 * Describes one footprint roof to create: boundary points in meters, level and base offset, edge
 * slopes, layered type data, fire rating and optional sloped glazing. The record is compared by
 * value through a hand-written Equals, and can be moved in plan with TranslatedBy. NativeGlazing
 * turns the stored glazing request into the form used for native glazing: it drops the uniform
 * spacing when any face carries its own measured grid, then maps the rules through the roof's
 * glazing orientation.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>Create one sloped footprint roof from meter boundary coordinates.</summary>
public sealed record CreateRoofCommand(
    string SourceName,
    IReadOnlyList<PointXY> BoundaryMeters,
    double LevelElevationMeters,
    double BaseOffsetMeters,
    IReadOnlyList<RoofEdgeSlopeSpec>? EdgeSlopes = null,
    LevelRef LevelName = default,
    double ThicknessMeters = 0,
    IReadOnlyList<MaterialLayerSpec>? Layers = null,
    StatedShellCounts StatedCore = default,
    RevitName TypeName = default,
    double? FireRatingHours = null,
    SlopedGlazingRequest? SlopedGlazing = null,
    EquatableArray<RoofGlazingFacePlan> GlazingFaces = default) : ILayeredHostCommand, IElementCommand, IFireRatedInstanceCommand
{
    public double? FireRatingHours { get; } = FireRatingHours;

    /// <summary>
    /// Left out of the JSON when no glazing was requested.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SlopedGlazingRequest? SlopedGlazing { get; } = SlopedGlazing;

    /// <summary>
    /// Left out of the JSON when no per-face plans exist.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public EquatableArray<RoofGlazingFacePlan> GlazingFaces { get; } = GlazingFaces;

    [JsonIgnore]
    public bool UsesMeasuredGlazingGrid => GlazingFaces.Any(face => face.HasGridOverride);

    [JsonIgnore]
    public SlopedGlazingRequest? NativeGlazing
    {
        get
        {
            var request = SlopedGlazing;
            if (request is null) return null;
            // The U and V spacing are cleared so a uniform spacing does not compete with the
            // measured per-face grid; the other request fields are kept as they are.
            var native = request with
            {
                USpacingMeters = UsesMeasuredGlazingGrid ? null : request.USpacingMeters,
                VSpacingMeters = UsesMeasuredGlazingGrid ? null : request.VSpacingMeters,
            };
            return RoofGlazingOrientation.Of(this).MapRules(native);
        }
    }

    public IReadOnlyList<PointXY> BoundaryMeters { get; } = BoundaryMeters;
    public double LevelElevationMeters { get; } = LevelElevationMeters;
    public LevelRef LevelName { get; } = LevelName;
    public double BaseOffsetMeters { get; } = BaseOffsetMeters;

    /// <summary>Return the existing relative offset when it matches <see cref="BaseOffsetMeters"/>, otherwise null.</summary>
    public double? RetainedBaseOffsetFeet(double? existingFeet) =>
        existingFeet is { } existing
        && RevitLengthUnits.SameLengthMeters(BaseOffsetMeters, RevitLengthUnits.ToMeters(existing))
            ? existing
            : null;
    /// <summary>
    /// A null argument becomes an empty list, so later SequenceEqual and Count calls never see
    /// null.
    /// </summary>
    public IReadOnlyList<RoofEdgeSlopeSpec> EdgeSlopes { get; } = EdgeSlopes ?? [];
    public double ThicknessMeters { get; } = ThicknessMeters;
    public IReadOnlyList<MaterialLayerSpec> Layers { get; } = Layers ?? [];
    public string Kind => "roof";
    public StatedShellCounts StatedCore { get; } = StatedCore;
    public RevitName TypeName { get; } = TypeName;
    public TypeAuthority Authority => TypeAuthority.Stated;
    /// <summary>
    /// Thickness, layers and type are compared through LayeredHostType.Same rather than field by
    /// field.
    /// </summary>
    public bool Equals(CreateRoofCommand? other) =>
        other is not null
        && SourceName == other.SourceName
        && Nullable.Equals(FireRatingHours, other.FireRatingHours)
        && LevelElevationMeters.Equals(other.LevelElevationMeters)
        && LevelName.Equals(other.LevelName)
        && BaseOffsetMeters.Equals(other.BaseOffsetMeters)
        && BoundaryMeters.SequenceEqual(other.BoundaryMeters)
        && EdgeSlopes.SequenceEqual(other.EdgeSlopes)
        && Equals(SlopedGlazing, other.SlopedGlazing)
        && GlazingFaces.Equals(other.GlazingFaces)
        && LayeredHostType.Same(this, other);
    /// <summary>
    /// Lists add only their counts to the hash, so two commands whose lists differ only in content
    /// get the same hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        SourceName,
        LevelElevationMeters,
        LevelName,
        BaseOffsetMeters,
        ThicknessMeters,
        TypeName,
        BoundaryMeters.Count,
        HashCode.Combine(EdgeSlopes.Count, Layers.Count, FireRatingHours, SlopedGlazing));

    /// <summary>
    /// Null for an empty boundary, otherwise the first boundary point.
    /// </summary>
    public PointXY? PrimaryAnchor => BoundaryMeters.Count > 0 ? BoundaryMeters[0] : null;

    /// <summary>
    /// The boundary and each glazing face plan are shifted by the same plan offset, while
    /// elevation, base offset, slopes and type data are copied unchanged.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        new CreateRoofCommand(
            SourceName,
            RigidTranslationGeometry.Shift(BoundaryMeters, dxMeters, dyMeters),
            LevelElevationMeters,
            BaseOffsetMeters,
            EdgeSlopes,
            LevelName,
            ThicknessMeters,
            Layers,
            StatedCore,
            TypeName,
            FireRatingHours,
            SlopedGlazing,
            new EquatableArray<RoofGlazingFacePlan>(
                GlazingFaces.Select(face => face.TranslatedBy(dxMeters, dyMeters)).ToArray()));
}
