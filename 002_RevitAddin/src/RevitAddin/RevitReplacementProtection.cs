namespace RevitAddin;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

/// <summary>
/// Answers what replacing or deleting an element would strand: the parts it
/// owns, the data people put on it and its parts, per-view presentation, and
/// extensible storage written by other tools.
/// </summary>
internal sealed class RevitReplacementProtection
{
    private readonly Document _document;
    private View[]? _views;
    private readonly Dictionary<long, bool> _overrides = [];

    /// <summary>The vendor id under which this tool's own schemas are registered.</summary>
    private const string FennoRaVendorId = "FennoRa";

    public RevitReplacementProtection(Document document) => _document = document;

    /// <summary>
    /// Whether any view in the document carries a per-element graphics
    /// override for <paramref name="element"/>.
    ///
    /// <para>One collector over the document's graphics-editable views,
    /// memoised per element.</para>
    ///
    /// <para>GetElementOverrides answers a default instance for a view
    /// that holds none, so difference from the default is the test, not
    /// presence.</para>
    /// </summary>
    public bool HasOverrides(Element element)
    {
        // Results are memoised by id for the life of this instance.
        if (_overrides.TryGetValue(element.Id.Value, out var any)) return any;
        // The view list is collected on the first call and reused for every later element.
        _views ??= new FilteredElementCollector(_document).OfClass(typeof(View))
            .Cast<View>().Where(v => v.AreGraphicsOverridesAllowed()).ToArray();
        // Any stops at the first view with authored presentation, so PresentationReads can be
        // smaller than the view count.
        any = _views.Any(view =>
        {
            // This counts per-view reads, and only on memo misses.
            PresentationReads++;
            return HasAuthoredPresentation(element, view);
        });
        _overrides[element.Id.Value] = any;
        return any;
    }

    internal int PresentationReads { get; private set; }

    public ReplacementState StateOf(Element original, IReadOnlySet<long> closure, bool owned, bool replaced,
        RevitReadOnlyFamilyValues? requiredOnReplacement = null)
    {
        var parts = closure
            .Where(id => id != original.Id.Value)
            .Select(id => _document.GetElement(new ElementId(id)))
            .ToArray();
        // The arguments are positional: owned, pinned, grouped, lost dependents, overrides, lost
        // parameters, foreign storage. The override walk runs only when owned, because && skips
        // the per-view reads otherwise.
        return new(owned, original.Pinned, original.GroupId != ElementId.InvalidElementId,
            original.GetDependentElements(null).Any(id => !closure.Contains(id.Value)) ||
                parts.Any(part => part is null || HasInternalHumanDataOfAPart(part, original)),
            owned && new[] { original }.Concat(parts.OfType<Element>()).Any(HasOverrides),
            WouldLoseParameters(original, replaced, requiredOnReplacement),
            HasForeignStorage(original));
    }

    /// <summary>
    /// Whether the replacement would lose a parameter value of the original,
    /// or no longer satisfy the values required on the replacement.
    /// </summary>
    private static bool WouldLoseParameters(Element original, bool replaced, RevitReadOnlyFamilyValues? requiredOnReplacement) =>
        requiredOnReplacement?.StillOnOriginal(original) == false ||
            original.Parameters.Cast<Parameter>().Any(
                p => NativePreservationPlan.RemovalLoses(FactsOf(p), replaced,
                    requiredOnReplacement?.Includes(p) ?? false));

    /// <summary>
    /// Whether the view holds a deliberate presentation for the element:
    /// hidden in the view, or pattern / colour / weight / transparency
    /// overrides. GetElementOverrides answers a default instance when the
    /// view holds nothing, so difference from the default is the test.
    /// </summary>
    internal static bool HasAuthoredPresentation(Element element, View view)
    {
        // Disposes the settings returned for each view.
        using var settings = view.GetElementOverrides(element.Id);
        // Hidden counts as authored even when the settings match the default.
        return element.IsHidden(view) || HasGraphics(settings);
    }

