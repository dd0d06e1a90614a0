namespace RevitAddin.Core;

/// Carries held-back fields from the last written command onto a new target command, per
/// element kind and per held-field bit.
public static class LastWriteRecord
{
    /// The fields an MEP run can hold back.
    private const HeldFields MepRunFields = HeldFields.LocationCurve | HeldFields.Level | HeldFields.Type |
      HeldFields.Section | HeldFields.Insulation;

    /// The fields a wall can hold back.
    private const HeldFields WallFields = HeldFields.BaseLevel | HeldFields.TopLevel |
      HeldFields.Height | HeldFields.TopOffset | HeldFields.BaseOffset |
      HeldFields.LocationLine | HeldFields.LocationCurve | HeldFields.StructuralUsage |
      HeldFields.FireRating;

    /// The held-field bit for a validated element field, or none when the field has no bit.
    public static HeldFields HeldFieldOf(ElementField field) => field switch
    {
      ElementField.Sketch => HeldFields.Sketch,
      ElementField.Level => HeldFields.Level,
      ElementField.BaseLevel => HeldFields.BaseLevel,
      ElementField.TopLevel => HeldFields.TopLevel,
      ElementField.HeightOffset => HeldFields.HeightOffset,
      ElementField.Type => HeldFields.Type,
      ElementField.FireRating => HeldFields.FireRating,
      ElementField.Position => HeldFields.Position,
      ElementField.Height => HeldFields.Height,
      ElementField.Rotation => HeldFields.Rotation,
      ElementField.Mirrored => HeldFields.Mirrored,
      ElementField.Line => HeldFields.LocationCurve,
      ElementField.HandFlip => HeldFields.HandFlip,
      ElementField.FacingFlip => HeldFields.FacingFlip,
      ElementField.Mark => HeldFields.Mark,
      ElementField.Sill => HeldFields.Sill,
      ElementField.Host => HeldFields.Host,
      ElementField.PlateOffsets => HeldFields.PlateOffsets,
      ElementField.EdgeSlopes => HeldFields.EdgeSlopes,
      ElementField.Section => HeldFields.Section,
      ElementField.Insulation => HeldFields.Insulation,
      ElementField.Stamps => HeldFields.Stamps,
      ElementField.InstanceParameters => HeldFields.InstanceParameters,
      // Structural framing: material and usage.
      ElementField.StructuralMaterial => HeldFields.StructuralMaterial,
      ElementField.StructuralUsage => HeldFields.StructuralUsage,
      // The stair's shape carriers.
      ElementField.Flights => HeldFields.Flights,
      ElementField.FlightIdentities => HeldFields.FlightIdentities,
      ElementField.Landings => HeldFields.Landings,
      ElementField.Rails => HeldFields.Rails,
      // The slab opening's cut box.
      ElementField.Extents => HeldFields.Extents,
      ElementField.GridOverrides => HeldFields.GridOverrides,
      _ => HeldFields.None,
    };

    /// The covered kinds' holdable fields, by kind name.
    private static HeldFields CoveredHoldableBy(string kind) => kind switch
    {
      "ceiling" => HeldFields.Level | HeldFields.Sketch | HeldFields.HeightOffset | HeldFields.Type | HeldFields.FireRating,
      // A roof holds its slope definition (level/outline/plate offsets/slopes/type) and its glazing faces.
      "roof" => HeldFields.Level | HeldFields.Sketch | HeldFields.Type | HeldFields.FireRating | HeldFields.PlateOffsets | HeldFields.EdgeSlopes | HeldFields.GridOverrides,
      // A window well is placed by its sketched origin/width/projection and the floor slab's
      // level and top face.
      "window_well" => HeldFields.Level | HeldFields.Sketch | HeldFields.HeightOffset,
      "column" => HeldFields.BaseLevel | HeldFields.TopLevel | HeldFields.FireRating | HeldFields.Position | HeldFields.Rotation | HeldFields.StructuralMaterial,
      "family" => HeldFields.Height | HeldFields.LocationCurve | HeldFields.Level | HeldFields.Position | HeldFields.Rotation | HeldFields.Host | HeldFields.Mirrored | HeldFields.Stamps | HeldFields.InstanceParameters,
      "footing" => HeldFields.Height | HeldFields.Level | HeldFields.Type | HeldFields.Position | HeldFields.Host,
      "elevator" => HeldFields.BaseLevel | HeldFields.Height | HeldFields.Position,
      "beam" or "member" => HeldFields.LocationCurve | HeldFields.StructuralUsage | HeldFields.Level | HeldFields.FireRating | HeldFields.StructuralMaterial,
      "curtain_wall" => HeldFields.BaseLevel | HeldFields.LocationCurve,
      "railing" => HeldFields.LocationCurve | HeldFields.Type,
      "grid" or "room_separator" => HeldFields.LocationCurve,
      // A stair holds its flights, flight identities, landings and rails.
      "stair" => HeldFields.Flights | HeldFields.FlightIdentities | HeldFields.Landings | HeldFields.Rails,
      "door" => HeldFields.Level | HeldFields.Type | HeldFields.HandFlip | HeldFields.FacingFlip | HeldFields.Mark,
      "window" => HeldFields.Level | HeldFields.Type | HeldFields.HandFlip | HeldFields.Mark | HeldFields.Sill,
      "slab_opening" => HeldFields.Level | HeldFields.Sketch | HeldFields.Extents,
      // A duct run, plus its evidence stamps.
      "duct" => HeldFields.LocationCurve | HeldFields.Level | HeldFields.Type | HeldFields.Section | HeldFields.Insulation | HeldFields.Stamps,
      // The other MEP runs: run + level + type + section + insulation.
      "conduit" or "pipe" or "cable_tray" => MepRunFields,
      _ => HeldFields.None,
    };

