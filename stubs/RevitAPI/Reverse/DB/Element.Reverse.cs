// Stand-in for Revit's API (Autodesk.Revit.DB): the geometry a reference to an element points at.
namespace Autodesk.Revit.DB;

public partial class Element
{
    /// <summary>The face (or other geometry) of this element a reference names; null when none of the
    /// element's geometry carries that reference.</summary>
    public GeometryObject? GetGeometryObjectFromReference(Reference reference)
    {
        if (reference.ElementId != Id) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not to this element.");
        string wanted = reference.ConvertToStableRepresentation(Document);
        foreach (GeometryObject geometry in get_Geometry(new Options { ComputeReferences = true }) ?? Enumerable.Empty<GeometryObject>())
        {
            if (geometry is not Solid solid) continue;
            foreach (Face face in solid.Faces)
                if (face.Reference is { } own && own.ConvertToStableRepresentation(Document) == wanted) return face;
        }
        return null;
    }
}
