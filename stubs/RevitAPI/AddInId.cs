// Stand-in for Revit's API (Autodesk.Revit.UI): the add-in's registered id.
namespace Autodesk.Revit.UI;

public class AddInId(Guid id)
{
    public Guid GetGUID() => id;
}