    /// The covered kinds' carry, dispatched on the target and written command types; a pair of
    /// different kinds carries nothing.
    private static IElementCommand? CarryCovered(IElementCommand target, IElementCommand? written, HeldFields held)
      => (target, written) switch
      {
        (CreateCeilingCommand t, CreateCeilingCommand wr) => CarryCeiling(t, wr, held),
        (CreateRoofCommand t, CreateRoofCommand wr) => CarryRoof(t, wr, held),
        (CreateWindowWellCommand t, CreateWindowWellCommand wr) => CarryWindowWell(t, wr, held),
        (CreateColumnCommand t, CreateColumnCommand wr) => CarryColumn(t, wr, held),
        (CreateFamilyCommand t, CreateFamilyCommand wr) => CarryFamily(t, wr, held),
        (CreateFootingCommand t, CreateFootingCommand wr) => CarryFooting(t, wr, held),
        (CreateElevatorCommand t, CreateElevatorCommand wr) => CarryElevator(t, wr, held),
        (CreateBeamCommand t, CreateBeamCommand wr) => CarryBeam(t, wr, held),
        (CreateMemberCommand t, CreateMemberCommand wr) => CarryMember(t, wr, held),
        (CreateCurtainWallCommand t, CreateCurtainWallCommand wr) => CarryCurtainWall(t, wr, held),
        (CreateRailingCommand t, CreateRailingCommand wr) => CarryRailing(t, wr, held),
        (CreateStairCommand t, CreateStairCommand wr) => CarryStair(t, wr, held),
        (CreateRoomSeparatorCommand t, CreateRoomSeparatorCommand wr) => CarryRoomSeparator(t, wr, held),
        (CreateGridCommand t, CreateGridCommand wr) => CarryGrid(t, wr, held),
        (CreateOpeningCommand t, CreateOpeningCommand wr) => CarryOpening(t, wr, held),
        (CreateSlabOpeningCommand t, CreateSlabOpeningCommand wr) => CarrySlabOpening(t, wr, held),
        (CreateMepCurveCommand t, CreateMepCurveCommand wr) => CarryMepCurve(t, wr, held),
        _ => null,
      };

    /// Bit selection over equatable fields: written bit wins where held, target otherwise.
    private static T Pick<T>(HeldFields held, HeldFields field, T target, T written) =>
      (held & field) != 0 ? written : target;

    // One carry per covered kind over its literal held fields. Value fields pick on the
    // kind's literal field mask.
    private static CreateCeilingCommand CarryCeiling(CreateCeilingCommand target, CreateCeilingCommand written, HeldFields held) => new(
      target.SourceName,
      Pick(held, HeldFields.Sketch, target.BoundaryMeters, written.BoundaryMeters),
      Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      Pick(held, HeldFields.Type, target.ThicknessMeters, written.ThicknessMeters),
      Pick(held, HeldFields.HeightOffset, target.HeightOffsetMeters, written.HeightOffsetMeters),
      Pick(held, HeldFields.Type, target.Layers, written.Layers),
      // The composite carriers travel whole with their carrier bits: Level with LevelName,
      // Type with StatedCore and TypeName.
      Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      Pick(held, HeldFields.Type, target.StatedCore, written.StatedCore),
      Pick(held, HeldFields.Type, target.TypeName, written.TypeName),
      Pick(held, HeldFields.FireRating, target.FireRatingHours, written.FireRatingHours));

    /// <summary>
    /// Built through the constructor, so every parameter appears. SourceName and BaseOffsetMeters
    /// never carry. Thickness, layers, stated core, type name and sloped glazing all move on the
    /// one Type bit.
    /// </summary>
    private static CreateRoofCommand CarryRoof(CreateRoofCommand target, CreateRoofCommand written, HeldFields held) => new(
      target.SourceName,
      Pick(held, HeldFields.Sketch, target.BoundaryMeters, written.BoundaryMeters),
      Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      // The roof's flat base_offset stays the target's.
      target.BaseOffsetMeters,
      // The edge slopes pick on EdgeSlopes and the plate offsets on PlateOffsets, recomposed
      // into one edge list.
      RoofPlateOffsets.WithOffsetsOf(
        Pick(held, HeldFields.EdgeSlopes, target.EdgeSlopes, written.EdgeSlopes),
        Pick(held, HeldFields.PlateOffsets, target.EdgeSlopes, written.EdgeSlopes)),
      Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      Pick(held, HeldFields.Type, target.ThicknessMeters, written.ThicknessMeters),
      Pick(held, HeldFields.Type, target.Layers, written.Layers),
      // The composites travel whole, like the ceiling's.
      Pick(held, HeldFields.Type, target.StatedCore, written.StatedCore),
      Pick(held, HeldFields.Type, target.TypeName, written.TypeName),
      Pick(held, HeldFields.FireRating, target.FireRatingHours, written.FireRatingHours),
      // The sloped glazing rides the Type hold.
      Pick(held, HeldFields.Type, target.SlopedGlazing, written.SlopedGlazing),
      // The glazing faces ride the GridOverrides hold.
      Pick(held, HeldFields.GridOverrides, target.GlazingFaces, written.GlazingFaces));

