namespace RevitAddin.Core;

/// <summary>
/// One concrete entity type's fate in the forward <c>create</c> op. Every type
/// the reverse pipeline can emit is either owned (forward creation preserves
/// it) or listed as intentionally unowned with the reason, so a newly added
/// entity has to choose one.
/// </summary>
public static class EntityTypeOwnership
{
    /// <summary>
    /// Names match by ordinal comparison and must be spelled exactly as emitted. A name belongs in
    /// exactly one of the two collections, so remove it from IntentionallyUnowned when adding it
    /// here. Types listed here are the ones forward creation preserves.
    /// </summary>
    public static IReadOnlySet<string> ForwardCreated { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "BeamInstance",
            "CableTrayInstance",
            "CeilingInstance",
            "ColumnInstance",
            "ConduitInstance",
            "CoveringInstance",
            "CurtainWallInstance",
            "DoorInstance",
            "DuctInstance",
            "ElevatorInstance",
            "FamilyInstance",
            "FloorInstance",
            "FootingInstance",
            "Grid",
            "MemberInstance",
            "ModelTextInstance",
            "OpeningElement",
            "PileInstance",
            "PipeInstance",
            "RailingInstance",
            "Ramp",
            "RoofInstance",
            "RoomSeparator",
            "RoomSpace",
            "Stair",
            "ToposolidInstance",
            "WallInstance",
            "WindowInstance",
            "WindowWell",
        };

