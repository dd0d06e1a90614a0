/*
 * Adds an element's IFC GUID to a GUID-to-element-id index and delegates the uniqueness rule to
 * IfcGuidIndex.AddUnique. When a GUID collides with an earlier holder, it logs a warning naming
 * both elements, at most once per document key and GUID, and reports the element as not added.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal static class RevitDuplicateIfcGuid
{
    /// <summary>
    /// The field is static, so the once-only warning record is shared by every call.
    /// </summary>
    private static readonly DuplicateIfcGuidWarnings Warned = new();

    public static bool AddUnique(
        Document document,
        IDictionary<string, long> index,
        ISet<string> ambiguous,
        (string Guid, IfcGlobalIdSource Source) read,
        Element element,
        string scope,
        ILogger log)
    {
        // Run center-line elements are never indexed and are reported as not added.
        if (RevitNativeObjectFacts.IsRunCenterLine(element)) return false;
        if (IfcGuidIndex.AddUnique(index, ambiguous, read.Guid, element.Id.Value, out long? first))
            return true;
        // A warning needs a known first holder and a first sighting of this GUID under the
        // document key; a null key falls back to an empty string.
        if (first is long firstId && Warned.FirstSighting(RevitDocumentKeys.KeyFor(document, log) ?? string.Empty, read.Guid))
            log.Warning(
                "[{Scope}] duplicate IFC GUID {Guid} on {First} and {Second}; the shared GUID is excluded from the index",
                scope,
                read.Guid,
                Holder(document.GetElement(new ElementId(firstId)), firstId, log),
                new IfcGuidHolder(element.Id.Value, element.Category?.Name, read.Source));
        return false;
    }

    private static IfcGuidHolder Holder(Element? element, long elementId, ILogger log) => new(
        elementId,
        element?.Category?.Name,
        element is null ? null : RevitIfcExporter.TryGlobalIdWithSource(element, log, true)?.Source);
}