    /// <summary>
    /// Origin, width and projection all ride Sketch, so a held sketch never mixes the written
    /// origin with the target's size.
    /// </summary>
    private static CreateWindowWellCommand CarryWindowWell(CreateWindowWellCommand target, CreateWindowWellCommand written, HeldFields held) => target with
    {
      OriginXMeters = Pick(held, HeldFields.Sketch, target.OriginXMeters, written.OriginXMeters),
      OriginYMeters = Pick(held, HeldFields.Sketch, target.OriginYMeters, written.OriginYMeters),
      WidthMeters = Pick(held, HeldFields.Sketch, target.WidthMeters, written.WidthMeters),
      ProjectionMeters = Pick(held, HeldFields.Sketch, target.ProjectionMeters, written.ProjectionMeters),
      // The floor's level travels with the Level reference.
      LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      FloorTopOffsetMeters = Pick(held, HeldFields.HeightOffset, target.FloorTopOffsetMeters, written.FloorTopOffsetMeters),
    };

    // One carry per point-family kind over its literal fields; the family identity stays the
    // target's.
    private static CreateColumnCommand CarryColumn(CreateColumnCommand target, CreateColumnCommand written, HeldFields held) => target with
    {
      LocationXMeters = Pick(held, HeldFields.Position, target.LocationXMeters, written.LocationXMeters),
      LocationYMeters = Pick(held, HeldFields.Position, target.LocationYMeters, written.LocationYMeters),
      RotationZRadians = Pick(held, HeldFields.Rotation, target.RotationZRadians, written.RotationZRadians),
      BaseLevelName = Pick(held, HeldFields.BaseLevel, target.BaseLevelName, written.BaseLevelName),
      BaseElevationMeters = Pick(held, HeldFields.BaseLevel, target.BaseElevationMeters, written.BaseElevationMeters),
      TopLevelName = Pick(held, HeldFields.TopLevel, target.TopLevelName, written.TopLevelName),
      TopElevationMeters = Pick(held, HeldFields.TopLevel, target.TopElevationMeters, written.TopElevationMeters),
      FireRatingHours = Pick(held, HeldFields.FireRating, target.FireRatingHours, written.FireRatingHours),
      // The column's material travels under its own bit.
      Material = Pick(held, HeldFields.StructuralMaterial, target.Material, written.Material),
    };

    // A held stamp pack carries the written pack; a target refusal survives onto it, and stays
    // the target's pack where nothing was written.
    private static EvidenceStampPlan StampsOnRecord(EvidenceStampPlan? target, EvidenceStampPlan? written) =>
      target?.Refusal is { } refusal ? written is null ? target : written with { Refusal = refusal } : written!;

    /// <summary>
    /// Height here moves only the z of the point; Position moves x and y.
    /// </summary>
    private static CreateFamilyCommand CarryFamily(CreateFamilyCommand target, CreateFamilyCommand written, HeldFields held) => target with
    {
      // The placed instance's host and its point/level/rotation carriers pick on their bits;
      // the family identity stays the target's.
      HostId = Pick(held, HeldFields.Host, target.HostId, written.HostId),
      LocationXMeters = Pick(held, HeldFields.Position, target.LocationXMeters, written.LocationXMeters),
      LocationYMeters = Pick(held, HeldFields.Position, target.LocationYMeters, written.LocationYMeters),
      LocationZMeters = Pick(held, HeldFields.Height, target.LocationZMeters, written.LocationZMeters),
      PathStart = Pick(held, HeldFields.LocationCurve, target.PathStart, written.PathStart),
      PathEnd = Pick(held, HeldFields.LocationCurve, target.PathEnd, written.PathEnd),
      Mirrored = Pick(held, HeldFields.Mirrored, target.Mirrored, written.Mirrored),
      RotationZRadians = Pick(held, HeldFields.Rotation, target.RotationZRadians, written.RotationZRadians),
      LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      // The level elevation travels under the Level bit.
      LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      // A held pack carries the written stamps, keeping the target's refusal.
      EvidenceStamps = Pick(held, HeldFields.Stamps,
        target.EvidenceStamps, StampsOnRecord(target.EvidenceStamps, written.EvidenceStamps)),
      InstanceParameters = Pick(held, HeldFields.InstanceParameters, target.InstanceParameters, written.InstanceParameters),
    };

    /// <summary>
    /// The footing's host is its wall source name, which carries on the Host bit.
    /// </summary>
    private static CreateFootingCommand CarryFooting(CreateFootingCommand target, CreateFootingCommand written, HeldFields held) => target with
    {
      LocationXMeters = Pick(held, HeldFields.Position, target.LocationXMeters, written.LocationXMeters),
      LocationYMeters = Pick(held, HeldFields.Position, target.LocationYMeters, written.LocationYMeters),
      LocationZMeters = Pick(held, HeldFields.Height, target.LocationZMeters, written.LocationZMeters),
      LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      WallSourceName = Pick(held, HeldFields.Host, target.WallSourceName, written.WallSourceName),
      // The family/type names ride the Type bit.
      Family = Pick(held, HeldFields.Type, target.Family, written.Family),
      TypeName = Pick(held, HeldFields.Type, target.TypeName, written.TypeName),
    };

    /// <summary>
    /// Plan origin and z are held apart: x and y on Position, z on Height.
    /// </summary>
    private static CreateElevatorCommand CarryElevator(CreateElevatorCommand target, CreateElevatorCommand written, HeldFields held) => target with
    {
      OriginXMeters = Pick(held, HeldFields.Position, target.OriginXMeters, written.OriginXMeters),
      OriginYMeters = Pick(held, HeldFields.Position, target.OriginYMeters, written.OriginYMeters),
      OriginZMeters = Pick(held, HeldFields.Height, target.OriginZMeters, written.OriginZMeters),
      BaseLevelName = Pick(held, HeldFields.BaseLevel, target.BaseLevelName, written.BaseLevelName),
      BaseElevationMeters = Pick(held, HeldFields.BaseLevel, target.BaseElevationMeters, written.BaseElevationMeters),
    };

