// Stand-in for Revit's API (Autodesk.Revit.DB): the definition (name, kind) of a parameter.
namespace Autodesk.Revit.DB;

public abstract partial class Definition
{
    protected Definition(string name) => Name = name;
    public string Name { get; }
}
