using System.Collections.Generic;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

// The framing kernel (v11 §5) — BUILD beam, BUILD member and BUILD kind=brace
// become the FramingDesign/FramingLive pair, because a brace is a framing
// element in the structural category (a column is a separate, vertical,
// system-typed kind and does not join this family).

/// <summary>
/// BUILD beam, BUILD member, or BUILD member kind=brace.
/// </summary>
public sealed record FramingDesign(
    FramingRole Role,
    PointXYZ StartMeters,
    PointXYZ EndMeters,
    PointXYZ? PointOnArcMeters,
    EllipseAxis? EllipseMeters,
    LevelRef LevelName,
    double LevelElevationMeters,
    RevitName Family,
    RevitName TypeName,
    double WidthMeters,
    double DepthMeters,
    ISectionDimensions ISection,
    FramingMaterial? Material = null,
    bool RequiresRectangularSection = false,
    Wire.StructuralFramingUsage? Usage = null)
{
    /// <summary>
    /// Every member command becomes a Brace; a beam's RequiresRectangularSection is forced false,
    /// so RequiresSectionProof and RequiresAuthoredRectangle are always false for beams. Any other
    /// command gives null rather than throwing.
    /// </summary>
    public static FramingDesign? Of(IElementCommand command) => command switch
    {
        CreateBeamCommand c => new(FramingRole.Beam,
            new PointXYZ(c.StartXMeters, c.StartYMeters, c.StartZMeters),
            new PointXYZ(c.EndXMeters, c.EndYMeters, c.EndZMeters),
            c.PointOnArcMeters, c.EllipseMeters, c.LevelName, c.LevelElevationMeters,
            c.Family, c.TypeName, c.CrossSectionWidthMeters, c.CrossSectionDepthMeters,
            c.ISection, c.Material, RequiresRectangularSection: false, c.StructuralUsage),
        CreateMemberCommand c => new(FramingRole.Brace,
            new PointXYZ(c.StartXMeters, c.StartYMeters, c.StartZMeters),
            new PointXYZ(c.EndXMeters, c.EndYMeters, c.EndZMeters),
            c.PointOnArcMeters, c.EllipseMeters, c.LevelName, c.LevelElevationMeters,
            c.Family, c.TypeName, c.CrossSectionWidthMeters, c.CrossSectionDepthMeters,
            c.ISection, c.Material, c.RequiresRectangularSection, c.StructuralUsage),
        _ => null,
    };

    /// <summary>
    /// Built fresh on each read from the stated name and elevation, so it always reflects the
    /// request rather than the level found in the model.
    /// </summary>
    public LevelStatement Level => new(LevelName, LevelElevationMeters);

    /// <summary>
    /// Only a brace ever needs section proof, and only when it asks for a rectangle or names an
    /// I-section. A beam with an I-section still needs none.
    /// </summary>
    public bool RequiresSectionProof =>
        Role == FramingRole.Brace && (RequiresRectangularSection || ISection is not null);

    /// <summary>
    /// A brace asking for a reinforced-concrete or steel rectangle but naming
    /// no symbol takes the model's own. v11 §15: such a brace is declined
    /// unless the model holds exactly one non-round structural framing symbol,
    /// so the name and the proof cannot disagree. A steel material also names
    /// no rectangle — it leaves the symbol to the model's steel types, which
    /// the same proof bounds to one. An explicit family or type is someone's
    /// named intent and is placed as given. Beams never take this — §5 keeps
    /// their symbol required rather than borrowed.
    /// </summary>
    public bool RequiresAuthoredRectangle =>
        RequiresRectangularSection && ISection is null
            && Material?.Class is (StructuralMaterialClass.ReinforcedConcrete or StructuralMaterialClass.Steel)
            && (Family.IsEmpty ? TypeName.IsEmpty : false);

    /// <summary>A brace's proof is structural-framing category and its cross
    /// section (brace/type.section.any): the promise exists to pin which
    /// symbol holds it. A beam's declared section survives as a parameter
    /// reading (§5, not required).</summary>
    public bool HoldsSection(LiveSymbol live) => StructuralSectionProof.MatchesFraming(
        live, WidthMeters, DepthMeters, ISection, RequiresRectangularSection);

    /// <summary>
    /// When an ellipse is given it wins, and the start, end and arc points are ignored. The
    /// elevation is passed in rather than read from LevelElevationMeters, so the caller picks which
    /// level height the axis uses.
    /// </summary>
    public ElementAxis? Axis(double levelElevationMeters) => EllipseMeters is { } ell
        ? ElementAxis.BuildElliptical(ell, levelElevationMeters)
        : ElementAxis.Build(StartMeters, EndMeters, PointOnArcMeters, levelElevationMeters);
}

/// <summary>
/// An instantiated beam or brace. Enough for row 2 — placed exactly where asked
/// — and enough for the CHANGE comparisons (§5, brace/curve.path.any,
/// beam-brace/brace.pinned: raw text each).
/// </summary>
public sealed record FramingLive(
    bool Pinned,
    ElementAxis? AxisFeet,
    FramingRole Role,
    long? LevelId,
    IReadOnlyList<LevelCandidate> Levels,
    LiveSymbol? Symbol,
    double? FireRatingHours,
    double? CentroidAboveCurveMeters,
    StructuralMaterialLive? Material = null,
    Wire.StructuralFramingUsage? StructuralUsage = null) : ElementLive(Pinned);
