// Stand-in for Revit's API (Autodesk.Revit.UI): the add-in's registered id, from its .addin registration.
namespace Autodesk.Revit.UI;

public partial class AddInId
{
    private readonly Guid _id;

    public AddInId(Guid id) => _id = id;

    public Guid GetGUID() => _id;
}