    /// <summary>
    /// True when the settings differ from a default one in anything a
    /// drawing shows. Any detail level other than Undefined counts.
    /// </summary>
    internal static bool HasGraphics(OverrideGraphicSettings settings) =>
        settings.ProjectionLineColor.IsValid ||
        settings.CutLineColor.IsValid ||
        settings.SurfaceForegroundPatternColor.IsValid ||
        settings.SurfaceBackgroundPatternColor.IsValid ||
        settings.CutForegroundPatternColor.IsValid ||
        settings.CutBackgroundPatternColor.IsValid ||
        settings.ProjectionLinePatternId != ElementId.InvalidElementId ||
        settings.CutLinePatternId != ElementId.InvalidElementId ||
        settings.SurfaceForegroundPatternId != ElementId.InvalidElementId ||
        settings.SurfaceBackgroundPatternId != ElementId.InvalidElementId ||
        settings.CutForegroundPatternId != ElementId.InvalidElementId ||
        settings.CutBackgroundPatternId != ElementId.InvalidElementId ||
        settings.ProjectionLineWeight != OverrideGraphicSettings.InvalidPenNumber ||
        settings.CutLineWeight != OverrideGraphicSettings.InvalidPenNumber ||
        settings.Transparency != 0 ||
        settings.Halftone ||
        settings.DetailLevel != ViewDetailLevel.Undefined ||
        !settings.IsSurfaceForegroundPatternVisible ||
        !settings.IsSurfaceBackgroundPatternVisible ||
        !settings.IsCutForegroundPatternVisible ||
        !settings.IsCutBackgroundPatternVisible;

    /// <summary>Returns Revit ids of hosted and dependent structural parts replaced hosts own.</summary>
    public static HashSet<long> DeletionClosure(Document document, Element original)
    {
        var ids = InternalDeletionIds(document, original);
        ids.UnionWith(NestedComponentIds(document, original));
        if (original is Stairs stairs) ids.UnionWith(StairsParts(document, stairs));
        if (original is Stairs or Railing) ids.UnionWith(RevitDependentElements.OwnRailingPartIds(original));
        // This runs after InternalDeletionIds because it checks whether the floor's sketch is
        // already in ids. It sees only what has been added so far, so the curtain parts added on
        // the next line cannot keep the sketch plane.
        if (original is Floor floor) ids.UnionWith(FloorSketchBookkeeping(floor, ids));
        ids.UnionWith(CurtainLayoutPartIds(original));
        return ids;
    }

    /// <summary>
    /// A floor's bookkeeping lines on its own sketch, when the sketch is in
    /// the closure. The sketch plane goes with them only when it has no
    /// other dependent outside the closure and those lines.
    /// </summary>
    private static IEnumerable<long> FloorSketchBookkeeping(Floor floor, HashSet<long> closure)
    {
        var sketch = RevitSketchRewrite.SketchOf(floor);
        // This returns nothing unless the floor's own sketch is already being deleted.
        if (sketch is null || !closure.Contains(sketch.Id.Value)) return [];
        var lines = sketch.GetAllElements()
            .Where(id =>
            {
                var element = floor.Document.GetElement(id);
                return element is ModelCurve { Category.BuiltInCategory: BuiltInCategory.OST_Lines } curve
                    && curve.get_Parameter(VersionSchemaId.Parameter) is not null;
            })
            .Select(id => id.Value).ToHashSet();
        var plane = sketch.SketchPlane;
        // The plane goes only when every dependent other than itself is in the closure or is one
        // of these lines.
        return plane.GetDependentElements(null)
            .All(id => id == plane.Id || closure.Contains(id.Value) || lines.Contains(id.Value))
            ? [.. lines, plane.Id.Value]
            : lines;
    }

