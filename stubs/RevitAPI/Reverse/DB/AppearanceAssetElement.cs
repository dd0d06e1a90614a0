// Stand-in for Revit's API (Autodesk.Revit.DB): a rendering appearance asset of materials, an element of the document.
namespace Autodesk.Revit.DB;

public partial class AppearanceAssetElement : Element
{
    protected AppearanceAssetElement() { }
}
