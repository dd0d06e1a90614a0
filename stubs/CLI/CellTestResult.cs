// Stand-in for the native point-cloud library (PointStreamCLI): how an octree cell lies against a filter (Revit's -1/0/1).
namespace CLI;

public enum CellTestResult
{
    Outside = -1,
    Intersecting = 0,
    Inside = 1,
}
