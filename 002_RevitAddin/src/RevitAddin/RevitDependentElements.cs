using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace RevitAddin;

/// <summary>Reads the elements Revit removes along with an element when that element is deleted,
/// and classifies each by what it <b>is</b>.</summary>
internal static class RevitDependentElements
{
    /// <summary>
    /// The deletion runs in a trial that is rolled back, so the returned ids are what a real
    /// deletion would also remove.
    /// </summary>
    internal static IReadOnlyList<RevitAddin.Core.DependentElement> Read(Element element)
    {
        Document document = element.Document;
        ICollection<ElementId> removed = RevitDocumentWriteGuard.ReadByRolledBackTrial(document,
            RevitAddin.Core.FennoRaTransactionName.For(RevitAddin.Core.TransactionOp.VciRebuildRead,
                "Read What A Rebuild Deletes", null),
            () => document.Delete(element.Id));
        return Classify(element, removed);
    }

    internal static IReadOnlyList<RevitAddin.Core.DependentElement> Classify(
        Element owner, IEnumerable<ElementId> ids)
    {
        Document document = owner.Document;
        HashSet<long> ownRailingParts = OwnRailingPartIds(owner);
        // The owner appears among its own deletion ids and is dropped. The rest keep their order
        // and are not deduplicated.
        return ids.Where(id => id != owner.Id).Select(id =>
        {
            Element? dependent = document.GetElement(id);
            // An id with no element left is reported as unreadable, with an empty category and
            // type.
            if (dependent is null) return new RevitAddin.Core.DependentElement(id.Value, RevitAddin.Core.DependentKind.Unreadable, string.Empty, "");
            string category = dependent.Category?.Name ?? string.Empty;
            // A category-less element is named by its concrete type, so the report still says what it is.
            string type = dependent.Category is not null ? string.Empty : UncategorizedClass(dependent);
            return new RevitAddin.Core.DependentElement(id.Value, KindOf(dependent, owner, ownRailingParts), category, type);
        }).ToList();
    }

    /// <summary>Names a category-less dependent by its concrete type and, where it has one, its
    /// name — so the report says what it actually is rather than only that it should exist.</summary>
    private static string UncategorizedClass(Element dependent)
        => string.IsNullOrEmpty(dependent.Name)
            ? dependent.GetType().Name
            : $"{dependent.GetType().Name} '{dependent.Name}'";

    internal static RevitAddin.Core.DependentKind KindOf(
        Element dependent, Element owner, IReadOnlySet<long> ownRailingParts)
    {
        // Order matters. A tag is always a Tag, even on the owner's own parts. Dimension is tested
        // only after self-ownership, so sketch and automatic dimensions count as the owner's
        // parts. Anything left is a blocker.
        if (IsTag(dependent)) return RevitAddin.Core.DependentKind.Tag;
        if (ownRailingParts.Contains(dependent.Id.Value) || IsPartOf(dependent, owner)
            || (owner is Stairs stairs && IsStairPart(dependent, stairs)))
            return RevitAddin.Core.DependentKind.SelfOwned;
        return dependent is Dimension ? RevitAddin.Core.DependentKind.Dimension : RevitAddin.Core.DependentKind.ModelElement;
    }

    private static bool IsTag(Element dependent)
        => dependent is IndependentTag or SpatialElementTag || dependent.Category?.IsTagCategory == true;

    /// <summary>Parts that belong to the owner itself, not to a rebuild's contents: its sketch, its
    /// assembly parts, what it hosts, Revit's own bookkeeping, or a run's center line.</summary>
    private static bool IsPartOf(Element dependent, Element owner)
        => IsSketchPart(dependent) || IsAssemblyPart(dependent)
            || IsHostedPartOf(dependent, owner) || RevitNativeObjectFacts.IsRevitsBookkeeping(dependent)
            || RevitNativeObjectFacts.IsRunCenterLinePart(owner, dependent);

    private static bool IsSketchPart(Element dependent)
        => dependent is Sketch or SketchPlane
            || IsOfCategory(dependent, typeof(CurveElement), BuiltInCategory.OST_SketchLines)
            || IsOfCategory(dependent, typeof(Dimension), BuiltInCategory.OST_WeakDims);

    /// <summary>
    /// Both the class and the category must match, so an element with no category never matches.
    /// </summary>
    private static bool IsOfCategory(Element dependent, Type elementClass, BuiltInCategory category)
        => elementClass.IsInstanceOfType(dependent)
            && dependent.Category?.Id.Value == (long)category;

    private static bool IsAssemblyPart(Element dependent)
        => dependent is StairsRun or StairsLanding or Panel or Mullion or CurtainGridLine or AnalyticalElement;

    /// <summary>Whether a stair dependent is part of the stair itself — its own railing, a
    /// category-less element, or one in the stair's own categories — so a rebuild reports a real
    /// stair blocker rather than its own parts.</summary>
    private static bool IsStairPart(Element dependent, Stairs stairs)
    {
        // On a stair, only a railing hosted on it and owned by the add-in is a stair part. Any
        // other railing is not a stair part.
        if (dependent is Railing railing) return IsHostsOwnRailing(railing, stairs);
        // A category-less dependent of a stair is treated as one of its parts.
        if (dependent.Category is null) return true;
        return dependent.Category is Category parts && IsStairsOwnCategory(parts);
    }

