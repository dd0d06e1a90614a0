using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Governs a Level move, rename, or Delete.
/// The native document is the witness for "what uses a Level"; the addin's
/// own index remains the write surface.  A census that cannot surely
/// account for the document must refuse everything rather than approve a
/// Level-touching write.
///
/// Plans the addin authored on their own Level are either provisioned
/// plans, which a move carries with the Level, or plans kept for a
/// person's work, which refuse the move with their own reason.
/// </summary>
internal sealed class RevitLevelReferenceCensus
{
    private readonly LevelReferenceIndex _index;
    private readonly string? _unavailable;
    // Plan ids to the reason they are kept, from ProvisionedPlan.PersonsWork.
    private readonly IReadOnlyDictionary<long, string> _plansKeptForPersonsWork;
    // Each provisioned plan's own parts, grouped by its generating Level.
    private readonly IReadOnlyDictionary<long, HashSet<long>> _ownPlanPartsByLevel;

    // Counts native census captures.
    internal static long CaptureCount { get; private set; }

    private const double LevelPlaneToleranceFeet = 1e-09;

    private const string ConstraintIdentityField = "Identity";

    private RevitLevelReferenceCensus(
        LevelReferenceIndex index,
        string? unavailable,
        IReadOnlyDictionary<long, string> plansKeptForPersonsWork,
        IReadOnlyDictionary<long, HashSet<long>> ownPlanPartsByLevel)
    {
        _index = index;
        _unavailable = unavailable;
        _plansKeptForPersonsWork = plansKeptForPersonsWork;
        _ownPlanPartsByLevel = ownPlanPartsByLevel;
    }

    internal static RevitLevelReferenceCensus Capture(Document document)
    {
        CaptureCount++;
        var references = new List<LevelReferences>();
        var kept = new Dictionary<long, string>();
        var partsByLevel = new Dictionary<long, HashSet<long>>();
        string? unavailable = document.IsFamilyDocument ? "Family document level effects are not qualified." : null;
        try
        {
            // The OR of a type filter and its inverse matches every element, types and instances
            // alike, since a collector must have a filter before it can be iterated.
            var elements = new FilteredElementCollector(document).WherePasses(new LogicalOrFilter(
                new ElementIsElementTypeFilter(),
                new ElementIsElementTypeFilter(inverted: true))).ToElements().ToArray();
            var levels = elements.OfType<Level>().Select(level => level.Id.Value).ToHashSet();
            // FennoRa-authored plans only: a plan a human built is never touched.
            var ownPlans = elements.OfType<ViewPlan>()
                .Where(plan => !plan.IsTemplate && plan.GenLevel != null && FennoRaViewMark.IsViewAuthored(plan))
                .ToDictionary(plan => plan.Id.Value);
            // view-owned elements placed in one of those plans
            var hostedElements = elements.Where(
                element => element is not View && ownPlans.ContainsKey(element.OwnerViewId.Value)).ToLookup(element => element.OwnerViewId.Value);
            var viewports = elements.OfType<Viewport>().Where(viewport => ownPlans.ContainsKey(viewport.ViewId.Value))
                .ToLookup(viewport => viewport.ViewId.Value, viewport => SheetLabel(document, viewport));
            foreach (var plan in ownPlans.Values)
            {
                // GetDependentElements includes the plan itself, so it is dropped when naming
                // dependent views and added back to the parts list only if the plan is not kept.
                var own = plan.GetDependentElements(null).Select(id => id.Value).ToHashSet();
                var foreignDependents = own.Where(id => id != plan.Id.Value).Select(id => document.GetElement(new ElementId(id))).OfType<View>().Select(view => view.Name).ToArray();
                string? reason = RevitAddin.Core.ProvisionedPlan.PersonsWork(new ProvisionedPlanFacts(
                    StateOf(document, plan),
                    hostedElements[plan.Id.Value].Select(ContentOf).ToArray(),
                    viewports[plan.Id.Value].ToArray(),
                    foreignDependents));
                // A kept plan gets no parts entry, so it never goes with its Level and stays a
                // referencer of it below.
                if (reason != null) kept.Add(plan.Id.Value, reason);
                else
                {
                    own.Add(plan.Id.Value);
                    // The plan's own sketch plane goes with it, so it is not left behind at the
                    // old elevation.
                    if (plan.SketchPlane is SketchPlane plane) own.Add(plane.Id.Value);
                    var level = plan.GenLevel!.Id.Value;
                    if (!partsByLevel.TryGetValue(level, out var parts)) partsByLevel.Add(level, parts = new HashSet<long>());
                    // Several provisioned plans on one Level pool their parts into one set.
                    parts.UnionWith(own);
                }
            }
            foreach (var element in elements)
            {
                var referenced = new HashSet<long>();
                // Only ids of actual Levels count, and an element never counts as referencing
                // itself, so a Level's own LevelId adds nothing.
                void Collect(ElementId? id) { if (id is not null && id != element.Id && levels.Contains(id.Value)) referenced.Add(id.Value); }
                Collect(element.LevelId);
                foreach (Parameter parameter in element.Parameters)
                {
                    // An unreadable parameter throws rather than being skipped, because it could
                    // hide a Level reference; the catch below turns it into an incomplete census
                    // that refuses every Level write.
                    if (!RevitParameterDefinition.CanRead(parameter)) throw new InvalidOperationException(NativeReferenceToken.DescribeUnavailableParameter(element.UniqueId, parameter.Id.Value));
                    if (parameter.StorageType == StorageType.ElementId) Collect(parameter.AsElementId());
                }
                // A generated plan rides its generating Level, except a
                // provisioned plan, which the move carries.
                if (element is View view && (!ownPlans.ContainsKey(view.Id.Value) || kept.ContainsKey(view.Id.Value))) Collect(view.GenLevel?.Id);
                if (element is FamilyInstance instance) Collect(instance.Host?.Id);
                if (element is Dimension dimension && dimension.References is { } dimensionReferences)
                    foreach (Reference reference in dimensionReferences) Collect(reference.ElementId);
                references.Add(new LevelReferences(element.Id.Value, referenced, (element as FamilyInstance)?.SuperComponent?.Id.Value));
            }
        }
        catch (Exception exception)
        {
            // Any failure marks the whole census unavailable, and that refusal wins over whatever
            // references were gathered before the failure.
            unavailable = $"The native level reference census is incomplete ({exception.GetType().Name}: {exception.Message}).";
        }

        // The index is built even from a partial survey; the unavailable reason keeps it from
        // approving anything.
        var index = LevelReferenceIndex.Build(references);
        return new RevitLevelReferenceCensus(index, unavailable, kept, partsByLevel);
    }

