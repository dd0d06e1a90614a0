// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): an element that only carries extensible storage.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public partial class DataStorage : Element
{
    protected DataStorage() { }

    public static DataStorage Create(Document document) => document.AddElement(new DataStorage());
}
