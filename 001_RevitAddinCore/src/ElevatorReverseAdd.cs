namespace RevitAddin.Core;

/// <summary>
/// A Revit-modeled elevator that exists in no design, carried as <c>ElevatorInstance</c> (<c>design-modeling.md</c>,
/// <c>ifc-ownership.md</c> - Document ownership).
/// </summary>
public sealed record PlacedElevator(
    string Name, long ElementId, string? IfcGlobalId,
    string Family, string TypeName, string Category,
    string BaseLevel, double BaseLevelElevationMeters, PointXYZ Point);

/// <summary>
/// An elevator's top level as the design speaks it (<c>design-modeling.md</c> - Elevator), with whether the
/// model had to assume it. <c>Assumed</c> is set when the design has no elevator of the same family to copy
/// the top level from, so the next storey above the base was taken instead.
/// </summary>
public readonly record struct ElevatorTopLevel(string Name, bool Assumed);

/// <summary>
/// Translates a Revit-modeled elevator (a transportation cab, <c>IfcTransportElement</c>) into the
/// <c>ElevatorInstance</c> the editor consumes - the same vocabulary revit-mcp reads
/// (<c>Domain/Vocabulary/Architecture.cs</c>). <b>Authored for the export</b>
/// (<c>Elevator</c> is outside Lanlafen AI's tested surface) <b>and drift-clean</b> against revit-mcp's reader.
/// </summary>
public static class ElevatorReverseAdd
{
    /// <summary>The editor kind (<c>design-operations.md</c> - Elevators).</summary>
    public const string Kind = "ElevatorInstance";

    /// <summary>The field through which the elevator's <c>ElevatorTopLevel</c> name reaches its environment
    /// (<c>design-modeling.md</c> - Elevator).</summary>
    public const string TopLevelField = "top_level";

    /// <summary>The top level a Revit elevator states (<c>design-modeling.md</c> - Elevator): the instance's own
    /// value when it states one, else the type's, else null.</summary>
    public static string? Stated(string? onInstance, string? onType)
    {
        // A blank or whitespace-only instance value counts as unstated, so the type's value is
        // used; whichever wins is trimmed.
        if (String.IsNullOrWhiteSpace(onInstance))
            return String.IsNullOrWhiteSpace(onType) ? null : onType.Trim();
        return onInstance.Trim();
    }

    /// <summary>
    /// Whether a Revit-modeled component is an elevator worth carrying (<c>design-modeling.md</c> -
    /// Elevator): the same one of the two rules the family reader applies, so a cab it classifies is a cab this
    /// path writes an <c>ElevatorInstance</c> for. Either the design has an elevator of the same family name
    /// (the elevator the design, or a prior load, put in the project - and reverse translation's one lossless
    /// trip ends in exactly that state), or the host family reaches Revit's elevator by name
    /// (<c>IfcExportAs</c> naming a transport element - <c>IfcTransportElement</c> or its type - whose
    /// predefined type reads as an elevator).
    /// </summary>
    public static bool IsElevator(string? family, string? ifcExportAs, string? ifcPredefinedType,
        ElevatorDesignFacts design)
    {
        System.ArgumentNullException.ThrowIfNull(design);
        return IsElevator(design.NamesFamily(family), ifcExportAs, ifcPredefinedType);
    }

