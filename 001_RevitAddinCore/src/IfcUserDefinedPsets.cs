using System.Globalization;
using System.Text;

namespace RevitAddin.Core;

/// <summary>
/// The registry of every custom IFC property set the add-in asks Autodesk's IFC
/// exporter to write, turning a Revit parameter into standard, queryable IFC
/// properties. The user-defined property set file is rendered from it, and
/// <see cref="RequiredParameters"/> lists every parameter it names.
/// </summary>
public static class IfcUserDefinedPsets
{
    /// <summary>The property set that names the display group owning an instance occurrence.</summary>
    public const string GroupPsetName = "FennoRa_Group";

    /// <summary>The property set every owned element carries.</summary>
    public const string ElementPsetName = "FennoRa_Element";

    /// <summary>The parameter carrying the site's role.</summary>
    public const string SiteRoleParameter = "FennoRa_SiteRole";

    /// <summary>
    /// The parameter carrying a room's occupancy, exported as
    /// <c>Pset_SpaceOccupancyRequirements.OccupancyType</c>.
    /// </summary>
    public const string RoomOccupancyParameter = "FennoRa_RoomOccupancy";

    /// <summary>
    /// The parameter carrying a room's dwelling-unit accessibility, exported in
    /// <c>FennoRa_Space</c>.
    /// </summary>
    public const string DwellingUnitAccessibilityParameter = "FennoRa_DwellingUnitAccessibility";

    /// <summary>The IFC property name shared by every base offset.</summary>
    public const string BaseOffsetProperty = "FennoRaBaseOffset";

    /// <summary>The IFC property name shared by every top offset.</summary>
    public const string TopOffsetProperty = "FennoRaTopOffset";

    /// <summary>Whether a property set is attached to occurrences or to types.</summary>
    public enum Scope
    {
        /// <summary>An occurrence carries the set; the exporter tags the instance entity.</summary>
        Instance,
        /// <summary>A type carries the set; the exporter tags the type entity ("*Type" form).</summary>
        Type,
    }

    public readonly record struct PropertyDefinition(string IfcName, string DataType, string RevitParameter);

    public readonly record struct PsetDefinition(
        string Name,
        Scope ScopeKind,
        IReadOnlyList<string> IfcEntities,
        IReadOnlyList<PropertyDefinition> Properties,
        bool BindsToEveryOwnedCategory = false,
        bool BindsToEveryModelCategory = false,
        IReadOnlyList<string>? BindingIfcEntities = null,
        PsetBindingCategory? BindsOnlyTo = null);

