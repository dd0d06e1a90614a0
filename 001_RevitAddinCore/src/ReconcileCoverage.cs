namespace RevitAddin.Core;

/// <summary>
/// Which categories the reopen reconcile rebinds (by IFC_GUID or the
/// custom_properties id fingerprint) and which it cannot yet. A category absent
/// here stays on its own revit-<type> catalog row with uncancelled delete
/// markers, so a reopened twin of it lands beside the live original — see
/// DocumentReconciler's file header before expanding Gaps.
///
/// Sibling of ClaimedProducerCategories (TaggedElementsCounter.cs): that one
/// answers "does this category have our identity", this one answers "does what
/// we can wipe also rebind". DocumentReconcilerTests enforces the two agree —
/// every category RuleList claims must appear here or in Gaps. The assertion
/// runs against the static RuleList, so a rule added in a Revit seam that no
/// host method exercises in any test run still cannot pass that test unclassified.
/// </summary>
public static class ReconcileCoverage
{
    /// <summary>
    /// How each catalog type rebinds on reopen: through its own category scan,
    /// through another category's scan, through the Opening class scan, or
    /// through the full-document scan.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ReconcileCoverageEntry> Coverage =
        new Dictionary<string, ReconcileCoverageEntry>(StringComparer.Ordinal)
        {
            ["WallInstance"] = new(
                ReconcileDisposition.Rebound,
                "Wall.Create -> OST_Walls; scanned, so a reopened wall rebinds via its IFC_GUID.",
                ReconcileReboundKind.Wall),
            ["FloorInstance"] = new(
                ReconcileDisposition.Rebound,
                "Floor.Create -> OST_Floors; scanned.",
                ReconcileReboundKind.Floor),
            ["ToposolidInstance"] = new(
                ReconcileDisposition.Rebound,
                "Toposolid terrain and subdivisions rebind through their native ground category.",
                ReconcileReboundKind.Toposolid),
            ["WindowInstance"] = new(
                ReconcileDisposition.Rebound,
                "Hosted window family -> OST_Windows; scanned.",
                ReconcileReboundKind.Window),
            ["DoorInstance"] = new(
                ReconcileDisposition.Rebound,
                "Hosted door family -> OST_Doors; scanned.",
                ReconcileReboundKind.Door),
            ["CeilingInstance"] = new(
                ReconcileDisposition.Rebound,
                "Ceiling.Create -> OST_Ceilings; scanned.",
                ReconcileReboundKind.Ceiling),
            ["Stair"] = new(
                ReconcileDisposition.Rebound,
                "Stairs-by-component -> OST_Stairs; scanned (the scissor stair's two nested Stairs too).",
                ReconcileReboundKind.Stair),
            ["RailingInstance"] = new(
                ReconcileDisposition.Rebound,
                "Railing.Create -> OST_StairsRailing; scanned (incl. balcony guardrails).",
                ReconcileReboundKind.Railing),
            ["Grid"] = new(
                ReconcileDisposition.Rebound,
                "One datum per axis -> OST_Grids; scanned (stamp is '<grid>::<tag>').",
                ReconcileReboundKind.Grid),
            ["RoomSeparator"] = new(
                ReconcileDisposition.Rebound,
                "Room separation line -> OST_RoomSeparationLines; scanned.",
                ReconcileReboundKind.RoomSeparator),
            ["RoomSpace"] = new(
                ReconcileDisposition.Rebound,
                "Room -> OST_Rooms; scanned (IFC_GUID is writable on rooms, LIVE-VERIFY #1).",
                ReconcileReboundKind.Room),
            ["CoveringInstance"] = new(
                ReconcileDisposition.Rebound,
                "Covering families, finish walls and FLOORING floors are scanned without granting ownership by category.",
                ReconcileReboundKind.Covering),

            // A curtain wall IS an OST_Walls element, so it shares the wall
            // reopen reconcile and rebinding rides the Wall scan.
            ["CurtainWallInstance"] = new(
                ReconcileDisposition.ReboundViaOtherCategory,
                "A curtain wall IS an OST_Walls element, so it rebinds through the Wall scan.",
                ReconcileReboundKind.Wall),

            // The ramp is a tilted Floor.Create slab (category OST_Floors), so it
            // rebinds via the FLOOR scan.
            ["Ramp"] = new(
                ReconcileDisposition.ReboundViaOtherCategory,
                "The ramp is a tilted Floor.Create slab (OST_Floors), so it rebinds through the Floor scan.",
                ReconcileReboundKind.Floor),
            ["PileInstance"] = new(
                ReconcileDisposition.ReboundViaOtherCategory,
                "A pile is a Structural Foundations family instance (OST_StructuralFoundation), so it rebinds through the Footing scan.",
                ReconcileReboundKind.Footing),
            ["WindowWell"] = new(
                ReconcileDisposition.ReboundViaOtherCategory,
                "The well is a recessed Floor.Create pad (OST_Floors), so it rebinds through the Floor scan.",
                ReconcileReboundKind.Floor),
            // An opening's category follows its host rather than being fixed, and
            // it reads the shared identity parameters back as null, so it has to
            // match by the class and by the carrier it carries instead.
            ["OpeningElement"] = new(
                ReconcileDisposition.ReboundViaOpeningClass,
                "doc.Create.NewOpening returns a standalone Revit Opening whose category follows its host (floor, wall, roof, ceiling). The reopen scan finds it by its class and matches it by the FennoRaElementIdentity carrier, since no category it can have binds the shared identity parameters."),
            ["RoofInstance"] = new(
                ReconcileDisposition.Rebound,
                "FootPrintRoof -> OST_Roofs; scanned, so a reopened add-in roof rebinds via IFC_GUID.",
                ReconcileReboundKind.Roof),
            // The add-in's column producer can instead produce the project's
            // loaded structural column family (ColumnInstance.family, in its own
            // OST_StructuralColumns category). Either way it is a scanned
            // category, so a reopened column rebinds whichever kind it was.
            ["ColumnInstance"] = new(
                ReconcileDisposition.Rebound,
                "Column -> OST_StructuralColumns or OST_Columns, chosen by ColumnInstance.kind; both scanned, so a reopened column of either kind rebinds.",
                ReconcileReboundKind.Column),
            ["BeamInstance"] = new(
                ReconcileDisposition.Rebound,
                "Beam -> OST_StructuralFraming; scanned.",
                ReconcileReboundKind.Beam),
            ["MemberInstance"] = new(
                ReconcileDisposition.Rebound,
                "Brace/member -> OST_StructuralFraming; scanned (shares the category with beams).",
                ReconcileReboundKind.Member),
            ["FootingInstance"] = new(
                ReconcileDisposition.Rebound,
                "Isolated footing -> OST_StructuralFoundation; scanned.",
                ReconcileReboundKind.Footing),
            ["DuctInstance"] = new(
                ReconcileDisposition.Rebound,
                "Duct.Create -> OST_DuctCurves; scanned.",
                ReconcileReboundKind.Duct),
            ["PipeInstance"] = new(
                ReconcileDisposition.Rebound,
                "Pipe.Create -> OST_PipeCurves; scanned.",
                ReconcileReboundKind.Pipe),
            ["CableTrayInstance"] = new(
                ReconcileDisposition.Rebound,
                "CableTray.Create -> OST_CableTray; scanned.",
                ReconcileReboundKind.CableTray),
            ["ConduitInstance"] = new(
                ReconcileDisposition.Rebound,
                "Conduit.Create -> OST_Conduit; scanned.",
                ReconcileReboundKind.Conduit),

            // DATA-DEPENDENT CATEGORY. The elevator is a loaded-family instance, but
            // its Revit category depends on the specific elevator FAMILY loaded (e.g.
            // Generic Model / Specialty Equipment / Ceilings), so it has NO fixed
            // OST_* category for the per-category rebind scans (no rebound kind).
            // Covered by the full-document rescan instead, which matches it by
            // revit_element_id / IFC_GUID whatever category it landed in.
            ["ElevatorInstance"] = new(
                ReconcileDisposition.ReboundViaFullScan,
                "The elevator is a loaded-family instance whose Revit category depends on the specific elevator family loaded (not a fixed OST_*). Rebinds via the full-document scan triggered when a snapshot contains a data-dependent-category type."),

            // DATA-DEPENDENT CATEGORY. A generic loaded-family instance (bench,
            // planter, parking stall, custom equipment) lands in its own family's
            // category, unknown at scan time, so it is routed to a FULL-DOCUMENT
            // IFC_GUID/revit_element_id scan rather than its own Revit-category arm.
            ["FamilyInstance"] = new(
                ReconcileDisposition.ReboundViaFullScan,
                "A generic loaded-family instance lands in its family's own (arbitrary) category, unknown at scan time. Rebinds via the full-document scan (catches any category, mapped or not), not a fixed OST_* arm."),
            // Generic Model text lands in a family category rather than a fixed
            // arm, so it rebinds through the full-document scan as well.
            ["ModelTextInstance"] = new(
                ReconcileDisposition.ReboundViaFullScan,
                "Authored Generic Model FamilyInstance carrying native Revit ModelText; rebinds via the full-document IFC_GUID scan."),
        };

