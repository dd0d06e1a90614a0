/*
 * Resolves, creates and re-checks native Revit drawing elements that a NativeDrawingSpec
 * describes. References turns each unique id in a spec into a live element of the expected kind
 * and throws on the first one that is missing or has the wrong family, category or state. Create
 * picks a builder from the spec's Kind string and returns the new element together with any
 * elements made alongside it. Verify then compares that element against the spec and throws with
 * placement diagnostics on a mismatch. FindVerifiedParentMarker and MarkerHoldsElevation find the
 * one marker that owns an elevation recorded in a receipt, and spec lengths pass through
 * RevitLengthUnits.ToFeet before reaching the API.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitDrawingCreator
{
    /// <summary>
    /// Three cases give the same exception: a null or empty id, an id that no longer resolves, and
    /// an element of another type. Callers can therefore treat all three as "gone". For example,
    /// Require&lt;Level&gt; throws on an id that now resolves to a wall.
    /// </summary>
    internal static T Require<T>(Document document, string uid) where T : Element
    {
        return string.IsNullOrEmpty(uid) || document.GetElement(uid) is not T item
            ? throw new InvalidOperationException($"The requested {typeof(T).Name} no longer exists.")
            : item;
    }

    /// <summary>
    /// Collects the elements in a fixed order: simple references, then the explicit view type, then
    /// view and sheet references. The first failed check throws and nothing is returned.
    /// </summary>
    internal static Element[] References(Document document, NativeDrawingSpec drawing)
    {
        List<Element> result = [];
        CollectSimpleReferences(document, drawing, result);
        if (drawing.ViewTypeUniqueId is not null)
        {
            ViewFamilyType viewType = Require<ViewFamilyType>(document, drawing.ViewTypeUniqueId);
            // Every kind other than floor_plan, ceiling_plan and three_d_view falls to the default
            // arm, so a view type given for any such kind must belong to the Elevation family.
            ViewFamily expectedFamily = drawing.Kind switch
            {
                "floor_plan" => ViewFamily.FloorPlan,
                "ceiling_plan" => ViewFamily.CeilingPlan,
                "three_d_view" => ViewFamily.ThreeDimensional,
                _ => ViewFamily.Elevation
            };
            if (viewType.ViewFamily != expectedFamily)
            {
                throw new InvalidOperationException("The explicit native view type has the wrong view family.");
            }
            result.Add(viewType);
        }
        CollectViewAndSheetReferences(document, drawing, result);
        // One element may be named twice, for instance as the target and again in
        // ReferenceUniqueIds. DistinctBy keeps only its first occurrence, so the collection order
        // above is preserved.
        return result.DistinctBy(element => element.Id.Value).ToArray();
    }

    /// <summary>
    /// Each id is resolved only when present, and absent ids are skipped rather than treated as
    /// errors. These lookups check only the element's type, unlike the role checks in
    /// CollectViewAndSheetReferences.
    /// </summary>
    private static void CollectSimpleReferences(Document document, NativeDrawingSpec drawing, List<Element> result)
    {
        if (drawing.TextTypeUniqueId is not null)
        {
            result.Add(Require<TextNoteType>(document, drawing.TextTypeUniqueId));
        }
        if (drawing.TagTypeUniqueId is not null)
        {
            result.Add(Require<FamilySymbol>(document, drawing.TagTypeUniqueId));
        }
        if (drawing.TargetUniqueId is not null)
        {
            result.Add(Require<Element>(document, drawing.TargetUniqueId));
        }
        if (drawing.DimensionTypeUniqueId is not null)
        {
            result.Add(Require<DimensionType>(document, drawing.DimensionTypeUniqueId));
        }
        // An empty list adds nothing, but every listed id must resolve.
        if (drawing.ReferenceUniqueIds is { } uids)
        {
            foreach (string uid in uids)
            {
                result.Add(Require<Element>(document, uid));
            }
        }
        if (drawing.MarkerUniqueId is not null)
        {
            result.Add(Require<ElevationMarker>(document, drawing.MarkerUniqueId));
        }
        if (drawing.LevelUniqueId is not null)
        {
            result.Add(Require<Level>(document, drawing.LevelUniqueId));
        }
    }

    /// <summary>
    /// Each element here must have the right type and also the right role. The checks reject a
    /// non-template given as a template, and a template or non-floor-plan view given as an
    /// elevation host. They also reject a non-titleblock symbol, a placeholder sheet and a template
    /// given as the placed view.
    /// </summary>
    private static void CollectViewAndSheetReferences(Document document, NativeDrawingSpec drawing, List<Element> result)
    {
        if (drawing.TemplateUniqueId is not null)
        {
            View template = Require<View>(document, drawing.TemplateUniqueId);
            if (!template.IsTemplate)
            {
                throw new InvalidOperationException("The requested template is not a native view template.");
            }
            result.Add(template);
        }
        if (drawing.HostPlanUniqueId is not null)
        {
            ViewPlan host = Require<ViewPlan>(document, drawing.HostPlanUniqueId);
            if (host.IsTemplate || host.ViewType != ViewType.FloorPlan)
            {
                throw new InvalidOperationException("An elevation requires an actual floor plan host.");
            }
            result.Add(host);
        }
        if (drawing.TitleBlockTypeUniqueId is not null)
        {
            FamilySymbol titleBlock = Require<FamilySymbol>(document, drawing.TitleBlockTypeUniqueId);
            // A symbol with no category yields null here, which never equals OST_TitleBlocks, so
            // it is rejected.
            if (titleBlock.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
            {
                throw new InvalidOperationException("The explicit titleblock type has the wrong native category.");
            }
            result.Add(titleBlock);
        }
        if (drawing.SheetUniqueId is not null)
        {
            ViewSheet sheet = Require<ViewSheet>(document, drawing.SheetUniqueId);
            if (sheet.IsPlaceholder)
            {
                throw new InvalidOperationException("A placeholder sheet cannot host a drawing.");
            }
            result.Add(sheet);
        }
        if (drawing.ViewUniqueId is not null)
        {
            View view = Require<View>(document, drawing.ViewUniqueId);
            // && binds tighter than ||, so templates are always rejected. For schedule_placement
            // the view must also be a ViewSchedule.
            if (view.IsTemplate || drawing.Kind == "schedule_placement" && view is not ViewSchedule)
            {
                throw new InvalidOperationException("The requested drawing cannot be placed on the sheet.");
            }
            result.Add(view);
        }
    }

    /// <summary>
    /// Returns a marker only when every condition holds. The receipt must belong to this project
    /// and branch, be an elevation receipt for this exact view, and report the status "surviving".
    /// Exactly one of its related ids must also resolve to a matching marker that holds the view.
    /// Any failure returns null instead of throwing.
    /// </summary>
    internal static ElevationMarker? FindVerifiedParentMarker(
        Document document,
        NativeDrawingReceipt elevationReceipt,
        ViewSection elevation,
        string projectId,
        string branchId)
    {
        // The receipt's null check comes before any of its members are read, so short-circuiting
        // keeps those reads safe. The 16-entry cap on RelatedUniqueIds limits the lookups done
        // below.
        if (elevation.ViewType != ViewType.Elevation
            || elevation.IsTemplate
            || elevationReceipt is null
            || elevationReceipt.ProjectId != projectId
            || elevationReceipt.Publication.BranchId != branchId
            || elevationReceipt.Kind != "elevation"
            || elevationReceipt.NativeUniqueId != elevation.UniqueId
            || elevationReceipt.RelatedUniqueIds.Length > 16
            || RevitDrawingReceipts.Status(document, elevationReceipt) != "surviving")
        {
            return null;
        }
        // OfType drops ids that resolve to nothing or to elements that are not markers, so stale
        // related ids are ignored rather than failing.
        ElevationMarker[] candidates = elevationReceipt.RelatedUniqueIds
            .Select(document.GetElement)
            .OfType<ElevationMarker>()
            .Where(marker => RevitDrawingReceipts.Matches(marker, elevationReceipt)
                && MarkerHoldsElevation(marker, elevation.Id))
            .DistinctBy(marker => marker.Id.Value)
            .ToArray();
        // Finding no candidate and finding several both give null, so an ambiguous owner is
        // treated as no owner.
        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Scans every slot of the marker for the elevation's id. A MaximumViewCount outside 1 to 4
    /// returns false before GetViewId is called. For example, a four-slot marker holding the view
    /// in slot 2 returns true.
    /// </summary>
    internal static bool MarkerHoldsElevation(ElevationMarker marker, ElementId elevationId)
    {
        int count = marker.MaximumViewCount;
        return count is >= 1 and <= 4 && Enumerable.Range(0, marker.MaximumViewCount).Any(slot => marker.GetViewId(slot) == elevationId);
    }

    /// <summary>
    /// Returns the primary element and the elements created with it: the new marker for a fresh
    /// elevation and the titleblock instance for a sheet. The other builders return an empty array.
    /// A null id reaching Require throws its usual "no longer exists" exception.
    /// </summary>
    internal static (Element PrimaryElement, Element[] ScopedRelatedElements) Create(Document document, NativeDrawingSpec drawing)
    {
        return drawing.Kind switch
        {
            "text_note" => CreateTextNote(document, drawing),
            "floor_plan" or "ceiling_plan" => CreatePlan(document, drawing),
            "elevation" => CreateElevation(document, drawing),
            "three_d_view" => RevitDrawingCreatorAnnotations.CreateThreeD(document, drawing),
            "tag" => RevitDrawingCreatorAnnotations.CreateTag(document, drawing),
            "dimension" => RevitDrawingCreatorAnnotations.CreateDimension(document, drawing),
            "sheet" => CreateSheet(document, drawing),
            "viewport" => CreateViewport(document, drawing),
            "schedule_placement" => (ScheduleSheetInstance.Create(
                document,
                Require<ViewSheet>(document, drawing.SheetUniqueId!).Id,
                Require<ViewSchedule>(document, drawing.ViewUniqueId!).Id,
                PaperPoint(drawing.Point!)), []),
            _ => throw new InvalidOperationException("This native drawing kind is unsupported.")
        };
    }

    private static (Element, Element[]) CreateTextNote(Document document, NativeDrawingSpec drawing)
    {
        TextNote note = TextNote.Create(
            document,
            Require<View>(document, drawing.ViewUniqueId!).Id,
            Point(drawing.Origin!),
            drawing.Text!,
            Require<TextNoteType>(document, drawing.TextTypeUniqueId!).Id);
        // Trailing CR and LF are stripped on both sides, so the note still counts as matching if
        // its stored text gains or loses a final line break. The type is re-read to confirm it was
        // kept.
        if (note.Text.TrimEnd('\r', '\n') != drawing.Text!.TrimEnd('\r', '\n')
            || note.GetTypeId() != Require<TextNoteType>(document, drawing.TextTypeUniqueId!).Id)
        {
            throw new InvalidOperationException("The native text note did not retain its requested text and type.");
        }
        return (note, []);
    }

    private static (Element, Element[]) CreatePlan(Document document, NativeDrawingSpec drawing)
    {
        ViewPlan plan = ViewPlan.Create(
            document,
            Require<ViewFamilyType>(document, drawing.ViewTypeUniqueId!).Id,
            Require<Level>(document, drawing.LevelUniqueId!).Id);
        // View settings are applied only after the plan exists on its level and view type.
        RevitDrawingViewSettings.Configure(document, plan, drawing);
        return (plan, []);
    }

    private static (Element, Element[]) CreateElevation(Document document, NativeDrawingSpec drawing)
    {
        ViewPlan host = Require<ViewPlan>(document, drawing.HostPlanUniqueId!);
        // There are two paths. One fills a slot on an existing marker, whose direction is fixed
        // and can only be checked. The other creates a new marker and rotates it until its slot 0
        // faces the requested direction.
        if (drawing.MarkerUniqueId is not null)
        {
            ElevationMarker marker = Require<ElevationMarker>(document, drawing.MarkerUniqueId);
            int slot = drawing.MarkerSlot!.Value;
            // || short-circuits, so IsAvailableIndex is only asked about slots below
            // MaximumViewCount.
            if (slot >= marker.MaximumViewCount || !marker.IsAvailableIndex(slot))
            {
                throw new InvalidOperationException($"ElevationMarker slot {slot} is not available.");
            }
            ViewSection view = marker.CreateElevation(document, host.Id, slot);
            // Regenerating makes ViewDirection reflect the new view before it is compared. On this
            // path the direction is optional.
            document.Regenerate();
            if (drawing.Direction is { } markerDirection
                && !view.ViewDirection.IsAlmostEqualTo(new XYZ(markerDirection.X, markerDirection.Y, markerDirection.Z)))
            {
                throw new InvalidOperationException("The shared elevation marker slot direction differs from the requested direction.");
            }
            RevitDrawingViewSettings.Configure(document, view, drawing);
            return (view, []);
        }
        XYZ origin = Point(drawing.Origin!);
        // A spec without a scale uses 48.
        int scale = drawing.Scale.GetValueOrDefault(48);
        ElevationMarker createdMarker = ElevationMarker.CreateElevationMarker(
            document,
            Require<ViewFamilyType>(document, drawing.ViewTypeUniqueId!).Id,
            origin,
            scale);
        ViewSection elevation = createdMarker.CreateElevation(document, host.Id, 0);
        document.Regenerate();
        DrawingPoint3 direction = drawing.Direction!;
        XYZ current = elevation.ViewDirection;
        // The angle is the difference between the requested heading and the current heading in
        // plan. For example, with current (0,1,0) at π/2 and requested (1,0,0) at 0, the angle is
        // −π/2, a quarter turn clockwise about the vertical line through origin.
        double angle = Math.Atan2(direction.Y, direction.X) - Math.Atan2(current.Y, current.X);
        ElementTransformUtils.RotateElement(
            document,
            createdMarker.Id,
            Line.CreateUnbound(origin, XYZ.BasisZ),
            angle);
        document.Regenerate();
        // The rotation used only X and Y, but this check compares the whole vector including Z, so
        // any Z difference in the request fails here.
        if (!elevation.ViewDirection.IsAlmostEqualTo(new XYZ(direction.X, direction.Y, direction.Z)))
        {
            throw new InvalidOperationException("The native elevation did not reach its requested direction.");
        }
        RevitDrawingViewSettings.Configure(document, elevation, drawing);
        // The created marker is returned as a related element so it is tracked with the elevation.
        return (elevation, [createdMarker]);
    }

    private static (Element, Element[]) CreateSheet(Document document, NativeDrawingSpec drawing)
    {
        FamilySymbol titleBlock = Require<FamilySymbol>(document, drawing.TitleBlockTypeUniqueId!);
        ViewSheet sheet = ViewSheet.Create(document, titleBlock.Id);
        sheet.Name = drawing.Name!;
        sheet.SheetNumber = drawing.SheetNumber!;
        // Regenerating makes the titleblock instance visible to GetDependentElements. Exactly one
        // instance of the requested type must exist, and it becomes the related element.
        document.Regenerate();
        Element[] related = sheet.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_TitleBlocks))
            .Select(document.GetElement)
            .ToArray();
        if (related.Length != 1 || related[0].GetTypeId() != titleBlock.Id)
        {
            throw new InvalidOperationException("The sheet did not retain its requested titleblock.");
        }
        return (sheet, related);
    }

    private static (Element, Element[]) CreateViewport(Document document, NativeDrawingSpec drawing)
    {
        ViewSheet sheet = Require<ViewSheet>(document, drawing.SheetUniqueId!);
        View view = Require<View>(document, drawing.ViewUniqueId!);
        // The view is checked before creation, so a view that cannot go on this sheet throws the
        // message below.
        if (!Viewport.CanAddViewToSheet(document, sheet.Id, view.Id))
        {
            throw new InvalidOperationException("The native view cannot be placed on this sheet.");
        }
        Viewport viewport = Viewport.Create(document, sheet.Id, view.Id, PaperPoint(drawing.Point!));
        document.Regenerate();
        // The box center is set again after regeneration so that Verify can compare it with the
        // requested point within tolerance.
        viewport.SetBoxCenter(PaperPoint(drawing.Point!));
        return (viewport, []);
    }

    /// <summary>
    /// Converts each coordinate through RevitLengthUnits.ToFeet.
    /// </summary>
    internal static XYZ Point(DrawingPoint3 point)
        => new(
            RevitLengthUnits.ToFeet(point.X),
            RevitLengthUnits.ToFeet(point.Y),
            RevitLengthUnits.ToFeet(point.Z));

    /// <summary>
    /// Sheet positions lie in the paper plane, so Z is always 0.
    /// </summary>
    private static XYZ PaperPoint(DrawingPoint2 point)
        => new(RevitLengthUnits.ToFeet(point.X), RevitLengthUnits.ToFeet(point.Y), 0);

    /// <summary>
    /// X and Y must each match within 1e-7 feet after conversion, and Z is not compared.
    /// </summary>
    private static bool PaperPositionMatches(XYZ actual, DrawingPoint2 point)
        => Math.Abs(actual.X - RevitLengthUnits.ToFeet(point.X)) <= 0.0000001
            && Math.Abs(actual.Y - RevitLengthUnits.ToFeet(point.Y)) <= 0.0000001;

    /// <summary>
    /// The identity and placement check runs first, and a failure throws with a description from
    /// RevitDrawingPlacementDiagnostics. The kind-specific checks run only after it passes.
    /// </summary>
    internal static void Verify(Element target, NativeDrawingSpec drawing)
    {
        if (!IdentityMatches(target, drawing))
        {
            throw new InvalidOperationException(
                "The native drawing did not retain its requested identity or placement. "
                + RevitDrawingPlacementDiagnostics.Describe(target, drawing));
        }
        if (target is View3D three && drawing.Kind == "three_d_view")
        {
            RevitDrawingCreatorAnnotations.VerifyThreeD(three, drawing);
        }
        // Any View reaches this switch, but view settings are verified only for the floor_plan,
        // ceiling_plan and elevation kinds.
        if (target is View native3d)
        {
            switch (drawing.Kind)
            {
                case "floor_plan":
                case "ceiling_plan":
                case "elevation":
                    RevitDrawingViewSettings.Verify(native3d, drawing);
                    break;
            }
        }
    }

    private static bool IdentityMatches(Element target, NativeDrawingSpec drawing)
    {
        // Any other element type never matches. An elevation with no requested direction matches
        // any direction. For an IndependentTag, an unset Leader means no leader is expected.
        return target switch
        {
            Viewport viewport => ViewportMatches(viewport, drawing),
            ScheduleSheetInstance schedule => ScheduleMatches(schedule, drawing),
            TextNote note => TextNoteMatches(note, drawing),
            ViewSheet sheet => sheet.SheetNumber == drawing.SheetNumber && sheet.Name == drawing.Name,
            ViewSection elevation => drawing.Direction is null
                || elevation.ViewDirection.IsAlmostEqualTo(new XYZ(drawing.Direction.X, drawing.Direction.Y, drawing.Direction.Z)),
            ViewPlan plan => plan.GenLevel.UniqueId == drawing.LevelUniqueId,
            View3D three => three.Name == drawing.Name,
            IndependentTag tag => tag.OwnerViewId == Require<View>(target.Document, drawing.ViewUniqueId!).Id
                && tag.GetTypeId() == Require<FamilySymbol>(target.Document, drawing.TagTypeUniqueId!).Id
                && tag.HasLeader == drawing.Leader.GetValueOrDefault(),
            RoomTag tag => tag.View.Id == Require<View>(target.Document, drawing.ViewUniqueId!).Id
                && tag.RoomTagType.Id == Require<FamilySymbol>(target.Document, drawing.TagTypeUniqueId!).Id,
            Dimension dimension => dimension.View.Id == Require<View>(target.Document, drawing.ViewUniqueId!).Id
                && dimension.DimensionType.Id == Require<DimensionType>(target.Document, drawing.DimensionTypeUniqueId!).Id,
            _ => false
        };
    }

    /// <summary>
    /// The viewport must sit on the requested sheet, show the requested view, be unrotated and be
    /// centred on the requested point.
    /// </summary>
    private static bool ViewportMatches(Viewport viewport, NativeDrawingSpec drawing)
        => viewport.SheetId == Require<ViewSheet>(viewport.Document, drawing.SheetUniqueId!).Id
            && viewport.ViewId == Require<View>(viewport.Document, drawing.ViewUniqueId!).Id
            && viewport.Rotation == ViewportRotation.None
            && PaperPositionMatches(viewport.GetBoxCenter(), drawing.Point!);

    /// <summary>
    /// Matches on the owning sheet, the placed schedule and the insertion point.
    /// </summary>
    private static bool ScheduleMatches(ScheduleSheetInstance schedule, NativeDrawingSpec drawing)
        => schedule.OwnerViewId == Require<ViewSheet>(schedule.Document, drawing.SheetUniqueId!).Id
            && schedule.ScheduleId == Require<ViewSchedule>(schedule.Document, drawing.ViewUniqueId!).Id
            && PaperPositionMatches(schedule.Point, drawing.Point!);

    private static bool TextNoteMatches(TextNote note, NativeDrawingSpec drawing)
    {
        return note.OwnerViewId == Require<View>(note.Document, drawing.ViewUniqueId!).Id
            && note.GetTypeId() == Require<TextNoteType>(note.Document, drawing.TextTypeUniqueId!).Id
            && note.Text.TrimEnd('\r', '\n') == drawing.Text!.TrimEnd('\r', '\n')
            && TextPositionMatches(note, drawing);
    }

    /// <summary>
    /// Only the offset within the view's plane is compared, by projecting it onto RightDirection
    /// and UpDirection. Depth is ignored. For example, in a plan with right (1,0,0) and up (0,1,0),
    /// an offset of (0,0,5) still passes.
    /// </summary>
    private static bool TextPositionMatches(TextNote note, NativeDrawingSpec drawing)
    {
        View view = Require<View>(note.Document, drawing.ViewUniqueId!);
        XYZ offset = note.Coord - Point(drawing.Origin!);
        return Math.Abs(offset.DotProduct(view.RightDirection)) <= 0.0000001
            && Math.Abs(offset.DotProduct(view.UpDirection)) <= 0.0000001;
    }
}
