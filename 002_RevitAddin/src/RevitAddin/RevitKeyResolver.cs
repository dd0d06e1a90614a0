using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// A family's linked key, resolved the way every use is whose key may have been renamed under it:
/// the ledger remembers what this element was ensured under, so a rename rebinds the same element
/// instead of striking a second one, and the element's GlobalId is the fallback of last recourse.
internal static class RevitKeyResolver
{
    /// True with the element when the key resolves, else False with Autodesk.Revit.DB.ElementId.InvalidElementId.
    public static bool TryResolve(
        Document document,
        BindingLedger ledger,
        RevitGlobalIdIndex globalIdIndex,
        string key,
        out ElementId elementId)
    {
        // The ledger wins whenever it has an entry, even one whose element is gone; the GlobalId
        // index is asked only when the ledger has none.
        long? candidate = ledger.TryResolveSourceName(key, out var remembered)
            ? remembered
            : globalIdIndex.TryResolve(document, key);
        // An id whose element no longer exists resolves as not found.
        if (candidate is { } id && document.GetElement(new ElementId(id)) is not null)
        {
            elementId = new ElementId(id);
            return true;
        }

        elementId = ElementId.InvalidElementId;
        return false;
    }
}
