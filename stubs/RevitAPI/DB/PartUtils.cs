// Stand-in for Revit's API (Autodesk.Revit.DB): parts made from elements (this stand-in makes none).
namespace Autodesk.Revit.DB;

public static partial class PartUtils
{
    public static bool HasAssociatedParts(Document document, ElementId elementId)
        => document.AllElements.Any(e => e.Get<ElementId>("PartSourceId") == elementId);
}
