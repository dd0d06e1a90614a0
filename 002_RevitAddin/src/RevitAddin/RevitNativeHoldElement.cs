/*
 * Builds core hold-element records from Revit elements, given directly, by numeric id or by unique
 * id; when the document has no such element, the lookups return a placeholder record instead.
 */
using Autodesk.Revit.DB;

namespace RevitAddin;

internal static class RevitNativeHoldElement
{
    /// <summary>
    /// The type name is passed only when the element's type id resolves to an ElementType;
    /// otherwise it is null.
    /// </summary>
    internal static RevitAddin.Core.NativeHoldElement Of(Element element) =>
        RevitAddin.Core.NativeHoldElement.Of(
            element.Name,
            element.Category?.Name,
            element.Document.GetElement(element.GetTypeId()) is ElementType type ? type.Name : null,
            element.Id.Value);

    internal static RevitAddin.Core.NativeHoldElement Of(Document document, long id)
    {
        var element = document.GetElement(new ElementId(id));
        return element is null ? new RevitAddin.Core.NativeHoldElement("", id) : Of(element);
    }

    internal static RevitAddin.Core.NativeHoldElement? Of(Document document, string uniqueId)
    {
        var holder = RevitAddin.Core.NativeHoldElement.Gone(uniqueId);
        // A null from Gone ends the lookup before the document is searched.
        if (holder is null)
            return null;
        var r = document.GetElement(uniqueId);
        return r is null ? holder : Of(r);
    }
}