    /// <summary>Whether the railing is hosted on this element and is one the add-in owns.</summary>
    internal static bool IsHostsOwnRailing(Railing railing, Element host)
        => railing.HostId == host.Id && FennoRaOwnedRailing.IsOwned(railing);

    /// <summary>Whether a category is one of the stairs' own — a stairs category or a sub-category
    /// of one — and not a railing's (<c>OST_StairsRailing_*</c> and
    /// <c>OST_Railing_*</c> are distinct categories that merely share the prefix).</summary>
    internal static bool IsStairsOwnCategory(Category category)
        => HasCategoryPrefix(category, "OST_Stairs")
            && !HasCategoryPrefix(category, "OST_StairsRailing")
            && !HasCategoryPrefix(category, "OST_Railing");

    /// <summary>
    /// A category also matches through any parent, so a sub-category takes its parent's prefix.
    /// </summary>
    private static bool HasCategoryPrefix(Category category, string prefix)
        => category.BuiltInCategory.ToString().StartsWith(prefix, StringComparison.Ordinal)
            || category.Parent is { } parent && HasCategoryPrefix(parent, prefix);

    /// <summary>
    /// The owner's own railing, or a family instance whose super-component is the owner.
    /// </summary>
    /// <param name="dependent">The dependent element.</param>
    /// <param name="owner">The element being deleted.</param>
    /// <returns><c>true</c> when <paramref name="dependent"/> is a hosted part of <paramref name="owner"/>.</returns>
    private static bool IsHostedPartOf(Element dependent, Element owner)
        => dependent is Railing railing
            ? IsHostsOwnRailing(railing, owner)
            : dependent is FamilyInstance family && family.SuperComponent?.Id == owner.Id;

    /// <summary>Element ids of the parts of the railings the owner itself owns: a railing's own parts,
    /// or the parts of every owned railing hosted on the owner among its dependents.</summary>
    internal static HashSet<long> OwnRailingPartIds(Element owner)
    {
        // A railing owner contributes its own parts. Any other owner contributes the parts of each
        // owned railing hosted on it that is among its dependents.
        if (owner is Railing railing) return [.. RailingPartIds(railing)];
        return [.. owner.GetDependentElements(null).Select(id => owner.Document.GetElement(id)).OfType<Railing>()
            .Where(own => IsHostsOwnRailing(own, owner)).SelectMany(RailingPartIds)];
    }

    private static IEnumerable<long> RailingPartIds(Railing railing)
        => railing.GetDependentElements(null)
            .Where(id => id != railing.Id && railing.Document.GetElement(id) is { } part && IsRailingPart(part, railing))
            .Select(id => id.Value);

    /// <summary>A railing owns its structure — dependents hosted on it, its own rail families and
    /// the sketch that drew it — and that is the structure being rebuilt, not a separate blocker.
    /// Anything Revit merely keeps a railing pointed at (host levels, annotations) stays a blocker.</summary>
    private static bool IsRailingPart(Element part, Railing railing)
    {
        // Tags are never railing parts here, and KindOf reports them as tags anyway.
        if (IsTag(part)) return false;
        if (part is ContinuousRail rail) return rail.HostRailingId == railing.Id;
        // Only balusters, supports and terminations count as a railing's family parts. Any other
        // family instance stays a blocker.
        if (part is FamilyInstance) return part.Category is Category parts && parts.BuiltInCategory
            is BuiltInCategory.OST_StairsRailingBaluster or BuiltInCategory.OST_RailingSupport or BuiltInCategory.OST_RailingTermination;
        if (part is Path3d or Sketch or SketchPlane) return true;
        // A datum plane counts only when it is in the OST_CLines category.
        if (part is DatumPlane plane) return plane.Category?.BuiltInCategory == BuiltInCategory.OST_CLines;
        if (part is CurveElement curve) return curve.Category?.BuiltInCategory is BuiltInCategory.OST_RailingRailPathLines or BuiltInCategory.OST_SketchLines;
        if (part is Dimension sketchDimension) return RevitNativeObjectFacts.IsAutomaticSketchDimension(sketchDimension);
        // Another railing is never a part of this one.
        if (part is Railing) return false;
        // A type counts only when IsKeptBeneath holds. A type with no dependents passes, since All
        // is true on an empty list.
        if (part is ElementType type) return IsKeptBeneath(type, railing);
        return RevitNativeObjectFacts.IsRevitsBookkeeping(part);
    }

    /// <summary>Whether an uncategorized, family-less type is used by nothing but the railing and
    /// the railing's own dependents.</summary>
    internal static bool IsKeptBeneath(ElementType type, Railing railing)
        => type.Category is null && type is not FamilySymbol && type.FamilyName.Length == 0
            && type.GetDependentElements(null).All(new HashSet<ElementId>([railing.Id,
                .. railing.GetDependentElements(null)])!.Contains);
}
