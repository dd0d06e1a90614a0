// Stand-in for Revit's API (Autodesk.Revit.DB): the type of a host element (wall, floor, roof, ceiling types), with its layers.
namespace Autodesk.Revit.DB;

public partial class HostObjAttributes : ElementType
{
    internal const string StructureKey = "CompoundStructure";

    protected HostObjAttributes() { }

    public CompoundStructure? GetCompoundStructure() => Get<CompoundStructure>(StructureKey)?.Copy();

    public void SetCompoundStructure(CompoundStructure structure)
    {
        if (structure is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(structure));
        if (structure.LayerCount == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The compound structure has no layers.");
        Set(StructureKey, structure.Copy());
    }
}
