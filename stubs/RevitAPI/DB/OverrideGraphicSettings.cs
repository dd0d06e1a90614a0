// Stand-in for Revit's API (Autodesk.Revit.DB): graphic overrides of a view.
namespace Autodesk.Revit.DB;

public partial class OverrideGraphicSettings
{
}
