// Stand-in for Revit's API (Autodesk.Revit.DB): the view a viewport shows and the sheet it is on.
namespace Autodesk.Revit.DB;

public partial class Viewport
{
    public ElementId ViewId => Get<ElementId>("ViewId") ?? ElementId.InvalidElementId;
    public ElementId SheetId => Get<ElementId>("SheetId") ?? ElementId.InvalidElementId;
}