    /// <summary>
    /// Whether a component is an elevator from the two facts it is known by: an elevator of the same family in
    /// the design (the authored path's one lossless trip), or a host family Revit reaches by the elevator name
    /// (<c>design-modeling.md</c> - Elevator recognition). The elevator classes are all under
    /// <c>IfcTransportationDevice</c> in the IFC 4.3 specification, and the export names one of them; none is
    /// read from a parameter (<c>authored-path.md</c> - Elevator creation).
    /// </summary>
    public static bool IsElevator(bool designNamesFamily, string? ifcExportAs, string? ifcPredefinedType)
    {
        // A same-family elevator in the design decides alone; the export parameters are not
        // consulted then.
        if (designNamesFamily)
            return true;
        if (String.IsNullOrWhiteSpace(ifcExportAs))
            return false;
        // Split at the first dot only: "IfcTransportElement.ELEVATOR" gives class
        // "IfcTransportElement" and suffix "ELEVATOR"; any further dots stay in the suffix.
        string[] parts = ifcExportAs.Trim().Split('.', 2);
        // A stated predefined type outranks the suffix; with neither, the predefined type is
        // empty, which the accepted set admits, so a bare transport class counts as an elevator.
        string predefinedType = !String.IsNullOrWhiteSpace(ifcPredefinedType)
            ? ifcPredefinedType.Trim()
            : parts.Length > 1 ? parts[1].Trim() : String.Empty;
        // Both lookups ignore case, and the class must be the transport element or its type.
        return TransportClasses.Contains(parts[0].Trim())
               && ElevatorPredefinedTypes.Contains(predefinedType);
    }

    /// <summary>
    /// The elevator's top level as the design speaks it (<c>design-modeling.md</c> - Elevator), and whether it
    /// had to be assumed. A design elevator of the same family whose top lies above the base (the
    /// pair rides one cab, what the other states is what this one serves); else the lowest design level above
    /// its base, an assumption. Null when no level above the base exists, for the editor to reject as
    /// unexpressible.
    /// </summary>
    public static ElevatorTopLevel? TopLevel(double baseElevationMeters, DesignElevator? copied,
        ElevatorDesignFacts design)
    {
        System.ArgumentNullException.ThrowIfNull(design);
        // Levels are compared by provision key rather than raw meters, so elevations sharing a key
        // count as one level; the copied top must be strictly above the base or it is ignored.
        long baseKey = ViewProvisionPlan.LevelProvisionKey(baseElevationMeters);
        if (copied != null && ViewProvisionPlan.LevelProvisionKey(copied.TopLevelElevationMeters) > baseKey)
            return new ElevatorTopLevel(copied.TopLevel, false);
        // Filtering uses the key but ordering uses raw elevation, so the lowest story above the
        // base wins; the nullable cast lets an empty match yield null.
        DesignStory? above = design.Stories
            .Where(story => ViewProvisionPlan.LevelProvisionKey(story.ElevationMeters) > baseKey)
            .OrderBy(story => story.ElevationMeters).Cast<DesignStory?>().FirstOrDefault();
        return above is { } story ? new ElevatorTopLevel(story.Name, true) : null;
    }

    /// <summary>The create command for the elevator under the deferred identity (<c>ReverseAddNaming.NameFor</c>),
    /// or null when it serves no existing level, for the caller to skip. A top copied from a design elevator of
    /// the same family is read without loss; an assumed one reports the loss level
    /// (<c>revit-ownership.md</c>).</summary>
    public static ElementSpec? Spec(PlacedElevator placed, ElevatorDesignFacts design,
        IInapplicableIntentSink? findings)
    {
        System.ArgumentNullException.ThrowIfNull(placed);
        System.ArgumentNullException.ThrowIfNull(design);
        DesignElevator? copied = design.SameFamily(placed.Family, placed.TypeName);
        // With no level above the base, nothing is built and no finding is reported.
        if (TopLevel(placed.BaseLevelElevationMeters, copied, design) is not { } top)
            return null;
        string element = ReverseAddNaming.NameFor(Kind, placed.Name, placed.ElementId);
        // Each built elevator gets exactly one report: the low-severity assumption when the top
        // was guessed, else a clean mark on the top_level field.
        if (top.Assumed)
            findings?.Report(AssumedTopLevelFinding(element, BaseStoryName(placed, design), top.Name));
        else
            findings?.ReportClean(element, TopLevelField);
        // The origin is made relative to the base level's elevation.
        var fields = new Dictionary<string, object?>
        {
            ["origin"] = ReverseTranslator.LevelRelativeOriginValue(
                placed.Point.X, placed.Point.Y, placed.Point.Z, placed.BaseLevelElevationMeters),
            ["base_level"] = placed.BaseLevel,
            [TopLevelField] = top.Name,
            // Authored path: the DSL fields are written from the design element; the Revit type name still
            // resolves the family type (revit-ownership.md - the type names the family, Type Mark the instance).
            ["family_type"] = FamilyType(placed, copied),
        };
        // Copied quantities appear only when the design elevator states them; absent ones are left
        // out rather than written as null.
        AddCopied(fields, copied);
        return new ElementSpec(Kind, placed.Name, placed.IfcGlobalId, fields, placed.ElementId);
    }

