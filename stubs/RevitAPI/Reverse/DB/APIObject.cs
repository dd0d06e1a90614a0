// Stand-in for Revit's API (Autodesk.Revit.DB): the base of the API's non-element objects; a parameter is one.
namespace Autodesk.Revit.DB;

public partial class APIObject
{
    /// <summary>Whether the API object itself is read-only (not the value it holds); the stand-in's objects are all modifiable.</summary>
    public virtual bool IsReadOnly => false;
}

public partial class Parameter : APIObject
{
}