    /// An MEP curve instance: run, level, type, section and insulation/lining pick on their
    /// bits, and the system evidence stamp holds under the Stamps bit.
    private static CreateMepCurveCommand CarryMepCurve(CreateMepCurveCommand target, CreateMepCurveCommand written, HeldFields held) => target with
    {
      StartMeters = Pick(held, HeldFields.LocationCurve, target.StartMeters, written.StartMeters),
      EndMeters = Pick(held, HeldFields.LocationCurve, target.EndMeters, written.EndMeters),
      LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      TypeName = Pick(held, HeldFields.Type, target.TypeName, written.TypeName),
      DiameterMeters = Pick(held, HeldFields.Section, target.DiameterMeters, written.DiameterMeters),
      WidthMeters = Pick(held, HeldFields.Section, target.WidthMeters, written.WidthMeters),
      HeightMeters = Pick(held, HeldFields.Section, target.HeightMeters, written.HeightMeters),
      InsulationThicknessMeters = Pick(held, HeldFields.Insulation, target.InsulationThicknessMeters, written.InsulationThicknessMeters),
      LiningThicknessMeters = Pick(held, HeldFields.Insulation, target.LiningThicknessMeters, written.LiningThicknessMeters),
      // A held stamp carries the written evidence, keeping the target's refusal.
      SystemEvidence = Pick(held, HeldFields.Stamps,
        target.SystemEvidence, StampsOnRecord(target.SystemEvidence, written.SystemEvidence)),
    };

    // One carry per line-based kind; the end points and the arc/ellipse carriers pick together
    // under the LocationCurve mask.
    private static CreateBeamCommand CarryBeam(CreateBeamCommand target, CreateBeamCommand written, HeldFields held) => target with
    {
      StartXMeters = Pick(held, HeldFields.LocationCurve, target.StartXMeters, written.StartXMeters),
      StartYMeters = Pick(held, HeldFields.LocationCurve, target.StartYMeters, written.StartYMeters),
      StartZMeters = Pick(held, HeldFields.LocationCurve, target.StartZMeters, written.StartZMeters),
      EndXMeters = Pick(held, HeldFields.LocationCurve, target.EndXMeters, written.EndXMeters),
      EndYMeters = Pick(held, HeldFields.LocationCurve, target.EndYMeters, written.EndYMeters),
      EndZMeters = Pick(held, HeldFields.LocationCurve, target.EndZMeters, written.EndZMeters),
      PointOnArcMeters = Pick(held, HeldFields.LocationCurve, target.PointOnArcMeters, written.PointOnArcMeters),
      EllipseMeters = Pick(held, HeldFields.LocationCurve, target.EllipseMeters, written.EllipseMeters),
      LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      FireRatingHours = Pick(held, HeldFields.FireRating, target.FireRatingHours, written.FireRatingHours),
      // Structural framing's material and usage ride their own bits.
      Material = Pick(held, HeldFields.StructuralMaterial, target.Material, written.Material),
      StructuralUsage = Pick(held, HeldFields.StructuralUsage, target.StructuralUsage, written.StructuralUsage),
    };

    /// <summary>
    /// Carries the same fields on the same bits as the beam.
    /// </summary>
    private static CreateMemberCommand CarryMember(CreateMemberCommand target, CreateMemberCommand written, HeldFields held) => target with
    {
      StartXMeters = Pick(held, HeldFields.LocationCurve, target.StartXMeters, written.StartXMeters),
      StartYMeters = Pick(held, HeldFields.LocationCurve, target.StartYMeters, written.StartYMeters),
      StartZMeters = Pick(held, HeldFields.LocationCurve, target.StartZMeters, written.StartZMeters),
      EndXMeters = Pick(held, HeldFields.LocationCurve, target.EndXMeters, written.EndXMeters),
      EndYMeters = Pick(held, HeldFields.LocationCurve, target.EndYMeters, written.EndYMeters),
      EndZMeters = Pick(held, HeldFields.LocationCurve, target.EndZMeters, written.EndZMeters),
      PointOnArcMeters = Pick(held, HeldFields.LocationCurve, target.PointOnArcMeters, written.PointOnArcMeters),
      EllipseMeters = Pick(held, HeldFields.LocationCurve, target.EllipseMeters, written.EllipseMeters),
      LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
      LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
      FireRatingHours = Pick(held, HeldFields.FireRating, target.FireRatingHours, written.FireRatingHours),
      Material = Pick(held, HeldFields.StructuralMaterial, target.Material, written.Material),
      StructuralUsage = Pick(held, HeldFields.StructuralUsage, target.StructuralUsage, written.StructuralUsage),
    };

