/*
 * Turns a type tag and its JSON payload into a typed wire entity record by looking the tag up in a
 * fixed table and handing the payload to WireJson.Read for the matching record type. The shared
 * base record gives every payload one static type that callers can hold, and Parse is the single
 * point where a tag chooses the concrete type. Tags that appear nowhere in the table come back as
 * null and are not rejected with an error, so callers must handle the null themselves.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitAddin.Core.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Common base for decoded entity payloads; records such as AlignedOpeningRun derive from it, so a
/// caller can store a Parse result without knowing its concrete type. Since this base declares no
/// members, a caller has to check or cast to the concrete record before reading any fields.
/// </summary>
public abstract record WireEntityData
{
    /// <summary>
    /// Tags are compared as exact, case-sensitive strings, and most of them come from nameof, so
    /// each tag must equal the C# class name; renaming a record quietly changes the tag it accepts.
    /// For example, "WallInstance" reads the payload as WallInstance, while "wallinstance" matches
    /// nothing and yields null. Tags that begin with an underscore map to records whose names lack
    /// it: "_Sightlines" reads Sightlines, but "Sightlines" on its own yields null. A null type
    /// matches no constant and falls through to the discard arm, which returns null. Any failure
    /// while reading the payload is left to WireJson.Read.
    /// </summary>
    public static WireEntityData? Parse(string type, JsonElement data) => type switch
    {
        nameof(AlignedOpeningRun) => WireJson.Read<AlignedOpeningRun>(data),
        nameof(BalconyInstance) => WireJson.Read<BalconyInstance>(data),
        nameof(BeamInstance) => WireJson.Read<BeamInstance>(data),
        nameof(Building) => WireJson.Read<Building>(data),
        nameof(BuildingRecord) => WireJson.Read<BuildingRecord>(data),
        nameof(CableTrayInstance) => WireJson.Read<CableTrayInstance>(data),
        nameof(Category) => WireJson.Read<Category>(data),
        nameof(CeilingInstance) => WireJson.Read<CeilingInstance>(data),
        nameof(CeilingType) => WireJson.Read<CeilingType>(data),
        nameof(CircularProfile) => WireJson.Read<CircularProfile>(data),
        nameof(CirculationSlabVoid) => WireJson.Read<CirculationSlabVoid>(data),
        nameof(ColumnInstance) => WireJson.Read<ColumnInstance>(data),
        nameof(ConduitInstance) => WireJson.Read<ConduitInstance>(data),
        nameof(Connector) => WireJson.Read<Connector>(data),
        nameof(ConnectorRef) => WireJson.Read<ConnectorRef>(data),
        nameof(CoreLayout) => WireJson.Read<CoreLayout>(data),
        nameof(CoveringInstance) => WireJson.Read<CoveringInstance>(data),
        nameof(CurtainCell) => WireJson.Read<CurtainCell>(data),
        nameof(CurtainGridLine) => WireJson.Read<CurtainGridLine>(data),
        nameof(CurtainGridOverrides) => WireJson.Read<CurtainGridOverrides>(data),
        nameof(CurtainMullion) => WireJson.Read<CurtainMullion>(data),
        nameof(CurtainMullionType) => WireJson.Read<CurtainMullionType>(data),
        nameof(CurtainPanel) => WireJson.Read<CurtainPanel>(data),
        nameof(CurtainPanelFacet) => WireJson.Read<CurtainPanelFacet>(data),
        nameof(CurtainPanelOverride) => WireJson.Read<CurtainPanelOverride>(data),
        nameof(CurtainPanelType) => WireJson.Read<CurtainPanelType>(data),
        nameof(CurtainWallInstance) => WireJson.Read<CurtainWallInstance>(data),
        nameof(CurtainWallType) => WireJson.Read<CurtainWallType>(data),
        nameof(DoorInstance) => WireJson.Read<DoorInstance>(data),
        nameof(DoorType) => WireJson.Read<DoorType>(data),
        nameof(DuctInstance) => WireJson.Read<DuctInstance>(data),
        nameof(ElementInstance) => WireJson.Read<ElementInstance>(data),
        nameof(ElevatorInstance) => WireJson.Read<ElevatorInstance>(data),
        nameof(ElevatorType) => WireJson.Read<ElevatorType>(data),
        nameof(FamilyBodyBounds) => WireJson.Read<FamilyBodyBounds>(data),
        nameof(FamilyInstance) => WireJson.Read<FamilyInstance>(data),
        nameof(FamilyPlanBounds) => WireJson.Read<FamilyPlanBounds>(data),
        nameof(FamilyType) => WireJson.Read<FamilyType>(data),
        nameof(FlexDuctInstance) => WireJson.Read<FlexDuctInstance>(data),
        nameof(FloorInstance) => WireJson.Read<FloorInstance>(data),
        nameof(FloorType) => WireJson.Read<FloorType>(data),
        nameof(FootingInstance) => WireJson.Read<FootingInstance>(data),
        nameof(Grid) => WireJson.Read<Grid>(data),
        nameof(GridAxis) => WireJson.Read<GridAxis>(data),
        nameof(GroupPlacement) => WireJson.Read<GroupPlacement>(data),
        nameof(IShapeProfile) => WireJson.Read<IShapeProfile>(data),
        nameof(LCornerMullion) => WireJson.Read<LCornerMullion>(data),
        nameof(LayeredHostType) => WireJson.Read<LayeredHostType>(data),
        nameof(Level) => WireJson.Read<Level>(data),
        nameof(Material) => WireJson.Read<Material>(data),
        nameof(MaterialLayer) => WireJson.Read<MaterialLayer>(data),
        nameof(MaterialLayerSet) => WireJson.Read<MaterialLayerSet>(data),
        nameof(MemberInstance) => WireJson.Read<MemberInstance>(data),
        nameof(MepConnection) => WireJson.Read<MepConnection>(data),
        nameof(MepCurveInstance) => WireJson.Read<MepCurveInstance>(data),
        nameof(MepFamilyData) => WireJson.Read<MepFamilyData>(data),
        nameof(MepSystem) => WireJson.Read<MepSystem>(data),
        nameof(ModelGroupInstance) => WireJson.Read<ModelGroupInstance>(data),
        nameof(ModelTextInstance) => WireJson.Read<ModelTextInstance>(data),
        nameof(NoMullion) => WireJson.Read<NoMullion>(data),
        nameof(OpeningElement) => WireJson.Read<OpeningElement>(data),
        nameof(Parameter) => WireJson.Read<Parameter>(data),
        nameof(ParametricSpace) => WireJson.Read<ParametricSpace>(data),
        nameof(PileInstance) => WireJson.Read<PileInstance>(data),
        nameof(PipeInstance) => WireJson.Read<PipeInstance>(data),
        nameof(PolygonProfile) => WireJson.Read<PolygonProfile>(data),
        nameof(Profile) => WireJson.Read<Profile>(data),
        nameof(QuadCornerMullion) => WireJson.Read<QuadCornerMullion>(data),
        nameof(RailingInstance) => WireJson.Read<RailingInstance>(data),
        nameof(Ramp) => WireJson.Read<Ramp>(data),
        nameof(RampFlight) => WireJson.Read<RampFlight>(data),
        nameof(RectangularProfile) => WireJson.Read<RectangularProfile>(data),
        nameof(RoofEdgeSlope) => WireJson.Read<RoofEdgeSlope>(data),
        nameof(RoofGlazingGridOverride) => WireJson.Read<RoofGlazingGridOverride>(data),
        nameof(RoofInstance) => WireJson.Read<RoofInstance>(data),
        nameof(RoofType) => WireJson.Read<RoofType>(data),
        nameof(RoomSeparator) => WireJson.Read<RoomSeparator>(data),
        nameof(RoomSpace) => WireJson.Read<RoomSpace>(data),
        nameof(ScissorStair) => WireJson.Read<ScissorStair>(data),
        nameof(SiteBoundary) => WireJson.Read<SiteBoundary>(data),
        nameof(SlopedGlazing) => WireJson.Read<SlopedGlazing>(data),
        nameof(SpaceSpec) => WireJson.Read<SpaceSpec>(data),
        nameof(SpiralStairFlight) => WireJson.Read<SpiralStairFlight>(data),
        nameof(StackedWallMember) => WireJson.Read<StackedWallMember>(data),
        nameof(Stair) => WireJson.Read<Stair>(data),
        nameof(StairFlight) => WireJson.Read<StairFlight>(data),
        nameof(StairLanding) => WireJson.Read<StairLanding>(data),
        nameof(StraightStairFlight) => WireJson.Read<StraightStairFlight>(data),
        nameof(StructuralSystem) => WireJson.Read<StructuralSystem>(data),
        nameof(SweptMepRun) => WireJson.Read<SweptMepRun>(data),
        nameof(ToposolidInstance) => WireJson.Read<ToposolidInstance>(data),
        nameof(ToposolidType) => WireJson.Read<ToposolidType>(data),
        nameof(TrapezoidCornerMullion) => WireJson.Read<TrapezoidCornerMullion>(data),
        nameof(VCornerMullion) => WireJson.Read<VCornerMullion>(data),
        nameof(VerticalStackRelation) => WireJson.Read<VerticalStackRelation>(data),
        nameof(WallAssemblySource) => WireJson.Read<WallAssemblySource>(data),
        nameof(WallCladdingPatch) => WireJson.Read<WallCladdingPatch>(data),
        nameof(WallEndJoin) => WireJson.Read<WallEndJoin>(data),
        nameof(WallInstance) => WireJson.Read<WallInstance>(data),
        nameof(WallPairProportion) => WireJson.Read<WallPairProportion>(data),
        nameof(WallType) => WireJson.Read<WallType>(data),
        nameof(WinderStairFlight) => WireJson.Read<WinderStairFlight>(data),
        nameof(WindowInstance) => WireJson.Read<WindowInstance>(data),
        nameof(WindowType) => WireJson.Read<WindowType>(data),
        nameof(WindowWell) => WireJson.Read<WindowWell>(data),
        "_NotableAspectRatios" => WireJson.Read<NotableAspectRatios>(data),
        "_OpeningRunAxis" => WireJson.Read<OpeningRunAxis>(data),
        "_Sightlines" => WireJson.Read<Sightlines>(data),
        "_SpaceShapeParams" => WireJson.Read<SpaceShapeParams>(data),
        "_SpaceSpecParams" => WireJson.Read<SpaceSpecParams>(data),
        "_StackGroup" => WireJson.Read<StackGroup>(data),
        "_WallPairRatio" => WireJson.Read<WallPairRatio>(data),
        _ => null,
    };
}
