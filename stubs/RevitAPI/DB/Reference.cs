// Stand-in for Revit's API (Autodesk.Revit.DB): a reference to an element (or a plane of it).
namespace Autodesk.Revit.DB;

public partial class Reference
{
    public Reference(Element element)
    {
        ElementId = element.Id;
        UniqueId = element.UniqueId;
    }

    internal Reference(ElementId elementId, string uniqueId, ElementReferenceType type = ElementReferenceType.REFERENCE_TYPE_NONE)
    {
        ElementId = elementId;
        UniqueId = uniqueId;
        ElementReferenceType = type;
    }

    public ElementId ElementId { get; }
    public ElementId LinkedElementId => ElementId.InvalidElementId;
    public ElementReferenceType ElementReferenceType { get; }
    internal string UniqueId { get; }
    public XYZ? GlobalPoint => null;
    public UV? UVPoint => null;

    public string ConvertToStableRepresentation(Document document) => UniqueId + (ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE ? string.Empty : ":0:" + ElementReferenceType);

    public static Reference ParseFromStableRepresentation(Document document, string representation)
    {
        string uniqueId = representation.Split(':')[0];
        Element element = document.GetElement(uniqueId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not resolve in the document.");
        // Only the text before the first colon is read, so a surface reference comes back as a
        // plain element reference, unlike Revit, which restores the reference it was given.
        return new Reference(element.Id, element.UniqueId);
    }
}