    /// <summary>
    /// The curtain wall's level moves on BaseLevel; it holds no plain Level.
    /// </summary>
    private static CreateCurtainWallCommand CarryCurtainWall(CreateCurtainWallCommand target, CreateCurtainWallCommand written, HeldFields held) => target with
    {
      // The resolved U/V grid anchors travel with the guide line.
      StartXMeters = Pick(held, HeldFields.LocationCurve, target.StartXMeters, written.StartXMeters),
      StartYMeters = Pick(held, HeldFields.LocationCurve, target.StartYMeters, written.StartYMeters),
      EndXMeters = Pick(held, HeldFields.LocationCurve, target.EndXMeters, written.EndXMeters),
      EndYMeters = Pick(held, HeldFields.LocationCurve, target.EndYMeters, written.EndYMeters),
      PointOnArcMeters = Pick(held, HeldFields.LocationCurve, target.PointOnArcMeters, written.PointOnArcMeters),
      EllipseMeters = Pick(held, HeldFields.LocationCurve, target.EllipseMeters, written.EllipseMeters),
      ResolvedUGridAnchors = Pick(held, HeldFields.LocationCurve, target.ResolvedUGridAnchors, written.ResolvedUGridAnchors),
      ResolvedVGridAnchors = Pick(held, HeldFields.LocationCurve, target.ResolvedVGridAnchors, written.ResolvedVGridAnchors),
      BaseLevelName = Pick(held, HeldFields.BaseLevel, target.BaseLevelName, written.BaseLevelName),
      BaseElevationMeters = Pick(held, HeldFields.BaseLevel, target.BaseElevationMeters, written.BaseElevationMeters),
    };

    private static CreateRoomSeparatorCommand CarryRoomSeparator(CreateRoomSeparatorCommand target, CreateRoomSeparatorCommand written, HeldFields held) => target with
    {
      StartXMeters = Pick(held, HeldFields.LocationCurve, target.StartXMeters, written.StartXMeters),
      StartYMeters = Pick(held, HeldFields.LocationCurve, target.StartYMeters, written.StartYMeters),
      EndXMeters = Pick(held, HeldFields.LocationCurve, target.EndXMeters, written.EndXMeters),
      EndYMeters = Pick(held, HeldFields.LocationCurve, target.EndYMeters, written.EndYMeters),
      PointOnArcMeters = Pick(held, HeldFields.LocationCurve, target.PointOnArcMeters, written.PointOnArcMeters),
    };

    private static CreateGridCommand CarryGrid(CreateGridCommand target, CreateGridCommand written, HeldFields held) => target with
    {
      StartXMeters = Pick(held, HeldFields.LocationCurve, target.StartXMeters, written.StartXMeters),
      StartYMeters = Pick(held, HeldFields.LocationCurve, target.StartYMeters, written.StartYMeters),
      EndXMeters = Pick(held, HeldFields.LocationCurve, target.EndXMeters, written.EndXMeters),
      EndYMeters = Pick(held, HeldFields.LocationCurve, target.EndYMeters, written.EndYMeters),
      // The axis travels with the line.
      IsU = Pick(held, HeldFields.LocationCurve, target.IsU, written.IsU),
    };

    // One carry per opening kind over its literal fields. The door-only operation, panel count
    // and door kind never carry onto a window; they stay the window target's.
    private static CreateOpeningCommand CarryOpening(CreateOpeningCommand target, CreateOpeningCommand written, HeldFields held)
    {
      // For a window target this mask is None, so Operation, PanelCount and DoorKind always stay
      // the target's whatever is held. A window's Type hold still carries Family, TypeName, width
      // and height. For a door target the mask is the real hold.
      var windowMarks = target.IsWindow ? HeldFields.None : held;
      return target with
      {
        LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
        LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
        HandFlipped = Pick(held, HeldFields.HandFlip, target.HandFlipped, written.HandFlipped),
        FacingFlipped = Pick(held, HeldFields.FacingFlip, target.FacingFlipped, written.FacingFlipped),
        Mark = Pick(held, HeldFields.Mark, target.Mark, written.Mark),
        Family = Pick(held, HeldFields.Type, target.Family, written.Family),
        TypeName = Pick(held, HeldFields.Type, target.TypeName, written.TypeName),
        WidthMeters = Pick(held, HeldFields.Type, target.WidthMeters, written.WidthMeters),
        HeightMeters = Pick(held, HeldFields.Type, target.HeightMeters, written.HeightMeters),
        Operation = Pick(windowMarks, HeldFields.Type, target.Operation, written.Operation),
        // A held door's panel count and door kind ride the same Type hold as the sizing.
        PanelCount = Pick(windowMarks, HeldFields.Type, target.PanelCount, written.PanelCount),
        DoorKind = Pick(windowMarks, HeldFields.Type, target.DoorKind, written.DoorKind),
        OriginZMeters = Pick(held, HeldFields.Sill, target.OriginZMeters, written.OriginZMeters),
        SillHeightMeters = Pick(held, HeldFields.Sill, target.SillHeightMeters, written.SillHeightMeters),
      };
    }

