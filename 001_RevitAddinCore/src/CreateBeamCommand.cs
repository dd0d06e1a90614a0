/*
 * Holds everything needed to create one beam: the start and end points in meters, level elevation,
 * cross-section size, optional family, type and level names, optional arc or ellipse geometry for
 * a curved span, and optional section, fire rating, material, held ends, naming, authority and
 * usage. Kind always reports "beam", and PrimaryAnchor is the start point in plan. TranslatedBy
 * builds a shifted copy with a with-expression, moving the start, the end and the arc guide point
 * by (dx, dy) and handing the ellipse to CreateMemberCommand.TranslateEllipse. Deconstruct returns
 * all 23 values in constructor order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// As a record it compares by value over its properties, and a with-expression copy keeps every
/// property it does not set, so a translated beam keeps its section, material and naming.
/// </summary>
public sealed record CreateBeamCommand : IFireRatedInstanceCommand
{
    /// <summary>
    /// Only SourceName and the ten numeric values are required. Every parameter is copied into its
    /// init property, and the constructor body runs after property initializers, so the values
    /// passed here replace the initializers on HeldEnds and Authority.
    /// </summary>
    public CreateBeamCommand(
        string SourceName,
        double StartXMeters,
        double StartYMeters,
        double StartZMeters,
        double EndXMeters,
        double EndYMeters,
        double EndZMeters,
        double LevelElevationMeters,
        double CrossSectionWidthMeters,
        double CrossSectionDepthMeters,
        RevitName Family = default,
        RevitName TypeName = default,
        LevelRef LevelName = default,
        PointXYZ? PointOnArcMeters = null,
        EllipseAxis? EllipseMeters = null,
        ISectionDimensions? ISection = null,
        double? FireRatingHours = null,
        FramingMaterial? Material = null,
        FramingEnds HeldEnds = FramingEnds.None,
        string DslTypeName = "",
        string DslCategory = "",
        TypeAuthority Authority = TypeAuthority.Stated,
        RevitAddin.Core.Wire.StructuralFramingUsage? StructuralUsage = null)
    {
        this.SourceName = SourceName;
        this.StartXMeters = StartXMeters;
        this.StartYMeters = StartYMeters;
        this.StartZMeters = StartZMeters;
        this.EndXMeters = EndXMeters;
        this.EndYMeters = EndYMeters;
        this.EndZMeters = EndZMeters;
        this.LevelElevationMeters = LevelElevationMeters;
        this.CrossSectionWidthMeters = CrossSectionWidthMeters;
        this.CrossSectionDepthMeters = CrossSectionDepthMeters;
        this.Family = Family;
        this.TypeName = TypeName;
        this.LevelName = LevelName;
        this.PointOnArcMeters = PointOnArcMeters;
        this.EllipseMeters = EllipseMeters;
        this.ISection = ISection;
        this.FireRatingHours = FireRatingHours;
        this.Material = Material;
        this.HeldEnds = HeldEnds;
        this.DslTypeName = DslTypeName;
        this.DslCategory = DslCategory;
        this.Authority = Authority;
        this.StructuralUsage = StructuralUsage;
    }
    /// <summary>
    /// Set only through the constructor or an init; there is no default.
    /// </summary>
    public string SourceName { get; init; }
    public double StartXMeters { get; init; }
    public double StartYMeters { get; init; }
    /// <summary>
    /// TranslatedBy never changes the Z values, so start (1, 2, 3) shifted by (0.5, -1) becomes
    /// (1.5, 1, 3).
    /// </summary>
    public double StartZMeters { get; init; }
    public double EndXMeters { get; init; }
    public double EndYMeters { get; init; }
    public double EndZMeters { get; init; }
    /// <summary>
    /// Kept separate from StartZMeters and EndZMeters; this record does not derive one from the
    /// others.
    /// </summary>
    public double LevelElevationMeters { get; init; }
    /// <summary>
    /// Width and depth are not range-checked here, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    public double CrossSectionWidthMeters { get; init; }
    public double CrossSectionDepthMeters { get; init; }
    /// <summary>The family to use, or empty.</summary>
    public RevitName Family { get; init; }
    /// <summary>The type to use, or empty.</summary>
    public RevitName TypeName { get; init; }
    /// <summary>The level to host it on.</summary>
    public LevelRef LevelName { get; init; }
    /// <summary>Guide point for a curved (arc) span. Absent for a straight beam.</summary>
    public PointXYZ? PointOnArcMeters { get; init; }
    /// <summary>The ellipse a curved span lies on. Absent otherwise.</summary>
    public EllipseAxis? EllipseMeters { get; init; }
    /// <summary>The section, read as a typed container. <c>null</c> means no structured section ships at all.</summary>
    public ISectionDimensions? ISection { get; init; }
    /// <summary>
    /// Null when no rating was given; no range check is made.
    /// </summary>
    public double? FireRatingHours { get; init; }
    /// <summary>The declared material, or <c>null</c> for "no declaration".</summary>
    public FramingMaterial? Material { get; init; }
    /// <summary>Which ends are held. Defaults to none.</summary>
    public FramingEnds HeldEnds { get; init; } = FramingEnds.None;
    /// <summary>
    /// Both DSL strings default to "" through the constructor rather than null.
    /// </summary>
    public string DslTypeName { get; init; }
    public string DslCategory { get; init; }
    /// <summary>
    /// Stated unless the caller passes another authority.
    /// </summary>
    public TypeAuthority Authority { get; init; } = TypeAuthority.Stated;
    /// <summary>
    /// Null when no usage was given; the type is written with its full namespace name.
    /// </summary>
    public RevitAddin.Core.Wire.StructuralFramingUsage? StructuralUsage { get; init; }

    /// <summary>
    /// Computed rather than stored, so it is not part of equality, a with-expression or
    /// Deconstruct.
    /// </summary>
    public string Kind => "beam";

    /// <summary>The start point.</summary>
    public PointXY? PrimaryAnchor => new(StartXMeters, StartYMeters);

    /// <summary>This beam's span and arc translated by <c>(dx, dy)</c>.</summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) => this with
    {
        StartXMeters = StartXMeters + dxMeters,
        StartYMeters = StartYMeters + dyMeters,
        EndXMeters = EndXMeters + dxMeters,
        EndYMeters = EndYMeters + dyMeters,
        PointOnArcMeters = PointOnArcMeters is { } a ? new PointXYZ(a.X + dxMeters, a.Y + dyMeters, a.Z) : null as PointXYZ?,
        EllipseMeters = CreateMemberCommand.TranslateEllipse(EllipseMeters, dxMeters, dyMeters),
    };

    /// <summary>
    /// The out parameters follow the constructor's order exactly, so positional deconstruction
    /// needs all 23 targets. A new property has to be added to the constructor and here in the same
    /// position, or positional callers will bind the wrong values.
    /// </summary>
    public void Deconstruct(
        out string SourceName,
        out double StartXMeters,
        out double StartYMeters,
        out double StartZMeters,
        out double EndXMeters,
        out double EndYMeters,
        out double EndZMeters,
        out double LevelElevationMeters,
        out double CrossSectionWidthMeters,
        out double CrossSectionDepthMeters,
        out RevitName Family,
        out RevitName TypeName,
        out LevelRef LevelName,
        out PointXYZ? PointOnArcMeters,
        out EllipseAxis? EllipseMeters,
        out ISectionDimensions? ISection,
        out double? FireRatingHours,
        out FramingMaterial? Material,
        out FramingEnds HeldEnds,
        out string DslTypeName,
        out string DslCategory,
        out TypeAuthority Authority,
        out RevitAddin.Core.Wire.StructuralFramingUsage? StructuralUsage)
    {
        SourceName = this.SourceName;
        StartXMeters = this.StartXMeters;
        StartYMeters = this.StartYMeters;
        StartZMeters = this.StartZMeters;
        EndXMeters = this.EndXMeters;
        EndYMeters = this.EndYMeters;
        EndZMeters = this.EndZMeters;
        LevelElevationMeters = this.LevelElevationMeters;
        CrossSectionWidthMeters = this.CrossSectionWidthMeters;
        CrossSectionDepthMeters = this.CrossSectionDepthMeters;
        Family = this.Family;
        TypeName = this.TypeName;
        LevelName = this.LevelName;
        PointOnArcMeters = this.PointOnArcMeters;
        EllipseMeters = this.EllipseMeters;
        ISection = this.ISection;
        FireRatingHours = this.FireRatingHours;
        Material = this.Material;
        HeldEnds = this.HeldEnds;
        DslTypeName = this.DslTypeName;
        DslCategory = this.DslCategory;
        Authority = this.Authority;
        StructuralUsage = this.StructuralUsage;
    }
}
