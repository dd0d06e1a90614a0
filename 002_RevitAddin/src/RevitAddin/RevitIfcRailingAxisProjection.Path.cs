using Autodesk.Revit.DB;
using Line = Autodesk.Revit.DB.Line;
using Arc = Autodesk.Revit.DB.Arc;

namespace RevitAddin;

internal sealed partial class RevitIfcRailingAxisProjection
{
    /// <summary>
    /// A path the axis can state: all lines (a polyline) or all arcs (a composite of trimmed
    /// circles), each curve ending where the next one starts.
    /// </summary>
    private static bool IsStatable(IList<Curve> path)
    {
        bool allLines = path.All(curve => curve is Line);
        bool allArcs = path.All(curve => curve is Arc);
        if (!allLines && !allArcs)
            return false;
        for (int i = 1; i < path.Count; i++)
        {
            if (!path[i - 1].GetEndPoint(1).IsAlmostEqualTo(path[i].GetEndPoint(0)))
                return false;
        }
        return true;
    }
}