    /// <summary>
    /// Structural parts found by walking one element's native subtree: a
    /// family instance names the instances nested in it, and every element
    /// names its own run-center-line parts.
    /// </summary>
    public static HashSet<long> DestructiveParts(Document document, Element root)
    {
        // A curtain wall's or a roof's grid members go with it.
        var ids = root is Wall { CurtainGrid: not null } or RoofBase ? [.. CurtainGridPartIds(root)] : new HashSet<long>();
        // The root's own id is not added. Only its parts are.
        var pending = new Queue<Element>([root]);
        while (pending.TryDequeue(out var element))
        {
            ids.UnionWith(RevitNativeObjectFacts.RunCenterLines(element).Select(part => part.Id.Value));
            if (element is FamilyInstance nested)
                foreach (var id in nested.GetSubComponentIds())
                    if (ids.Add(id.Value) && document.GetElement(id) is { } part) pending.Enqueue(part);
        }
        // A host's own sketch belongs to the host: its reference planes and
        // its sketch plane go with it.
        var sketch = RevitSketchRewrite.SketchOf(root);
        // A sketch owned by another element is left alone.
        if (sketch is not null && sketch.OwnerId == root.Id)
        {
            // Every reference plane among the root's dependents is taken, not only those drawn on
            // the sketch.
            ids.UnionWith(root.GetDependentElements(null)
                .Where(id => document.GetElement(id) is ReferencePlane).Select(id => id.Value));
            // Unlike InternalDeletionIds, the sketch plane here is taken without checking its
            // other dependents.
            ids.Add(sketch.SketchPlane.Id.Value);
        }
        return ids;
    }

    /// <summary>
    /// Family instances nested in the element, at any depth.
    /// </summary>
    public static HashSet<long> NestedComponentIds(Document document, Element element)
    {
        var ids = new HashSet<long>();
        var pending = new Queue<Element>([element]);
        while (pending.TryDequeue(out var current))
        {
            // Only family instances have sub-components. The starting element's own id is never
            // added.
            if (current is not FamilyInstance nested) continue;
            foreach (var id in nested.GetSubComponentIds())
                if (ids.Add(id.Value) && document.GetElement(id) is { } part) pending.Enqueue(part);
        }
        return ids;
    }

    /// <summary>
    /// The element, its internal dependents, and — when it owns a sketch —
    /// the sketch, its profile lines, its automatic and stamped constraints
    /// and, when nothing else depends on it, its sketch plane.
    /// </summary>
    public static HashSet<long> InternalDeletionIds(Document document, Element original)
    {
        // The original is always in its own closure.
        var result = new HashSet<long> { original.Id.Value };
        // Revit's own bookkeeping and run-center-line parts among the
        // element's dependents.
        result.UnionWith(original.GetDependentElements(null)
            .Where(id => document.GetElement(id) is { } dependent
                && (RevitNativeObjectFacts.IsRevitsBookkeeping(dependent)
                    || RevitNativeObjectFacts.IsRunCenterLinePart(original, dependent)))
            .Select(id => id.Value));
        var sketch = RevitSketchRewrite.SketchOf(original);
        if (sketch is not null && sketch.OwnerId == original.Id)
        {
            result.Add(sketch.Id.Value);
            var closureOfSketch = sketch.GetAllElements().ToHashSet();
            // The model lines behind the sketch's profile curves.
            foreach (var reference in sketch.Profile.Cast<CurveArray>()
                .SelectMany(array => array.Cast<Curve>()).Select(c => c.Reference))
                if (reference is not null &&
                    document.GetElement(reference) is ModelCurve own &&
                    closureOfSketch.Contains(own.Id))
                    result.Add(own.Id.Value);
            // The sketch's constraints: automatic ones, and those stamped
            // as the sketch's own.
            var sketchLocks = closureOfSketch.Select(document.GetElement).OfType<Dimension>()
                .Where(dimension => dimension.Category?.BuiltInCategory
                    is BuiltInCategory.OST_Constraints)
                .ToArray();
            result.UnionWith(AutomaticSketchDimensionIds(original));
            // A user-drawn constraint goes only when it is stamped as the sketch's own. Automatic
            // ones go unstamped.
            result.UnionWith(sketchLocks
                .Where(FennoRaStamp.SketchOwnLock.IsMarked)
                .Select(sketchLock => sketchLock.Id.Value));
            var plane = sketch.SketchPlane;
            // A plane with a dependent outside the result is kept.
            if (plane.GetDependentElements(null).All(
                id => id == plane.Id || result.Contains(id.Value))) result.Add(plane.Id.Value);
        }
        return result;
    }

