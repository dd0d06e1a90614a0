// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a continuous rail's supports (the rest of the
// rail is in DB/Architecture/ContinuousRail.cs).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class ContinuousRail
{
    /// <summary>The supports placed along the rail; none unless the document records some.</summary>
    public IList<ElementId> GetSupports() => (Get<ElementId[]>("Supports") ?? Array.Empty<ElementId>()).ToList();
}