    /// <summary>
    /// Hand-written definitions, in the order they precede the generated
    /// evidence sets in <see cref="Definitions"/>.
    /// </summary>
    private static readonly PsetDefinition[] HandWrittenRegistry =
    [
        new PsetDefinition(
            "FennoRa_FamilyPlacement",
            Scope.Instance,
            ["IfcElement"],
            [
                new PropertyDefinition(
                    "FennoRaFamilyMirrored",
                    "Boolean",
                    "FennoRa_FamilyMirrored"),
                new PropertyDefinition(
                    "FennoRaFamilyPlanRotation",
                    "Real",
                    "FennoRa_FamilyPlanRotation"),
                new PropertyDefinition(
                    "host_id",
                    "Text",
                    "FennoRa_FamilyHostId"),
            ]),
        new PsetDefinition(
            "FennoRa_Site",
            Scope.Instance,
            ["IfcGeographicElement"],
            [
                new PropertyDefinition("SiteRole", "Text", SiteRoleParameter),
            ]),
        new PsetDefinition(
            "FennoRa_ImportPlaceholder",
            Scope.Instance,
            ["IfcElement"],
            [
                new PropertyDefinition("IsPlaceholder", "Boolean", "FennoRa_ImportPlaceholder_IsPlaceholder"),
                new PropertyDefinition("Geometry", "Text", "FennoRa_ImportPlaceholder_Geometry"),
                new PropertyDefinition("ObservationId", "Text", "FennoRa_ImportPlaceholder_ObservationId"),
                new PropertyDefinition("MappingStatus", "Text", "FennoRa_ImportPlaceholder_MappingStatus"),
                new PropertyDefinition("ClassificationStatus", "Text", "FennoRa_ImportPlaceholder_ClassificationStatus"),
                new PropertyDefinition("Assumptions", "Text", "FennoRa_ImportPlaceholder_Assumptions"),
                new PropertyDefinition("Payload", "Text", "FennoRa_ImportPlaceholder_Payload"),
            ],
            BindingIfcEntities: ["IfcBuildingElementProxy"]),
        new PsetDefinition(
            "FennoRa_Balcony",
            Scope.Instance,
            ["IfcElementAssembly"],
            [
                new PropertyDefinition("AbuttingWallId", "Text", "FennoRa_Balcony_AbuttingWallId"),
                new PropertyDefinition("AccessDoorId", "Text", "FennoRa_Balcony_AccessDoorId"),
                new PropertyDefinition("Depth", "Length", "FennoRa_Balcony_Depth"),
                new PropertyDefinition("Parametric", "Boolean", "FennoRa_Balcony_Parametric"),
                new PropertyDefinition("RailHeight", "Length", "FennoRa_Balcony_RailHeight"),
                new PropertyDefinition("Width", "Length", "FennoRa_Balcony_Width"),
            ]),
        new PsetDefinition(
            "Pset_BuildingCommon",
            Scope.Instance,
            ["IfcBuilding"],
            [
                new PropertyDefinition("OccupancyType", "Text", "FennoRa_OccupancyType"),
                new PropertyDefinition("FireProtectionClass", "Text", "FennoRa_ConstructionType"),
                new PropertyDefinition("SprinklerProtection", "Boolean", "FennoRa_Sprinklered"),
            ]),
        new PsetDefinition(
            "FennoRa_Building",
            Scope.Instance,
            ["IfcBuilding"],
            [
                new PropertyDefinition("BuildingType", "Text", "FennoRa_BuildingType"),
                new PropertyDefinition("City", "Text", "FennoRa_City"),
                new PropertyDefinition("Country", "Text", "FennoRa_Country"),
                new PropertyDefinition("PostalCode", "Text", "FennoRa_PostalCode"),
                new PropertyDefinition("ProjectStatus", "Text", "FennoRa_ProjectStatus"),
                new PropertyDefinition("Region", "Text", "FennoRa_Region"),
            ]),
        new PsetDefinition(
            "FennoRa_Project",
            Scope.Instance,
            ["IfcProject"],
            [
                new PropertyDefinition("ComplianceProfile", "Text", "FennoRa_ComplianceProfile"),
                new PropertyDefinition("Lod", "Integer", "FennoRa_Lod"),
                new PropertyDefinition("SiteSurveyFrameAxes", "Text", "FennoRa_SiteSurveyFrameAxes"),
            ]),
        new PsetDefinition(
            "Pset_DoorCommon",
            Scope.Instance,
            ["IfcDoor"],
            [
                new PropertyDefinition(
                    "FireExit",
                    "Boolean",
                    "FennoRa_FireExit"),
            ]),
        new PsetDefinition(
            "FennoRa_Properties",
            Scope.Instance,
            ["IfcStairFlight", "IfcCovering", "IfcWall"],
            [
                new PropertyDefinition("host_id", "Text", "FennoRa_Covering_HostId"),
                new PropertyDefinition(
                    "riser_count",
                    "Integer",
                    "FennoRa_StairRiserCount"),
                new PropertyDefinition(
                    "within_dwelling_unit",
                    "Boolean",
                    "FennoRa_WithinDwellingUnit"),
            ]),
        new PsetDefinition(
            "FennoRa_CoveringPatch",
            Scope.Instance,
            ["IfcCovering", "IfcWall"],
            [
                new PropertyDefinition("Version", "Integer", "FennoRa_CoveringPatch_Version"),
                new PropertyDefinition("JoinedToHost", "Integer", "FennoRa_CoveringPatch_JoinedToHost"),
                new PropertyDefinition("Patch", "Text", "FennoRa_CoveringPatch_Json"),
                new PropertyDefinition("StartDistance", "Real", "FennoRa_CoveringPatch_StartDistance"),
                new PropertyDefinition("EndDistance", "Real", "FennoRa_CoveringPatch_EndDistance"),
                new PropertyDefinition("BottomOffset", "Real", "FennoRa_CoveringPatch_BottomOffset"),
                new PropertyDefinition(TopOffsetProperty, "Real", "FennoRa_CoveringPatch_TopOffset"),
                new PropertyDefinition("Face", "Text", "FennoRa_CoveringPatch_Face"),
                new PropertyDefinition("HostUniqueId", "Text", "FennoRa_CoveringPatch_HostUniqueId"),
            ]),
        new PsetDefinition(
            "FennoRa_WallAssembly",
            Scope.Instance,
            ["IfcWall", "IfcCovering"],
            [
                new PropertyDefinition("Version", "Integer", "FennoRa_WallAssembly_Version"),
                new PropertyDefinition("SemanticEntity", "Text", "FennoRa_WallAssembly_SemanticEntity"),
                new PropertyDefinition("Source", "Text", "FennoRa_WallAssembly_Source"),
            ]),
        new PsetDefinition(
            "FennoRa_CoveringFamily",
            Scope.Instance,
            ["IfcCovering"],
            [
                new PropertyDefinition("Class", "Text", "FennoRa_CoveringFamily_Class"),
                new PropertyDefinition("Data", "Text", "FennoRa_CoveringFamily_Data"),
            ]),
        new PsetDefinition(
            "FennoRa_Egress",
            Scope.Instance,
            ["IfcSpace", "IfcDoor"],
            [
                new PropertyDefinition("RoutedTravelDistance", "Length", "FennoRa_RoutedTravelDistance"),
                new PropertyDefinition("GeometryFingerprint", "Text", "FennoRa_GeometryFingerprint"),
                new PropertyDefinition("EvacuationExitType", "Text", "FennoRa_EvacuationExitType"),
            ]),
        new PsetDefinition(
            "FennoRa_Floor",
            Scope.Instance,
            ["IfcSlab"],
            [
                new PropertyDefinition("StructuralRole", "Text", "FennoRa_FloorStructuralRole"),
            ]),
        new PsetDefinition(
            GroupPsetName,
            Scope.Instance,
            IfcPsetEntities.Owned,
            [
                new PropertyDefinition("InstanceName", "Text", "FennoRa_GroupInstance"),
            ],
            BindsToEveryOwnedCategory: true),
        new PsetDefinition(
            ElementPsetName,
            Scope.Instance,
            IfcPsetEntities.Element,
            [
                new PropertyDefinition("SourceName", "Text", "FennoRa_Element_SourceName"),
                new PropertyDefinition("Uid", "Text", "FennoRa_Element_Uid"),
                new PropertyDefinition("RailsDerived", "Boolean", "FennoRa_Element_RailsDerived"),
                new PropertyDefinition("FloorOpenSpans", "Text", "FennoRa_Element_FloorOpenSpans"),
                new PropertyDefinition("WallFlushSides", "Text", "FennoRa_Element_WallFlushSides"),
            ],
            BindsToEveryOwnedCategory: true,
            BindsToEveryModelCategory: true),
        new PsetDefinition(
            "FennoRa_Occupancy",
            Scope.Instance,
            ["IfcSpace"],
            [
                new PropertyDefinition("OccupantLoadFactor", "Real", "FennoRa_OccupantLoadFactor"),
            ]),
        new PsetDefinition(
            "FennoRa_RampFlight",
            Scope.Instance,
            ["IfcRampFlight"],
            [
                new PropertyDefinition("CrossSlope", "Real", "FennoRa_RampCrossSlope"),
                new PropertyDefinition("RunLength", "Length", "FennoRa_RampRunLength"),
                new PropertyDefinition("Slope", "Real", "FennoRa_RampSlope"),
                new PropertyDefinition("Thickness", "Length", "FennoRa_RampThickness"),
                new PropertyDefinition("Width", "Length", "FennoRa_RampWidth"),
            ]),
        new PsetDefinition(
            "FennoRa_SpiralFlight",
            Scope.Instance,
            ["IfcStairFlight"],
            [
                new PropertyDefinition("FlightKind", "Text", "FennoRa_SpiralFlightKind"),
                new PropertyDefinition("InnerRadius", "Real", "FennoRa_SpiralInnerRadius"),
                new PropertyDefinition("StartAngle", "Real", "FennoRa_SpiralStartAngle"),
                new PropertyDefinition("SweepAngle", "Real", "FennoRa_SpiralSweepAngle"),
                new PropertyDefinition("TreadDepth", "Real", "FennoRa_SpiralTreadDepth"),
                new PropertyDefinition("Width", "Real", "FennoRa_SpiralWidth"),
            ]),
        new PsetDefinition(
            "FennoRa_WinderFlight",
            Scope.Instance,
            ["IfcStairFlight"],
            [
                new PropertyDefinition("FlightKind", "Text", "FennoRa_WinderFlightKind"),
                new PropertyDefinition("InnerRadius", "Real", "FennoRa_WinderInnerRadius"),
                new PropertyDefinition("StartAngle", "Real", "FennoRa_WinderStartAngle"),
                new PropertyDefinition("TurnAngle", "Real", "FennoRa_WinderTurnAngle"),
                new PropertyDefinition("WalkLineOffset", "Real", "FennoRa_WinderWalkLineOffset"),
                new PropertyDefinition("Width", "Real", "FennoRa_WinderWidth"),
            ]),
        new PsetDefinition(
            "FennoRa_Wall",
            Scope.Instance,
            ["IfcWall", "IfcWallStandardCase"],
            [
                new PropertyDefinition(BaseOffsetProperty, "Real", "FennoRa_WallBaseOffset"),
                new PropertyDefinition("ElevationProfile", "Text", "FennoRa_WallElevationProfile"),
                new PropertyDefinition("ElevationProfileStatus", "Text", "FennoRa_WallElevationProfileStatus"),
                new PropertyDefinition("Kind", "Text", "FennoRa_WallKind"),
                new PropertyDefinition("LocationLine", "Text", "FennoRa_WallLocationLine"),
                new PropertyDefinition("RunLength", "Real", "FennoRa_WallRunLength"),
                new PropertyDefinition("StructuralUsage", "Text", "FennoRa_WallStructuralUsage"),
                new PropertyDefinition(TopOffsetProperty, "Real", "FennoRa_WallTopOffset"),
            ]),
        new PsetDefinition(
            "FennoRa_Railing",
            Scope.Instance,
            ["IfcRailing"],
            [
                new PropertyDefinition("MaxOpening", "Length", "FennoRa_RailingMaxOpening"),
            ]),
        new PsetDefinition(
            "FennoRa_Column",
            Scope.Instance,
            ["IfcColumn"],
            [
                new PropertyDefinition(BaseOffsetProperty, "Real", "FennoRa_ColumnBaseOffset"),
                new PropertyDefinition(TopOffsetProperty, "Real", "FennoRa_ColumnTopOffset"),
            ]),
        new PsetDefinition(
            "FennoRa_Door",
            Scope.Instance,
            ["IfcDoor"],
            [
                new PropertyDefinition("FacingFlipped", "Boolean", "FennoRa_DoorFacingFlipped"),
                new PropertyDefinition("HandFlipped", "Boolean", "FennoRa_DoorHandFlipped"),
                new PropertyDefinition("Operation", "Text", "FennoRa_DoorOperation"),
                new PropertyDefinition("PanelCount", "Integer", "FennoRa_DoorPanelCount"),
            ]),
        new PsetDefinition(
            "FennoRa_Space",
            Scope.Instance,
            ["IfcSpace"],
            [
                new PropertyDefinition("BaseFinish", "Text", "FennoRa_BaseFinish"),
                new PropertyDefinition("Department", "Text", "FennoRa_Department"),
                new PropertyDefinition("DwellingUnitAccessibility", "Text", DwellingUnitAccessibilityParameter),
            ]),
        new PsetDefinition(
            "Pset_SpaceOccupancyRequirements",
            Scope.Instance,
            ["IfcSpace"],
            [
                new PropertyDefinition("OccupancyType", "Label", RoomOccupancyParameter),
            ]),
        new PsetDefinition(
            "Pset_SpaceCommon",
            Scope.Instance,
            ["IfcSpace"],
            [
                new PropertyDefinition("CeilingCovering", "Text", "FennoRa_CeilingCovering"),
                new PropertyDefinition("FloorCovering", "Text", "FennoRa_FloorCovering"),
                new PropertyDefinition("WallCovering", "Text", "FennoRa_WallCovering"),
            ]),
        new PsetDefinition(
            "FennoRa_Window",
            Scope.Instance,
            ["IfcWindow"],
            [
                new PropertyDefinition("PanelOperation1", "Text", "FennoRa_WindowPanelOperation1"),
                new PropertyDefinition("PanelOperation2", "Text", "FennoRa_WindowPanelOperation2"),
                new PropertyDefinition("PanelOperation3", "Text", "FennoRa_WindowPanelOperation3"),
                new PropertyDefinition("Partitioning", "Text", "FennoRa_WindowPartitioning"),
                new PropertyDefinition("Hand", "Boolean", "FennoRa_WindowHand"),
                new PropertyDefinition("FallProtection", "Text", "FennoRa_WindowFallProtection"),
            ]),
        new PsetDefinition(
            "FennoRa_WindowWell",
            Scope.Instance,
            ["IfcBuildingElementProxy"],
            [
                new PropertyDefinition("depth_below_sill", "Length", "FennoRa_WellDepthBelowSill"),
                new PropertyDefinition("floor_thickness", "Length", "FennoRa_WellFloorThickness"),
                new PropertyDefinition("has_grate", "Boolean", "FennoRa_WellHasGrate"),
                new PropertyDefinition("host_window_id", "Text", "FennoRa_WellHostWindowId"),
                new PropertyDefinition("projection", "Length", "FennoRa_WellProjection"),
                new PropertyDefinition("wall_thickness", "Length", "FennoRa_WellWallThickness"),
                new PropertyDefinition("width", "Length", "FennoRa_WellWidth"),
            ]),
    ];