    /// <summary>
    /// The automatic constraints on an owner's own sketch.
    /// </summary>
    public static HashSet<long> AutomaticSketchDimensionIds(Element owner)
    {
        var sketch = RevitSketchRewrite.SketchOf(owner);
        return sketch is not null && sketch.OwnerId == owner.Id
            ? sketch.GetAllElements()
                .Where(id => owner.Document.GetElement(id) is { } element
                    && RevitNativeObjectFacts.IsAutomaticSketchDimension(element))
                .Select(id => id.Value).ToHashSet()
            : [];
    }

    /// <summary>The owner's sketch constraints — automatic AND user.</summary>
    public static HashSet<long> SketchLockIds(Element owner)
    {
        var sketch = RevitSketchRewrite.SketchOf(owner);
        // This is not limited to sketches the owner owns, unlike AutomaticSketchDimensionIds.
        return sketch is not null
            ? sketch.GetAllElements().Select(owner.Document.GetElement)
                .OfType<Dimension>()
                .Where(dimension => dimension.Category?.BuiltInCategory is BuiltInCategory.OST_Constraints)
                .Select(dimension => dimension.Id.Value).ToHashSet()
            : [];
    }

    /// <summary>
    /// Stamps the sketch constraints that were not present in
    /// <paramref name="before"/> as the sketch's own.
    /// </summary>
    public static void MarkNewSketchLocks(Element owner, IReadOnlySet<long> before)
    {
        // before should be the SketchLockIds taken ahead of the edit. Anything present then stays
        // unstamped, so InternalDeletionIds will not delete it with the sketch.
        foreach (var id in SketchLockIds(owner).Where(id => !before.Contains(id)))
            FennoRaStamp.SketchOwnLock.Stamp(owner.Document.GetElement(new ElementId(id)));
    }


    private static IEnumerable<long> StairsParts(Document document, Stairs stairs)
    {
        // Only runs, landings, paths and railings among the dependents go with the stairs.
        return stairs.GetDependentElements(null).Where(id => document.GetElement(id) is StairsRun or StairsLanding or StairsPath or Railing).Select(id => id.Value);
    }

    /// <summary>
    /// True when an internal part is pinned or carries data a re-authored
    /// part would lose.
    /// </summary>
    public static bool HasInternalHumanData(Element element) =>
        element.Pinned || HasHumanDataBesidesPin(element);


    private static bool HasInternalHumanDataOfAPart(Element part, Element owner) =>
        HumanDataOfAPart(part, owner) is not null;

    /// <summary>
    /// What a single part stands to lose in a host rebuild, as a short
    /// phrase, or null when nothing.
    /// </summary>
    internal static string? HumanDataOfAPart(Element part) =>
        HumanDataOfAPart(part, null);

    private static string? HumanDataOfAPart(Element part, Element? owner)
    {
        // Only the owner's run-center-line parts may mirror the owner's text. Other parts get no
        // exemption.
        var ownerOfThisSubtree = owner is not null && RevitNativeObjectFacts.IsRunCenterLinePart(owner, part) ? owner : null;

        // A continuous rail is normally pinned to its railing type, so being unpinned is the loss.
        // Curtain grid members ignore the pin. Every other part reports a pin first.
        return part is ContinuousRail ? part.Pinned ? HumanDataBesidesPin(part) : "unpinned from its railing type"
            : part is CurtainGridLine or Mullion or Panel
            ? HumanDataBesidesPin(part) : part.Pinned ? "pinned" : HumanDataBesidesPin(part, ownerOfThisSubtree);
    }

