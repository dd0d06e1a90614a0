/*
 * Reads a bounded snapshot of a Revit project's drawing data: views, sheet placements of viewports
 * and schedules, drawing resources such as levels and annotation types, and drawing receipts kept
 * in extensible storage. Query checks the JSON payload's optional max_items and hands off to Read.
 * Read walks one collector per group in a fixed order and appends rows to lists that the returned
 * result already references. Each row passes shared limits on elapsed time, combined row count and
 * serialized size, and the first limit hit returns the partial result with a reason instead of
 * Complete.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitDrawingInventory
{
    /// <summary>
    /// Wall-clock budget used when the caller of Read passes none.
    /// </summary>
    private static readonly TimeSpan ReadBudget = TimeSpan.FromMilliseconds(250);
    private const int DefaultMaxItems = 2000;
    /// <summary>
    /// Upper bound on max_items, enforced both by Query and by Read.
    /// </summary>
    private const int MaximumItems = 5000;
    /// <summary>
    /// Cap on the summed JSON size of all rows, measured one row at a time in Add.
    /// </summary>
    private const int MaximumRowBytes = 512 * 1024;

    internal static DrawingInventoryResult Query(Document document, System.Text.Json.JsonElement payload)
    {
        // Accepts either an envelope whose "params" property holds the parameters or the
        // parameters object itself; a non-object payload falls through and is rejected below.
        System.Text.Json.JsonElement p = payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
            payload.TryGetProperty("params", out System.Text.Json.JsonElement values)
            ? values : payload;
        // Stays at the default when max_items is absent, since the check below only runs when the
        // property exists.
        int maxItems = DefaultMaxItems;
        if (p.ValueKind != System.Text.Json.JsonValueKind.Object) return Error("Drawing inventory parameters must be an object.");
        // For example 2.5 is a Number but fails TryGetInt32, "10" fails the kind check, and 0 or
        // 5001 fall outside the range, so each returns the error.
        if (p.TryGetProperty("max_items", out System.Text.Json.JsonElement items) &&
            (items.ValueKind != System.Text.Json.JsonValueKind.Number || !items.TryGetInt32(out maxItems) ||
             maxItems < 1 || maxItems > MaximumItems))
            return Error($"max_items must be an integer between 1 and {MaximumItems}.");
        return Read(document, maxItems);
    }

    /// <summary>
    /// Unlike Read's starting result, the first flag is false and the completeness flag is false,
    /// with the given reason, no document details and empty view and placement lists.
    /// </summary>
    internal static DrawingInventoryResult Error(string reason)
    { return new(false, false, reason, null, null, null, Array.Empty<NativeDrawingView>(), Array.Empty<NativeDrawingPlacement>()); }

    internal static DrawingInventoryResult Read(
        Document document,
        int maxItems = DefaultMaxItems,
        TimeSpan? budget = null,
        int maxRowBytes = MaximumRowBytes)
    {
        if (document == null || !document.IsValidObject || document.IsFamilyDocument)
            return Error("No project document is available for native drawing inventory.");
        // Repeated here because Read can be called directly, without passing through Query.
        if (maxItems is < 1 or > MaximumItems) return Error($"max_items must be between 1 and {MaximumItems}.");
        var watch = Stopwatch.StartNew();
        TimeSpan deadline = budget ?? ReadBudget;
        List<NativeDrawingView> views = [];
        List<NativeDrawingPlacement> placements = [];
        List<NativeDrawingResource> resources = [];
        List<NativeDrawingReceiptRow> receipts = [];
        // Built before any reading so every early return carries the rows gathered so far; a
        // record `with` copy is shallow, so later copies still share these four lists.
        var result = new DrawingInventoryResult(
            true, false, null, null, null, null, views, placements
        ) { Resources = resources, DrawingReceipts = receipts };

        int rowBytes = 0;
        string? stopped = null;
        // The item limit counts all four lists together: with maxItems 2000, 1500 views and 500
        // viewports, the first schedule instance stops the walk. It is checked only when another
        // element is waiting, so exactly maxItems rows can still complete.
        bool CanRead() {
            if (watch.Elapsed >= deadline) { stopped = "Native drawing inventory exceeded its read time budget."; return false; }
            if (views.Count + placements.Count + resources.Count + receipts.Count >= maxItems) {
                stopped = "Native drawing inventory reached its item limit."; return false;
            }
            return true;
        }
        // The row is serialized only to measure it; one that would push the total past maxRowBytes
        // is not added and ends the walk.
        bool Add<T>(ICollection<T> rows, T row) {
            rowBytes += System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(row).Length;
            if (rowBytes > maxRowBytes) { stopped = "Native drawing inventory reached its output size limit."; return false; }
            rows.Add(row);
            return true;
        }
        try {
            // Document identity is filled in first so even a truncated or failed inventory names
            // its document.
            result = result with {
                DocumentTitle = document.Title, DocumentCreationGuid = document.CreationGUID.ToString(),
                ProjectId = ProjectBinding.ReadBoundProjectId(document),
            };
            // Groups are read in this order, so when a limit is hit, receipts and resources are
            // the first to be cut.
            using (var collector = new FilteredElementCollector(document))
                foreach (View view in collector.OfClass(typeof(View)).Cast<View>()) {
                    if (!CanRead() || !Add(views, ReadView(document, view)))
                        return result with { Reason = stopped };
                }
            using (var collector = new FilteredElementCollector(document))
                foreach (Viewport viewport in collector.OfClass(typeof(Viewport)).Cast<Viewport>()) {
                    if (!CanRead() || !Add(placements, ReadPlacement(document, viewport,
                        viewport.SheetId, viewport.ViewId, viewport.GetBoxCenter(), "viewport")))
                        return result with { Reason = stopped };
                }
            using (var collector = new FilteredElementCollector(document))
                foreach (ScheduleSheetInstance instance in collector.OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()) {
                    // A schedule instance lives in its sheet, so OwnerViewId serves as the sheet
                    // id and ScheduleId as the placed view.
                    if (!CanRead() || !Add(placements, ReadPlacement(
                        document, instance, instance.OwnerViewId, instance.ScheduleId, instance.Point, "schedule")))
                        return result with { Reason = stopped };
                }
            // Any of the listed element classes passes; family symbols pass only when their
            // category is one in the list.
            IList<ElementFilter> resourceFilters = [
                new ElementClassFilter(typeof(Level)),
                new ElementClassFilter(typeof(ViewFamilyType)),
                new ElementClassFilter(typeof(TextNoteType)),
                new ElementClassFilter(typeof(DimensionType)),
                new LogicalAndFilter(
                    new ElementClassFilter(typeof(FamilySymbol)),
                    new ElementMulticategoryFilter(new List<BuiltInCategory> {
                    BuiltInCategory.OST_TitleBlocks,
                    BuiltInCategory.OST_WindowTags,
                    BuiltInCategory.OST_DoorTags,
                    BuiltInCategory.OST_RoomTags,
                    (BuiltInCategory)(-2005008),
                    (BuiltInCategory)(-2005010),
                    (BuiltInCategory)(-2005011),
                    (BuiltInCategory)(-2005006),
                    (BuiltInCategory)(-2005001),
                    (BuiltInCategory)(-2005002),
                    (BuiltInCategory)(-2005027)
                    })),
            ];
            using var filter = new LogicalOrFilter(resourceFilters);
            using (var collector = new FilteredElementCollector(document))
                foreach (Element element in collector.WherePasses(filter)) {
                    // Non-linear dimension types are skipped before CanRead, so they count against
                    // no limit.
                    if (element is DimensionType dimensionType && dimensionType.StyleType != DimensionStyleType.Linear)
                        continue;
                    if (!CanRead() || !Add(resources, ReadResource(element)))
                        return result with { Reason = stopped };
                }

            // Maps each receipt key to the index of the first receipt row that used it.
            Dictionary<(string ProjectId, string BranchId, string SourceId, string Purpose), int>
                receiptKeys = [];
            // Without a loaded receipt schema the receipt group is skipped and the inventory can
            // still finish complete.
            Schema? receiptSchema = Schema.Lookup(RevitDrawingReceipts.ReceiptSchema);
            if (receiptSchema != null) {
                using var receiptFilter = new ExtensibleStorageFilter(RevitDrawingReceipts.ReceiptSchema);
                using var collector = new FilteredElementCollector(document);
                foreach (DataStorage storage in collector
                    .OfClass(typeof(DataStorage)).WherePasses(receiptFilter).Cast<DataStorage>()) {
                    if (!CanRead()) return result with { Reason = stopped };
                    // A receipt that cannot be read aborts the walk through the catch below
                    // instead of leaving a gap.
                    var receipt = RevitDrawingReceipts.Read(storage)
                        ?? throw new InvalidOperationException("A native drawing receipt could not be read.");
                    var row = new NativeDrawingReceiptRow(receipt.ProjectId, receipt.Publication.BranchId,
                        receipt.SourceId, receipt.Purpose, receipt.Kind, receipt.NativeUniqueId,
                        receipt.RelatedUniqueIds, RevitDrawingReceipts.Status(document, receipt));
                    var key = (receipt.ProjectId, receipt.Publication.BranchId, receipt.SourceId, receipt.Purpose);
                    // Duplicates mark both rows: with three receipts sharing a key, row 0 is
                    // rewritten to "conflict" and rows 1 and 2 are added as "conflict".
                    if (receiptKeys.TryGetValue(key, out int firstIndex)) {
                        receipts[firstIndex] = receipts[firstIndex] with { Status = "conflict" };
                        row = row with { Status = "conflict" };
                    } else receiptKeys.Add(key, receipts.Count);
                    if (!Add(receipts, row)) return result with { Reason = stopped };
                }
            }
            // A walk that reaches the end after the deadline is still reported incomplete.
            return watch.Elapsed < deadline ? result with { Complete = true }
                : result with { Reason = "Native drawing inventory exceeded its read time budget." };
        } catch (Exception exception) {
            // Rows read before the failure stay in the returned lists.
            return result with { Reason = "Native drawing inventory could not finish: " + exception.Message };
        }
    }

    /// <summary>
    /// Arms are tried in order, so title blocks are caught before the general family-symbol arm;
    /// anything else throws, and Read's catch turns that into a reason.
    /// </summary>
    private static NativeDrawingResource ReadResource(Element element) => element switch {
        Level level => new NativeDrawingResource(
            level.UniqueId, "level", level.Name, null, null, RevitLevelElevation.ProjectMeters(level)),
        ViewFamilyType family => new NativeDrawingResource(
            family.UniqueId, "view_family_type", family.Name, null, family.ViewFamily.ToString(), null),
        TextNoteType noteType => new NativeDrawingResource(
            noteType.UniqueId, "text_note_type", noteType.Name, null, null, null),
        DimensionType dimension => new NativeDrawingResource(
            dimension.UniqueId, "dimension_type", dimension.Name, dimension.FamilyName, dimension.StyleType.ToString(), null),
        FamilySymbol title when title.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks =>
            new NativeDrawingResource(title.UniqueId, "title_block_type", title.Name, title.FamilyName, null, null),
        FamilySymbol tag => new NativeDrawingResource(
            tag.UniqueId, "tag_type", tag.Name, tag.FamilyName, tag.Category?.Name, null),
        _ => throw new InvalidOperationException("An unexpected native drawing resource passed its class filter.")
    };

    /// <summary>
    /// Template control flags stay null on non-template views, and sheet bounds are read only for
    /// sheets that are not placeholders.
    /// </summary>
    private static NativeDrawingView ReadView(Document document, View view)
    {
        Level? level = view.GenLevel;
        ViewSheet? sheet = view as ViewSheet;
        ViewSchedule? schedule = view as ViewSchedule;
        bool? scale = null, range = null, farClip = null;
        if (view.IsTemplate) {
            var c = RevitDrawingViewSettings.ControlledBy(view);
            scale = c.Scale; range = c.Range; farClip = c.FarClip;
        }
        DrawingBox2? sheetBounds = sheet is { IsPlaceholder: false }
            ? RevitDrawingCreatorAnnotations.SheetBoundsOf(document, sheet) : null;
        return new NativeDrawingView(view.Id.Value, view.UniqueId, view.Name, view.ViewType.ToString(), view.IsTemplate,
            document.GetElement(view.ViewTemplateId)?.UniqueId, level?.UniqueId, level?.Name,
            level == null ? null : RevitLevelElevation.ProjectMeters(level), sheet?.SheetNumber, sheet?.IsPlaceholder,
            schedule?.Definition.CategoryId.Value) {
            ControlsScale = scale, ControlsViewRange = range, ControlsFarClipping = farClip,
            SheetBounds = sheetBounds,
        };
    }

    /// <summary>
    /// Throws when either id no longer resolves to a sheet and a view; only viewports get box
    /// bounds, and the placement point is stored in meters.
    /// </summary>
    private static NativeDrawingPlacement ReadPlacement(Document document, Element instance, ElementId sheetId,
        ElementId viewId, XYZ point, string kind)
    {
        if (document.GetElement(sheetId) is not ViewSheet sheet || document.GetElement(viewId) is not View view)
            throw new InvalidOperationException("Placement " + instance.UniqueId + " has no readable sheet or view.");
        DrawingBox2? bounds = instance is Viewport viewport
            ? RevitDrawingCreatorAnnotations.ViewportBoundsOf(viewport) : null;
        return new NativeDrawingPlacement(instance.Id.Value, instance.UniqueId, sheet.UniqueId,
            view.UniqueId, kind, RevitLengthUnits.ToMeters(point.X), RevitLengthUnits.ToMeters(point.Y)) {
            BoxBounds = bounds,
        };
    }
}
