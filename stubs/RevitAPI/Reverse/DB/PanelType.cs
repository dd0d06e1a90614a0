// Stand-in for Revit's API (Autodesk.Revit.DB): the type of a curtain panel.
namespace Autodesk.Revit.DB;

public partial class PanelType : FamilySymbol
{
    protected PanelType() { }
}