    /// <summary>
    /// The curtain grid members that belong to the layout and may be
    /// regenerated with it. Returns the ids.
    /// </summary>
    public static IEnumerable<long> CurtainLayoutPartIds(Element host)
    {
        var parts = CurtainGridPartIds(host).Select(id => host.Document.GetElement(new ElementId(id))).ToArray();
        // The layout panel type is chosen from the types of all the grid's panels.
        var layoutPanelType = NativePreservationPlan.LayoutPanelType(parts.OfType<Panel>().Select(panel => panel.GetTypeId().Value));
        // CurtainGridPartIds yields only the three member kinds, so the default arm is always a
        // panel.
        return parts.Where(part => NativePreservationPlan.IsCurtainLayoutPart(part switch { CurtainGridLine => CurtainPart.GridLine, Mullion => CurtainPart.Mullion, _ => CurtainPart.Panel }, part.Pinned, HasHumanDataBesidesPin(part), part.GetTypeId().Value == layoutPanelType)).Select(part => part.Id.Value);
    }

    /// <summary>The curtain grid's own member ids: grid lines, mullions and panels.</summary>
    internal static IEnumerable<long> CurtainGridPartIds(Element host) =>
        host.GetDependentElements(null).Where(id =>
        {
            var element = host.Document.GetElement(id);
            return element is CurtainGridLine or Mullion or Panel;
        }).Select(id => id.Value);

    /// <summary>A segment that exists on the line but is absent from the grid.</summary>
    internal static bool HasRemovedSegment(CurtainGridLine line) => line.ExistingSegmentCurves.Size != line.AllSegmentCurves.Size;

    private static bool HasHumanDataBesidesPin(Element element) => HumanDataBesidesPin(element) is not null;

    /// <summary>
    /// What the element carries besides a pin that a rebuild would lose —
    /// foreign storage, a removed grid segment, or the first parameter a
    /// person set — as a short phrase, null when nothing.
    /// </summary>
    private static string? HumanDataBesidesPin(Element element, Element? mirroredFrom = null)
    {
        // The checks run in a fixed order and the first hit names the loss: storage, then a
        // removed segment, then the first person's parameter.
        if (HasForeignStorage(element)) return "foreign storage";
        if (element is CurtainGridLine grid && HasRemovedSegment(grid)) return "a removed grid segment";
        var parameter = element.Parameters.Cast<Parameter>().FirstOrDefault(
            parameter => IsAPersonsValue(parameter) && !MirrorsRootText(parameter, mirroredFrom));
        return parameter is null ? null : $"parameter '{parameter.Definition?.Name}' ({parameter.Id.Value})";
    }

    /// <summary>
    /// Whether the parameter restates the root's own text value for the
    /// same built-in parameter, without a global parameter association.
    /// </summary>
    private static bool MirrorsRootText(Parameter parameter, Element? root)
    {
        // Only these two built-in ids can mirror. Both values must be strings and match ordinally.
        if (root is null ||
            parameter.Id.Value is not (-1001203L or -1010106L) ||
            root.get_Parameter((BuiltInParameter)parameter.Id.Value) is not Parameter source ||
            parameter.StorageType != StorageType.String || source.StorageType != StorageType.String ||
            !string.Equals(parameter.AsString(), source.AsString(), StringComparison.Ordinal)) return false;

        // A matching value bound to a global parameter still counts as a person's value.
        return !FactsOf(parameter).GlobalParameterAssociation;
    }

    /// <summary>
    /// Whether a parameter value was put there by someone rather than
    /// being plumbing every element carries.
    /// </summary>
    private static bool IsAPersonsValue(Parameter p) => NativePreservationPlan.IsAPersonsValue(FactsOf(p));

