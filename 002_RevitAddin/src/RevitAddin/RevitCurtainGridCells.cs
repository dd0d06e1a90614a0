namespace RevitAddin;

using RevitAddin.Core;

/// <summary>
/// A curtain wall's own view of its cells: which of them actually hold a panel, and where each one stands.
/// </summary>
internal static class RevitCurtainGridCells
{
    /// <summary>The family Revit's UI uses for empty curtain cells.</summary>
    internal const string EmptySystemPanelFamily = "Empty System Panel";

    /// <summary>
    /// True when <paramref name="wall"/> is a curtain wall — the wall kind enum, not a name match, so a basic wall
    /// that merely looks like one is not sent to a tier it has no grid for.
    /// </summary>
    internal static bool IsCurtainWall(Autodesk.Revit.DB.Wall wall) => wall?.WallType?.Kind == Autodesk.Revit.DB.WallKind.Curtain;

    /// <summary>
    /// True when the instance's host is a curtain wall and the instance is a panel, reads as a curtain wall panel, or
    /// is listed among the grid's own panel ids.
    /// </summary>
    internal static bool FillsACell(Autodesk.Revit.DB.FamilyInstance filler) =>
        filler.Host is Autodesk.Revit.DB.Wall wall
        && IsCurtainWall(wall)
        // Absence of the grid is absence, not failure: a wall Revit cannot hand a grid back for fills no cell.
        && (filler is Autodesk.Revit.DB.Panel || filler.Category?.BuiltInCategory == Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels || (wall.CurtainGrid?.GetPanelIds().Contains(filler.Id) ?? false));

    /// <summary>
    /// A string that changes whenever geometry the positions are computed from has changed — the wall's bounding
    /// box, the grid's panel count and every grid line's curve. A wall with no curtain grid at all gets a stable key.
    /// </summary>
    internal static string FreshnessOf(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Wall wall)
    {
        // A null view asks for the model bounding box; it may be null, so its corners print as
        // blank.
        var box = wall.get_BoundingBox(null);
        var grid = wall.CurtainGrid;
        var lines = grid is null
            ? []
            : grid.GetUGridLineIds()
                .Concat(grid.GetVGridLineIds())
                .Select(id => doc.GetElement(id) is Autodesk.Revit.DB.CurtainGridLine line && line.FullCurve is { } curve
                    ? $"{id.Value}:{curve.GetEndPoint(0)}:{curve.GetEndPoint(1)}"
                    : $"{id.Value}:?");
        // A grid line whose curve cannot be read still contributes its id, so adding or removing
        // any line changes the key. A wall with no grid ends with an empty list and a blank panel
        // count.
        return $"{box?.Min}|{box?.Max}|{grid?.NumPanels}|{string.Join(";", lines)}";
    }

    /// <summary>
    /// Reads a wall's curtain grid, or null when there is none to read — no grid, no straight location line, or no
    /// cell with a readable outline. Every cell returns as a value; the element behind it is read back through
    /// <see cref="FilledCell.Filler"/>.
    /// </summary>
    internal static CurtainCells? Read(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Wall wall)
    {
        var grid = wall.CurtainGrid;
        // Only a straight location line (no curvature) is accepted, since stations are measured
        // along the line between its two ends.
        if (grid is null || RevitLocationLine.Read(wall) is not { Curvature: null } line)
        {
            // Not a curtain wall, or one Revit cannot hand a grid or a straight line back for — the door falls back
            // to the caller's default.
            return null;
        }

        // Panel ids that do not resolve to a FamilyInstance drop out before counting, so the
        // warning's total covers family instances only.
        var fillers = grid.GetPanelIds().Select(doc.GetElement).OfType<Autodesk.Revit.DB.FamilyInstance>()
            .Select(filler => (filler, bounds: OutlineOf(grid, filler, line.StartFeet, line.EndFeet))).ToList();
        // Only a filler with no bounding box and no readable cell ends up with an empty outline.
        var placed = fillers.Where(entry => entry.bounds.Count > 0).ToList();
        if (placed.Count < fillers.Count)
        {
            // A cell without a readable outline can neither place nor report a door; say so rather than drop it silently.
            Serilog.Log.Logger.Warning(
                "curtain wall {Wall}: {Missing} of {Total} cell(s) have no readable outline, so no door can be placed in or read from them",
                wall.Id.Value,
                fillers.Count - placed.Count,
                fillers.Count);
        }
        if (placed.Count == 0)
        {
            // No cell with an outline leaves nothing to place against, matching a wall with no
            // grid.
            return null;
        }
        // One base height shared by every cell, the lowest corner of any of them. For example,
        // corners at Z = 0 and Z = 3.5 give a base of 0 for both rows, so upper cells keep their
        // offset above the lowest row.
        var baseZ = placed.SelectMany(entry => entry.bounds).Min(point => point.Z);
        // A cell whose outline gives no span is dropped here without a warning. Only cells missing
        // an outline are counted in the warning above.
        var cells = placed
            .Select(entry => CurtainPanelDoorCell.SpanOf(entry.bounds.ToList(), line.StartFeet, line.EndFeet, baseZ) is { } span
                ? new FilledCell(doc, entry.filler.Id, span)
                : null)
            .OfType<FilledCell>().ToList();
        return new CurtainCells(line.StartFeet, line.EndFeet, baseZ, cells);
    }

