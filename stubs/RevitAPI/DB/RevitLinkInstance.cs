// Stand-in for Revit's API (Autodesk.Revit.DB): a linked model instance.
namespace Autodesk.Revit.DB;

public partial class RevitLinkInstance : Instance
{
    protected RevitLinkInstance() { }
}
