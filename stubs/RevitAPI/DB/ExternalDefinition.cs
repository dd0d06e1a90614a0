// Stand-in for Revit's API (Autodesk.Revit.DB): a shared parameter's definition, known by its GUID.
namespace Autodesk.Revit.DB;

public partial class ExternalDefinition : Definition
{
    internal ExternalDefinition(string name, Guid guid) : base(name) => GUID = guid;
    public Guid GUID { get; }
}
