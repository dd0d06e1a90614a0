// Stand-in for Revit's API (Autodesk.Revit.DB): a family document's creation methods.
namespace Autodesk.Revit.DB;

public partial class Document
{
    public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate
        => IsFamilyDocument
            ? new Autodesk.Revit.Creation.FamilyItemFactory(this)
            : throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a family document has FamilyCreate.");
}
