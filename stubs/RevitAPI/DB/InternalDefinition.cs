// Stand-in for Revit's API (Autodesk.Revit.DB): the definition of a parameter as the document holds it.
namespace Autodesk.Revit.DB;

public partial class InternalDefinition : Definition
{
    internal InternalDefinition(string name, BuiltInParameter builtIn, StorageType storageType) : base(name)
    {
        BuiltInParameter = builtIn;
        StorageType = storageType;
    }

    public BuiltInParameter BuiltInParameter { get; }
    internal StorageType StorageType { get; }
}