    private static readonly PsetDefinition[] Registry =
        WithFireRating([.. HandWrittenRegistry, .. EvidencePsets.Definitions]);

    /// <summary>
    /// Every resolved pset definition, in render order: the hand-written sets,
    /// then the generated evidence sets, with the fire-rating property merged in.
    /// </summary>
    public static IReadOnlyList<PsetDefinition> Definitions => Registry;

    /// <summary>
    /// Adds the FireRating property to every set a fire-rating carrier names,
    /// extending its entities, and creates the set when it isn't registered yet.
    /// </summary>
    private static PsetDefinition[] WithFireRating(PsetDefinition[] handWritten)
    {
        var fireRating = new PropertyDefinition("FireRating", "Label", "FennoRa_FireRating");
        var carriers = new List<PsetDefinition>(handWritten);
        foreach (var pset in FireRatingCarrier.StandardPsets
                     .GroupBy(p => p.Pset, StringComparer.Ordinal))
        {
            var ifcEntities = pset.Select(p => p.Ifc).ToArray();
            var existing = carriers.FindIndex(d =>
                string.Equals(d.Name, pset.Key, StringComparison.Ordinal));
            if (existing < 0)
            {
                carriers.Add(new PsetDefinition(pset.Key, Scope.Instance, ifcEntities,
                    [fireRating]));
                continue;
            }
            var current = carriers[existing];
            carriers[existing] = current with
            {
                IfcEntities = current.IfcEntities
                    .Union(ifcEntities, StringComparer.Ordinal).ToArray(),
                Properties = [.. current.Properties, fireRating],
            };
        }
        return [.. carriers];
    }

