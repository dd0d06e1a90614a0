using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;

namespace RevitAddin;

/// <summary>
/// The bounds of a selected (scoped) write: only the selected elements may change. Every other
/// bound element of the document is protected, an observed effect on one of them fails the pass,
/// and the design's levels must already stand in the document, since a scoped write provisions none.
/// </summary>
internal static class RevitSelectedWriteScope
{
    /// <summary>The bound elements outside the selection, which the scoped write must leave untouched.</summary>
    internal sealed class Protection
    {
        internal Protection(IReadOnlySet<long> ids) => Ids = ids;

        internal IReadOnlySet<long> Ids { get; }
    }

    /// <summary>
    /// Protects every element carrying a FennoRa identity except the selected ones.
    /// </summary>
    internal static Protection ProtectOtherElements(Document document, IEnumerable<long> selectedIds)
    {
        HashSet<long> selected = [.. selectedIds];
        HashSet<long> protectedIds = [];
        foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType())
        {
            long id = element.Id.Value;
            if (!selected.Contains(id) && FennoRaElementIdentity.Read(element) is not null)
                protectedIds.Add(id);
        }
        return new Protection(protectedIds);
    }

    /// <summary>
    /// Null when no protected element changed; otherwise the reason the scoped write is refused.
    /// Missing observation also refuses, since nothing can then be shown untouched.
    /// </summary>
    internal static string? UnexpectedEffects(Document document, RevitNativeEffectAudit nativeEffects, Protection protection)
    {
        IReadOnlyList<long>? changed = nativeEffects.ChangedProtectedElements(protection.Ids);
        if (changed is null)
            return "The selected write's effects on other elements could not be observed.";
        if (changed.Count == 0)
            return null;
        IEnumerable<string> named = changed.Take(16).Select(id =>
            document.GetElement(new ElementId(id)) is { } element ? $"{element.Name} ({id})" : id.ToString());
        return $"The selected write changed {changed.Count} element(s) outside the selection: {string.Join(", ", named)}.";
    }

    /// <summary>
    /// A scoped write provisions no level: every level of the design must already be in the
    /// document, else the pass stops before any write.
    /// </summary>
    internal static void RequireLevels(Document document, ModelSnapshot snapshot, IReadOnlySet<string> names)
    {
        HashSet<string> present = new(
            new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().Select(level => level.Name),
            StringComparer.OrdinalIgnoreCase);
        List<string> missing = ForwardTranslator.LevelsToProvision(snapshot)
            .Select(level => level.Name.Value)
            .Where(name => !present.Contains(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (missing.Count > 0)
            throw new NativePassIncompleteException(
                $"The selected write of {names.Count} element(s) requires levels missing from the document: {string.Join(", ", missing)}.");
    }
}