    /// <summary>
    /// Built through the constructor, so SourceName, HostId and MeshTriangleCount are passed
    /// straight from the target.
    /// </summary>
    private static CreateSlabOpeningCommand CarrySlabOpening(CreateSlabOpeningCommand target, CreateSlabOpeningCommand written, HeldFields held)
    {
      // The level is picked first because the cut box's z is worked out against it. With Extents
      // held, OriginZ keeps the written box at the same absolute height. For example, a written z
      // of 0.5 on a written level of 3.0 is 3.5 absolute; on an unheld target level of 0.0 the z
      // becomes 3.5, and with Level held too it stays 0.5. HostId and MeshTriangleCount always
      // stay the target's.
      var level = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters);
      // Extents hold the cut box's placement and height; origin x/y and width also ride the
      // Sketch hold, and depth rides the Sketch hold alone.
      return new CreateSlabOpeningCommand(
        target.SourceName,
        Pick(held, HeldFields.Sketch | HeldFields.Extents, target.OriginXMeters, written.OriginXMeters),
        Pick(held, HeldFields.Sketch | HeldFields.Extents, target.OriginYMeters, written.OriginYMeters),
        held.HasFlag(HeldFields.Extents)
          ? written.OriginZMeters + written.LevelElevationMeters - level
          : target.OriginZMeters,
        level,
        Pick(held, HeldFields.Sketch | HeldFields.Extents, target.WidthMeters, written.WidthMeters),
        Pick(held, HeldFields.Extents, target.HeightMeters, written.HeightMeters),
        Pick(held, HeldFields.Sketch, target.DepthMeters, written.DepthMeters),
        target.HostId,
        Pick(held, HeldFields.Sketch, target.ProfileMeters, written.ProfileMeters),
        Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
        target.MeshTriangleCount);
    }

    /// The target with its held fields taken from the last written command. A held field the
    /// target's kind cannot hold throws; a last write of another kind leaves the target as it is.
    /// No hold returns the target unchanged.
    public static IElementCommand Carry(IElementCommand target, IElementCommand? lastWritten, HeldFields held)
    {
      ArgumentNullException.ThrowIfNull(target);
      // No hold returns before any check, so it never throws, even for a kind that can hold
      // nothing.
      if (held == HeldFields.None) return target;
      // Checked runs inside the default arm, before the covered kinds are matched. So a bit the
      // kind cannot hold throws even when the last write is null or of another kind, and only then
      // does a mismatched pair give back the target unchanged. Wall, floor and covering pairs call
      // Checked themselves.
      return (target, lastWritten) switch
      {
        (CreateWallCommand t, CreateWallCommand wr) => CarryWall(t, wr, held),
        (CreateRoomCommand t, _) when held == HeldFields.RoomNumber =>
          t with { Number = (lastWritten as CreateRoomCommand)?.Number ?? t.Number },
        (CreateFloorCommand t, CreateFloorCommand wr) => CarryFloor(t, wr, held),
        (CreateWallHostedCoveringCommand t, CreateWallHostedCoveringCommand wr) => CarryCovering(t, wr, held),
        _ => CarryCovered(Checked(target, held), lastWritten, held) ?? target,
      };
    }

    /// The fields an element of the given kind can hold back.
    public static HeldFields HoldableBy(string kind) => kind switch
    {
      "wall" => WallFields,
      "room" => HeldFields.RoomNumber,
      "floor" => HeldFields.Level | HeldFields.FireRating,
      "covering" => HeldFields.Level | HeldFields.FireRating | HeldFields.Host,
      _ => CoveredHoldableBy(kind),
    };

    /// The held-back record for a carried target: the held fields, the carried command, and the
    /// held fields that could not be read; no hold gives no record.
    public static HeldBack? HeldBackOf(
      IElementCommand target, IElementCommand? lastWritten, HeldFields held,
      HeldFields unread = HeldFields.None)
    {
      // Carry runs before the None test, so a null target or an unholdable bit throws even when no
      // record is returned.
      var withHeld = Carry(target, lastWritten, held);
      // Unread is masked to the held bits, so a record never reports an unread field it does not
      // hold.
      return held == HeldFields.None ? null : new HeldBack(held, withHeld) { Unread = unread & held };
    }

    /// Rebases a held-back record onto a new target, carrying from the given record or, if none,
    /// from the record's own command.
    public static HeldBack? CarryHeldBack(IElementCommand target, HeldBack? held, IElementCommand? record = null) =>
      held is null ? null : HeldBackOf(target, record ?? held.Record, held.Fields, held.Unread);

    /// <summary>
    /// Any held bit outside the kind's holdable mask throws, and the message names only those bits.
    /// A kind that HoldableBy does not know has the mask None, so any hold on it throws.
    /// </summary>
    private static IElementCommand Checked(IElementCommand target, HeldFields held)
      => (held & ~HoldableBy(target.Kind)) == HeldFields.None ? target
        : throw new ArgumentException(
            $"a {target.Kind} has no field {held & ~HoldableBy(target.Kind)} to hold back", nameof(held));

    /// Store the held fields' written values into the wall target.
    private static CreateWallCommand CarryWall(CreateWallCommand target, CreateWallCommand written, HeldFields held)
    {
      // The result is thrown away; this call is made only so that it can throw, because the wall
      // pair skips the default arm in Carry.
      _ = Checked(target, held);
      // Each held bit replaces its fields in turn; unheld fields keep the target's values.
      var t = target;
      // A level's name and elevation are always replaced together, so they never come from
      // different sides.
      if (held.HasFlag(HeldFields.BaseLevel)) t = t with { BaseLevelName = written.BaseLevelName, BaseElevationMeters = written.BaseElevationMeters };
      if (held.HasFlag(HeldFields.TopLevel)) t = t with { TopLevelName = written.TopLevelName, TopElevationMeters = written.TopElevationMeters };
      if (held.HasFlag(HeldFields.Height)) t = t with { HeightMeters = written.HeightMeters };
      if (held.HasFlag(HeldFields.TopOffset)) t = t with { TopOffsetMeters = written.TopOffsetMeters };
      if (held.HasFlag(HeldFields.BaseOffset)) t = t with { BaseOffsetMeters = written.BaseOffsetMeters };
      if (held.HasFlag(HeldFields.LocationLine)) t = t with { LocationLineRef = written.LocationLineRef };
      // Under one bit the ends, arc point and ellipse all move together, so a held line never
      // pairs written ends with the target's arc or ellipse.
      if (held.HasFlag(HeldFields.LocationCurve))
      {
        t = t with
        {
          StartXMeters = written.StartXMeters, StartYMeters = written.StartYMeters,
          EndXMeters = written.EndXMeters, EndYMeters = written.EndYMeters,
          PointOnArcMeters = written.PointOnArcMeters, EllipseMeters = written.EllipseMeters,
        };
      }
      if (held.HasFlag(HeldFields.StructuralUsage)) t = t with { StructuralUsage = written.StructuralUsage };
      if (held.HasFlag(HeldFields.FireRating)) t = t with { FireRatingHours = written.FireRatingHours };
      return t;
    }

    /// The floor carry: a Level hold moves the target onto the written level and elevation, and
    /// a FireRating hold takes the written rating.
    private static CreateFloorCommand CarryFloor(CreateFloorCommand target, CreateFloorCommand written, HeldFields held)
    {
      // The result is thrown away; this call is made only so that it can throw.
      _ = Checked(target, held);
      // A Level hold goes through OnLevel with the written name and elevation, not a plain with.
      var t = held.HasFlag(HeldFields.Level)
        ? target.OnLevel(written.LevelName, written.LevelElevationMeters) : target;
      if (held.HasFlag(HeldFields.FireRating)) t = t with { FireRatingHours = written.FireRatingHours };
      return t;
    }

    /// <summary>
    /// A covering carries level, host and fire rating on their own bits; every other field stays
    /// the target's.
    /// </summary>
    private static CreateWallHostedCoveringCommand CarryCovering(CreateWallHostedCoveringCommand target, CreateWallHostedCoveringCommand written, HeldFields held)
    {
      // The result is thrown away; this call is made only so that it can throw.
      _ = Checked(target, held);
      return target with
      {
        LevelName = Pick(held, HeldFields.Level, target.LevelName, written.LevelName),
        LevelElevationMeters = Pick(held, HeldFields.Level, target.LevelElevationMeters, written.LevelElevationMeters),
        HostId = Pick(held, HeldFields.Host, target.HostId, written.HostId),
        FireRatingHours = Pick(held, HeldFields.FireRating, target.FireRatingHours, written.FireRatingHours),
      };
    }

    /// The fields the target cannot write against the live element: Stamps where the target's
    /// evidence stamps carry a refusal or are unjudged against the live element, otherwise
    /// <see cref="HeldFields.None"/>.
    public static HeldFields UnwrittenBy(IElementCommand target, ElementLive live)
    {
      // A refusal on the target's own stamps reports Stamps at once, without looking at the live
      // element; the live check below runs only for unrefused targets.
      if (target is CreateFamilyCommand { EvidenceStamps.Refusal: not null }
          or CreateMepCurveCommand { SystemEvidence.Refusal: not null })
      {
        return HeldFields.Stamps;
      }
      // Here && binds tighter than ||, and ?: binds looser than both. So either kind's live check
      // decides Stamps, and a live element whose type does not match its command gives None.
      return target is CreateFamilyCommand family && live is FamilyLive familyLive
          && UnreadableEvidenceCarriers.Unjudged(family.EvidenceStamps, familyLive.EvidenceStamps)
        || target is CreateMepCurveCommand mep && live is MepCurveLive mepLive
          && UncarriedSystemEvidence.Unjudged(mep, mepLive)
        ? HeldFields.Stamps : HeldFields.None;
    }

    /// The command on record after a write: where the target's evidence stamps are unjudged
    /// against the live element, the last written command (or the target) with the target's
    /// stamps emptied, keeping that command's own refusal; otherwise the last written command.
    public static IElementCommand? OnRecordAfter(IElementCommand target, IElementCommand? lastWritten, ElementLive live)
    {
      // The stamps are emptied from the target's evidence, but the refusal comes from the command
      // being put on record. A last write of another type falls back to the target as that
      // command.
      if (target is CreateFamilyCommand nominated && nominated.EvidenceStamps is { } evidence
        && live is FamilyLive familyLive
        && UnreadableEvidenceCarriers.Unjudged(evidence, familyLive.EvidenceStamps))
      {
        var onRecord = lastWritten as CreateFamilyCommand ?? nominated;
        return onRecord with
        {
          EvidenceStamps = UnreadableEvidenceCarriers.Emptied(evidence)
            with { Refusal = onRecord.EvidenceStamps?.Refusal },
        };
      }
      // Only an MEP live element with OutsideItsSystem null is judged here. Any other live element
      // falls through and returns the last write unchanged.
      if (target is CreateMepCurveCommand recognisedMep && recognisedMep.SystemEvidence is { } mepEvidence
        && live is MepCurveLive { OutsideItsSystem: null } elide
        && UnreadableEvidenceCarriers.Unjudged(mepEvidence, elide.SystemEvidence))
      {
        var written = lastWritten as CreateMepCurveCommand ?? recognisedMep;
        return written with
        {
          SystemEvidence = UnreadableEvidenceCarriers.Emptied(mepEvidence)
            with { Refusal = written.SystemEvidence?.Refusal },
        };
      }
      // The last write unchanged, which may be null.
      return lastWritten;
    }

    /// The held-back record for a command just created: an MEP curve with unrefused system
    /// evidence holds its emptied Stamps, and a room holds its number; otherwise none.
    public static HeldBack? CreatedHeldBack(IElementCommand created, HeldFields held)
      => created switch
      {
        CreateMepCurveCommand { SystemEvidence.Refusal: null } carrier when held.HasFlag(HeldFields.Stamps)
          => new(HeldFields.Stamps, carrier with
              { SystemEvidence = UnreadableEvidenceCarriers.Emptied(carrier.SystemEvidence) }),
        CreateRoomCommand room when held.HasFlag(HeldFields.RoomNumber)
          => HeldBackOf(room, null, HeldFields.RoomNumber),
        _ => null,
      };

    /// Carry a <see cref="CreateRailingCommand"/>'s authored control carriers, picking held vs written
    /// per mask: TYPE holds HeightMeters, RailingKind, GripDiameterMeters, FamilyTypeKey and
    /// BalusterSpacingMeters; LOCATIONCURVE holds PathSegmentsMeters and PathElevationIsAbsolute.
    private static CreateRailingCommand CarryRailing(CreateRailingCommand target, CreateRailingCommand written, HeldFields held) => new(
      target.SourceName, [], target.BaseElevationMeters,
      Pick(held, HeldFields.Type, target.HeightMeters, written.HeightMeters),
      Pick(held, HeldFields.Type, target.RailingKind, written.RailingKind),
      Pick(held, HeldFields.Type, target.GripDiameterMeters, written.GripDiameterMeters),
      Pick(held, HeldFields.Type, target.FamilyTypeKey, written.FamilyTypeKey),
      target.BaseLevelName, target.BaseOffsetMeters,
      Pick(held, HeldFields.LocationCurve, target.PathElevationIsAbsolute, written.PathElevationIsAbsolute),
      Pick(held, HeldFields.Type, target.BalusterSpacingMeters, written.BalusterSpacingMeters))
    { PathSegmentsMeters = Pick(held, HeldFields.LocationCurve, target.PathSegmentsMeters, written.PathSegmentsMeters) };

    /// <summary>
    /// Flights and their identities may come from different sides; landings and rails are chosen on
    /// their own bits.
    /// </summary>
    private static CreateStairCommand CarryStair(CreateStairCommand target, CreateStairCommand written, HeldFields held) {
      // Flight identities are read by position, so where the two sides have different flight
      // counts, holding only one of flights/identities holds both.
      if (held.HasFlag(HeldFields.Flights) != held.HasFlag(HeldFields.FlightIdentities)
          && target.Flights.Count != written.Flights.Count)
      {
        held |= HeldFields.Flights | HeldFields.FlightIdentities;
      }

      // The shift that moves written flights, landings and rails from the written stair's base
      // onto the target's base. For example, a target base of 3.0 and a written base of 0.0 give a
      // lift of 3.0, so a written flight from 0.0 to 3.0 becomes one from 3.0 to 6.0. With no
      // hold, the lift is computed but never used.
      var lift = target.BaseLevelElevationMeters - written.BaseLevelElevationMeters;
      var flights = held.HasFlag(HeldFields.Flights) ? written.Flights.Select(flight => flight with
        {
          BaseLevelElevationMeters = flight.BaseLevelElevationMeters + lift,
          TopLevelElevationMeters = flight.TopLevelElevationMeters + lift,
        }).ToArray() : target.Flights;
      // Only Identity is read from this list, so using the written flights before the lift does
      // not matter.
      var identities = held.HasFlag(HeldFields.FlightIdentities) ? written.Flights : target.Flights;
      // Each flight takes the Identity at its own index from the identities side, so both lists
      // must have the same count. The rule at the top of this method makes sure they do: if only
      // one of Flights or FlightIdentities is held and the counts differ, both get held, so the
      // flights and their identities come from the same side.
      flights = flights.Select((flight, index) => flight with { Identity = identities[index].Identity }).ToArray();
      // Held landings keep their boundary and thickness. Their elevation is lifted, and their
      // level goes through LevelAt onto the target's base or top level.
      var landings = held.HasFlag(HeldFields.Landings) ? written.Landings.Select(landing =>
        new StairLandingData(
          landing.BoundaryMeters,
          landing.LevelElevationMeters + lift,
          landing.ThicknessMeters,
          LevelAt(landing.LevelName))).ToArray() : target.Landings;
      // Held rails are rebuilt with their base lifted and their level mapped. Only a path whose
      // elevations are absolute gets its points' Z lifted; a relative path is copied as it is,
      // because it already moves with the lifted base.
      var rails = held.HasFlag(HeldFields.Rails) ? written.HostedRails.Select(rail => new CreateRailingCommand(
        rail.SourceName, [], rail.BaseElevationMeters + lift,
        rail.HeightMeters, rail.RailingKind, rail.GripDiameterMeters, rail.FamilyTypeKey,
        LevelAt(rail.BaseLevelName), rail.BaseOffsetMeters, rail.PathElevationIsAbsolute,
        rail.BalusterSpacingMeters)
      {
        PathSegmentsMeters = rail.PathElevationIsAbsolute
          ? rail.PathSegmentsMeters.Select(segment => segment.Map(point => point with { Z = point.Z + lift })).ToArray()
          : rail.PathSegmentsMeters,
      }).ToArray() : target.HostedRails;

      // The written stair's base and top level names map onto the target's; other levels stay.
      LevelRef LevelAt(LevelRef level) =>
        !level.IsEmpty && level.Equals(written.BaseLevelName) ? target.BaseLevelName
        : !level.IsEmpty && level.Equals(written.TopLevelName) ? target.TopLevelName
        : level;

      // The target always keeps its own base and top elevations and level names; the held pieces
      // were lifted and mapped onto them above.
      return new(
        target.SourceName, target.BaseLevelElevationMeters, target.TopLevelElevationMeters,
        flights, landings, target.BaseLevelName, target.TopLevelName)
      {
        HostedRails = rails,
        // The rails-derived flag travels with Rails; the whole-stair values stay the target's.
        RailsDerived = Pick(held, HeldFields.Rails, target.RailsDerived, written.RailsDerived),
        WholeStairFlights = target.WholeStairFlights,
        WholeStairLandings = target.WholeStairLandings,
        WholeStairHostedRails = target.WholeStairHostedRails,
      };
    }
  }
