// Stand-in for Revit's API (Autodesk.Revit.DB): a curtain mullion type.
namespace Autodesk.Revit.DB;

public partial class MullionType : ElementType
{
    protected MullionType() { }
}