    /// <summary>
    /// Where a door instance stands, taken from its curtain cell: the bottom middle of the cell it fills, at the
    /// cell's own base height. Null when the wall has no readable grid or the door fills none of its cells.
    /// </summary>
    internal static PointXYZ? DoorPointOf(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.FamilyInstance door, Autodesk.Revit.DB.Wall wall) =>
        Read(doc, wall) is { } cells && cells.Of(door) is { } cell ? cells.PointOf(cell) : null;

    /// <summary>
    /// The fields a Curtain Wall Panel type is allowed to differ on. Every identity question is a subset test
    /// against this set, so a field joins the scheme exactly where its wire form is mapped.
    /// </summary>
    internal static IReadOnlyCollection<ElementField> SwapFields { get; } =
        new HashSet<ElementField> { ElementField.WallPanelMaterial, ElementField.WallPanelHeightFt, ElementField.WallPanelWidthFt };

    /// <summary>
    /// Changes the type of what fills a curtain cell to <paramref name="typeId"/>: unpins the filler first, swaps
    /// its type through the host's curtain grid, and pins the result again when <paramref name="repin"/> is set.
    /// After each step the element the cell holds is read back; returns it, or null when the swap did not hold or
    /// there was no grid or type to swap with.
    /// </summary>
    internal static Autodesk.Revit.DB.Element? SwapCellType(
        Autodesk.Revit.DB.Document doc,
        Autodesk.Revit.DB.FamilyInstance filler,
        Autodesk.Revit.DB.ElementId typeId,
        bool repin,
        Serilog.ILogger log)
    {
        if (filler.Host is not Autodesk.Revit.DB.Wall { CurtainGrid: { } grid } || doc.GetElement(typeId) is not Autodesk.Revit.DB.ElementType type)
        {
            log.Warning(
                "curtain cell {Filler}: no curtain grid hosts it, or {Type} is not a type",
                Describe(filler),
                typeId.Value);
            return null;
        }

        // The swap runs on an unpinned filler. Whether the result ends up pinned is decided by
        // repin alone, not by this earlier pin state.
        if (filler.Pinned)
        {
            filler.Pinned = false;
        }

        // The grid may hand back a different element than the one swapped, so the returned id, not
        // filler.Id, is what gets read back. A null return reads back as nothing and is logged as
        // a failed swap.
        var swapped = Landed(doc, grid.ChangePanelType(filler, type)?.Id, typeId, filler, type.Name, "the swap", log);
        if (swapped is null || !repin)
        {
            return swapped;
        }

        // The pin goes on the element the swap produced, not on the original filler.
        swapped.Pinned = true;
        // The cell is read back a second time, so a pin that disturbed the type is still reported
        // as a failure.
        return Landed(doc, swapped.Id, typeId, filler, type.Name, "pinning it again", log);
    }

