// Stand-in for the native point-cloud library (PointStreamCLI): a filter a point query consults per cell and point.
namespace CLI;

public interface IPointFilter
{
    CellTestResult TestCell(BoundingBox box);
    bool TestPoint(Vector3 pos);
}