    /// <summary>The loss of an elevator served not to its top level but to the storey one above, because the
    /// design has none of its family to copy (<c>design-modeling.md</c> -
    /// Elevator): approximate, and the level plus the replacement.</summary>
    public static InapplicableIntent AssumedTopLevelFinding(string element, string baseLevel, string topLevel)
        => new(element, TopLevelField, "the elevator's top level", topLevel,
            $"Lanlafen AI assumed this elevator serves {baseLevel} to {topLevel}, because its Revit family states no top level "
            + "and the design has no elevator of the same family to copy. Set the top level if it serves more stories",
            "low");

    private static Dictionary<string, object?> FamilyType(PlacedElevator placed, DesignElevator? copied)
    {
        // The design's names are used only when its Revit type name matches the placed type
        // exactly (case-sensitive); otherwise every name comes from Revit.
        bool same = copied != null && copied.RevitTypeName == placed.TypeName;
        return new Dictionary<string, object?>
        {
            ["name"] = same ? copied!.TypeName : placed.TypeName,
            ["category"] = placed.Category,
            ["family"] = same ? copied!.DslFamily : placed.Family,
            ["type_name"] = same ? (copied!.DslTypeName ?? placed.TypeName) : placed.TypeName,
        };
    }

    /// <summary>The quantities and finishes from the elevator of the same family the design already states
    /// (<c>design-modeling.md</c> - Elevator): on the authored path the design's own elevator is the faithful
    /// record, and authoring has no other source (<c>ifc-ownership.md</c> - Document ownership).</summary>
    private static void AddCopied(Dictionary<string, object?> fields, DesignElevator? copied)
    {
        if (copied?.CabWidthMeters is { } cabWidth)
            fields["cab_width"] = cabWidth;
        if (copied?.CabDepthMeters is { } cabDepth)
            fields["cab_depth"] = cabDepth;
        if (copied?.CapacityKg is { } capacity)
            fields["capacity_kg"] = capacity;
        if (copied?.ElevatorKind is { } kind)
            fields["elevator_kind"] = kind;
    }

    /// <summary>The base level's own design name (the node identity), else the Revit level's name.</summary>
    private static string BaseStoryName(PlacedElevator placed, ElevatorDesignFacts design)
    {
        // The first design story whose key equals the base's key names the finding; with none, the
        // Revit level name is used.
        long baseKey = ViewProvisionPlan.LevelProvisionKey(placed.BaseLevelElevationMeters);
        DesignStory? story = design.Stories
            .Where(story => ViewProvisionPlan.LevelProvisionKey(story.ElevationMeters) == baseKey)
            .Cast<DesignStory?>().FirstOrDefault();
        return story?.Name ?? placed.BaseLevel;
    }

    /// <summary>The classes that name an elevator: <c>IfcTransportElement</c> and its type.</summary>
    private static readonly HashSet<string> TransportClasses = new(StringComparer.OrdinalIgnoreCase)
        { "IfcTransportElement", "IfcTransportElementType" };

    /// <summary>
    /// The predefined types that read as an elevator: bare, NOTDEFINED, USERDEFINED and ELEVATOR. Any other
    /// predefined type (ESCALATOR, MOVINGWALKWAY, C...ENCE_ELEVATOR) says there is no cab to carry.
    /// </summary>
    private static readonly HashSet<string> ElevatorPredefinedTypes = new(StringComparer.OrdinalIgnoreCase)
        { "", "NOTDEFINED", "USERDEFINED", "ELEVATOR" };
}