    private static PartParameterFacts FactsOf(Parameter p)
    {
        // A negative id is built-in. A positive one is shared when it is flagged shared or bound
        // in the document; otherwise it is a family parameter.
        var source = p.Id.Value < 0
            ? ParameterSource.BuiltIn
            : p.IsShared || p.Element.Document.ParameterBindings.Contains(p.Definition)
                ? ParameterSource.Shared : ParameterSource.Family;
        var associatedGlobal = HasGlobalAssociation(p);
        // This is overridable only for the two mirrorable ids, and only when they hold non-empty
        // text.
        var overridable = p.Id.Value is (-1001203L or -1010106L) && !string.IsNullOrEmpty(p.AsString());
        // This reads Parameter's own IsReadOnly, not APIObject's member of the same name.
        return new(p.HasValue, source, p.IsReadOnly,
            RevitIfcPsetParameters.IsIntegrationParameter(p), associatedGlobal, overridable);
    }

    /// <summary>
    /// Whether the parameter is associated with a global parameter.
    /// </summary>
    internal static bool HasGlobalAssociation(Parameter p) =>
        p.CanBeAssociatedWithGlobalParameters() &&
        p.GetAssociatedGlobalParameter() != ElementId.InvalidElementId;

    /// <summary>
    /// Whether the element carries extensible storage that is not this
    /// tool's own.
    /// </summary>
    public static bool HasForeignStorage(Element element) => ForeignStorageSchemaIds(element).Any();

    /// <summary>
    /// Whether the element carries storage that is not one of the known
    /// schemas but is registered under this tool's vendor id.
    /// </summary>
    public static bool HasUnqualifiedFennoRaStorage(Element element) =>
        ForeignStorageSchemaIds(element).Any(id =>
            Schema.Lookup(id) is { } schema &&
            string.Equals(schema.VendorId, FennoRaVendorId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The extensible-storage schemas an element carries that are NOT our own.
    /// Our own are a fixed set of schema ids, plus view marks on stairs and
    /// levels that match the written value, model group labels on native
    /// storage carriers, and constraint schemas on dimensions.
    /// </summary>
    public static IEnumerable<Guid> ForeignStorageSchemaIds(Element element)
    {
        return element.GetEntitySchemaGuids().Where(id =>
        {
            if (OwnedInstanceSchemaIds.Contains(id) || FennoRaWrittenLevel.KnownSchemaIds.Contains(id)) return false;
            // A view mark is this tool's own only on stairs and levels, and only while it still
            // matches the written value.
            if (id == FennoRaViewMark.SchemaGuid && (element is Stairs or Level && FennoRaViewMark.MatchesWrittenValue(element))) return false;
            if (id == RevitModelGroupLabel.SchemaGuid && RevitModelGroupLabel.IsNativeStorageCarrier(element)) return false;
            // The constraint schema is this tool's own only on dimensions. On anything else it is
            // foreign.
            return element is not Dimension || id != RevitConstraintCreator.SchemaGuid;
        });
    }

    /// <summary>
    /// Schemas this tool writes must be listed here, or every element carrying them reads as
    /// holding foreign storage.
    /// </summary>
    private static readonly HashSet<Guid> OwnedInstanceSchemaIds =
    [
        new("D3A1F6C8-27B4-4E59-9C0A-71E8B5D2F436"),
        new("984E7CE3-20E2-4921-A9F7-618EB7854EBD"),
        new("2F7A1C64-58B3-4E19-9D06-7C3E8B4A0F52"),
        new("6A1D47E2-93C8-4B05-A7F3-2C58E91B0D64"),
        new("491B9C09-1908-4BAB-9A71-EE9C4D28AD87"),
        new("4FDDBCCD-98AF-425B-A78E-C0D30DB076DB"),
        FennoRaOwnedRailing.SchemaGuid,
        FennoRaStamp.SketchOwnLock.SchemaGuid,
        RevitPlacedTypeStamp.SchemaGuid,
        RevitCurtainCellPanelStamp.SchemaGuid,
        FennoRaWrittenPhases.SchemaGuid,
    ];

}
