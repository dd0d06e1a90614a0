// Stand-in for Revit's API (Autodesk.Revit.DB): the segments of a curtain grid line that have been removed.
namespace Autodesk.Revit.DB;

public partial class CurtainGridLine
{
    /// <summary>The removed segments: none, as every segment of a stand-in grid line exists.</summary>
    public CurveArray SkippedSegmentCurves => new();
}
