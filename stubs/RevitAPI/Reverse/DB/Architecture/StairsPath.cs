// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): the walk line annotation of a stair.
namespace Autodesk.Revit.DB.Architecture;

public partial class StairsPath : Element
{
    /// <summary>The stairs this path annotates.</summary>
    public ElementId StairsId => Get<ElementId>("StairsId") ?? ElementId.InvalidElementId;
}