    /// <summary>
    /// Logs what the last operation left in the cell, and names a mismatch: the returned id alone is no guard against
    /// having re-typed the wrong element. Regenerates first, so the read-back answers for the solved document.
    /// </summary>
    private static Autodesk.Revit.DB.Element? Landed(
        Autodesk.Revit.DB.Document doc,
        Autodesk.Revit.DB.ElementId? id,
        Autodesk.Revit.DB.ElementId typeId,
        Autodesk.Revit.DB.FamilyInstance filler,
        string typeName,
        string step,
        Serilog.ILogger log)
    {
        // Regenerating first means the type read below reflects the solved document rather than a
        // pending change.
        doc.Regenerate();
        var landed = id is null ? null : doc.GetElement(id);
        // A missing element and an element of another type both count as the swap not holding.
        if (landed is not null && landed.GetTypeId() == typeId)
        {
            log.Verbose(
                "curtain cell holds '{Type}' after {Step}: {After} (reads as {Category})",
                typeName,
                step,
                Describe(landed),
                landed is Autodesk.Revit.DB.FamilyInstance after ? CategoryOf(after)?.ToString() ?? "none" : "n/a");
            return landed;
        }

        log.Warning(
            "curtain cell {Filler}: '{Type}' ({TypeId}) did not hold after {Step}; the cell holds {After}",
            filler.Id.Value,
            typeName,
            typeId.Value,
            step,
            landed is null ? "nothing" : Describe(landed));
        return null;
    }

    /// <summary>
    /// The instance's own category, read through to its family's where the instance reads as a curtain wall panel
    /// and the family names a category of its own.
    /// </summary>
    internal static Autodesk.Revit.DB.BuiltInCategory? CategoryOf(Autodesk.Revit.DB.FamilyInstance instance)
    {
        var own = instance.Category?.BuiltInCategory;
        // A door family placed in a curtain cell reads as OST_CurtainWallPanels on the instance
        // but OST_Doors on its family. In that case this returns OST_Doors, which is what lets
        // IsDoor see it while IsCellPanel does not.
        if (own is Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels && FamilyCategoryOf(instance) is { } family)
        {
            return family;
        }

        return instance.Category?.BuiltInCategory;
    }

    /// <summary>
    /// True when <paramref name="instance"/> carries the door category, read through <see cref="CategoryOf"/>.
    /// </summary>
    internal static bool IsDoor(Autodesk.Revit.DB.FamilyInstance instance)
        => CategoryOf(instance) is Autodesk.Revit.DB.BuiltInCategory.OST_Doors;

    /// <summary>
    /// True when the instance fills a curtain cell and reads, through <see cref="CategoryOf"/>, as a curtain wall panel.
    /// </summary>
    internal static bool IsCellPanel(Autodesk.Revit.DB.FamilyInstance instance)
        => FillsACell(instance) && CategoryOf(instance) is Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels;

    /// <summary>
    /// The ledger identity of a still-bound element whose panel swap reads as one to revert, or null.
    /// </summary>
    internal static ElementBindingIdentity? SwappedBackDoorIdentity(
        Autodesk.Revit.DB.Document document,
        BindingLedger ledger,
        Func<string, string?> boundKind,
        long elementId)
        => ledger.IdentityForElement(elementId) is not null
              && ReadPanelSwap(document, ledger, boundKind, elementId).Identity is { } identity
            ? identity
            : null;

    /// <summary>
    /// Reads <paramref name="elementId"/> for the panel-swap direction: the kind the ledger bound it as, whether it
    /// fills a cell as a door or as a panel, and whether its identity carries a server key. The identity comes back
    /// only when the change is a revert.
    /// </summary>
    internal static (CurtainPanelSwapChange Change, ElementBindingIdentity? Identity) ReadPanelSwap(
        Autodesk.Revit.DB.Document document,
        BindingLedger ledger,
        Func<string, string?> boundKind,
        long elementId)
    {
        var identity = ledger.IdentityForElement(elementId);
        // Kind stays null only when the element was never bound. A bound element whose kind cannot
        // be named gets the empty string, so Classify can tell the two apart.
        var kind = identity is null ? null : boundKind(identity.SourceName) ?? string.Empty;
        var scheme = identity?.ServerKey;

        var instance = document.GetElement(new Autodesk.Revit.DB.ElementId(elementId)) as Autodesk.Revit.DB.FamilyInstance;
        // Both the door flag and the panel flag require the element to fill a cell; outside a
        // curtain cell neither can be true.
        var caseTwoCandidate = instance is not null && FillsACell(instance);
        var category = instance is null ? default(Autodesk.Revit.DB.BuiltInCategory?) : CategoryOf(instance);
        var change = CurtainPanelSwap.Classify(
            kind,
            caseTwoCandidate && category is Autodesk.Revit.DB.BuiltInCategory.OST_Doors,
            caseTwoCandidate && category is Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels,
            !string.IsNullOrEmpty(scheme));
        // Callers get the identity only for a revert, so a non-null identity always means the swap
        // should be undone.
        return (change, change == CurtainPanelSwapChange.Revert ? identity : null);
    }