    /// <summary>Rebound category arms referenced by runtime producers.</summary>
    public static readonly IReadOnlyList<ReconcileReboundKind> ReboundKinds =
        Coverage.Values
            .Where(entry => entry.Disposition == ReconcileDisposition.Rebound)
            .Select(entry => entry.ReboundKind!.Value)
            .Distinct()
            .OrderBy(kind => kind)
            .ToArray();

    /// <summary>Gaps, alphabetical — the sweep HOLDS while any of these exists.</summary>
    public static readonly IReadOnlyList<string> Gaps =
        Coverage
            .Where(pair => pair.Value.Disposition == ReconcileDisposition.Gap)
            .Select(pair => pair.Key)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Catalog types rebound ONLY by the document-wide IFC_GUID/json-id/
    /// revit_element_id scan the reconciler runs whenever the snapshot holds
    /// one of them. Two sources, both data-dependent: generic FamilyInstance /
    /// ModelText land in their family's OWN category, and an elevator's
    /// category depends on the specific elevator family loaded.
    /// </summary>
    public static readonly IReadOnlyList<string> FullScanTypeNames =
        Coverage
            .Where(pair => pair.Value.Disposition == ReconcileDisposition.ReboundViaFullScan)
            .Select(pair => pair.Key)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Whether a snapshot can contain any type that has no fixed Revit category
    /// and therefore requires the complete document scan.
    ///
    /// Source removal must run its missing/gone pass on this same shape. A
    /// differently scoped pass can find the categorized rebind and keep the twin
    /// while leaving a fallback element or note behind.
    /// </summary>
    public static bool RequiresFullScan(IEnumerable<string> snapshotEntityTypes)
    {
        // A null sequence throws rather than counting as empty. An empty sequence returns false,
        // so a snapshot with no entity types never asks for the full-document scan.
        ArgumentNullException.ThrowIfNull(snapshotEntityTypes);

        // FullScanTypeNames is filled from Coverage by a static field initializer. Those run in
        // declaration order, so Coverage must stay declared above ReboundKinds, Gaps and
        // FullScanTypeNames; moved below them, it would still be null when they read it. The same
        // initialization needs every Rebound entry to carry a ReboundKind, because ReboundKinds
        // reads .Value and a missing kind makes the type fail to initialize. With the table as
        // shown, this set holds ElevatorInstance, FamilyInstance and ModelTextInstance. The
        // comparer is ordinal, like the Coverage keys, so a snapshot type with different casing,
        // such as familyInstance, does not trigger the full scan. Adding a ReboundViaFullScan
        // entry to Coverage is enough to make it count here; nothing in this method needs editing.
        var members = new HashSet<string>(FullScanTypeNames, StringComparer.Ordinal);
        // Any stops at the first listed type, so the snapshot is enumerated at most once and often
        // only partly; a lazy sequence passed in is not fully consumed. Repeated type names are
        // harmless, and a null element simply fails Contains. Only membership matters, not how
        // many elements share a type: a thousand walls plus one FamilyInstance still returns true.
        return snapshotEntityTypes.Any(members.Contains);
    }
}