    /// <summary>Every provisioned plan part that goes with these Levels.</summary>
    internal HashSet<long> OwnPlansGoingWith(IReadOnlyCollection<Level> levels)
        => levels.SelectMany(level => _ownPlanPartsByLevel.GetValueOrDefault(level.Id.Value) ?? Enumerable.Empty<long>()).ToHashSet();

    /// <summary>Sketches whose horizontal native plane carries a supplied
    /// Level's name and sits at that Level's elevation, while the sketch's
    /// owner is not on that Level.</summary>
    internal static IReadOnlyList<(Element Owner, long PlaneId)> SketchesLeftOnLevelPlanes(Document document, IReadOnlyCollection<Level> levels)
    {
        var found = new List<(Element, long)>();
        foreach (Sketch sketch in new FilteredElementCollector(document).OfClass(typeof(Sketch)).Cast<Sketch>())
        {
            if (sketch.SketchPlane is not { } plane || document.GetElement(sketch.OwnerId) is not { } owner) continue;
            var geometry = plane.GetPlane();
            // Only planes facing straight up, within IsAlmostEqualTo's tolerance, are checked;
            // sloped or downward-facing planes are skipped.
            if (!geometry.Normal.IsAlmostEqualTo(XYZ.BasisZ)) continue;
            // Both name and elevation must match, within a billionth of a foot, and a sketch whose
            // owner sits on that same Level is not reported.
            if (!levels.Any(level => level.Id != owner.LevelId && plane.Name == level.Name
                && Math.Abs(geometry.Origin.Z - RevitLevelElevation.ProjectFeet(level)) < LevelPlaneToleranceFeet)) continue;
            found.Add((owner, plane.Id.Value));
        }
        return found;
    }

    private static ProvisionedPlanState StateOf(Document document, ViewPlan plan)
    {
        var family = document.GetElement(plan.GetTypeId()) as ViewFamilyType;
        // With no view family type or default template, the invalid id's value of -1 is passed on.
        ElementId familyDefault = family?.DefaultTemplateId ?? ElementId.InvalidElementId;
        // filters only count when no template owns them
        var personalFilters = plan.ViewTemplateId == ElementId.InvalidElementId ? plan.GetFilters().Count : 0;
        return new ProvisionedPlanState(plan.Name, plan.ViewTemplateId.Value, familyDefault.Value, plan.CropBoxActive, personalFilters);
    }