    /// <summary>
    /// Each key maps to the reason it has no create arm of its own. Keys also use ordinal
    /// comparison, which is why snake_case helper names appear here. The index initializer
    /// overwrites a repeated key, so a duplicate entry silently replaces the earlier reason instead
    /// of failing. Some entries, such as Level, MepSystem and MepConnection, are owned through
    /// another path rather than unowned. Their reasons state the path, and that text has to stay
    /// accurate when that path changes.
    /// </summary>
    public static IReadOnlyDictionary<string, string> IntentionallyUnowned { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["BuildingKind"] = "enum (Literal archetype hint), not an entity",
            ["CurtainGridJustification"] = "enum",
            ["CurtainGridLayout"] = "enum",
            ["DoorExitRole"] = "enum",
            ["DoorPanelOperation"] = "enum",
            ["LevelKind"] = "enum",
            ["MaterialLayerFunction"] = "enum",
            ["WallAssemblyRepresentation"] = "source construction representation enum",
            ["WallAssemblySource"] = "source construction evidence carried by its wall or covering",
            ["WallFunction"] = "enum",
            ["WallJoinType"] = "enum",
            ["WallKind"] = "enum",
            ["WallLocationLine"] = "enum",
            ["WallStructuralUsage"] = "enum",

            ["WindowPanelOperation"] = "enum (how ONE window panel moves)",
            ["WindowPartitioning"] = "enum (how a window frame divides)",

            ["ConnectorShape"] = "enum (Revit ConnectorProfileType)",
            ["FlowDirection"] = "enum (Revit FlowDirectionType)",
            ["MepDomain"] = "enum (Revit Domain)",
            ["MepPartType"] = "enum (Revit PartType)",
            ["MepSystemClassification"] = "enum (Revit MEPSystemClassification)",

            ["Category"] = "type-definition value object (a family's category), not an element",
            ["CeilingType"] = "type definition consumed via CeilingInstance.family_type",
            ["CurtainWallType"] = "type definition consumed via CurtainWallInstance.family_type",
            ["DoorType"] = "type definition consumed via DoorInstance.family_type",
            ["ElementInstance"] = "abstract base of every placeable instance; never instantiated as a .Type",
            ["FamilyType"] = "type definition consumed via *Instance.family_type",
            ["FloorType"] = "type definition consumed via FloorInstance.family_type",
            ["LayeredHostType"] = "abstract type-definition base (WallType/FloorType/CeilingType/RoofType)",
            ["Parameter"] = "type-definition value object (a family parameter), not an element",
            ["RoofType"] = "type definition consumed via RoofInstance.family_type",
            ["WallType"] = "type definition consumed via WallInstance.family_type",
            ["WindowType"] = "type definition consumed via WindowInstance.family_type",

            ["aisc_w_shape"] = "helper function, not an entity",
            ["cell_spans"] = "helper function, not an entity",
            ["grid_axis_is_u"] = "helper function, not an entity",
            ["grid_line_positions"] = "helper function, not an entity",
            ["guardrails_for_slab"] = "helper function, not an entity",
            ["infer_level_kind"] = "helper function, not an entity",
            ["standard_profile"] = "helper function, not an entity",

            ["Building"] = "site/container value object; its walls/floors/etc. are the owned elements",
            ["CoreLayout"] = "layout container value object; its stairs/elevators are the owned elements",
            ["CircularProfile"] = "section profile consumed by a Column/Beam/Member; not an element",
            ["IShapeProfile"] = "section profile consumed by a Column/Beam/Member; not an element",
            ["PolygonProfile"] = "section profile consumed by a Column/Beam/Member; not an element",
            ["Profile"] = "abstract section-profile base; consumed by a structural member",
            ["ParametricSpace"] = "parametric room container; forward-applied rooms come from RoomSpace",
            ["RectangularProfile"] = "section profile consumed by a Column/Beam/Member; not an element",
            ["SiteBoundary"] = "site outline value object, not a Revit element",
            ["SpaceSpec"] = "space-program requirement value object (a brief line), not an element",
            ["StructuralSystem"] = "grouping container; its columns/beams/members are the owned elements",

            // Owned THROUGH an enclosing entity rather than by an own arm:
            ["GridAxis"] = "one axis inside a Grid; the Grid entity fans out into per-axis grids (ExpandEntity)",

            ["CurtainCell"] = "one cell of a CurtainWallInstance's grid; derived from the curtain type, not a standalone element",
            ["CurtainGridLine"] = "one grid line of a CurtainWallInstance; derived from the curtain type, not a standalone element",
            ["CurtainMullion"] = "one mullion of a CurtainWallInstance; created with the host curtain wall, not standalone",
            ["CurtainPanel"] = "one panel of a CurtainWallInstance; created with the host curtain wall, not standalone",
            ["Material"] = "material definition consumed by a layered host type; not an element",
            ["MaterialLayer"] = "one layer of a MaterialLayerSet; consumed by a host type",
            ["MaterialLayerSet"] = "layer set consumed by a layered host type; not an element",
            ["RoofEdgeSlope"] = "per-edge slope datum inside a RoofInstance; consumed by TryParseRoof",
            ["SlopedGlazing"] = "roof curtain-grid and framing intent, consumed by TryParseRoof",
            ["RoofGlazingGridOverride"] = "measured stations on one roof curtain-grid face",
            ["StackedWallMember"] = "one member of a stacked WallInstance; consumed by TryParseWall",
            ["WallEndJoin"] = "wall end-join intent inside a WallInstance; consumed by TryParseWall",
            ["Connector"] = "one MEP connector inside a run or a family's mep data; not an element",
            ["ConnectorRef"] = "one end of an MepConnection (element id + connector index); not an element",
            ["MepFamilyData"] = "a FamilyInstance's MEP connectors and part type; consumed with the family",
            ["BalconyInstance"] = "container; its slab (FloorInstance) + rails (RailingInstance) are the owned elements",
            ["RampFlight"] = "one flight of a Ramp; TryParseRamp reads all flights into one CreateRampCommand",
            ["ScissorStair"] = "container of two nested Stair entities; each Stair is the owned element",
            ["StairFlight"] = "abstract flight base; a Stair's flights are read into one CreateStairCommand",
            ["StairLanding"] = "a Stair/Ramp landing; read into the parent's command (ParseStairLandings)",

            // TryParseStair reads every flight kind into ONE CreateStairCommand, materialized from
            // the Stair's own sketch line, so the Stair arm owns all of them:
            ["StraightStairFlight"] = "one flight of a Stair; read into one CreateStairCommand",
            ["SpiralStairFlight"] = "one flight of a Stair; read into one CreateStairCommand",
            ["WinderStairFlight"] = "one flight of a Stair; read into one CreateStairCommand",

            // Owned, but not by its own arm in the generic create loop. Levels are not
            // placed inline where an entity references them: the LevelsToProvision pass
            // builds the storeys first and positions each one exactly once at its
            // elevation, so every inline create that needs a host finds it by level id
            // instead of minting one.
            ["Level"] = "owned, but provisioned via LevelsToProvision/LevelReconcile - asserted through that seam",

            // The abstract run bases: no type expansion ever instantiates them.
            ["MepCurveInstance"] = "abstract base of the four MEP runs; never a .Type of its own",
            ["SweptMepRun"] = "abstract base of a straight run and a flex duct; never a .Type of its own",

            // A flex DUCT is observable in a model and readable (TryParseFlexDuct), but there is
            // no FlexDuct.Create arm, so a model that contains one is inspected, never rebuilt
            // from it.
            ["FlexDuctInstance"] = "read, not created yet: no FlexDuct.Create arm; a flex in the project is observed, never rebuilt",
            ["MepSystem"] = "owned; each run's command carries its system's type and name (MepRunNetwork), and Revit makes the MEPSystem",
            // The reader keeps a run's connections in the command's kind-specific `connectTo`
            // field, which the arm places directly, rather than minting the graph entity.
            ["MepConnection"] = "owned when it touches a run: the run's command places its ConnectTo or fitting (MepRunNetwork); family-to-family ConnectTo is pending",
        };
}
