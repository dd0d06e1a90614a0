// Stand-in for Revit's API (Autodesk.Revit.DB): the shared making of a new MEP system type.
namespace Autodesk.Revit.DB;

internal static class MEPSystemTypes
{
    internal static T Make<T>(Document document, string familyName, string name, BuiltInCategory category, MEPSystemClassification classification)
        where T : MEPSystemType
    {
        ArgumentNullException.ThrowIfNull(document);
        if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A system type needs a name.");
        if (document.AllElements.OfType<T>().Any(t => t.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{name}' is already in use.");
        T type = ElementType.Make<T>(document, familyName, name, category);
        type.Data["Classification"] = classification;
        return type;
    }
}