    private static PlanContent ContentOf(Element element)
    {
        var category = element.Category?.Name ?? element.GetType().Name;
        // An element with no category gets an empty built-in category, while its category name
        // falls back to the element's type name.
        var builtInCategory = element.Category?.BuiltInCategory.ToString() ?? string.Empty;
        var modelOrAnnotation = element.Category?.CategoryType is CategoryType.Model or CategoryType.Annotation;
        return new PlanContent(
            category,
            builtInCategory,
            modelOrAnnotation && !RevitNativeObjectFacts.HasNoAuthorableSurface(element),
            FennoRaElementIdentity.Read(element) != null || IsFennoRaConstraint(element));
    }

    private static bool IsFennoRaConstraint(Element element)
    {
        if (element is not Dimension || Schema.Lookup(RevitConstraintCreator.SchemaGuid) is not { } schema) return false;
        var entity = element.GetEntity(schema);
        if (!entity.IsValid()) return false;
        try
        {
            using var identity = JsonDocument.Parse(entity.Get<string>(ConstraintIdentityField));
            // A dimension counts only if its stored identity names its own unique id; malformed or
            // foreign JSON gives false.
            return identity.RootElement.TryGetProperty("unique_id", out var uniqueId)
                && uniqueId.ValueKind == JsonValueKind.String
                && uniqueId.GetString() == element.UniqueId;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string SheetLabel(Document document, Viewport viewport)
        => document.GetElement(viewport.SheetId) is ViewSheet sheet ? $"{sheet.SheetNumber} - {sheet.Name}" : $"{viewport.SheetId.Value}";

    /// <summary>
    /// Qualification comes first, so an incomplete census or an unbaselined Level refuses whatever
    /// its references are.
    /// </summary>
    internal string? Refusal(Level level) => Unqualified(level)
        ?? Referenced(level);

    /// <summary>A Move leaves out referencers that ride the owned
    /// selection, and plans kept for a person's work report their reason.</summary>
    internal string? RefusalToMove(Level level, Func<long, bool> owned) => Unqualified(level)
        ?? Referenced(level, movesInPlace: true, owned);

    internal IReadOnlyList<long> RidersOf(Level level, Func<long, bool> owned)
        => _index.RidersOf(level.Id.Value, owned);

    internal IReadOnlyList<long> ReferencesOf(Level level)
        => [.. _index.Referencing(level.Id.Value).Order()];

    /// <summary>
    /// Renaming is refused only by an incomplete census; references to the Level never block it.
    /// </summary>
    internal string? RefusalToRename() => _unavailable;

    private string? Unqualified(Level level)
    {
        if (_unavailable is not null) return _unavailable;
        if (FennoRaLevelBaseline.Read(level) is null) return "The accepted native level baseline is unavailable.";
        if (level.Pinned || level.GroupId != ElementId.InvalidElementId || level.DesignOption is not null) return "Pinned, grouped, or design-option level effects are not qualified.";
        return null;
    }

    internal string? Referenced(Level level) => Referenced(level, false, null);

    private string? Referenced(Level level, bool movesInPlace, Func<long, bool>? owned = null)
    {
        // A kept plan is refused with its own reason instead of
        // dissolving into the count.
        var referencing = _index.Referencing(level.Id.Value)
            .Where(id => !movesInPlace || _plansKeptForPersonsWork.ContainsKey(id) || owned == null || !_index.Rides(id, owned)).ToArray();
        if (referencing.Length == 0) return null;
        // Reasons for kept plans come first, in plan id order, followed by one line for everything
        // else.
        var banners = referencing.Where(_plansKeptForPersonsWork.ContainsKey).Order().Select(planId => _plansKeptForPersonsWork[planId]).ToList();
        var banked = referencing.Where(planId => !_plansKeptForPersonsWork.ContainsKey(planId)).ToArray();
        // At most 12 ids are listed; with 15 referencers, only the first 12 appear.
        if (banked.Length > 0) banners.Add($"Level effects on referenced elements are not qualified: {string.Join(", ", banked.Take(12))}.");
        return string.Join(" ", banners);
    }
}
