// Stand-in for Revit's API (Autodesk.Revit.DB): the site location.
namespace Autodesk.Revit.DB;

public partial class SiteLocation : Element
{
    protected SiteLocation() { }
}
