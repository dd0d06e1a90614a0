// Stand-in for Revit's API (Autodesk.Revit.DB): a floor type.
namespace Autodesk.Revit.DB;

public partial class FloorType : HostObjAttributes
{
    protected FloorType() { }
    public bool IsFoundationSlab => Get<bool>("IsFoundationSlab");
}
