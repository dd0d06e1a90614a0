// Stand-in for Revit's API (Autodesk.Revit.Creation): the creation methods of the application.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

public partial class Application
{
    internal Application() { }

    public CategorySet NewCategorySet() => new();
    public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
    public TypeBinding NewTypeBinding(CategorySet categorySet) => new(categorySet);
    public XYZ NewXYZ(double x, double y, double z) => new(x, y, z);
}
