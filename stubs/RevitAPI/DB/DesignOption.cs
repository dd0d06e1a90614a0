// Stand-in for Revit's API (Autodesk.Revit.DB): a design option (documents here have none).
namespace Autodesk.Revit.DB;

public partial class DesignOption : Element
{
    protected DesignOption() { }
    public bool IsPrimary => Get<bool>("IsPrimary");
}
