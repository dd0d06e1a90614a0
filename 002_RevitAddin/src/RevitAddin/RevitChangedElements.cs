namespace RevitAddin;

using Autodesk.Revit.DB;
using RevitAddin.Core;

// The facts a changed element is classified by, read from the element itself: its class name,
// whether it is Revit's own bookkeeping, its sketch owner, whether it is a type or a part of a
// type added in this pass, and whether it is Revit's MEP bookkeeping. Facts, not the verdict —
// what reads them decides what is drawn and what must be refused.
internal static class RevitChangedElements
{
    /// <summary>
    /// An absent set of new-type parts counts as empty, so only an ElementType itself is then a
    /// type or part of a type. A null sketch owner leaves both owner facts null.
    /// </summary>
    internal static ChangedElementFacts FactsOf(
        Element element,
        Element? sketchOwner,
        IReadOnlySet<long>? partsOfNewTypes = null) => new(
        ClassName: element.GetType().Name,
        RevitsBookkeeping: RevitNativeObjectFacts.IsRevitsBookkeeping(element),
        SketchOwnerId: sketchOwner?.Id.Value,
        SketchOwnerClassName: sketchOwner?.GetType().Name,
        TypeOrPartOfANewType: TypeOrPartOfANewType(element, partsOfNewTypes ?? new HashSet<long>()),
        RevitsMepBookkeeping: IsRevitsMepBookkeeping(element));

    // Revit's own MEP bookkeeping, two kinds: the center line of a run, and a system browser view
    // that is not a template.
    internal static bool IsRevitsMepBookkeeping(Element element) =>
        RevitNativeObjectFacts.IsRunCenterLine(element) ||
        element is View view && !view.IsTemplate && view.ViewType == ViewType.SystemBrowser;

    // facts by id: the sketch owners and the parts of new types are each looked up once, lazily,
    // on the first id asked for, rather than per element.
    internal static Func<long, ChangedElementFacts?> FactsOf(
        Document document,
        IReadOnlySet<long>? ids,
        IReadOnlySet<long>? added)
    {
        // With no ids, every element reads as having no sketch owner.
        var owners = new Lazy<Dictionary<long, Element>>(
            () => ids is null ? new() : RevitSketchOwners.Of(document, ids));
        var partsOfNewTypes = new Lazy<IReadOnlySet<long>>(
            () => added is null ? new HashSet<long>() : PartsOfNewTypes(document, added));
        // An id with no element gives null facts and forces neither lookup; both run only once an
        // id resolves to an element.
        return id => document.GetElement(new ElementId(id)) is { } element
            ? FactsOf(element, owners.Value.GetValueOrDefault(id), partsOfNewTypes.Value)
            : null;
    }

    // the added elements that depend on a type added in this pass, one dependents lookup per new
    // type: a hashed set each element can test against.
    internal static IReadOnlySet<long> PartsOfNewTypes(Document document, IReadOnlySet<long> added) =>
        added.Select(id => document.GetElement(new ElementId(id)))
            .OfType<ElementType>()
            .SelectMany(type => type.GetDependentElements(null))
            .Select(part => part.Value)
            .Where(added.Contains)
            .ToHashSet();

    /// <summary>
    /// Any ElementType counts, added or not. A view never counts as a part, even when it depends on
    /// a new type.
    /// </summary>
    internal static bool TypeOrPartOfANewType(Element element, IReadOnlySet<long> partsOfNewTypes) =>
        element is ElementType || element is not View && partsOfNewTypes.Contains(element.Id.Value);
}