    /// <summary>Element diagnostics shared with affordance-phase failure paths.</summary>
    internal static string Describe(Autodesk.Revit.DB.Element element)
        => $"{element.Id.Value} ({element.GetType().Name}; category={element.Category?.BuiltInCategory.ToString() ?? "none"}; family category={(element is Autodesk.Revit.DB.FamilyInstance instance ? FamilyCategoryOf(instance)?.ToString() ?? "none" : "n/a")}; type={element.GetTypeId().Value}; pinned={element.Pinned})";

    /// <summary>
    /// The category of the family an instance's type belongs to, or null when the type, its family or the family's
    /// category cannot be read.
    /// </summary>
    private static Autodesk.Revit.DB.BuiltInCategory? FamilyCategoryOf(Autodesk.Revit.DB.FamilyInstance instance)
    {
        try
        {
            // Only a FamilySymbol has a family to read; any other type, or no type, gives null.
            return instance.Document.GetElement(instance.GetTypeId()) is Autodesk.Revit.DB.FamilySymbol symbol
                ? symbol.Family?.FamilyCategory?.BuiltInCategory
                : null;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // A Revit failure while reading the family is treated as an unknown category, not as
            // an error.
            return null;
        }
    }

    /// <summary>
    /// The curtain wall type's default panel type id, or <c>ElementId.InvalidElementId</c> when the type carries
    /// no such parameter.
    /// </summary>
    internal static Autodesk.Revit.DB.ElementId DefaultPanelTypeId(Autodesk.Revit.DB.WallType type)
        => type.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1007388L))?.AsElementId()
           ?? Autodesk.Revit.DB.ElementId.InvalidElementId;

    /// <summary>
    /// True when <paramref name="type"/>'s default panel is of the Empty System Panel family. Recognised by that
    /// default rather than by the type's name, since any type may be renamed.
    /// </summary>
    internal static bool HasEmptyPanels(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.WallType type)
        => doc.GetElement(DefaultPanelTypeId(type)) is Autodesk.Revit.DB.ElementType panel && panel.FamilyName == EmptySystemPanelFamily;

    /// <summary>
    /// The document's own Empty System Panel type id, or null when the document has none.
    /// </summary>
    internal static Autodesk.Revit.DB.ElementId? EmptySystemPanelTypeId(Autodesk.Revit.DB.Document doc)
        => new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels)
            .WhereElementIsElementType()
            .Cast<Autodesk.Revit.DB.ElementType>()
            .FirstOrDefault(type => type.FamilyName == EmptySystemPanelFamily)?.Id;

    /// <summary>
    /// The filler's own outline: its cell's corners where it is a panel whose cell can be read back, otherwise the
    /// corners of the cell holding its bounding box's centre, otherwise the bounding box's two corners. Empty when
    /// the filler has no bounding box.
    /// </summary>
    private static IReadOnlyList<PointXYZ> OutlineOf(
        Autodesk.Revit.DB.CurtainGrid grid,
        Autodesk.Revit.DB.FamilyInstance filler,
        PointXYZ startFeet,
        PointXYZ endFeet)
    {
        // A panel with a readable cell uses its exact cell corners. Everything else is placed
        // through its bounding box below.
        if (filler is Autodesk.Revit.DB.Panel panel && CellOf(grid, panel) is { } cell)
        {
            return PointsOf(cell);
        }

        var bounds = filler.get_BoundingBox(null);
        if (bounds is null)
        {
            return [];
        }

        // The centre of the bounding box picks the cell. If no cell holds that centre, the box's
        // two corners stand in for the outline.
        var center = ToPoint((bounds.Min + bounds.Max) / 2);
        // Cells with no curves are skipped, since Holds needs at least one corner to take a
        // minimum from.
        return grid.GetCurtainCells().Select(PointsOf)
                .FirstOrDefault(points => points.Count > 0 && Holds(points, center, startFeet, endFeet))
               ?? [ToPoint(bounds.Min), ToPoint(bounds.Max)];
    }

    /// <summary>All corners a cell's loops name — each curve's two end points, so every corner appears among them.</summary>
    private static IReadOnlyList<PointXYZ> PointsOf(Autodesk.Revit.DB.CurtainCell cell) =>
        cell.CurveLoops.Cast<Autodesk.Revit.DB.CurveArray>().SelectMany(loop => loop.Cast<Autodesk.Revit.DB.Curve>())
            .SelectMany(curve => new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }).Select(ToPoint).ToList();

    /// <summary>True when the point's position along the line and its height both lie within the range the outline's corners span.</summary>
    private static bool Holds(IReadOnlyList<PointXYZ> outline, PointXYZ point, PointXYZ startFeet, PointXYZ endFeet)
    {
        // Station is measured along the location line in the same way for the point and for every
        // corner, so the comparison is consistent whatever unit StationMeters returns.
        double StationOf(PointXYZ at) => CurtainPanelDoorCell.StationMeters(at, startFeet, endFeet);
        var station = StationOf(point);
        // Both ranges are inclusive, so a centre lying on an edge two cells share matches
        // whichever cell the grid lists first.
        return outline.Min(StationOf) <= station && station <= outline.Max(StationOf)
            && outline.Min(corner => corner.Z) <= point.Z && point.Z <= outline.Max(corner => corner.Z);
    }

    /// <summary>The cell a panel was placed in, or null where the grid lines it names give no cell.</summary>
    private static Autodesk.Revit.DB.CurtainCell? CellOf(Autodesk.Revit.DB.CurtainGrid grid, Autodesk.Revit.DB.Panel panel)
    {
        try
        {
            // The ref arguments need a starting value; they stay invalid if the panel names no
            // grid lines.
            var uGridLineId = Autodesk.Revit.DB.ElementId.InvalidElementId;
            var vGridLineId = Autodesk.Revit.DB.ElementId.InvalidElementId;
            panel.GetRefGridLines(ref uGridLineId, ref vGridLineId);
            return grid.GetCell(uGridLineId, vGridLineId);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // An argument Revit rejects means no cell. The caller then falls back to the bounding
            // box.
            return null;
        }
    }

    /// <summary>
    /// Coordinates are copied as they are, in Revit's internal feet.
    /// </summary>
    private static PointXYZ ToPoint(Autodesk.Revit.DB.XYZ point) => new(point.X, point.Y, point.Z);

    /// <summary>A filled cell: its filler's id and its span along the wall; the filler itself is read back on demand, since it may be gone.</summary>
    internal sealed record FilledCell(Autodesk.Revit.DB.Document Document, Autodesk.Revit.DB.ElementId FillerId, CurtainCellSpan Span)
    {
        /// <summary>
        /// GetElement returns null for an element that has since been deleted.
        /// </summary>
        public Autodesk.Revit.DB.FamilyInstance? Filler => (Autodesk.Revit.DB.FamilyInstance?)Document.GetElement(FillerId);
    }

    /// <summary>
    /// One curtain wall's cells, along its location line from a common base height, looked up both by position and
    /// by the filler instance.
    /// </summary>
    internal sealed record CurtainCells(PointXYZ StartFeet, PointXYZ EndFeet, double BaseZFeet, IReadOnlyList<FilledCell> Cells)
    {
        /// <summary>
        /// Spans keep the order of Cells, so the index PickAt returns indexes Cells directly.
        /// </summary>
        private readonly IReadOnlyList<CurtainCellSpan> _spans = Cells.Select(cell => cell.Span).ToList();
        /// <summary>
        /// Keys are the filler id values; ToDictionary throws if the same filler id appears in two
        /// cells.
        /// </summary>
        private readonly Dictionary<long, FilledCell> _byFiller = Cells.ToDictionary(cell => cell.FillerId.Value);

        /// <summary>The filled cell whose outline holds the point, or null for a point between cells or outside the grid.</summary>
        public FilledCell? At(PointXYZ originFeet)
            => CurtainPanelDoorCell.PickAt(_spans, originFeet, StartFeet, EndFeet, BaseZFeet) is { } index ? Cells[index] : null;

        /// <summary>The filled cell holding a given filler instance, or null for one that fills none of them.</summary>
        public FilledCell? Of(Autodesk.Revit.DB.Element filler) => _byFiller.GetValueOrDefault(filler.Id.Value);

        /// <summary>The point a door instance is moved to for a filled cell: the bottom middle of the cell's band, at the cell's own base height.</summary>
        public PointXYZ PointOf(FilledCell cell) => CurtainPanelDoorCell.BottomMidFeet(cell.Span, StartFeet, EndFeet, BaseZFeet);
    }
}