    /// <summary>
    /// Every Revit parameter the registry names, paired with its declared data
    /// type, without duplicates and sorted ordinally by parameter name.
    /// </summary>
    public static IReadOnlyList<(string RevitParameter, string DataType)> RequiredParameters() =>
        Registry
            .SelectMany(p => p.Properties)
            .Select(prop => (prop.RevitParameter, prop.DataType))
            .Distinct()
            .OrderBy(t => t.RevitParameter, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The name a set is exported under: a standard <c>Pset_*</c> name gets the
    /// <c>FennoRa_Projection_</c> prefix, every other name is kept.
    /// </summary>
    public static string ExportName(string name) =>
        name.StartsWith("Pset_", StringComparison.Ordinal)
            ? "FennoRa_Projection_" + name
            : name;

    /// <summary>
    /// The user-defined property set file rendered from <see cref="Definitions"/>:
    /// one <c>PropertySet:</c> line per set followed by a tab-indented line per
    /// property. Sets sort ordinally by <see cref="ExportName"/>; within a set,
    /// properties sort ordinally by <see cref="PropertyDefinition.IfcName"/>.
    /// </summary>
    public static string RenderDefinitionFile() => RenderDefinitionFile(Registry);

    /// <summary>
    /// Same as <see cref="RenderDefinitionFile()"/>, but for an arbitrary definition set.
    /// </summary>
    public static string RenderDefinitionFile(IReadOnlyList<PsetDefinition> definitions)
    {
        var sb = new StringBuilder();
        sb.Append("# FennoRa - user-defined IFC property sets (generated by IfcUserDefinedPsets; do not edit).\n");
        sb.Append("# Format: PropertySet:<tab><name><tab><I|T><tab><IfcEntity,...> then one tabbed line per\n");
        sb.Append("# property: <tab><IfcPropertyName><tab><DataType><tab><RevitParameterName>.\n");

        foreach (var pset in definitions.OrderBy(p => ExportName(p.Name), StringComparer.Ordinal))
        {
            var scope = pset.ScopeKind == Scope.Type ? "T" : "I";
            var ifcEntities = string.Join(",", pset.IfcEntities);
            sb.Append(CultureInfo.InvariantCulture, $"PropertySet:\t{ExportName(pset.Name)}\t{scope}\t{ifcEntities}\n");
            foreach (var property in pset.Properties.OrderBy(p => p.IfcName, StringComparer.Ordinal))
            {
                sb.Append(CultureInfo.InvariantCulture, $"\t{property.IfcName}\t{property.DataType}\t{property.RevitParameter}\n");
            }
        }

        return sb.ToString();
    }
}
